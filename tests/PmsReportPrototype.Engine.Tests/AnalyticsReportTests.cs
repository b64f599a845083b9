/*
 * Runs the report handlers on small CSV exports given as strings, through Exports.Generate and
 * Exports.Read. It checks the titles, metrics, section titles, chart kinds and tables that each
 * handler builds. A handler is reached by an explicit report key, by file name, or by its content
 * alone, and the tests expect the same result either way. An export with no data rows is expected
 * to throw InvalidOperationException.
 */
using System.Globalization;
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Engine.Tests;

public class AnalyticsReportTests
{
    /// <summary>
    /// The sheet has a title line, a header, two data rows, an empty row and a Grand Total row.
    /// Only East and West count as data, so the RSM count is 2.
    /// </summary>
    private const string Rsm = """
        Management Comparative-Overall Performance-RSM
        RSM,Target,Sale,Sample,Ach %
        East,1000,900,10,90
        West,500,600,5,120
        ,,,,
        Grand Total,1500,1500,15,100
        """;

    [Fact]
    public void AManagementExportByKeyOrByContentGivesItsMetricsAndSections()
    {
        var byKey = Exports.Generate<ManagementOverallRsmReport>("export.csv", Rsm, "Management_OverallPerformance_RSM");
        // Replacing the title line makes the handler recognise the sheet by its columns alone.
        var byContent = Exports.Generate<ManagementOverallRsmReport>("export.csv", Rsm.Replace("Management Comparative-Overall Performance-RSM", "Monthly sheet"));

        foreach (var result in new[] { byKey, byContent })
        {
            Assert.Equal("Management Overall Performance RSM Analytics", result.Title);
            // Worked numbers: Total Sale is 900 + 600 = 1,500. East's share is 900 / 1500 = 60.0%.
            // Achievement is 1500 sale over 1500 target = 100.0%.
            Assert.Equal(("2", "Rs 1,500", "East", "60.0%", "100.0%"),
                (result.Metric("RSM count"), result.Metric("Total Sale"), result.Metric("Top RSM"), result.Metric("Top RSM share"), result.Metric("Achievement")));
            Assert.Equal(["1. Sale by RSM", "2. Target vs Sale", "3. Measures side by side", "4. Full RSM table"], result.Sections.Select(section => section.Title));
            Assert.Equal([ChartKind.Bar, ChartKind.Pareto], result.Sections[0].Charts.Select(chart => chart.Kind));
            Assert.Equal(ChartKind.GroupedBar, result.Sections[1].Charts.Single().Kind);
            // The full table holds only the two RSM rows, without the empty row and the Grand
            // Total row.
            Assert.Equal(2, result.Sections[3].Table!.Rows.Count);
        }

        // Its own title wins over an earlier sibling that accepts the content, and a Month of dates
        // is no measure. The invariant culture writes those dates as "04/01/2025 00:00:00", whose
        // digits read as a number.
        var culture = CultureInfo.CurrentCulture;
        // CurrentCulture belongs to the test thread and is restored in finally, so later tests
        // keep their own culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var byTitle = Exports.Generate<ManagementCompByEntityAsmReport>("export.csv",
                "Management Comparative-Comp.By Entity-ASM\nASM,Month,Sale,Growth %\nRavi,Apr-2025,1000,11.12\nSunil,Apr-2025,500,6.5\n");
            // Month is left out of the last table's columns, even though its dates would print as
            // digits under this culture.
            Assert.Equal(["ASM", "Sale", "Growth %"], byTitle.Sections[^1].Table!.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AManagementExportWithoutDataRowsThrows()
    {
        // Only a header and a Total row, so no data row remains.
        var sheet = Exports.Read("Management_OverallPerformance_ASM.csv", "ASM,Target,Sale\nTotal,0,0\n");
        // Detection picks the ASM handler from this export even though it has no data rows; only
        // Generate then throws.
        var handler = new ReportEngine().Detect(sheet);

        Assert.IsType<ManagementOverallAsmReport>(handler);
        Assert.Throws<InvalidOperationException>(() => handler!.Generate(sheet));
    }

    [Fact]
    public void ATerritoryExportByKeyOrByContentGivesItsMetricsAndSections()
    {
        var byKey = Exports.Generate<TerritoryAnalyticsReport>("export.csv", HandlerTests.Territory, "Territory_Target_TargetAchievementHqtrWise");
        // The file name alone selects the territory handler, and its single row, Pune 10, gives Rs
        // 10.
        var byName = Exports.Generate<TerritoryAnalyticsReport>("Territory_Profit_BySaleExpense.csv", "Area,Value\nPune,10\n");
        var byContent = Exports.Generate<TerritoryAnalyticsReport>("export.csv", HandlerTests.Territory);

        Assert.Equal("Rs 10", byName.Metric("Total Value"));
        foreach (var result in new[] { byKey, byContent })
        {
            // Achievement is 1700 / 1800 = 94.4%.
            Assert.Equal(("2", "Rs 1,700", "Rs 1,800", "Rs 190", "94.4%"),
                (result.Metric("Territory count"), result.Metric("Total Sale"), result.Metric("Total Target"), result.Metric("Total Expense"), result.Metric("Achievement")));
            Assert.Equal(["1. Sale by Territory", "2. Target vs Sale", "3. Expense against Sale", "4. Measures side by side", "5. Full Territory table"],
                result.Sections.Select(section => section.Title));
            // Worked number: expense 190 over sale 1700 is 11.18%, shown as 11.2%.
            Assert.Contains("Expense is 11.2% of Sale.", result.Sections[2].Narrative);
        }
    }

    [Fact]
    public void ABillWiseSaleExportByKeyOrByContentGivesTotalBillsAndTopParty()
    {
        // With an explicit key, renaming the S.NO header doesn't stop the handler.
        var byKey = Exports.Generate<InventorySaleAllBillReport>("export.csv", HandlerTests.SaleBills.Replace("S.NO", "SERIAL"), "Sale_All_Bill");
        var byContent = Exports.Generate<InventorySaleAllBillReport>("export.csv", HandlerTests.SaleBills);

        foreach (var result in new[] { byKey, byContent })
        {
            // A 90.9% share of Rs 2,750 means Apollo's bills add up to Rs 2,500.
            Assert.Equal(("Rs 2,750", "3", "Apollo", "90.9%"),
                (result.Metric("Total sale"), result.Metric("Sale bills"), result.Metric("Top party"), result.Metric("Top party share")));
            Assert.Equal(4, result.Sections.Count);
        }

        // The only row is the TOTAL row, so there are no bills and Generate throws.
        Assert.Throws<InvalidOperationException>(() =>
            new InventorySaleAllBillReport().Generate(Exports.Read("bills.csv", "S.NO,BILL DATE,BILL NO,PARTY NAME,BILL AMT\n,,,TOTAL,0\n")));
    }
}
