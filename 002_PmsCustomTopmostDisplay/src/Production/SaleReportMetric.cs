/*
 * Immutable record holding a sale report metric's key, label and default-enabled flag, compared by
 * value.
 */
namespace PmsCustomTopmostDisplay.Production
{
    internal sealed record SaleReportMetric(string Key, string Label, bool DefaultEnabled);
}
