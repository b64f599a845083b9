#nullable disable
namespace PmsCustomTopmostDisplay.Production
{
    /// <summary>
    /// The source Access database, its working copy, whether Prepare created or refreshed that copy,
    /// and the status text the panel shows.
    /// </summary>
    internal sealed record ProductionDatabaseContext(
        string SourceDatabasePath,
        string WorkingDatabasePath,
        bool WorkingCopyChanged,
        string Status);
}
