using System.Text.Json;
using Translator.IR;
namespace Win16_Runtime;
