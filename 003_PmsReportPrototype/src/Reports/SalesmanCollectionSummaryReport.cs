/*
 * Recognises a salesman-wise collection summary worksheet and turns it into a report with headline
 * metrics and six sections of charts and tables. CanHandle accepts a sheet by a phrase in its file
 * name or title, or by a full set of expected headers. Generate then reads the salesman rows
 * through LoadRows and the grand-total row through LoadGrandTotal. It computes totals and
 * statistics from the salesman rows and passes them to the Build* helpers, one or two per section.
 * The grand-total row is kept apart from the salesman rows and is used only for the reconciliation
 * section. Columns are read by exact header text, and a missing column reads as zero or an empty
 * string.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class SalesmanCollectionSummaryReport : IReportHandler
{
    public string ReportName => "Salesman Collection Summary";

    /// <summary>
    /// Either test is enough. The first is a phrase match on the combined file name and title; the
    /// second needs all seven normalized headers. The header test uses normalized forms such as
    /// "CHDD", but LoadRows reads exact names such as "CH/DD". A sheet can therefore pass here and
    /// still read zeros if its raw header text differs.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined so that the phrase can appear in either one.
        var haystack = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        return haystack.Contains("SALESMANCOLLECTIONCOLLECTIONDETAILSUMMARY") ||
               haystack.Contains("SALEMANWISECOLLECTIONDETAILSUMMARY") ||
               (headers.Contains("SALESMANNAME") &&
                headers.Contains("CURRENT") &&
                headers.Contains("PREVIOUS") &&
                headers.Contains("TOTAL") &&
                headers.Contains("CASH") &&
                headers.Contains("CHDD") &&
                headers.Contains("NOOFPARTY"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        // This guard also keeps the First call on the top salesman below from failing on an empty
        // list.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No salesman collection rows found in the collection summary file.");
        }

        // This is null when the sheet has no grand-total row, and the reconciliation table then
        // reports it as missing.
        var grandTotal = LoadGrandTotal(sheet);
        // All headline totals are summed from the salesman rows, never taken from the grand-total
        // row. The two are compared only in section 6.
        var totalCollection = rows.Sum(row => row.Total);
        var currentTotal = rows.Sum(row => row.Current);
        var previousTotal = rows.Sum(row => row.Previous);
        var cashTotal = rows.Sum(row => row.Cash);
        var chddTotal = rows.Sum(row => row.Chdd);
        var partyTotal = rows.Sum(row => row.PartyCount);
        var billTotal = rows.Sum(row => row.BillCount);
        // Rows are already sorted by total, and the sort is stable, so on a tie the salesman who
        // comes first in the sheet wins.
        var topSalesman = rows.OrderByDescending(row => row.Total).First();
        // Only positive totals feed the statistics. For totals 500, 0 and 300 the list becomes
        // [300, 500] and the average is 400. The count check is needed because Average throws on
        // an empty sequence.
        var positiveTotals = rows.Select(row => row.Total).Where(value => value > 0).Order().ToList();
        var average = positiveTotals.Count == 0 ? 0m : positiveTotals.Average();
        var median = JalvanoReportHelpers.Median(positiveTotals);
        var sd = JalvanoReportHelpers.StandardDeviation(positiveTotals);

        return new ReportResult
        {
            Title = "Salesman Collection Summary Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} active salesmen | {FormatQuantity(partyTotal)} parties",
            Metrics =
            [
                new ReportMetric("Total collection", JalvanoReportHelpers.Inr(totalCollection)),
                new ReportMetric("Current collection", JalvanoReportHelpers.Inr(currentTotal)),
                new ReportMetric("Previous collection", JalvanoReportHelpers.Inr(previousTotal)),
                new ReportMetric("Cash collection", JalvanoReportHelpers.Inr(cashTotal)),
                new ReportMetric("CH/DD collection", JalvanoReportHelpers.Inr(chddTotal)),
                new ReportMetric("Active salesmen", rows.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Parties", FormatQuantity(partyTotal)),
                new ReportMetric("Top salesman", topSalesman.Salesman)
            ],
            Sections =
            [
                new ReportSection
                {
                    // The section titles carry their own numbers, so reordering the sections means
                    // renumbering these strings as well.
                    Title = "1. Salesman contribution",
                    Narrative = $"{topSalesman.Salesman} contributes {JalvanoReportHelpers.Percent(topSalesman.Total, totalCollection)} of total collection.",
                    Charts = [BuildSalesmanCollectionChart(rows), BuildSalesmanShareChart(rows)],
                    Table = BuildSalesmanTable(rows, totalCollection)
                },
                new ReportSection
                {
                    Title = "2. Current vs previous collection",
                    Narrative = $"Previous collection contributes {JalvanoReportHelpers.Percent(previousTotal, totalCollection)} of total collection.",
                    Charts = [BuildCurrentPreviousChart(rows), BuildCurrentPreviousShareChart(currentTotal, previousTotal)],
                    Table = BuildCurrentPreviousTable(rows, totalCollection)
                },
                new ReportSection
                {
                    Title = "3. Cash vs CH/DD split",
                    Narrative = $"CH/DD collection contributes {JalvanoReportHelpers.Percent(chddTotal, totalCollection)} of total collection.",
                    Charts = [BuildPaymentSplitChart(cashTotal, chddTotal)],
                    Table = BuildPaymentSplitTable(rows, totalCollection)
                },
                new ReportSection
                {
                    Title = "4. Salesman productivity",
                    Narrative = "Compares collection, parties, and average collection per party.",
                    Charts = [BuildPartyChart(rows)],
                    Table = BuildProductivityTable(rows)
                },
                new ReportSection
                {
                    Title = "5. Concentration and statistics",
                    Narrative = $"Average salesman collection is {JalvanoReportHelpers.Inr(average)}, median is {JalvanoReportHelpers.Inr(median)}, and standard deviation is {JalvanoReportHelpers.Inr(sd)}.",
                    Charts = [BuildParetoChart(rows)],
                    Table = BuildConcentrationTable(rows, totalCollection)
                },
                new ReportSection
                {
                    Title = "6. Reconciliation checks",
                    Narrative = "Validates row totals against the grand total row and internal bucket totals.",
                    Table = BuildReconciliationTable(rows, grandTotal)
                }
            ]
        };
    }

    private static List<CollectionSummaryRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<CollectionSummaryRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            // A blank name or a name containing the grand-total marker is skipped here, so the
            // grand-total row never counts towards the computed sums.
            var salesman = ReadText(row, "SALESMAN NAME");
            if (string.IsNullOrWhiteSpace(salesman) || JalvanoReportHelpers.Normalize(salesman).Contains("GRANDTOTAL"))
            {
                continue;
            }

            var total = ReadNumber(row, "TOTAL");
            var current = ReadNumber(row, "CURRENT");
            var previous = ReadNumber(row, "PREVIOUS");
            var cash = ReadNumber(row, "CASH");
            var chdd = ReadNumber(row, "CH/DD");
            var parties = ReadNumber(row, "NO OF PARTY");
            var bills = ReadNumber(row, "NO OF BILLS");
            // Only these seven columns decide whether a row is empty. A row with values only in
            // the current or previous cash and CH/DD split columns is still dropped.
            if (total == 0 && current == 0 && previous == 0 && cash == 0 && chdd == 0 && parties == 0 && bills == 0)
            {
                continue;
            }

            // The arguments follow the positional order of CollectionSummaryRow, where the current
            // and previous splits sit between the bucket amounts. Changing the order would put
            // values into the wrong fields.
            rows.Add(new CollectionSummaryRow(
                salesman,
                current,
                ReadNumber(row, "CURR CASH"),
                ReadNumber(row, "CURR CH/DD"),
                previous,
                ReadNumber(row, "PREV CASH"),
                ReadNumber(row, "PREV CH/DD"),
                total,
                cash,
                chdd,
                parties,
                bills));
        }

        // Most builders iterate in this order without sorting again, so this sort sets the order
        // of chart bars and of the unsorted tables.
        return rows.OrderByDescending(row => row.Total).ToList();
    }

    /// <summary>
    /// Returns the first row whose name contains the grand-total marker, and any later grand-total
    /// rows are ignored. It returns null when no such row exists.
    /// </summary>
    private static CollectionSummaryRow? LoadGrandTotal(ExcelSheet sheet)
    {
        foreach (DataRow row in sheet.Table.Rows)
        {
            var salesman = ReadText(row, "SALESMAN NAME");
            // When the name column is missing, ReadText gives an empty string, no row matches, and
            // the method returns null.
            if (!JalvanoReportHelpers.Normalize(salesman).Contains("GRANDTOTAL"))
            {
                continue;
            }

            return new CollectionSummaryRow(
                salesman,
                ReadNumber(row, "CURRENT"),
                ReadNumber(row, "CURR CASH"),
                ReadNumber(row, "CURR CH/DD"),
                ReadNumber(row, "PREVIOUS"),
                ReadNumber(row, "PREV CASH"),
                ReadNumber(row, "PREV CH/DD"),
                ReadNumber(row, "TOTAL"),
                ReadNumber(row, "CASH"),
                ReadNumber(row, "CH/DD"),
                ReadNumber(row, "NO OF PARTY"),
                ReadNumber(row, "NO OF BILLS"));
        }

        return null;
    }

    /// <summary>
    /// Salesmen with zero or negative totals are left out of the bars.
    /// </summary>
    private static ReportChart BuildSalesmanCollectionChart(IReadOnlyList<CollectionSummaryRow> rows)
    {
        return new ReportChart
        {
            Title = "Collection by salesman",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Collection", "#2E5E8C", rows.Where(row => row.Total > 0).Select(row => new ReportPoint(ShortLabel(row.Salesman), row.Total)).ToList())
            ]
        };
    }

    /// <summary>
    /// The same positive-only filter applies here, because non-positive slices cannot be drawn in a
    /// pie.
    /// </summary>
    private static ReportChart BuildSalesmanShareChart(IReadOnlyList<CollectionSummaryRow> rows)
    {
        return new ReportChart
        {
            Title = "Salesman collection share",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Share", "#3C8C5E", rows.Where(row => row.Total > 0).Select(row => new ReportPoint(ShortLabel(row.Salesman), row.Total)).ToList())
            ]
        };
    }

    /// <summary>
    /// Ranks are numbered in sequence, so tied totals still get different ranks. Average per party
    /// shows as zero, not as an error, when the party count is zero.
    /// </summary>
    private static DataTable BuildSalesmanTable(IReadOnlyList<CollectionSummaryRow> rows, decimal totalCollection)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", "Salesman", "Total Collection", "Share", "Parties", "Avg / Party");
        var rank = 1;
        foreach (var row in rows.OrderByDescending(row => row.Total))
        {
            table.Rows.Add(rank, row.Salesman, JalvanoReportHelpers.Inr(row.Total), JalvanoReportHelpers.Percent(row.Total, totalCollection), FormatQuantity(row.PartyCount), JalvanoReportHelpers.Inr(SafeDivide(row.Total, row.PartyCount)));
            rank++;
        }

        return table;
    }

    /// <summary>
    /// Unlike the other per-salesman charts, this one keeps every row, including zero values, so
    /// both series have the same labels.
    /// </summary>
    private static ReportChart BuildCurrentPreviousChart(IReadOnlyList<CollectionSummaryRow> rows)
    {
        return new ReportChart
        {
            Title = "Current vs previous by salesman",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Current", "#C8643C", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.Current)).ToList()),
                new ReportSeries("Previous", "#2E5E8C", rows.Select(row => new ReportPoint(ShortLabel(row.Salesman), row.Previous)).ToList())
            ]
        };
    }

    private static ReportChart BuildCurrentPreviousShareChart(decimal current, decimal previous)
    {
        return new ReportChart
        {
            Title = "Current vs previous share",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Bucket", "#2E5E8C", [new ReportPoint("Current", current), new ReportPoint("Previous", previous)])
            ]
        };
    }

    /// <summary>
    /// Both shares are taken of the overall total collection, not of the row's own total. A row
    /// with current 200, when all salesmen together collected 1000, shows 20%.
    /// </summary>
    private static DataTable BuildCurrentPreviousTable(IReadOnlyList<CollectionSummaryRow> rows, decimal totalCollection)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Current", "Previous", "Total", "Current Share", "Previous Share");
        foreach (var row in rows)
        {
            table.Rows.Add(row.Salesman, JalvanoReportHelpers.Inr(row.Current), JalvanoReportHelpers.Inr(row.Previous), JalvanoReportHelpers.Inr(row.Total), JalvanoReportHelpers.Percent(row.Current, totalCollection), JalvanoReportHelpers.Percent(row.Previous, totalCollection));
        }

        return table;
    }

    private static ReportChart BuildPaymentSplitChart(decimal cash, decimal chdd)
    {
        return new ReportChart
        {
            Title = "Cash vs CH/DD collection",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Payment", "#9C6FB0", [new ReportPoint("Cash", cash), new ReportPoint("CH/DD", chdd)])
            ]
        };
    }

    /// <summary>
    /// As in the current and previous table, cash and CH/DD shares are measured against the total
    /// for all salesmen.
    /// </summary>
    private static DataTable BuildPaymentSplitTable(IReadOnlyList<CollectionSummaryRow> rows, decimal totalCollection)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Cash", "CH/DD", "Total", "Cash Share", "CH/DD Share");
        foreach (var row in rows)
        {
            table.Rows.Add(row.Salesman, JalvanoReportHelpers.Inr(row.Cash), JalvanoReportHelpers.Inr(row.Chdd), JalvanoReportHelpers.Inr(row.Total), JalvanoReportHelpers.Percent(row.Cash, totalCollection), JalvanoReportHelpers.Percent(row.Chdd, totalCollection));
        }

        return table;
    }

    /// <summary>
    /// Salesmen with no parties are left out of the chart, but they remain in the productivity
    /// table.
    /// </summary>
    private static ReportChart BuildPartyChart(IReadOnlyList<CollectionSummaryRow> rows)
    {
        return new ReportChart
        {
            Title = "Party count by salesman",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Parties", "#C9A227", rows.Where(row => row.PartyCount > 0).Select(row => new ReportPoint(ShortLabel(row.Salesman), row.PartyCount)).ToList())
            ]
        };
    }

    /// <summary>
    /// Rows are ranked by collection per party, so salesmen with no parties sort as zero. Average
    /// per bill shows "N/A" when there are no bills, while average per party shows a zero amount.
    /// </summary>
    private static DataTable BuildProductivityTable(IReadOnlyList<CollectionSummaryRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Salesman", "Parties", "Bills", "Total Collection", "Avg / Party", "Avg / Bill");
        foreach (var row in rows.OrderByDescending(row => SafeDivide(row.Total, row.PartyCount)))
        {
            var avgParty = SafeDivide(row.Total, row.PartyCount);
            var avgBill = SafeDivide(row.Total, row.BillCount);
            table.Rows.Add(row.Salesman, FormatQuantity(row.PartyCount), FormatQuantity(row.BillCount), JalvanoReportHelpers.Inr(row.Total), JalvanoReportHelpers.Inr(avgParty), row.BillCount == 0 ? "N/A" : JalvanoReportHelpers.Inr(avgBill));
        }

        return table;
    }

    /// <summary>
    /// Points are labelled by rank ("1", "2", ...) rather than by name, after the positive-only
    /// filter and a fresh descending sort.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<CollectionSummaryRow> rows)
    {
        return new ReportChart
        {
            Title = "Salesman collection Pareto",
            Kind = ChartKind.Pareto,
            Series =
            [
                new ReportSeries("Salesman rank", "#2E5E8C", rows.Where(row => row.Total > 0).OrderByDescending(row => row.Total).Select((row, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), row.Total)).ToList())
            ]
        };
    }

    /// <summary>
    /// The top row is absent only when rows is empty, which Generate rules out before calling this.
    /// </summary>
    private static DataTable BuildConcentrationTable(IReadOnlyList<CollectionSummaryRow> rows, decimal totalCollection)
    {
        var table = JalvanoReportHelpers.CreateTable("Metric", "Value");
        var ordered = rows.OrderByDescending(row => row.Total).ToList();
        var top = ordered.FirstOrDefault();
        if (top is not null)
        {
            table.Rows.Add("Top salesman", top.Salesman);
            table.Rows.Add("Top salesman collection", JalvanoReportHelpers.Inr(top.Total));
            table.Rows.Add("Top salesman share", JalvanoReportHelpers.Percent(top.Total, totalCollection));
        }

        // With a single salesman, Take(2) yields just that row, so the top-2 share equals the top
        // share.
        table.Rows.Add("Top 2 share", JalvanoReportHelpers.Percent(ordered.Take(2).Sum(row => row.Total), totalCollection));
        table.Rows.Add("Active salesman count", rows.Count.ToString(CultureInfo.InvariantCulture));
        return table;
    }

    /// <summary>
    /// Each field is checked in two ways: the summed salesman rows against the grand-total row, and
    /// each set of buckets against the summed totals.
    /// </summary>
    private static DataTable BuildReconciliationTable(IReadOnlyList<CollectionSummaryRow> rows, CollectionSummaryRow? grandTotal)
    {
        var table = JalvanoReportHelpers.CreateTable("Check", "Computed", "Grand Total Row", "Status");

        // The money flag picks currency or plain-number formatting for both columns. A null grand
        // value marks the grand-total row as missing.
        void Add(string label, decimal computed, decimal? grand, bool money = true)
        {
            var computedText = money ? JalvanoReportHelpers.Inr(computed) : FormatQuantity(computed);
            var grandText = grand is null ? "Not found" : money ? JalvanoReportHelpers.Inr(grand.Value) : FormatQuantity(grand.Value);
            table.Rows.Add(label, computedText, grandText, grand is null ? "Grand total row missing" : IsMatch(computed, grand.Value));
        }

        // Bill count and the current and previous cash and CH/DD splits are not compared with the
        // grand-total row.
        Add("Current", rows.Sum(row => row.Current), grandTotal?.Current);
        Add("Previous", rows.Sum(row => row.Previous), grandTotal?.Previous);
        Add("Total", rows.Sum(row => row.Total), grandTotal?.Total);
        Add("Cash", rows.Sum(row => row.Cash), grandTotal?.Cash);
        Add("CH/DD", rows.Sum(row => row.Chdd), grandTotal?.Chdd);
        Add("No of party", rows.Sum(row => row.PartyCount), grandTotal?.PartyCount, false);

        // For a row with current 600 and previous 400, this adds 1000. That matches a summed total
        // of 1000 and yields "OK".
        var bucketTotal = rows.Sum(row => row.Current + row.Previous);
        var paymentTotal = rows.Sum(row => row.Cash + row.Chdd);
        var summaryTotal = rows.Sum(row => row.Total);
        table.Rows.Add("Current + Previous = Total", JalvanoReportHelpers.Inr(bucketTotal), JalvanoReportHelpers.Inr(summaryTotal), IsMatch(bucketTotal, summaryTotal));
        table.Rows.Add("Cash + CH/DD = Total", JalvanoReportHelpers.Inr(paymentTotal), JalvanoReportHelpers.Inr(summaryTotal), IsMatch(paymentTotal, summaryTotal));
        // The count text comes only from whether a grand-total row was found.
        table.Rows.Add("Excluded grand total rows", CountGrandTotalRows(rows, grandTotal), "1 expected", grandTotal is null ? "Missing grand total row" : "OK");
        return table;
    }

    /// <summary>
    /// The rows argument does not affect the result: "1" is returned whenever a grand-total row was
    /// found, even if the sheet had several.
    /// </summary>
    private static string CountGrandTotalRows(IReadOnlyList<CollectionSummaryRow> rows, CollectionSummaryRow? grandTotal)
    {
        if (grandTotal is not null)
        {
            return "1";
        }

        return "0";
    }

    /// <summary>
    /// The tolerance is strictly below one paisa. A difference of 0.005 is "OK", while a difference
    /// of exactly 0.01 is "Mismatch".
    /// </summary>
    private static string IsMatch(decimal left, decimal right)
    {
        return Math.Abs(left - right) < 0.01m ? "OK" : "Mismatch";
    }

    /// <summary>
    /// A missing column or a null cell value both give an empty string, and callers treat that as a
    /// blank name.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            return "";
        }

        return row[columnName]?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// Looks up the column's ordinal and hands parsing to the shared helper. A missing column
    /// yields zero, so absent columns add nothing to sums and checks.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            return 0;
        }

        return JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName].Ordinal);
    }

    /// <summary>
    /// A zero denominator gives zero rather than throwing. For example, 5000 collected with 0
    /// parties gives 0.
    /// </summary>
    private static decimal SafeDivide(decimal numerator, decimal denominator)
    {
        return denominator == 0 ? 0 : numerator / denominator;
    }

    /// <summary>
    /// Whole numbers print without decimals and others with at most two digits. For example, 12
    /// gives "12", 12.5 gives "12.5" and 3.456 gives "3.46".
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString(value % 1 == 0 ? "0" : "0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Chart labels are cut to 18 characters, while tables keep full names. Two names that share
    /// their first 18 characters end up with the same chart label.
    /// </summary>
    private static string ShortLabel(string value)
    {
        return value.Length <= 18 ? value : value[..18];
    }

    /// <summary>
    /// One salesman or grand-total line, with fields following the sheet columns. Party and bill
    /// counts are decimal so that they share ReadNumber and FormatQuantity with the amounts.
    /// </summary>
    private sealed record CollectionSummaryRow(
        string Salesman,
        decimal Current,
        decimal CurrentCash,
        decimal CurrentChdd,
        decimal Previous,
        decimal PreviousCash,
        decimal PreviousChdd,
        decimal Total,
        decimal Cash,
        decimal Chdd,
        decimal PartyCount,
        decimal BillCount);
}
