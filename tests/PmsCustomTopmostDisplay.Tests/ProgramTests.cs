/*
 * Starts the built FlotingReportSystem.exe as a separate process and checks, through the memory
 * file, what it stored. This shows that copy B runs only if it was left open. A startup delay of 0
 * and an auto-close of 1 second let each run end by itself within the 30-second wait.
 */
using System.Diagnostics;
using PmsCustomTopmostDisplay.Memory;

namespace PmsCustomTopmostDisplay.Tests;

public class ProgramTests
{
    [Fact]
    public void CopyBStartsOnlyWhenItWasLeftOpen()
    {
        TestSupport.ResetMemory();
        Run("--copy", "B", "--startup-delay", "0", "--auto-close", "1", "Qty=5");
        // B was never marked open, so this run stores no settings for it.
        Assert.Null(new FlotingMemoryStore().ReadFlotingDisplaySettings("B"));

        new FlotingMemoryStore().WriteFlotingDisplayOpenState("B", true);
        Run("--copy", "B", "--startup-delay", "0", "--auto-close", "1", "Qty=5");
        Assert.Equal("Qty", new FlotingMemoryStore().ReadFlotingDisplaySettings("B")!.Values.Single().Label);
    }

    /// <summary>
    /// Starts the program beside the tests as the billing program does and waits for it to end.
    /// </summary>
    private static void Run(params string[] args)
    {
        // The arguments are joined with plain spaces and no quoting, so none of the values passed
        // here can contain a space.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FlotingReportSystem.exe"), string.Join(" ", args))
        {
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo)!;
        Assert.True(process.WaitForExit(30000));
    }
}
