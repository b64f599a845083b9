/*
 * Trigger's body is empty, so the calls made from ProductionDatabaseService have no effect.
 */
#nullable disable
using PmsCustomTopmostDisplay.Memory;

namespace PmsCustomTopmostDisplay.Production
{
    internal static class SupportFetcherFallback
    {
        public static void Trigger(string jobId, string installPath = null)
        {
        }
    }
}
