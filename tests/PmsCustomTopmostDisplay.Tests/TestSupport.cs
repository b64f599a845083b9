global using Xunit;
using PmsCustomTopmostDisplay;

// Every test shares the one memory file beside the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PmsCustomTopmostDisplay.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Starts a test from an empty memory, as on a new machine.
    /// </summary>
    public static void ResetMemory()
    {
        // Pooled connections would keep writing to the deleted file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(AppContext.BaseDirectory, "FlotingMemory.db"));
    }

    public static CustomDisplayRequest Parse(params string[] args) => CustomDisplayRequest.Parse(args);

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "floting-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
}
