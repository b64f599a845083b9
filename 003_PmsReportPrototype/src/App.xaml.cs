/*
 * Starts the WPF application by turning on global error logging, reading command-line switches
 * into a StartupRequest and applying the company name. It then takes one of two paths. With
 * --silent it makes a report with no window (read the export file, detect a handler, generate,
 * save PDF and/or HTML) and exits with code 0 on success or 1 on any exception, which is logged.
 * Otherwise it shows the main window, optionally topmost, and loads the --file export if one was
 * given, showing load errors in a message box.
 */
using System.Windows;
using PmsRuntimeDiagnostics;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Initialize ignores repeat calls, so this only hooks the process-wide handlers the first
        // time.
        RuntimeGlobalErrorHandler.Initialize();
        // Handled is left false, so after logging, WPF's default handling of the exception still
        // applies.
        DispatcherUnhandledException += static (_, eventArgs) =>
        {
            RuntimeGlobalErrorHandler.Log(eventArgs.Exception, "WPF.DispatcherUnhandledException");
        };
        base.OnStartup(e);
        var startupRequest = StartupRequest.Parse(e.Args);
        // Set before the branch below, so both the silent path and the window path run with it
        // applied.
        ReportBranding.SetCompanyName(startupRequest.CompanyName);

        // The silent path never creates a window, so Shutdown's exit code is the only result a
        // caller sees.
        if (startupRequest.Silent)
        {
            try
            {
                RunSilent(startupRequest);
                Shutdown(0);
            }
            catch (Exception exception)
            {
                RuntimeGlobalErrorHandler.Log(exception, "Silent analytics preview generation");
                Shutdown(1);
            }

            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        if (startupRequest.Topmost)
        {
            window.Topmost = true;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.Show();
        // Activate and Focus run after Show so they act on a window that is already on screen.
        if (startupRequest.Topmost)
        {
            window.Activate();
            window.Focus();
        }

        // Without --file the window opens empty.
        if (startupRequest.FilePath is null)
        {
            return;
        }

        try
        {
            // ReportKey may be null, and AutoGenerate is true only when --auto was passed.
            window.LoadReportFile(startupRequest.FilePath, startupRequest.ReportKey, startupRequest.AutoGenerate);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                window,
                "Could not load the startup report export file." + Environment.NewLine + Environment.NewLine +
                exception.Message,
                "PMS Report Prototype",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Requires --file and throws if it is missing or no handler matches the sheet, so App can
    /// report the failure as exit code 1.
    /// </summary>
    private static void RunSilent(StartupRequest startupRequest)
    {
        if (startupRequest.FilePath is null)
        {
            throw new InvalidOperationException("Missing --file argument.");
        }

        var reader = new ReportFileReader();
        var engine = new ReportEngine();
        var htmlService = new HtmlReportService();
        var pdfService = new PdfReportService();
        var sheet = reader.Read(startupRequest.FilePath);
        var handler = engine.Detect(sheet, startupRequest.ReportKey);
        if (handler is null)
        {
            throw new InvalidOperationException("No supported report type detected for this export file.");
        }

        var result = handler.Generate(sheet);

        // Both outputs are optional; with neither given, the report is still generated but nothing
        // is written.
        if (!string.IsNullOrWhiteSpace(startupRequest.OutputPdfPath))
        {
            pdfService.Save(result, startupRequest.OutputPdfPath);
        }

        if (!string.IsNullOrWhiteSpace(startupRequest.OutputHtmlPath))
        {
            // Runs after the PDF save and is given the PDF path, which may be null or empty.
            htmlService.Save(result, startupRequest.OutputHtmlPath, startupRequest.OutputPdfPath);
        }
    }

    private sealed record StartupRequest(
        string? FilePath,
        string? ReportKey,
        bool AutoGenerate,
        bool Silent,
        bool Topmost,
        string? CompanyName,
        string? OutputHtmlPath,
        string? OutputPdfPath)
    {
        /// <summary>
        /// Switches match case-insensitively and in any order, unknown arguments are ignored, and a
        /// repeated switch keeps its last value. A value switch with nothing after it is skipped.
        /// One followed by a blank still uses up that blank token, because TryReadValue moves the
        /// index before it checks the value. For example, ["--file", " ", "--silent"] leaves
        /// FilePath null and sets Silent.
        /// </summary>
        public static StartupRequest Parse(IReadOnlyList<string> args)
        {
            string? filePath = null;
            string? reportKey = null;
            string? companyName = null;
            string? outputHtmlPath = null;
            string? outputPdfPath = null;
            var autoGenerate = false;
            var silent = false;
            var topmost = false;

            for (var i = 0; i < args.Count; i++)
            {
                var arg = args[i];
                if (arg.Equals("--auto", StringComparison.OrdinalIgnoreCase))
                {
                    autoGenerate = true;
                }
                else if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
                else if (arg.Equals("--topmost", StringComparison.OrdinalIgnoreCase))
                {
                    topmost = true;
                }
                else if (arg.Equals("run", StringComparison.OrdinalIgnoreCase) &&
                         i + 1 < args.Count &&
                         args[i + 1].Equals("topmost", StringComparison.OrdinalIgnoreCase))
                {
                    topmost = true;
                    i++;
                }
                else if (arg.Equals("--file", StringComparison.OrdinalIgnoreCase) && TryReadValue(args, ref i, out var value))
                {
                    filePath = value;
                }
                else if (arg.Equals("--report", StringComparison.OrdinalIgnoreCase) && TryReadValue(args, ref i, out value))
                {
                    reportKey = value;
                }
                else if (arg.Equals("--company-name", StringComparison.OrdinalIgnoreCase) && TryReadValue(args, ref i, out value))
                {
                    companyName = value;
                }
                else if (arg.Equals("--output-html", StringComparison.OrdinalIgnoreCase) && TryReadValue(args, ref i, out value))
                {
                    outputHtmlPath = value;
                }
                else if (arg.Equals("--output-pdf", StringComparison.OrdinalIgnoreCase) && TryReadValue(args, ref i, out value))
                {
                    outputPdfPath = value;
                }
            }

            return new StartupRequest(filePath, reportKey, autoGenerate, silent, topmost, companyName, outputHtmlPath, outputPdfPath);
        }

        /// <summary>
        /// Moves index onto the next token whenever one exists, even when it then returns false for
        /// a blank value.
        /// </summary>
        private static bool TryReadValue(IReadOnlyList<string> args, ref int index, out string value)
        {
            value = "";
            if (index + 1 >= args.Count)
            {
                return false;
            }

            value = args[++index];
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
