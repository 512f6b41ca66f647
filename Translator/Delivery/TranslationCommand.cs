/*
 * Turns command-line arguments into a translation request, runs it through TranslationService with
 * progress lines written to the output writer, and maps the outcome to an exit code. Success
 * returns 0 and cancellation returns 130. Argument, I/O, data, access, support and security
 * failures return 2, with the message on the error writer; other exceptions propagate.
 */
namespace Translator.Delivery;

/// <summary>Parses the command-line programming interface.</summary>
public static class TranslationCommand
{
    public const string Usage = "ChipShift64 translate --input <CHIPS.EXE> [--output <CHIPS64.EXE>]";
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken token = default)
    {
        try
        {
            // Help is printed only when it is the sole argument.
            if (args.Length == 1 && args[0] is "--help" or "-h")
            {
                await output.WriteLineAsync(Usage);
                return 0;
            }
            // The first argument must be the "translate" verb. Anything else throws an
            // ArgumentException carrying Usage, so the usage text goes to the error writer with
            // exit code 2.
            if (args.Length == 0 || args[0] != "translate") throw new ArgumentException(Usage);
            // Ordinal comparison means flags match case-sensitively. "--Input" is rejected.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // After "translate", arguments must come as flag/value pairs. An unknown flag, a
            // missing value or a repeated flag is a usage error.
            for (var i = 1; i < args.Length; i += 2)
                if (args[i] is not ("--input" or "--output") || i + 1 >= args.Length || !values.TryAdd(args[i], args[i + 1])) throw new ArgumentException(Usage);
            if (!values.TryGetValue("--input", out var input)) throw new ArgumentException(Usage);
            var progress = new TextProgress(output);
            // The output path is optional; when "--output" is absent, GetValueOrDefault passes
            // null.
            var result = await new TranslationService().TranslateAsync(new(input, values.GetValueOrDefault("--output")), progress, token);
            await output.WriteLineAsync("Created " + result.Output);
            await output.WriteLineAsync("Launch the executable directly.");
            return 0;
        }
        catch (OperationCanceledException)
        {
            await error.WriteLineAsync("Translation cancelled. Existing files were preserved.");
            return 130;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            await error.WriteLineAsync(ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// Each progress message is written synchronously to the same writer that later receives the
    /// "Created" lines.
    /// </summary>
    private sealed class TextProgress(TextWriter writer) : IProgress<TranslationProgress>
    {
        public void Report(TranslationProgress value) => writer.WriteLine(value.Message);
    }
}
