/*
 * Runs the helper executable with a command and its arguments, collects its standard output as
 * lines and turns them into a status text or display rows. Run never throws: a missing file, a
 * timeout, a nonzero exit code and an exception all come back as an Error text. Ping shows that
 * error or the first output line. BuildSaleInfo reads key=value lines and keeps only the enabled
 * catalog metrics.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PmsCustomTopmostDisplay.Production
{
    /// <summary>
    /// Talks to PmsDbHelper32.exe beside this program: the Access database engine is 32-bit, so the
    /// database is read in that helper process and the answers come back as text lines.
    /// </summary>
    internal sealed class DatabaseHelperClient
    {
        private const string HelperFileName = "PmsDbHelper32.exe";
        /// <summary>
        /// Used for both the exit wait and the output wait, so one call can wait up to about ten
        /// seconds.
        /// </summary>
        private const int TimeoutMs = 5000;

        /// <summary>
        /// The helper's one status line; a status that says what went wrong when it cannot run.
        /// </summary>
        public string Ping(string workingDatabasePath)
        {
            var result = Run("ping", workingDatabasePath);
            // The error comes first, then the first output line, then a fixed text when the helper
            // printed nothing.
            return result.Error ?? result.Lines.FirstOrDefault() ?? "Database helper gave no answer";
        }

        /// <summary>
        /// One row per enabled metric that the helper answers, with the catalog's label, in catalog
        /// order; no rows when the helper cannot run.
        /// </summary>
        public IReadOnlyList<CustomDisplayValue> BuildSaleInfo(string workingDatabasePath, CustomDisplayRequest request, ISet<string> enabledMetrics)
        {
            // Catalog order is kept, and with no enabled metric the helper is never started.
            var metrics = SaleReportMetricCatalog.Metrics.Where(metric => enabledMetrics.Contains(metric.Key)).ToList();
            if (metrics.Count == 0)
            {
                return Array.Empty<CustomDisplayValue>();
            }

            // Missing ids are sent as empty arguments so the argument positions stay fixed; metric
            // keys a and b are sent as "a,b".
            var result = Run("sale-info", workingDatabasePath, request.PartyId ?? "", request.ProductId ?? "", request.InvoiceNo ?? "",
                string.Join(",", metrics.Select(metric => metric.Key)));
            var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // On any error the output is ignored, including lines printed before a failing exit.
            foreach (var line in result.Error == null ? result.Lines : Array.Empty<string>())
            {
                var separator = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped. The split is at the first
                // '=', so "total = 1=2" gives key "total" and value "1=2", and a later repeat of a
                // key wins.
                if (separator > 0)
                {
                    answers[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            // A metric the helper did not answer gets no row.
            return metrics.Where(metric => answers.ContainsKey(metric.Key))
                .Select(metric => new CustomDisplayValue(metric.Label, answers[metric.Key]))
                .ToList();
        }

        private static HelperResult Run(params string[] arguments)
        {
            var helperPath = Path.Combine(AppContext.BaseDirectory, HelperFileName);
            if (!File.Exists(helperPath))
            {
                return new HelperResult(Array.Empty<string>(), "Database helper missing: " + HelperFileName);
            }

            try
            {
                var startInfo = new ProcessStartInfo(helperPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (var process = Process.Start(startInfo))
                {
                    // Output is read while the process is awaited, so a helper that fills its
                    // output pipe cannot stall before it exits.
                    var output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(TimeoutMs) || !output.Wait(TimeoutMs))
                    {
                        // Kill can fail when the process has just ended; the timeout result is
                        // returned either way.
                        try { process.Kill(); } catch { }
                        return new HelperResult(Array.Empty<string>(), "Database helper timed out");
                    }

                    // Splitting on both carriage return and line feed and dropping empty entries
                    // handles CRLF endings and blank lines.
                    var lines = output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    return process.ExitCode == 0
                        ? new HelperResult(lines, null)
                        : new HelperResult(lines, "Database helper failed: " + (lines.FirstOrDefault() ?? "exit code " + process.ExitCode));
                }
            }
            catch (Exception exception)
            {
                return new HelperResult(Array.Empty<string>(), "Database helper failed: " + exception.Message);
            }
        }

        /// <summary>
        /// A null Error means the helper ran and exited with code 0.
        /// </summary>
        private sealed record HelperResult(IReadOnlyList<string> Lines, string Error);
    }
}
