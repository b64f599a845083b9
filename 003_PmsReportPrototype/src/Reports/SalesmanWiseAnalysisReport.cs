/*
 * Recognizes a salesman-wise analysis spreadsheet and turns it into a seven-section report of
 * headline metrics, charts and tables. Generate first calls LoadModel, which walks the sheet rows
 * once and tracks the current salesman from heading rows. It sorts each row into dated daily rows,
 * per-salesman total rows or an optional grand total row. Every section builder then reads that
 * one model, with missing salesman totals rebuilt from daily rows and a missing grand total summed
 * from the salesman totals. Numbers are read by fixed column position after the first column, so
 * the sheet's column order is part of the contract.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// Report handler that the engine can ask whether it recognizes a sheet (CanHandle) and then ask to
/// build the report (Generate); it keeps no state between calls.
/// </summary>
public sealed class SalesmanWiseAnalysisReport : IReportHandler
{
    public string ReportName => "Salesman Wise Analysis";

    /// <summary>
    /// Matches on the file name plus title, or on the header row, with both compared in the
    /// helper's normalized form, which is why the literals below are written that way.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var normalizedText = JalvanoReportHelpers.Normalize($"{sheet.FileName} {sheet.Title}");
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // && binds tighter than ||, so either name phrase alone is enough, while the header route
        // needs all five headers present together.
        return normalizedText.Contains("SALESMANWISEANALYSISREPORT")
            || normalizedText.Contains("SALESPERSONANALYSISREPORT")
            || headers.Contains("DATESALESMAN") && headers.Contains("NOOFBILLS") && headers.Contains("NOOFPARTY") && headers.Contains("NETVALUE") && headers.Contains("GROSS");
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var model = LoadModel(sheet);
        // Because LoadModel rebuilds salesman totals whenever daily rows exist, this in practice
        // fails only when no dated row was found under a salesman heading; it also keeps the
        // First() calls below from throwing on empty input.
        if (model.DailyRows.Count == 0 || model.SalesmanTotals.Count == 0)
        {
            throw new InvalidOperationException("No salesman-wise analysis rows found.");
        }

        // The exported grand total row wins when present; otherwise the salesman totals are
        // summed, so headline metrics still appear for sheets without one.
        var grandTotal = model.GrandTotal ?? SumRows("Computed Grand Total", model.SalesmanTotals);
        // Salesman totals arrive already sorted by net value descending, and the sort is stable,
        // so on a tie the earlier salesman is chosen.
        var topSalesman = model.SalesmanTotals.OrderByDescending(row => row.NetValue).First();
        // Groups daily rows across all salesmen, so the top date is the day with the highest
        // combined net; for example, rows of 500 and 300 on one day beat a single 700 on another.
        var topDate = model.DailyRows.GroupBy(row => row.Date).OrderByDescending(group => group.Sum(row => row.NetValue)).First();
        // Both ratios fall back to 0 when the grand total sales value is zero, because SafeDivide
        // is used.
        var discountRatio = SafeDivide(grandTotal.TotalDiscount, grandTotal.SalesValue);
        var realizationRatio = SafeDivide(grandTotal.NetValue, grandTotal.SalesValue);

        return new ReportResult
        {
            Title = "Salesman Wise Analysis Report",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {model.SalesmanTotals.Count} salesmen | {model.DailyRows.Count} date rows",
            Metrics =
            [
                new ReportMetric("Bills", FormatQuantity(grandTotal.Bills)),
                new ReportMetric("Parties", FormatQuantity(grandTotal.Parties)),
                new ReportMetric("Total qty", FormatQuantity(grandTotal.TotalQuantity)),
                new ReportMetric("Sales value", JalvanoReportHelpers.Inr(grandTotal.SalesValue)),
                new ReportMetric("Net value", JalvanoReportHelpers.Inr(grandTotal.NetValue)),
                new ReportMetric("Gross", JalvanoReportHelpers.Inr(grandTotal.Gross)),
                new ReportMetric("Discount rate", Percent(discountRatio)),
                new ReportMetric("Top salesman", topSalesman.Salesman)
            ],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. Salesman performance",
                    Narrative = $"{topSalesman.Salesman} contributes {JalvanoReportHelpers.Percent(topSalesman.NetValue, grandTotal.NetValue)} of net value.",
                    Charts =
                    [
                        BuildSalesmanValueChart(model.SalesmanTotals),
                        BuildSalesmanShareChart(model.SalesmanTotals)
                    ],
                    Table = BuildSalesmanPerformanceTable(model.SalesmanTotals, grandTotal)
                },
                new ReportSection
                {
                    Title = "2. Date-wise trend",
                    Narrative = $"Highest net value date is {topDate.Key:dd MMM yyyy} with {JalvanoReportHelpers.Inr(topDate.Sum(row => row.NetValue))}.",
                    Charts =
                    [
                        BuildDateTrendChart(model.DailyRows),
                        BuildDailyQuantityChart(model.DailyRows)
                    ],
                    Table = BuildDateTrendTable(model.DailyRows)
                },
                new ReportSection
                {
                    Title = "3. Bill and party productivity",
                    Narrative = $"Average net value per bill is {JalvanoReportHelpers.Inr(SafeDivide(grandTotal.NetValue, grandTotal.Bills))}.",
                    Charts =
                    [
                        BuildProductivityChart(model.SalesmanTotals)
                    ],
                    Table = BuildProductivityTable(model.SalesmanTotals)
                },
                new ReportSection
                {
                    Title = "4. Product coverage",
                    Narrative = "Compares product spread and unique product coverage by salesman.",
                    Charts =
                    [
                        BuildProductCoverageChart(model.SalesmanTotals)
                    ],
                    Table = BuildProductCoverageTable(model.SalesmanTotals)
                },
                new ReportSection
                {
                    Title = "5. Discount and realization",
                    Narrative = $"Overall discount rate is {Percent(discountRatio)} and net realization is {Percent(realizationRatio)}.",
                    Charts =
                    [
                        BuildDiscountChart(model.SalesmanTotals),
                        BuildRealizationChart(model.SalesmanTotals)
                    ],
                    Table = BuildDiscountTable(model.SalesmanTotals)
                },
                new ReportSection
                {
                    Title = "6. Risk flags",
                    Narrative = "Highlights high discount, weak realization, low productivity, or low product spread.",
                    Table = BuildRiskTable(model.SalesmanTotals)
                },
                new ReportSection
                {
                    Title = "7. Reconciliation checks",
                    Narrative = "Validates date rows, salesman totals, and grand total values.",
                    Table = BuildReconciliationTable(model)
                }
            ]
        };
    }

    /// <summary>
    /// Single pass over the sheet as a small state machine: blank first cells are skipped, "grand
    /// total" rows set the grand total, other "total" rows close the current salesman, date rows
    /// become daily rows for the current salesman, and any other text starts a new salesman.
    /// </summary>
    private static AnalysisModel LoadModel(ExcelSheet sheet)
    {
        var dailyRows = new List<AnalysisRow>();
        var salesmanTotals = new List<AnalysisRow>();
        AnalysisRow? grandTotal = null;
        // Starts empty, so date or total rows that appear before the first salesman heading are
        // discarded.
        var currentSalesman = "";

        foreach (DataRow row in sheet.Table.Rows)
        {
            // Column 0 carries a date, a salesman name or a total label, and that one cell decides
            // how the whole row is read.
            var firstValue = JalvanoReportHelpers.ReadText(row, IndexDate);
            var normalized = JalvanoReportHelpers.Normalize(firstValue);

            if (string.IsNullOrWhiteSpace(firstValue))
            {
                continue;
            }

            // Must be tested before the plain TOTAL check because GRANDTOTAL also contains TOTAL;
            // if several such rows exist, the last one read is kept.
            if (normalized.Contains("GRANDTOTAL"))
            {
                grandTotal = ReadAnalysisRow(row, "Grand Total", null, true);
                continue;
            }

            // The current salesman is not cleared here, so a second total row under the same
            // heading adds a second entry for that salesman.
            if (normalized.Contains("TOTAL"))
            {
                if (!string.IsNullOrWhiteSpace(currentSalesman))
                {
                    salesmanTotals.Add(ReadAnalysisRow(row, currentSalesman, null, true));
                }

                continue;
            }

            // Only text that the helper parses as a date counts as a daily row; everything else
            // that reaches the assignment below is treated as a salesman name.
            var parsedDate = JalvanoReportHelpers.ParseHeaderDate(firstValue);
            if (parsedDate is not null)
            {
                if (!string.IsNullOrWhiteSpace(currentSalesman))
                {
                    dailyRows.Add(ReadAnalysisRow(row, currentSalesman, parsedDate.Value, false));
                }

                continue;
            }

            // Any other nonblank text, whatever it says, becomes the owner of the following date
            // and total rows.
            currentSalesman = firstValue;
        }

        // Fallback for sheets without per-salesman total rows: totals are rebuilt by summing each
        // salesman's daily rows.
        if (salesmanTotals.Count == 0 && dailyRows.Count > 0)
        {
            salesmanTotals = dailyRows
                .GroupBy(row => row.Salesman)
                .Select(group => SumRows(group.Key, group))
                .OrderByDescending(row => row.NetValue)
                .ToList();
        }

        // Daily rows are ordered by date then salesman; totals are ordered by net value
        // descending, which later "top salesman" picks and table orders depend on.
        return new AnalysisModel(
            dailyRows.OrderBy(row => row.Date).ThenBy(row => row.Salesman).ToList(),
            salesmanTotals.OrderByDescending(row => row.NetValue).ToList(),
            grandTotal);
    }

    /// <summary>
    /// Reads the 20 numeric columns at positions 1 to 20 in the record's parameter order, so column
    /// 9 is SalesValue, 15 NetValue and 20 Gross; an extra or missing sheet column shifts every
    /// value after it.
    /// </summary>
    private static AnalysisRow ReadAnalysisRow(DataRow row, string salesman, DateTime? date, bool isTotal) => new(
        salesman,
        date,
        isTotal,
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 1),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 2),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 3),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 4),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 5),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 6),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 7),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 8),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 9),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 10),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 11),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 12),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 13),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 14),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 15),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 16),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 17),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 18),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 19),
        JalvanoReportHelpers.ReadNumber(row, IndexDate + 20));

    /// <summary>
    /// Adds up every numeric field into a row with no date and IsTotal set; an empty input gives
    /// all zeros. The list is built once so the source is not enumerated again for each of the 20
    /// sums.
    /// </summary>
    private static AnalysisRow SumRows(string salesman, IEnumerable<AnalysisRow> rows)
    {
        var materialized = rows.ToList();
        return new AnalysisRow(
            salesman,
            null,
            true,
            materialized.Sum(row => row.Bills),
            materialized.Sum(row => row.Parties),
            materialized.Sum(row => row.Quantity),
            materialized.Sum(row => row.Free),
            materialized.Sum(row => row.Rpl),
            materialized.Sum(row => row.TotalQuantity),
            materialized.Sum(row => row.ProductCount),
            materialized.Sum(row => row.UniqueProductCount),
            materialized.Sum(row => row.SalesValue),
            materialized.Sum(row => row.Disc1),
            materialized.Sum(row => row.Disc2),
            materialized.Sum(row => row.Disc3),
            materialized.Sum(row => row.Disc4),
            materialized.Sum(row => row.DiscRs),
            materialized.Sum(row => row.NetValue),
            materialized.Sum(row => row.TaxAmount),
            materialized.Sum(row => row.CashDiscount),
            materialized.Sum(row => row.OtherAdjustment),
            materialized.Sum(row => row.Rounded),
            materialized.Sum(row => row.Gross));
    }

    /// <summary>
    /// Labels are cut to 18 characters by ShortLabel, so two salesmen sharing the same first 18
    /// characters show the same label.
    /// </summary>
    private static ReportChart BuildSalesmanValueChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Salesman sales, net, gross",
        Kind = ChartKind.GroupedBar,
        Series =
        [
            new ReportSeries("Sales", "#2E5E8C", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.SalesValue)).ToList()),
            new ReportSeries("Net", "#3C8C5E", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.NetValue)).ToList()),
            new ReportSeries("Gross", "#C9A227", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.Gross)).ToList())
        ]
    };

    /// <summary>
    /// Only salesmen with positive net value appear, because a pie slice cannot show zero or
    /// negative amounts.
    /// </summary>
    private static ReportChart BuildSalesmanShareChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Salesman net value share",
        Kind = ChartKind.Pie,
        Series =
        [
            new ReportSeries("Net", "#3C8C5E", rows
                .Where(row => row.NetValue > 0)
                .Select(row => new ReportPoint(ShortLabel(row.Salesman), row.NetValue))
                .ToList())
        ]
    };

    /// <summary>
    /// Net share is each salesman's net against the grand total passed in, which may be exported or
    /// computed.
    /// </summary>
    private static DataTable BuildSalesmanPerformanceTable(IReadOnlyList<AnalysisRow> rows, AnalysisRow totals)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Bills", "Parties", "Qty", "Sales", "Net", "Gross", "Net Share");
        foreach (var row in rows.OrderByDescending(row => row.NetValue))
        {
            table.Rows.Add(
                row.Salesman,
                FormatQuantity(row.Bills),
                FormatQuantity(row.Parties),
                FormatQuantity(row.TotalQuantity),
                JalvanoReportHelpers.Inr(row.SalesValue),
                JalvanoReportHelpers.Inr(row.NetValue),
                JalvanoReportHelpers.Inr(row.Gross),
                JalvanoReportHelpers.Percent(row.NetValue, totals.NetValue));
        }

        return table;
    }

    /// <summary>
    /// Date! holds because LoadModel only builds daily rows with a parsed date; net values of all
    /// salesmen on the same day are added into one point.
    /// </summary>
    private static ReportChart BuildDateTrendChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Daily net value trend",
        Kind = ChartKind.Line,
        Series =
        [
            new ReportSeries("Net", "#2E5E8C", rows
                .GroupBy(row => row.Date!.Value)
                .OrderBy(group => group.Key)
                .Select(group => new ReportPoint(group.Key.ToString("dd MMM", CultureInfo.InvariantCulture), group.Sum(row => row.NetValue)))
                .ToList())
        ]
    };

    /// <summary>
    /// Uses the same day grouping and ordering as the trend chart, so the two charts line up point
    /// for point.
    /// </summary>
    private static ReportChart BuildDailyQuantityChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Daily quantity movement",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries("Qty", "#9C6FB0", rows
                .GroupBy(row => row.Date!.Value)
                .OrderBy(group => group.Key)
                .Select(group => new ReportPoint(group.Key.ToString("dd MMM", CultureInfo.InvariantCulture), group.Sum(row => row.TotalQuantity)))
                .ToList())
        ]
    };

    /// <summary>
    /// The Salesmen column counts distinct names on that date, not rows, so duplicate rows for one
    /// salesman count once.
    /// </summary>
    private static DataTable BuildDateTrendTable(IReadOnlyList<AnalysisRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Salesmen", "Bills", "Parties", "Qty", "Sales", "Net", "Gross");
        foreach (var group in rows.GroupBy(row => row.Date!.Value).OrderBy(group => group.Key))
        {
            table.Rows.Add(
                group.Key.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                group.Select(row => row.Salesman).Distinct().Count().ToString(CultureInfo.InvariantCulture),
                FormatQuantity(group.Sum(row => row.Bills)),
                FormatQuantity(group.Sum(row => row.Parties)),
                FormatQuantity(group.Sum(row => row.TotalQuantity)),
                JalvanoReportHelpers.Inr(group.Sum(row => row.SalesValue)),
                JalvanoReportHelpers.Inr(group.Sum(row => row.NetValue)),
                JalvanoReportHelpers.Inr(group.Sum(row => row.Gross)));
        }

        return table;
    }

    /// <summary>
    /// Sorted by net per bill; a salesman with zero bills gets 0 from SafeDivide and sorts last
    /// unless values are negative.
    /// </summary>
    private static ReportChart BuildProductivityChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Net value per bill",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries("Net / Bill", "#C8643C", rows
                .OrderByDescending(row => SafeDivide(row.NetValue, row.Bills))
                .Select(row => new ReportPoint(ShortLabel(row.Salesman), SafeDivide(row.NetValue, row.Bills)))
                .ToList())
        ]
    };

    /// <summary>
    /// Each ratio uses SafeDivide; for example, net 50,000 over 25 bills gives 2,000 per bill, and
    /// 25 bills over 10 parties gives 2.5 bills per party.
    /// </summary>
    private static DataTable BuildProductivityTable(IReadOnlyList<AnalysisRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Bills", "Parties", "Net / Bill", "Net / Party", "Qty / Bill", "Bills / Party");
        foreach (var row in rows.OrderByDescending(row => SafeDivide(row.NetValue, row.Bills)))
        {
            table.Rows.Add(
                row.Salesman,
                FormatQuantity(row.Bills),
                FormatQuantity(row.Parties),
                JalvanoReportHelpers.Inr(SafeDivide(row.NetValue, row.Bills)),
                JalvanoReportHelpers.Inr(SafeDivide(row.NetValue, row.Parties)),
                FormatQuantity(SafeDivide(row.TotalQuantity, row.Bills)),
                FormatQuantity(SafeDivide(row.Bills, row.Parties)));
        }

        return table;
    }

    private static ReportChart BuildProductCoverageChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Product coverage by salesman",
        Kind = ChartKind.GroupedBar,
        Series =
        [
            new ReportSeries("Products", "#2E5E8C", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.ProductCount)).ToList()),
            new ReportSeries("Unique Products", "#3C8C5E", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.UniqueProductCount)).ToList())
        ]
    };

    /// <summary>
    /// Unique / Products is shown as a percent; for example, 30 unique out of 120 products gives
    /// 25.0%.
    /// </summary>
    private static DataTable BuildProductCoverageTable(IReadOnlyList<AnalysisRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Products", "Unique Products", "Unique / Products", "Products / Bill", "Unique / Party");
        foreach (var row in rows.OrderByDescending(row => row.UniqueProductCount))
        {
            table.Rows.Add(
                row.Salesman,
                FormatQuantity(row.ProductCount),
                FormatQuantity(row.UniqueProductCount),
                Percent(SafeDivide(row.UniqueProductCount, row.ProductCount)),
                FormatQuantity(SafeDivide(row.ProductCount, row.Bills)),
                FormatQuantity(SafeDivide(row.UniqueProductCount, row.Parties)));
        }

        return table;
    }

    /// <summary>
    /// Chart values are multiplied by 100 into percent points, while the tables pass the raw ratio
    /// to Percent, which does its own scaling.
    /// </summary>
    private static ReportChart BuildDiscountChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Discount rate by salesman",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries("Discount %", "#C8643C", rows
                .OrderByDescending(row => row.DiscountRate)
                .Select(row => new ReportPoint(ShortLabel(row.Salesman), row.DiscountRate * 100m))
                .ToList())
        ]
    };

    private static ReportChart BuildRealizationChart(IReadOnlyList<AnalysisRow> rows) => new()
    {
        Title = "Net realization by salesman",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries("Net / Sales %", "#3C8C5E", rows
                .OrderByDescending(row => row.RealizationRate)
                .Select(row => new ReportPoint(ShortLabel(row.Salesman), row.RealizationRate * 100m))
                .ToList())
        ]
    };

    private static DataTable BuildDiscountTable(IReadOnlyList<AnalysisRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Sales", "Disc1", "Disc2", "Disc3", "Disc4", "Total Discount", "Discount %", "Net Realization");
        foreach (var row in rows.OrderByDescending(row => row.DiscountRate))
        {
            table.Rows.Add(
                row.Salesman,
                JalvanoReportHelpers.Inr(row.SalesValue),
                JalvanoReportHelpers.Inr(row.Disc1),
                JalvanoReportHelpers.Inr(row.Disc2),
                JalvanoReportHelpers.Inr(row.Disc3),
                JalvanoReportHelpers.Inr(row.Disc4),
                JalvanoReportHelpers.Inr(row.TotalDiscount),
                Percent(row.DiscountRate),
                Percent(row.RealizationRate));
        }

        return table;
    }

    /// <summary>
    /// Lists only salesmen that raise at least one signal; if none do, a single placeholder row
    /// keeps the table from being empty.
    /// </summary>
    private static DataTable BuildRiskTable(IReadOnlyList<AnalysisRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Discount %", "Net Realization", "Net / Bill", "Unique Products", "Signal");
        foreach (var row in rows)
        {
            var signal = BuildRiskSignal(row);
            if (signal == "Normal")
            {
                continue;
            }

            table.Rows.Add(
                row.Salesman,
                Percent(row.DiscountRate),
                Percent(row.RealizationRate),
                JalvanoReportHelpers.Inr(SafeDivide(row.NetValue, row.Bills)),
                FormatQuantity(row.UniqueProductCount),
                signal);
        }

        if (table.Rows.Count == 0)
        {
            table.Rows.Add("No flagged salesman", "-", "-", "-", "-", "Normal");
        }

        return table;
    }

    /// <summary>
    /// Thresholds are fixed: discount rate of at least 40%, realization below 50%, zero net per
    /// bill, or fewer unique products than parties. For example, sales 10,000 with 4,500 total
    /// discount and 4,000 net raises both the first and the second flag.
    /// </summary>
    private static string BuildRiskSignal(AnalysisRow row)
    {
        var signals = new List<string>();
        if (row.DiscountRate >= 0.4m)
        {
            signals.Add("High discount");
        }

        if (row.RealizationRate < 0.5m)
        {
            signals.Add("Low net realization");
        }

        // Also true when Bills is zero, because SafeDivide then returns 0.
        if (SafeDivide(row.NetValue, row.Bills) == 0)
        {
            signals.Add("No bill productivity");
        }

        if (row.UniqueProductCount < row.Parties)
        {
            signals.Add("Low product spread");
        }

        // Several signals are joined with commas, so one salesman can carry more than one flag in
        // a single cell.
        return signals.Count == 0 ? "Normal" : string.Join(", ", signals);
    }

    /// <summary>
    /// Compares the summed daily rows against the summed salesman totals, then the salesman totals
    /// against the exported grand total. When the totals were rebuilt from daily rows, the first
    /// check matches by construction.
    /// </summary>
    private static DataTable BuildReconciliationTable(AnalysisModel model)
    {
        var table = JalvanoReportHelpers.CreateTable("Check", "Computed", "Exported Total", "Status");
        var dailyTotal = SumRows("Daily Total", model.DailyRows);
        var salesmanTotal = SumRows("Salesman Total", model.SalesmanTotals);
        var grandTotal = model.GrandTotal;

        AddCheck("Daily rows vs salesman total", dailyTotal, salesmanTotal);
        if (grandTotal is not null)
        {
            AddCheck("Salesman total vs grand total", salesmanTotal, grandTotal);
        }
        else
        {
            // Only the exported grand total is checked here; the computed fallback used by
            // Generate is not compared against anything.
            table.Rows.Add("Grand total row", "Missing", "Expected", "Missing grand total row");
        }

        return table;

        // Local helpers write straight into the table captured from the enclosing method, so they
        // only work while that table is being built.
        void AddCheck(string label, AnalysisRow left, AnalysisRow right)
        {
            // Bills and quantity are formatted as plain quantities, and the other three as
            // currency.
            Add(label + " - Bills", left.Bills, right.Bills, false);
            Add(label + " - Qty", left.TotalQuantity, right.TotalQuantity, false);
            Add(label + " - Sales", left.SalesValue, right.SalesValue);
            Add(label + " - Net", left.NetValue, right.NetValue);
            Add(label + " - Gross", left.Gross, right.Gross);
        }

        void Add(string label, decimal computed, decimal expected, bool money = true)
        {
            table.Rows.Add(label, FormatValue(computed, money), FormatValue(expected, money), IsMatch(computed, expected));
        }
    }

    /// <summary>
    /// Allows an absolute gap of up to 1 to absorb rounding; for example, 1000.40 against 1001.20
    /// differs by 0.80 and is OK, while a gap of 2 is a Mismatch.
    /// </summary>
    private static string IsMatch(decimal left, decimal right)
        => Math.Abs(left - right) <= 1m ? "OK" : "Mismatch";

    private static string FormatValue(decimal value, bool money)
        => money ? JalvanoReportHelpers.Inr(value) : FormatQuantity(value);

    /// <summary>
    /// A zero denominator yields 0 instead of a DivideByZeroException, so every ratio in the report
    /// shows 0 rather than failing.
    /// </summary>
    private static decimal SafeDivide(decimal numerator, decimal denominator)
        => denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Whole numbers print without decimals and others with up to two; for example, 12 prints "12"
    /// and 3.456 prints "3.46".
    /// </summary>
    private static string FormatQuantity(decimal value)
        => value.ToString(value % 1 == 0 ? "0" : "0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes a ratio, not a percent; for example, 0.1234 prints "12.3%".
    /// </summary>
    private static string Percent(decimal ratio)
        => $"{ratio * 100m:0.0}%";

    /// <summary>
    /// Caps chart labels at 18 characters; longer names are cut, not abbreviated.
    /// </summary>
    private static string ShortLabel(string value)
        => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Column holding the date, salesman or total label; all numeric columns are read at fixed
    /// offsets from it.
    /// </summary>
    private const int IndexDate = 0;

    /// <summary>
    /// Parsed sheet: dated per-salesman rows, one total row per salesman, and the grand total when
    /// the sheet has one.
    /// </summary>
    private sealed record AnalysisModel(
        IReadOnlyList<AnalysisRow> DailyRows,
        IReadOnlyList<AnalysisRow> SalesmanTotals,
        AnalysisRow? GrandTotal);

    /// <summary>
    /// One parsed row, used for daily rows, salesman totals and grand totals alike; Date is null
    /// for total rows, and the numeric fields follow the sheet's column order.
    /// </summary>
    private sealed record AnalysisRow(
        string Salesman,
        DateTime? Date,
        bool IsTotal,
        decimal Bills,
        decimal Parties,
        decimal Quantity,
        decimal Free,
        decimal Rpl,
        decimal TotalQuantity,
        decimal ProductCount,
        decimal UniqueProductCount,
        decimal SalesValue,
        decimal Disc1,
        decimal Disc2,
        decimal Disc3,
        decimal Disc4,
        decimal DiscRs,
        decimal NetValue,
        decimal TaxAmount,
        decimal CashDiscount,
        decimal OtherAdjustment,
        decimal Rounded,
        decimal Gross)
    {
        /// <summary>
        /// Adds the four numbered discounts, DiscRs and CashDiscount; tax, other adjustment and
        /// rounding are not counted as discount.
        /// </summary>
        public decimal TotalDiscount => Disc1 + Disc2 + Disc3 + Disc4 + DiscRs + CashDiscount;
        /// <summary>
        /// Both rates are 0 when SalesValue is zero, so a salesman with no sales shows 0% discount
        /// and is flagged for low realization.
        /// </summary>
        public decimal DiscountRate => SalesValue == 0 ? 0 : TotalDiscount / SalesValue;
        public decimal RealizationRate => SalesValue == 0 ? 0 : NetValue / SalesValue;
    }
}
