/*
 * Attaches handlers for unhandled AppDomain exceptions and unobserved task exceptions, and routes
 * both into Log. Log appends each exception to two files in the application base directory: an
 * indented JSON record, and a plain-text line followed by the full exception text. A shared lock
 * orders the writes, and any failure while logging is swallowed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PmsRuntimeDiagnostics;

/// <summary>
/// Writes error records to ErrorLog.txt and ErrorLogMessage.txt.
/// </summary>
public static class RuntimeGlobalErrorHandler
{
    /// <summary>
    /// Held across both appends so one record's JSON and text entries are written before another
    /// thread's entries.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static int _initialized;

    public static void Initialize()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and the handlers
        // are attached once, even under concurrent calls.
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not logged.
            if (eventArgs.ExceptionObject is Exception exception)
            {
                Log(exception, "AppDomain.UnhandledException");
            }
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            Log(eventArgs.Exception, "TaskScheduler.UnobservedTaskException");
        };
    }

    public static void Log(Exception? exception, string context = "")
    {
        if (exception is null)
        {
            return;
        }

        try
        {
            // Captured once so the JSON record and the text line carry the same timestamp.
            DateTime now = DateTime.Now;
            string baseDirectory = AppContext.BaseDirectory;
            string jsonLogPath = Path.Combine(baseDirectory, "ErrorLog.txt");
            string messageLogPath = Path.Combine(baseDirectory, "ErrorLogMessage.txt");
            Process currentProcess = Process.GetCurrentProcess();

            var record = new
            {
                Timestamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                ProcessName = currentProcess.ProcessName,
                ProcessId = Environment.ProcessId,
                Context = context,
                Exception = exception.ToString()
            };

            string json = JsonSerializer.Serialize(record, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            string message =
                $"{now:yyyy-MM-dd HH:mm:ss.fff}: {currentProcess.ProcessName}: {context}: {exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";

            lock (SyncRoot)
            {
                File.AppendAllText(jsonLogPath, json + Environment.NewLine);
                File.AppendAllText(messageLogPath, message);
            }
        }
        catch
        {
            // Exception logging must never create a second failure path.
        }
    }
}
