/*
 * Logs one exception and checks that it lands as indented JSON in one file and as a timestamped
 * line in another, that a null exception writes nothing, and that a second Initialize call adds no
 * unhandled-exception handler.
 */
using System.Reflection;
using PmsRuntimeDiagnostics;
using Xunit;

namespace PmsRuntimeDiagnostics.Tests;

public class RuntimeGlobalErrorHandlerTests
{
    [Fact]
    public void LogWritesOneRecordToBothFilesAndInitializeAttachesOnce()
    {
        // Both logs sit in the application base folder and are deleted first so only this run's
        // record is read.
        var jsonLog = Path.Combine(AppContext.BaseDirectory, "ErrorLog.txt");
        var messageLog = Path.Combine(AppContext.BaseDirectory, "ErrorLogMessage.txt");
        File.Delete(jsonLog);
        File.Delete(messageLog);

        RuntimeGlobalErrorHandler.Log(new InvalidOperationException("boom <1>"), "UnitTest.Context");

        var json = File.ReadAllText(jsonLog);
        var message = File.ReadAllText(messageLog);
        // The JSON timestamp must begin the text line, tying the two records together.
        var timestamp = System.Text.RegularExpressions.Regex.Match(json, "\"Timestamp\": \"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(timestamp);
        Assert.Contains("\"Context\": \"UnitTest.Context\"", json);
        Assert.Contains("\n  \"", json.Replace("\r", ""));
        Assert.StartsWith(timestamp + ": ", message);
        Assert.Contains(": UnitTest.Context: System.InvalidOperationException: boom <1>", message);

        RuntimeGlobalErrorHandler.Log(null, "ignored");
        Assert.Equal(json, File.ReadAllText(jsonLog));

        RuntimeGlobalErrorHandler.Initialize();
        var handlers = UnhandledHandlerCount();
        Assert.True(handlers > 0);
        RuntimeGlobalErrorHandler.Initialize();
        Assert.Equal(handlers, UnhandledHandlerCount());
    }

    /// <summary>
    /// Counts the handlers on AppDomain's private event field, trying two field names and giving 0
    /// if neither exists.
    /// </summary>
    private static int UnhandledHandlerCount()
    {
        var field = typeof(AppDomain).GetField("UnhandledException", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? typeof(AppDomain).GetField("_unhandledException", BindingFlags.Instance | BindingFlags.NonPublic);
        return (field?.GetValue(AppDomain.CurrentDomain) as Delegate)?.GetInvocationList().Length ?? 0;
    }
}
