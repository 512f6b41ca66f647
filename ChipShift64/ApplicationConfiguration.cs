namespace ChipShift64;

/// <summary>The startup settings the newer WinForms SDK generates, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
