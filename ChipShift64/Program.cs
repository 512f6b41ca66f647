/*
 * Picks one of two front ends for the same translation: with any command-line argument it runs
 * TranslationCommand against the console and returns its exit code, otherwise it shows a Windows
 * Forms window. The window collects a source executable and an output path, then runs
 * TranslationService asynchronously with a cancellation token and shows progress messages in a
 * status label. While a run is active the window holds a CancellationTokenSource; both the Cancel
 * button and closing the window act through it. A close that arrives mid-run is deferred until the
 * run has finished.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Translator.Delivery;

namespace ChipShift64;

internal static class Program
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(uint processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Any argument at all selects console mode; the argument values are interpreted only by
        // TranslationCommand.
        if (args.Length > 0)
        {
            // uint.MaxValue is ATTACH_PARENT_PROCESS. It attaches to the launching shell's console
            // so Console output from this GUI executable shows up there. The result is ignored, so
            // output is lost when there is no parent console. Elsewhere there is no kernel32 to call.
            if (OperatingSystem.IsWindows()) AttachConsole(uint.MaxValue);
            using var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive on Ctrl+C so the command can observe the
            // token and finish its own cleanup before returning an exit code.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            };
            // GetResult blocks until the command finishes and rethrows its exception directly
            // rather than wrapping it in an AggregateException.
            return TranslationCommand.RunAsync(args,
                Console.Out,
                Console.Error,
                cancellation.Token).GetAwaiter().GetResult();
        }
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new TranslationForm());
        return 0;
    }
}

/// <summary>
/// A single window that drives one translation at a time and keeps its buttons enabled or disabled
/// according to whether a run is in progress.
/// </summary>
internal sealed class TranslationForm : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _source;
    private readonly System.Windows.Forms.TextBox _destination;
    private readonly System.Windows.Forms.Button _browse;
    private readonly System.Windows.Forms.Button _chooseOutput;
    private readonly System.Windows.Forms.Button _translate;
    private readonly System.Windows.Forms.Button _cancel;
    private readonly System.Windows.Forms.Button _openFolder;
    private readonly System.Windows.Forms.Label _status;
    private readonly System.Windows.Forms.ProgressBar _progress;
    /// <summary>
    /// Non-null only while Translate is running. FormClosing and the progress filter use this to
    /// tell whether a run is active.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when the user closes the window mid-run, so Translate's finally block can finish the
    /// close once cleanup is done.
    /// </summary>
    private bool _closeWhenDone;

    public TranslationForm()
    {
        _source = new System.Windows.Forms.TextBox { ReadOnly = true, Dock = System.Windows.Forms.DockStyle.Fill, AccessibleName = "Original CHIPS.EXE" };
        _destination = new System.Windows.Forms.TextBox { ReadOnly = true, Dock = System.Windows.Forms.DockStyle.Fill, AccessibleName = "Output executable" };
        _browse = new System.Windows.Forms.Button { Text = "Choose CHIPS.EXE…", AutoSize = true };
        _chooseOutput = new System.Windows.Forms.Button { Text = "Change output…", AutoSize = true, Enabled = false };
        _translate = new System.Windows.Forms.Button { Text = "Translate", AutoSize = true, Enabled = false };
        _cancel = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, Enabled = false };
        _openFolder = new System.Windows.Forms.Button { Text = "Open output folder", AutoSize = true, Enabled = false };
        _status = new System.Windows.Forms.Label { Text = "Choose your original CHIPS.EXE to begin.", AutoSize = true, MaximumSize = new System.Drawing.Size(650, 0), AccessibleName = "Translation status" };
        _progress = new System.Windows.Forms.ProgressBar { Dock = System.Windows.Forms.DockStyle.Fill, Style = System.Windows.Forms.ProgressBarStyle.Marquee, Visible = false };
        Text = "ChipShift64";
        Name = "TranslationForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(720, 250);
        MinimumSize = new System.Drawing.Size(640, 289);
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12),
            ColumnCount = 2,
            RowCount = 8
        };
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        // Rows 0 to 6 size to their content, and row 7, which holds the status label, takes the
        // remaining height.
        for (var i = 0; i < 7; i++) layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        var intro = new System.Windows.Forms.Label { Text = "Translate your original Chip’s Challenge into a native Windows executable.", AutoSize = true, Margin = new System.Windows.Forms.Padding(3, 0, 3, 10) };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "Original application", AutoSize = true }, 0, 1);
        layout.Controls.Add(_source, 0, 2);
        layout.Controls.Add(_browse, 1, 2);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "Output (existing files are never replaced)", AutoSize = true }, 0, 3);
        layout.Controls.Add(_destination, 0, 4);
        layout.Controls.Add(_chooseOutput, 1, 4);
        var actions = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, Dock = System.Windows.Forms.DockStyle.Fill, Margin = new System.Windows.Forms.Padding(0, 6, 0, 6) };
        actions.Controls.AddRange(new System.Windows.Forms.Control[] { _translate, _cancel, _openFolder });
        layout.Controls.Add(actions, 0, 5);
        layout.SetColumnSpan(actions, 2);
        layout.Controls.Add(_progress, 0, 6);
        layout.SetColumnSpan(_progress, 2);
        layout.Controls.Add(_status, 0, 7);
        layout.SetColumnSpan(_status, 2);
        // Caps wrapping width to the usable layout width. For example, a 720-wide layout minus 24
        // padding minus the label's 6 margin gives 690. Math.Max keeps the width at least 1,
        // because a width of 0 would mean no limit.
        layout.SizeChanged += (_, _) => intro.MaximumSize = _status.MaximumSize = new System.Drawing.Size(Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal - _status.Margin.Horizontal), 0);
        Controls.Add(layout);
        _browse.Click += (_, _) => SelectSource();
        _chooseOutput.Click += (_, _) => SelectOutput();
        _translate.Click += async (_, _) => await Translate();
        // Cancel only signals the token; the button is disabled so it cannot be pressed twice, and
        // this status stays until Translate's catch block reports the outcome.
        _cancel.Click += (_, _) =>
        {
            _cancellation?.Cancel();
            _cancel.Enabled = false;
            _status.Text = "Cancelling; staged files will be removed…";
        };
        // Opens Explorer on the folder of the output path shown in the destination box.
        _openFolder.Click += (_, _) => Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { Path.GetDirectoryName(_destination.Text)! } });
        // The file dialog opens as soon as the window first appears.
        Shown += (_, _) => SelectSource();
        // With no run active the close proceeds. Otherwise the close is refused, the run is
        // cancelled, and Translate calls Close again once _cancellation is null, so that second
        // close goes through.
        FormClosing += (_, e) =>
        {
            if (_cancellation is null) return;
            e.Cancel = true;
            _closeWhenDone = true;
            _cancellation.Cancel();
            _status.Text = "Cancelling before closing…";
        };
    }

    private void SelectSource()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Choose your original CHIPS.EXE",
            Filter = "Chip's Challenge (CHIPS.EXE)|CHIPS.EXE|Executables (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        _source.Text = dialog.FileName;
        // Choosing a source always resets the output to CHIPS64.EXE beside it, replacing any
        // earlier choice from SelectOutput.
        _destination.Text = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, "CHIPS64.EXE");
        _translate.Enabled = _chooseOutput.Enabled = true;
        // The folder button refers to the previous destination, so it is disabled until a new
        // translation succeeds.
        _openFolder.Enabled = false;
        _status.Text = "Ready. Original data, saves and existing output files will be preserved.";
    }

    private void SelectOutput()
    {
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Choose a new output filename",
            Filter = "Windows executable (*.exe)|*.exe",
            FileName = _destination.Text,
            AddExtension = true,
            DefaultExt = "exe",
            OverwritePrompt = false,
            CheckPathExists = true
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        _destination.Text = dialog.FileName;
        _openFolder.Enabled = false;
    }

    private async Task Translate()
    {
        _cancellation = new System.Threading.CancellationTokenSource();
        _translate.Enabled = _browse.Enabled = _chooseOutput.Enabled = _openFolder.Enabled = false;
        _cancel.Enabled = _progress.Visible = true;
        try
        {
            // The captured source identifies this run. Progress callbacks are posted to the UI
            // thread and can arrive after the run has ended or been cancelled.
            var current = _cancellation;
            var progress = new Progress<TranslationProgress>(p =>
            {
                // Drops late messages, so they cannot overwrite a "Cancelling…" or final status
                // with stale progress text.
                if (!ReferenceEquals(_cancellation, current) || current.IsCancellationRequested)
                    return;
                _status.Text = p.Message;
            });
            var request = new TranslationRequest(_source.Text, _destination.Text);
            // The await resumes on the UI thread, so the control updates that follow need no
            // marshalling.
            var result = await new TranslationService().TranslateAsync(request, progress, _cancellation.Token);
            _status.Text = "Created " + result.Output + ". Launch it directly.";
            _openFolder.Enabled = true;
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Cancelled. Existing files were preserved.";
        }
        catch (Exception exception)
        {
            // The message box below pumps messages while _cancellation is still current, so a late
            // progress message would replace the failure; cancelling the ended run drops it.
            _cancellation.Cancel();
            _status.Text = "Translation failed: " + exception.Message;
            // When the window is closing, the message box is skipped so the close is not held up
            // behind a dialog.
            if (!_closeWhenDone) System.Windows.Forms.MessageBox.Show(this, exception.Message, "Translation could not complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally
        {
            _cancellation.Dispose();
            // Clearing this marks the run as over for FormClosing and for any progress callback
            // still queued.
            _cancellation = null;
            _progress.Visible = false;
            _cancel.Enabled = false;
            // The folder button is left as the try block set it, so it is enabled only after a
            // success.
            _translate.Enabled = _browse.Enabled = _chooseOutput.Enabled = true;
            // This finishes a close that FormClosing deferred while the run was active.
            if (_closeWhenDone)
                Close();
        }
    }
}
