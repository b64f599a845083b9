using PmsReportPrototype.Library;

namespace PmsReportPrototype.Reports;

/// <summary>
/// One handler for every headquarter-wise territory export (budget, target, contribution,
/// performance, profit, TSNC): the same dimension-and-measures sheet as the management reports,
/// with the territory dimensions the readers' analytics header markers name.
/// </summary>
public sealed class TerritoryAnalyticsReport : ManagementOverallReportBase
{
    public override string ReportName => "Territory Analytics";
    protected override string ReportTitle => "Territory Analytics";
    protected override string DimensionLabel => "Territory";
    protected override string[] DimensionCandidates =>
    [
        "HQtr", "HQtr Name", "Headqtr", "Head Qtr", "Headquarter", "Headquarter Name", "Territory", "Territory Name",
        "Area", "Area Name", "State", "State Name", "Product / HQtr", "Product", "Product Name"
    ];

    /// <summary>
    /// Every territory export's name or title says territory; none of them says "analytics".
    /// </summary>
    protected override bool NamesReport(string normalizedNameAndTitle) => normalizedNameAndTitle.Contains("TERRITORY");
}
