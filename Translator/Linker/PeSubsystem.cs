/*
 * Gives the PE subsystem values 2 and 3 for GUI and console programs.
 */
namespace Translator.Linker;

using Translator.Core;

public enum PeSubsystem
{
    WindowsGui = 2,
    WindowsConsole = 3,
}
