/*
 * Turns a spreadsheet of dated daily business totals into a ten-section performance report with
 * headline metrics, charts and tables. CanHandle decides whether a sheet fits by name keywords or
 * required headers. Generate loads rows through LoadRows (which uses ReadDate and ReadNumber),
 * then sums them overall and per calendar month with SumRows. It passes those daily rows, monthly
 * groups or overall totals to the Build helpers. Every helper is static and reads only its
 * arguments and the column-name arrays, so sections can be built in any order. Amounts are shown
 * through Inr, which uses Indian digit grouping.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class DmwDailyInventoryReport : IReportHandler
{
    private const string DateColumn = "DATE";
    /// <summary>
    /// Every column read into each DailyRow. Totals dictionaries from SumRows hold exactly these
    /// keys, so indexing a totals dictionary with any other name throws KeyNotFoundException, while
    /// the DailyRow indexer returns 0.
    /// </summary>
    private static readonly string[] NumericColumns =
    [
        "CASH SALE", "CREDIT SALE", "TOTAL SALE", "BACK COLL", "CREDIT NOTE",
        "PURCHASE", "DEBIT NOTE", "COLLECTION", "EXPENSE", "CASH CLOSING",
        "CASH TO BANK", "CASH AMT", "CHQ AMT", "CARD AMT", "ECS AMT",
        "DRAFT AMT", "WALLET AMT", "UPI AMT"
    ];
    /// <summary>
    /// Each entry must also be in NumericColumns, because the payment-mix helpers index the totals
    /// dictionary directly. The chart and table labels drop the " AMT" suffix.
    /// </summary>
    private static readonly string[] PaymentModeColumns =
    [
        "CASH AMT", "CHQ AMT", "CARD AMT", "ECS AMT", "DRAFT AMT", "WALLET AMT", "UPI AMT"
    ];
    /// <summary>
    /// Each metric is scanned on its own, so one day can be reported once per metric.
    /// </summary>
    private static readonly string[] AnomalyMetrics = ["TOTAL SALE", "PURCHASE", "COLLECTION", "BACK COLL", "EXPENSE"];

    public string ReportName => "DMW Daily Inventory Report";

    public bool CanHandle(ExcelSheet sheet)
    {
        // Upper-casing makes the keyword test case-insensitive across both the file name and the
        // sheet title.
        var combined = (sheet.FileName + " " + sheet.Title).ToUpperInvariant();
        // Headers are upper-cased so that a header such as "Date" still satisfies the
        // required-header test.
        var headers = sheet.Headers.Select(h => h.ToUpperInvariant()).ToHashSet();
        var nameLooksRight = combined.Contains("D-W-M")
            || combined.Contains("DMW")
            || combined.Contains("DAILY REPORT")
            || combined.Contains("INVENTORY");
        var requiredHeaders = new[] { DateColumn, "CASH SALE", "CREDIT SALE", "TOTAL SALE", "PURCHASE", "COLLECTION", "EXPENSE" };
        var headersLookRight = requiredHeaders.All(headers.Contains);

        // Either test alone is enough, so a file whose name contains "INVENTORY" is claimed even
        // when its headers differ. Missing columns then read as zero.
        return nameLooksRight || headersLookRight;
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        // The rows arrive sorted by ascending date. Rows without a parsable date are already
        // dropped.
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
            throw new InvalidOperationException("No valid dated rows found in the Excel file.");

        var overall = SumRows(rows);
        // Each row is keyed by the first day of its month, so the 17th and the 3rd of the same
        // month fall into one group. Months with no rows produce no group.
        var monthly = rows
            .GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1))
            .OrderBy(g => g.Key)
            .Select(g => new MonthlyGroup(g.Key, SumRows(g)))
            .ToList();

        var start = rows.Min(r => r.Date);
        var end = rows.Max(r => r.Date);
        // This counts dated rows, not distinct dates, so two rows with the same date add two to
        // the "active days" figure.
        var days = rows.Count;
        var creditSales = overall["CREDIT SALE"];
        var collected = overall["COLLECTION"] + overall["BACK COLL"];
        // A positive value means more was sold on credit than collected. For example, credit sales
        // of 100,000 against 70,000 collected gives 30,000.
        var netReceivableChange = creditSales - collected;

        var metrics = new List<ReportMetric>
        {
            new("Total sales", Inr(overall["TOTAL SALE"])),
            new("Cash sales", Inr(overall["CASH SALE"])),
            new("Credit sales", Inr(overall["CREDIT SALE"])),
            new("Total purchases", Inr(overall["PURCHASE"])),
            new("Total collection", Inr(collected)),
            new("Total expenses", Inr(overall["EXPENSE"])),
            new("Sales returns", Inr(overall["CREDIT NOTE"])),
            new("Purchase returns", Inr(overall["DEBIT NOTE"]))
        };

        var sections = new List<ReportSection>
        {
            new()
            {
                Title = "1. Sales trends",
                Narrative = "Monthly sales split by cash and credit, followed by daily totals for the active period.",
                Charts = [BuildMonthlySalesChart(monthly), BuildDailySalesChart(rows)],
                Table = BuildMonthlySalesTable(monthly)
            },
            new()
            {
                Title = "2. Month-over-month comparison",
                Narrative = BuildMonthComparison(monthly),
                Charts = [BuildMomGrowthChart(monthly)],
                Table = BuildMomTable(monthly)
            },
            new()
            {
                Title = "3. Collection / receivables health",
                Narrative = $"Over the period, credit sales totalled {Inr(creditSales)} while {Inr(collected)} was collected (COLLECTION + BACK COLL). Indicative net change in money owed: {Inr(netReceivableChange)}. Collections may include older dues, so treat this as a directional signal.",
                Charts = [BuildReceivablesChart(monthly)],
                Table = BuildReceivablesTable(monthly)
            },
            new()
            {
                Title = "4. Purchase patterns",
                Narrative = "Purchase values are compared against total sales by month.",
                Charts = [BuildPurchaseChart(monthly)],
                Table = BuildPurchaseTable(monthly)
            },
            new()
            {
                Title = "5. Returns analysis",
                Narrative = "Credit notes are treated as sales returns and debit notes as purchase returns.",
                Table = BuildReturnsTable(overall)
            },
            new()
            {
                Title = "6. Expenses & cash position",
                Narrative = $"Total expenses booked: {Inr(overall["EXPENSE"])}. Total cash moved to bank: {Inr(overall["CASH TO BANK"])}.",
                Charts = [BuildCashPositionChart(rows)],
                Table = BuildCashPositionTable(rows)
            },
            new()
            {
                Title = "7. Payment-mode mix",
                Narrative = "Collections grouped by payment mode.",
                Charts = [BuildPaymentMixChart(overall)],
                Table = BuildPaymentMixTable(overall)
            },
            new()
            {
                Title = "8. Day-of-week pattern",
                Narrative = "Average sales grouped by weekday.",
                Charts = [BuildWeekdayChart(rows)],
                Table = BuildWeekdayTable(rows)
            },
            new()
            {
                Title = "9. Pareto sales-day pattern",
                Narrative = BuildParetoNarrative(rows),
                Charts = [BuildParetoChart(rows)],
                Table = BuildTopSalesDaysTable(rows)
            },
            new()
            {
                Title = "10. Anomaly detection",
                Narrative = "Days where a metric is far outside its normal range using robust modified z-score >= 3.5.",
                Table = BuildAnomalyTable(rows)
            }
        };

        // Every figure above comes from the same sorted row list, so the period text, metrics and
        // sections describe one consistent data set.
        return new ReportResult
        {
            Title = "Business Performance Report",
            ReportName = ReportName,
            PeriodText = $"Period: {start:dd MMM yyyy} - {end:dd MMM yyyy} | {days} active days",
            Metrics = metrics,
            Sections = sections
        };
    }

    /// <summary>
    /// One point per month group, labelled yyyy-MM. Both series share the same labels, so the two
    /// bar segments line up for each month.
    /// </summary>
    private static ReportChart BuildMonthlySalesChart(IReadOnlyList<MonthlyGroup> monthly) => new()
    {
        Title = "Monthly sales - cash vs credit",
        Kind = ChartKind.StackedBar,
        Series =
        [
            new ReportSeries("Cash sale", "#2E5E8C", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["CASH SALE"])).ToList()),
            new ReportSeries("Credit sale", "#C8643C", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["CREDIT SALE"])).ToList())
        ]
    };

    /// <summary>
    /// One point per dated row, in date order. Labels omit the year, so periods longer than a year
    /// repeat labels.
    /// </summary>
    private static ReportChart BuildDailySalesChart(IReadOnlyList<DailyRow> rows) => new()
    {
        Title = "Daily total sales",
        Kind = ChartKind.Line,
        Series = [new ReportSeries("Total sale", "#2E5E8C", rows.Select(r => new ReportPoint(r.Date.ToString("dd MMM"), r["TOTAL SALE"])).ToList())]
    };

    private static ReportChart BuildMomGrowthChart(IReadOnlyList<MonthlyGroup> monthly)
    {
        var points = new List<ReportPoint>();
        decimal? previous = null;
        foreach (var month in monthly)
        {
            var current = month.Totals["TOTAL SALE"];
            // The first month, and any month after a zero-sales month, gets 0 rather than a
            // division by zero. For example, 200,000 followed by 250,000 gives (50,000 / 200,000)
            // * 100 = 25.
            var growth = previous is null or 0 ? 0m : (current - previous.Value) / previous.Value * 100;
            points.Add(new ReportPoint(month.Month.ToString("yyyy-MM"), growth));
            previous = current;
        }

        return new ReportChart
        {
            Title = "Month-over-month sales growth (%)",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Growth", "#3C8C5E", points)]
        };
    }

    private static ReportChart BuildReceivablesChart(IReadOnlyList<MonthlyGroup> monthly) => new()
    {
        Title = "Receivables health - credit sales vs collected",
        Kind = ChartKind.GroupedBar,
        Series =
        [
            new ReportSeries("Credit sale", "#C8643C", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["CREDIT SALE"])).ToList()),
            new ReportSeries("Collected", "#3C8C5E", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["COLLECTION"] + m.Totals["BACK COLL"])).ToList())
        ]
    };

    private static ReportChart BuildPurchaseChart(IReadOnlyList<MonthlyGroup> monthly) => new()
    {
        Title = "Purchase vs sales by month",
        Kind = ChartKind.GroupedBar,
        Series =
        [
            new ReportSeries("Sales", "#2E5E8C", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["TOTAL SALE"])).ToList()),
            new ReportSeries("Purchase", "#8C8C8C", monthly.Select(m => new ReportPoint(m.Month.ToString("yyyy-MM"), m.Totals["PURCHASE"])).ToList())
        ]
    };

    private static ReportChart BuildCashPositionChart(IReadOnlyList<DailyRow> rows) => new()
    {
        Title = "Cash closing balance over time",
        Kind = ChartKind.Line,
        Series = [new ReportSeries("Cash closing", "#2E5E8C", rows.Select(r => new ReportPoint(r.Date.ToString("dd MMM"), r["CASH CLOSING"])).ToList())]
    };

    private static ReportChart BuildPaymentMixChart(IReadOnlyDictionary<string, decimal> totals)
    {
        // Zero and negative modes are dropped so the pie only has positive slices. For example,
        // "UPI AMT" becomes the label "UPI".
        var points = PaymentModeColumns
            .Select(column => new ReportPoint(column.Replace(" AMT", ""), totals[column]))
            .Where(point => point.Value > 0)
            .ToList();

        return new ReportChart
        {
            Title = "Collections by payment mode",
            Kind = ChartKind.Pie,
            Series = [new ReportSeries("Payment mode", "#2E5E8C", points)]
        };
    }

    private static ReportChart BuildWeekdayChart(IReadOnlyList<DailyRow> rows)
    {
        // The fixed Monday-first order keeps the bars in calendar order, unlike the DayOfWeek
        // enum, which starts at Sunday.
        var points = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
            .Select(day =>
            {
                var matching = rows.Where(r => r.Date.DayOfWeek == day).ToList();
                // A weekday with no rows gets 0 instead of an Average call on an empty list, which
                // would throw.
                var average = matching.Count == 0 ? 0m : matching.Average(r => r["TOTAL SALE"]);
                // The label is the first three letters of the enum name, so Monday becomes "Mon".
                return new ReportPoint(day.ToString()[..3], average);
            })
            .ToList();

        return new ReportChart
        {
            Title = "Average sales by day of week",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Average sales", "#2E5E8C", points)]
        };
    }

    private static ReportChart BuildParetoChart(IReadOnlyList<DailyRow> rows)
    {
        // Only days with positive sales take part. They are ranked from highest to lowest, and the
        // x labels are ranks "1", "2" and so on, not dates.
        var ranked = rows.Where(r => r["TOTAL SALE"] > 0).OrderByDescending(r => r["TOTAL SALE"]).ToList();
        var points = ranked
            .Select((r, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), r["TOTAL SALE"]))
            .ToList();

        return new ReportChart
        {
            Title = "How many days drive most of the sales?",
            Kind = ChartKind.Pareto,
            Series = [new ReportSeries("Ranked sales days", "#2E5E8C", points)]
        };
    }

    /// <summary>
    /// Every table row is visited. A row is kept only when its DATE cell parses, and all
    /// NumericColumns are read for it.
    /// </summary>
    private static List<DailyRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<DailyRow>();
        foreach (DataRow dataRow in sheet.Table.Rows)
        {
            var date = ReadDate(dataRow, DateColumn);
            if (date is null)
                continue;
            // Keys are case-insensitive. A column missing from the sheet reads as 0 through
            // ReadNumber.
            var values = NumericColumns.ToDictionary(column => column, column => ReadNumber(dataRow, column), StringComparer.OrdinalIgnoreCase);
            rows.Add(new DailyRow(date.Value, values));
        }
        // Date order here is what the daily charts, the TakeLast in the cash table and the Min and
        // Max period bounds rely on.
        return rows.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// Returns null when the column is absent, the cell is blank, or the text matches no format. An
    /// Excel reader may already supply a DateTime, which is returned as is.
    /// </summary>
    private static DateTime? ReadDate(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
            return null;
        var value = row[columnName];
        if (value is DateTime date)
            return date;

        var text = value?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Day-first layouts with slash or dash separators, with four- or two-digit years, are
        // tried before any looser parse.
        string[] formats = ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yy", "d/M/yy", "dd-MM-yy", "d-M-yy"];
        if (DateTime.TryParseExact(text, formats, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.None, out var parsed))
            return parsed;
        // Falls back to general parsing with en-IN conventions, for text such as month names or
        // dates with a time part.
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("en-IN"), DateTimeStyles.None, out parsed))
            return parsed;
        return null;
    }

    /// <summary>
    /// Doubles and decimals from the reader are used directly. Anything else goes through its text
    /// with commas removed, so "1,23,456.50" becomes 123456.50. A missing column or unparsable text
    /// gives 0.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
            return 0;
        var value = row[columnName];
        if (value is double d)
            return Convert.ToDecimal(d);
        if (value is decimal dec)
            return dec;
        // A DBNull cell turns into an empty string, fails the parse, and so yields 0.
        return decimal.TryParse(value?.ToString()?.Replace(",", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Every key in NumericColumns is present even when the rows are empty, with a sum of 0.
    /// Generate uses this both for the overall totals and for each month.
    /// </summary>
    private static Dictionary<string, decimal> SumRows(IEnumerable<DailyRow> rows) =>
        NumericColumns.ToDictionary(column => column, column => rows.Sum(row => row[column]), StringComparer.OrdinalIgnoreCase);

    private static DataTable BuildMonthlySalesTable(IReadOnlyList<MonthlyGroup> monthly)
    {
        var table = CreateTable("Month", "Cash Sale", "Credit Sale", "Total Sale");
        foreach (var month in monthly)
            table.Rows.Add(month.Month.ToString("yyyy-MM"), Inr(month.Totals["CASH SALE"]), Inr(month.Totals["CREDIT SALE"]), Inr(month.Totals["TOTAL SALE"]));
        return table;
    }

    private static string BuildMonthComparison(IReadOnlyList<MonthlyGroup> monthly)
    {
        if (monthly.Count == 0)
            return "No monthly data available.";
        // MaxBy and MinBy keep the first of several equal values, and groups are in month order,
        // so the earliest month wins ties. With a single month, best and weakest are the same
        // month.
        var best = monthly.MaxBy(m => m.Totals["TOTAL SALE"])!;
        var weakest = monthly.MinBy(m => m.Totals["TOTAL SALE"])!;
        return $"Best month: {best.Month:yyyy-MM} ({Inr(best.Totals["TOTAL SALE"])}). Weakest month: {weakest.Month:yyyy-MM} ({Inr(weakest.Totals["TOTAL SALE"])}).";
    }

    private static DataTable BuildMomTable(IReadOnlyList<MonthlyGroup> monthly)
    {
        var table = CreateTable("Month", "Total Sale", "Growth vs Previous Month");
        decimal? previous = null;
        foreach (var month in monthly)
        {
            var current = month.Totals["TOTAL SALE"];
            // The format has positive, negative and zero sections, so 25 becomes "+25.0%" and -4
            // becomes "-4.0%". The first month, and any month after a zero month, shows "N/A".
            var growth = previous is null or 0 ? "N/A" : $"{(current - previous.Value) / previous.Value * 100:+0.0;-0.0;0.0}%";
            table.Rows.Add(month.Month.ToString("yyyy-MM"), Inr(current), growth);
            previous = current;
        }
        return table;
    }

    private static DataTable BuildReceivablesTable(IReadOnlyList<MonthlyGroup> monthly)
    {
        var table = CreateTable("Month", "Credit Sale", "Collected", "Gap");
        foreach (var month in monthly)
        {
            var collected = month.Totals["COLLECTION"] + month.Totals["BACK COLL"];
            // A positive Gap means credit sales that month exceeded what was collected.
            table.Rows.Add(month.Month.ToString("yyyy-MM"), Inr(month.Totals["CREDIT SALE"]), Inr(collected), Inr(month.Totals["CREDIT SALE"] - collected));
        }
        return table;
    }

    private static DataTable BuildPurchaseTable(IReadOnlyList<MonthlyGroup> monthly)
    {
        var table = CreateTable("Month", "Total Sale", "Purchase");
        foreach (var month in monthly)
            table.Rows.Add(month.Month.ToString("yyyy-MM"), Inr(month.Totals["TOTAL SALE"]), Inr(month.Totals["PURCHASE"]));
        return table;
    }

    private static DataTable BuildReturnsTable(IReadOnlyDictionary<string, decimal> totals)
    {
        var table = CreateTable("Metric", "Amount", "% of Base");
        // Guards against a zero base. For example, credit notes of 5,000 against total sales of
        // 200,000 show as 2.50%.
        var returnPct = totals["TOTAL SALE"] == 0 ? 0 : totals["CREDIT NOTE"] / totals["TOTAL SALE"] * 100;
        var purchaseReturnPct = totals["PURCHASE"] == 0 ? 0 : totals["DEBIT NOTE"] / totals["PURCHASE"] * 100;
        table.Rows.Add("Sales returns (credit notes)", Inr(totals["CREDIT NOTE"]), $"{returnPct:0.00}% of sales");
        table.Rows.Add("Purchase returns (debit notes)", Inr(totals["DEBIT NOTE"]), $"{purchaseReturnPct:0.00}% of purchases");
        return table;
    }

    private static DataTable BuildCashPositionTable(IReadOnlyList<DailyRow> rows)
    {
        var table = CreateTable("Date", "Cash Closing", "Expense", "Cash To Bank");
        // Shows up to the 15 most recent days, still in ascending date order, because the rows are
        // sorted.
        foreach (var row in rows.TakeLast(Math.Min(15, rows.Count)))
            table.Rows.Add(row.Date.ToString("dd MMM yyyy"), Inr(row["CASH CLOSING"]), Inr(row["EXPENSE"]), Inr(row["CASH TO BANK"]));
        return table;
    }

    private static DataTable BuildPaymentMixTable(IReadOnlyDictionary<string, decimal> totals)
    {
        var table = CreateTable("Payment Mode", "Amount", "Share");
        // The share denominator sums all modes, including any negative amounts, while only
        // positive modes get a row. For example, CASH 60,000 and UPI 40,000 give 60.0% and 40.0%.
        var grandTotal = PaymentModeColumns.Sum(column => totals[column]);
        foreach (var column in PaymentModeColumns)
        {
            var amount = totals[column];
            if (amount <= 0)
                continue;
            var percent = grandTotal == 0 ? 0 : amount / grandTotal * 100;
            table.Rows.Add(column.Replace(" AMT", ""), Inr(amount), $"{percent:0.0}%");
        }
        // A placeholder row keeps the table from being empty when no mode has a positive amount.
        if (table.Rows.Count == 0)
            table.Rows.Add("No payment-mode data recorded", Inr(0), "0.0%");
        return table;
    }

    private static DataTable BuildWeekdayTable(IReadOnlyList<DailyRow> rows)
    {
        var table = CreateTable("Weekday", "Average Total Sale");
        foreach (var day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
        {
            var matching = rows.Where(r => r.Date.DayOfWeek == day).ToList();
            var average = matching.Count == 0 ? 0 : matching.Average(r => r["TOTAL SALE"]);
            table.Rows.Add(day.ToString(), Inr(average));
        }
        return table;
    }

    private static string BuildParetoNarrative(IReadOnlyList<DailyRow> rows)
    {
        // Uses the same positive-sales ranking as BuildParetoChart, so the narrative and the chart
        // agree.
        var ranked = rows.Where(r => r["TOTAL SALE"] > 0).OrderByDescending(r => r["TOTAL SALE"]).ToList();
        if (ranked.Count == 0)
            return "No selling days found for Pareto analysis.";
        var total = ranked.Sum(r => r["TOTAL SALE"]);
        decimal running = 0;
        var count = 0;
        foreach (var row in ranked)
        {
            count++;
            running += row["TOTAL SALE"];
            // Counts days from the largest until their running share reaches 80%. For example,
            // sales of 50, 30, 10 and 10 reach 50% after one day and 80% after two, so the count
            // is 2 of 4.
            if (running / total * 100 >= 80)
                break;
        }

        return $"About {count} of your {ranked.Count} selling days generate 80% of total sales. A small number of bigger days drives the period.";
    }

    private static DataTable BuildTopSalesDaysTable(IReadOnlyList<DailyRow> rows)
    {
        var table = CreateTable("Rank", "Date", "Total Sale");
        var rank = 1;
        // The top 15 positive-sales days, ranked from highest to lowest. Equal sales keep date
        // order, because OrderByDescending is stable.
        foreach (var row in rows.Where(r => r["TOTAL SALE"] > 0).OrderByDescending(r => r["TOTAL SALE"]).Take(15))
        {
            table.Rows.Add(rank.ToString(CultureInfo.InvariantCulture), row.Date.ToString("dd MMM yyyy"), Inr(row["TOTAL SALE"]));
            rank++;
        }
        return table;
    }

    private static DataTable BuildAnomalyTable(IReadOnlyList<DailyRow> rows)
    {
        var table = CreateTable("Date", "Metric", "Value", "Severity");
        var allAnomalies = new List<Anomaly>();
        foreach (var metric in AnomalyMetrics)
            allAnomalies.AddRange(DetectAnomalies(rows, metric));
        // OrderBy is stable, so anomalies on the same date keep the order of AnomalyMetrics.
        foreach (var anomaly in allAnomalies.OrderBy(a => a.Date))
            table.Rows.Add(anomaly.Date.ToString("dd MMM yyyy"), anomaly.Metric, Inr(anomaly.Value), anomaly.Severity.ToString("0.0", CultureInfo.InvariantCulture));
        // A placeholder row keeps the table non-empty when no metric flags anything.
        if (table.Rows.Count == 0)
            table.Rows.Add("None", "No significant anomalies detected", "", "");
        return table;
    }

    /// <summary>
    /// The median and the median absolute deviation come only from non-zero values, yet every row,
    /// zeros included, is then scored. Fewer than five non-zero values, or a deviation of zero,
    /// gives no anomalies and avoids a division by zero.
    /// </summary>
    private static IEnumerable<Anomaly> DetectAnomalies(IReadOnlyList<DailyRow> rows, string metric, decimal threshold = 3.5m)
    {
        var nonZero = rows.Select(r => r[metric]).Where(v => v != 0).Order().ToList();
        if (nonZero.Count < 5)
            return [];

        var median = Median(nonZero);
        var deviations = nonZero.Select(v => Math.Abs(v - median)).Order().ToList();
        var mad = Median(deviations);
        if (mad == 0)
            return [];

        return rows
            .Select(row => new { Row = row, Score = 0.6745m * (row[metric] - median) / mad })
            .Where(x => Math.Abs(x.Score) >= threshold)
            .Select(x => new Anomaly(x.Row.Date, metric, x.Row[metric], Math.Abs(x.Score)))
            .ToList();
    }

    /// <summary>
    /// The input must already be sorted. An odd count takes the middle item. An even count averages
    /// the two middle items, so [1, 3, 5, 7] gives (3 + 5) / 2 = 4. An empty list returns 0.
    /// </summary>
    private static decimal Median(IReadOnlyList<decimal> orderedValues)
    {
        if (orderedValues.Count == 0)
            return 0;
        var mid = orderedValues.Count / 2;
        return orderedValues.Count % 2 == 1
            ? orderedValues[mid]
            : (orderedValues[mid - 1] + orderedValues[mid]) / 2;
    }

    /// <summary>
    /// Columns added by name are string-typed, which is why every Build table stores pre-formatted
    /// text.
    /// </summary>
    private static DataTable CreateTable(params string[] columns)
    {
        var table = new DataTable();
        foreach (var column in columns)
            table.Columns.Add(column);
        return table;
    }

    /// <summary>
    /// The indexer returns 0 for any column not in Values, so the helpers can read any name without
    /// a key check.
    /// </summary>
    private sealed record DailyRow(DateTime Date, Dictionary<string, decimal> Values)
    {
        public decimal this[string column] => Values.TryGetValue(column, out var value) ? value : 0;
    }

    /// <summary>
    /// Month is always the first day of the month, and Totals holds one entry per name in
    /// NumericColumns.
    /// </summary>
    private sealed record MonthlyGroup(DateTime Month, Dictionary<string, decimal> Totals);
    private sealed record Anomaly(DateTime Date, string Metric, decimal Value, decimal Severity);

    /// <summary>
    /// Rounds to whole rupees, then groups digits the Indian way: the last three digits, then
    /// pairs. For 12345678, the tail is "678" and the head "12345" splits into "1", "23" and "45",
    /// giving "Rs 1,23,45,678". A negative value becomes "-Rs ...".
    /// </summary>
    public static string Inr(decimal value)
    {
        var negative = value < 0;
        value = Math.Abs(value);
        // decimal.Round with no mode uses round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
        var rounded = decimal.Round(value, 0);
        var text = rounded.ToString("0", CultureInfo.InvariantCulture);
        if (text.Length > 3)
        {
            var tail = text[^3..];
            var head = text[..^3];
            var parts = new List<string>();
            // Two digits are peeled off the right of the head each pass. Whatever remains, one or
            // two digits, becomes the leading group.
            while (head.Length > 2)
            {
                parts.Insert(0, head[^2..]);
                head = head[..^2];
            }
            if (head.Length > 0)
                parts.Insert(0, head);
            text = string.Join(",", parts) + "," + tail;
        }
        return (negative ? "-" : "") + "Rs " + text;
    }
}
