using Microsoft.Data.Sqlite;

namespace PmsCustomTopmostDisplay.Production
{
    /// <summary>
    /// Record equality compares all three values, so equal keys with different labels are unequal.
    /// </summary>
    internal sealed record SaleReportMetric
    {
        public SaleReportMetric(string Key, string Label, bool DefaultEnabled)
        {
            this.Key = Key;
            this.Label = Label;
            this.DefaultEnabled = DefaultEnabled;
        }

        public string Key { get; init; }

        public string Label { get; init; }

        public bool DefaultEnabled { get; init; }

        /// <summary>
        /// Order matches the constructor for positional unpacking.
        /// </summary>
        public void Deconstruct(out string Key, out string Label, out bool DefaultEnabled)
        {
            Key = this.Key;
            Label = this.Label;
            DefaultEnabled = this.DefaultEnabled;
        }
    }
}
