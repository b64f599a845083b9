/*
 * Turns an Excel sheet of bill-level salesman outstanding data into a report of metrics, charts
 * and tables. CanHandle accepts a sheet by its normalized title or by four normalized headers.
 * Generate then calls LoadRows, which keeps only dated, numbered, non-total rows sorted by bill
 * date, and every builder works from that list. Gross, cash, cheque and due totals are summed once
 * in Generate and passed to the collection table, while the charts and the route table regroup or
 * resum the rows themselves. An empty row list short-circuits to a fixed placeholder report.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class InventorySalesmanOutstandingReport : IReportHandler
{
    public string ReportName => "Inventory Salesman Outstanding";

    /// <summary>
    /// Either test alone is enough. The header test needs all four normalized names together, so a
    /// sheet with a bill number but no due column is rejected unless its title matches.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var title = JalvanoReportHelpers.Normalize(sheet.Title);
        var headerSet = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        var hasOutstandingColumns = headerSet.Contains("BILLNO")
                                    && headerSet.Contains("BILLDATE")
                                    && headerSet.Contains("PARTYSALESMANROUTE")
                                    && headerSet.Contains("DUE");
        return title.Contains("SALESMANWISESUMMARY") || hasOutstandingColumns;
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
        {
            // This return must come before the route grouping, because First() throws on an empty
            // sequence.
            return EmptyReport(sheet);
        }

        var gross = rows.Sum(r => r.Gross);
        var cash = rows.Sum(r => r.Cash);
        var cheque = rows.Sum(r => r.Cheque);
        var due = rows.Sum(r => r.Due);
        // Grouping ignores case, so "North" and "NORTH" form one group keyed by whichever spelling
        // appears first in the date-sorted rows. OrderByDescending is stable, so a tie on due goes
        // to the group seen first.
        var topRoute = rows.GroupBy(r => r.PartySalesmanRoute, StringComparer.OrdinalIgnoreCase)
            .Select(g => new RouteSummary(g.Key, g.Count(), g.Sum(r => r.Gross), g.Sum(r => r.Due)))
            .OrderByDescending(s => s.Due)
            .First();

        // The route count uses the same case-insensitive comparer as the grouping, so it always
        // equals the number of groups in the route table.
        var metrics = new List<ReportMetric>
        {
            new("Total due", JalvanoReportHelpers.Inr(due)),
            new("Total gross", JalvanoReportHelpers.Inr(gross)),
            new("Cash collected", JalvanoReportHelpers.Inr(cash)),
            new("CH/DD collected", JalvanoReportHelpers.Inr(cheque)),
            new("Bills", rows.Count.ToString(CultureInfo.InvariantCulture)),
            new("Routes / salesman", rows.Select(r => r.PartySalesmanRoute).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(CultureInfo.InvariantCulture)),
            new("Top due route", topRoute.Name),
            new("Due rate", JalvanoReportHelpers.Percent(due, gross))
        };

        return new ReportResult
        {
            Title = "Salesman Outstanding Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} bills",
            Metrics = metrics,
            Sections =
            [
                new ReportSection
                {
                    // The narrative reuses topRoute, so it names the same route as the "Top due
                    // route" metric.
                    Title = "1. Route / salesman due",
                    Narrative = $"{topRoute.Name} has the highest due amount at {JalvanoReportHelpers.Inr(topRoute.Due)}.",
                    Charts = [BuildDueChart(rows)],
                    Table = BuildRouteTable(rows)
                },
                new ReportSection
                {
                    Title = "2. Collection mix",
                    Narrative = $"Due is {JalvanoReportHelpers.Percent(due, gross)} of gross.",
                    Charts = [BuildCollectionChart(rows)],
                    Table = BuildCollectionTable(gross, cash, cheque, due)
                },
                new ReportSection
                {
                    Title = "3. Largest due bills",
                    Narrative = "Bills ranked by due amount.",
                    Charts = [BuildTopBillsChart(rows)],
                    Table = BuildTopBillsTable(rows)
                },
                new ReportSection
                {
                    Title = "4. Statistical outlier bills",
                    Narrative = "Outlier bills are detected using the IQR rule on due amount.",
                    Table = BuildOutlierTable(rows)
                }
            ]
        };
    }

    /// <summary>
    /// The report name is written out here because this static method cannot read the instance
    /// ReportName property.
    /// </summary>
    private static ReportResult EmptyReport(ExcelSheet sheet)
    {
        return new ReportResult
        {
            Title = "Salesman Outstanding Analysis",
            ReportName = "Inventory Salesman Outstanding",
            PeriodText = $"{sheet.Title} | No salesman outstanding rows found.",
            Metrics =
            [
                new ReportMetric("Bills", "0"),
                new ReportMetric("Total due", JalvanoReportHelpers.Inr(0m))
            ],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. No data",
                    Narrative = "This export currently contains only the title/header rows. Once bill rows are present, this report will show due by salesman/route, collection mix, largest due bills, and outliers."
                }
            ]
        };
    }

    /// <summary>
    /// A row is skipped if its bill date does not parse, its bill number is blank, or its
    /// normalized bill number contains TOTAL, which drops subtotal and grand-total lines. A blank
    /// route becomes "Unassigned", and any missing numeric column reads as zero.
    /// </summary>
    private static List<SalesmanOutstandingRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<SalesmanOutstandingRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var billNo = ReadText(row, "BILL NO");
            var date = ReadDate(row, "BILL DATE");
            var route = ReadText(row, "PARTY / SALESMAN / ROUTE");

            if (!date.HasValue || string.IsNullOrWhiteSpace(billNo) || JalvanoReportHelpers.Normalize(billNo).Contains("TOTAL"))
            {
                continue;
            }

            rows.Add(new SalesmanOutstandingRow(
                BillNo: billNo,
                BillDate: date.Value,
                PartySalesmanRoute: string.IsNullOrWhiteSpace(route) ? "Unassigned" : route,
                City: ReadText(row, "CITY"),
                Gross: ReadNumber(row, "GROSS"),
                Cash: ReadNumber(row, "CASH"),
                Cheque: ReadNumber(row, "CH/DD"),
                Due: ReadNumber(row, "DUE"),
                ProductCount: ReadNumber(row, "N PROD"),
                Weight: ReadNumber(row, "WEIGHT")));
        }

        // OrderBy is stable, so bills on the same date keep their sheet order. That order decides
        // group key spelling and tie-breaks later.
        return rows.OrderBy(r => r.BillDate).ToList();
    }

    private static string ReadText(DataRow row, string columnName)
    {
        // A missing column or a null cell both yield an empty string, so callers never see null.
        return row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";
    }

    private static decimal ReadNumber(DataRow row, string columnName)
    {
        // A missing column gives zero. Otherwise the helper is given the column's ordinal rather
        // than its name.
        return row.Table.Columns.Contains(columnName)
            ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName]!.Ordinal)
            : 0m;
    }

    private static DateTime? ReadDate(DataRow row, string columnName)
    {
        // A missing column passes an empty string to the parser. A null result makes LoadRows skip
        // the row.
        return JalvanoReportHelpers.ParseHeaderDate(ReadText(row, columnName));
    }

    /// <summary>
    /// Only the 12 groups with the highest summed due are charted, so the chart can show fewer
    /// routes than the route table, which lists every group.
    /// </summary>
    private static ReportChart BuildDueChart(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        return new ReportChart
        {
            Title = "Due by route / salesman",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries(
                    "Due",
                    "#2E5E8C",
                    rows.GroupBy(r => r.PartySalesmanRoute, StringComparer.OrdinalIgnoreCase)
                        .OrderByDescending(g => g.Sum(r => r.Due))
                        .Take(12)
                        .Select(g => new ReportPoint(ShortLabel(g.Key), g.Sum(r => r.Due)))
                        .ToList())
            ]
        };
    }

    private static DataTable BuildRouteTable(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        // The average due is the group's due divided by its bill count, which is at least 1, so
        // there is no division by zero. For example, three bills with due 900 in total give 300.
        var table = JalvanoReportHelpers.CreateTable("Route / Salesman", "Bills", "Gross", "Due", "Due Rate", "Average Due");
        foreach (var group in rows.GroupBy(r => r.PartySalesmanRoute, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Sum(r => r.Due)))
        {
            var gross = group.Sum(r => r.Gross);
            var due = group.Sum(r => r.Due);
            table.Rows.Add(group.Key, group.Count(), JalvanoReportHelpers.Inr(gross), JalvanoReportHelpers.Inr(due), JalvanoReportHelpers.Percent(due, gross), JalvanoReportHelpers.Inr(due / group.Count()));
        }
        return table;
    }

    /// <summary>
    /// The slices are summed again from the rows rather than taken from Generate's totals. They
    /// cover cash, CH/DD and due but not gross.
    /// </summary>
    private static ReportChart BuildCollectionChart(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        return new ReportChart
        {
            Title = "Collection mix",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries(
                    "Collection",
                    "#2E5E8C",
                    [
                        new ReportPoint("Cash", rows.Sum(r => r.Cash)),
                        new ReportPoint("CH/DD", rows.Sum(r => r.Cheque)),
                        new ReportPoint("Due", rows.Sum(r => r.Due))
                    ])
            ]
        };
    }

    private static DataTable BuildCollectionTable(decimal gross, decimal cash, decimal cheque, decimal due)
    {
        var table = JalvanoReportHelpers.CreateTable("Metric", "Amount", "Share of Gross");
        // Gross is fixed at 100.0% instead of going through Percent, so this row shows 100.0% even
        // when gross is zero.
        table.Rows.Add("Gross", JalvanoReportHelpers.Inr(gross), "100.0%");
        table.Rows.Add("Cash", JalvanoReportHelpers.Inr(cash), JalvanoReportHelpers.Percent(cash, gross));
        table.Rows.Add("CH/DD", JalvanoReportHelpers.Inr(cheque), JalvanoReportHelpers.Percent(cheque, gross));
        table.Rows.Add("Due", JalvanoReportHelpers.Inr(due), JalvanoReportHelpers.Percent(due, gross));
        return table;
    }

    private static ReportChart BuildTopBillsChart(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        return new ReportChart
        {
            Title = "Largest due bills",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries(
                    "Due",
                    "#C8643C",
                    rows.OrderByDescending(r => r.Due).Take(12).Select(r => new ReportPoint(ShortLabel(r.BillNo), r.Due)).ToList())
            ]
        };
    }

    private static DataTable BuildTopBillsTable(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        // This table lists up to 15 bills, while the matching chart shows 12.
        var table = JalvanoReportHelpers.CreateTable("Rank", "Bill No", "Bill Date", "Route / Salesman", "City", "Gross", "Due");
        var rank = 1;
        foreach (var row in rows.OrderByDescending(r => r.Due).Take(15))
        {
            // Rank starts at 1. The date uses the current culture's month abbreviation because no
            // culture is passed.
            table.Rows.Add(rank, row.BillNo, row.BillDate.ToString("dd MMM yyyy"), row.PartySalesmanRoute, row.City, JalvanoReportHelpers.Inr(row.Gross), JalvanoReportHelpers.Inr(row.Due));
            rank++;
        }
        return table;
    }

    private static DataTable BuildOutlierTable(IReadOnlyList<SalesmanOutstandingRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Bill No", "Route / Salesman", "Due", "Signal");
        // Only positive dues set the quartiles. Every row, including those with zero due, is then
        // tested against the fence.
        var dues = rows.Select(r => r.Due).Where(v => v > 0).Order().ToList();
        // Fewer than four positive dues give a single placeholder row instead of quartiles.
        if (dues.Count < 4)
        {
            table.Rows.Add("N/A", "", "Not enough data", "");
            return table;
        }

        // The halves leave out the middle value when the count is odd. For example, with
        // 10,20,30,40,50,60,200 the lower half is 10,20,30 (q1 20) and the upper half is 50,60,200
        // (q3 60). The IQR is then 40, the fence is 60+60=120, and only 200 is flagged.
        var lower = dues.Take(dues.Count / 2).ToList();
        var upper = dues.Skip((dues.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lower);
        var q3 = JalvanoReportHelpers.Median(upper);
        // Only the high fence is computed, so unusually small dues are never reported.
        var highFence = q3 + 1.5m * (q3 - q1);

        foreach (var row in rows.Where(r => r.Due > highFence).OrderByDescending(r => r.Due))
        {
            table.Rows.Add(row.BillNo, row.PartySalesmanRoute, JalvanoReportHelpers.Inr(row.Due), "High due outlier");
        }

        // The placeholder row keeps the table non-empty when no due exceeds the fence.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "No high due outliers detected", "");
        }

        return table;
    }

    private static string ShortLabel(string value)
    {
        // Longer values are cut to their first 18 characters, so two names sharing that prefix get
        // identical labels.
        return value.Length <= 18 ? value : value[..18];
    }

    /// <summary>
    /// Holds one kept bill with all amounts as decimal. Missing amount columns arrive here as zero.
    /// </summary>
    private sealed record SalesmanOutstandingRow(
        string BillNo,
        DateTime BillDate,
        string PartySalesmanRoute,
        string City,
        decimal Gross,
        decimal Cash,
        decimal Cheque,
        decimal Due,
        decimal ProductCount,
        decimal Weight);

    /// <summary>
    /// Summarizes one route group. Generate uses it only to pick the top-due route and its due for
    /// the narrative.
    /// </summary>
    private sealed record RouteSummary(string Name, int BillCount, decimal Gross, decimal Due);
}
