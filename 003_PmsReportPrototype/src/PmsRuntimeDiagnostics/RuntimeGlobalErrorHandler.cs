/*
 * Logs exceptions for the whole process to two files in the application's base directory. One
 * holds indented JSON records, the other plain-text lines. Initialize subscribes once to unhandled
 * AppDomain exceptions and unobserved task exceptions and sends both to Log. Log writes under one
 * lock and swallows its own failures, so calling it never throws.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace PmsRuntimeDiagnostics;

public static class RuntimeGlobalErrorHandler
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Holds 0 until Initialize first runs, then 1.
    /// </summary>
    private static int _initialized;

    public static void Initialize()
    {
        // Exchange returns the old value, so only the first caller sees 0 and subscribes; later or
        // concurrent calls return here.
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += static (_, eventArgs) =>
        {
            // A thrown object that is not an Exception is not logged.
            if (eventArgs.ExceptionObject is Exception exception)
            {
                Log(exception, "AppDomain.UnhandledException");
            }
        };
        // The task exception is logged but not marked observed.
        TaskScheduler.UnobservedTaskException += static (_, eventArgs) =>
        {
            Log(eventArgs.Exception, "TaskScheduler.UnobservedTaskException");
        };
    }

    public static void Log(Exception exception, string context = "")
    {
        if (exception is null)
        {
            return;
        }

        try
        {
            // Local time, used for both records so they share one timestamp.
            var now = DateTime.Now;
            var appDirectory = AppContext.BaseDirectory;
            var errorLogFile = Path.Combine(appDirectory, "ErrorLog.txt");
            var messageLogFile = Path.Combine(appDirectory, "ErrorLogMessage.txt");
            var process = Process.GetCurrentProcess();
            var json = JsonSerializer.Serialize(new
            {
                dt = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                process = process.ProcessName,
                pid = Environment.ProcessId,
                context,
                exception = exception.ToString()
            }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            var message = $"{now:yyyy-MM-dd HH:mm:ss.fff}: {process.ProcessName}: {context}: {exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";

            // Keeps the two appends together so records from different threads in this process do
            // not interleave.
            lock (SyncRoot)
            {
                File.AppendAllText(errorLogFile, json + Environment.NewLine);
                File.AppendAllText(messageLogFile, message);
            }
        }
        catch
        {
            // Diagnostic logging must never block the app's fallback behavior.
        }
    }
}
