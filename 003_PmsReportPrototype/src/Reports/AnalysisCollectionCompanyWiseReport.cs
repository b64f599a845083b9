/*
 * Builds a collection analysis report from a spreadsheet of received payments. CanHandle accepts a
 * sheet by its normalized file name and title or by one of two header sets. Generate calls
 * LoadRows, which picks a receipt-wise or an invoice-wise reader from the headers; both produce
 * CollectionRow records sorted by date. Generate derives the summary metrics from that one list,
 * and each Build method regroups the same list on its own to make one chart or table for the seven
 * report sections. A sheet that yields no usable rows makes Generate throw rather than return an
 * empty report.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// Report handler with no instance state, so each Generate call works only from the sheet it is
/// given.
/// </summary>
public sealed class AnalysisCollectionCompanyWiseReport : IReportHandler
{
    public string ReportName => "Analysis Collection Company Wise";

    /// <summary>
    /// Three independent tests are combined with OR, so any one of them is enough: a name keyword,
    /// the receipt-wise header set, or the invoice-wise header set.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined so a keyword in either one matches, and the tests are
        // substring checks, so any longer name that contains COLLECTIONREPORT also qualifies.
        var names = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // Header tests use the normalized spellings, while LoadRows reads columns by their raw
        // names, so both places must be changed together.
        return names.Contains("COLLECTIONREPORT") || names.Contains("ANALYSISCOLLECTIONREPORTCOMPANYWISE")
            || (headers.Contains("PARTICULARS") && headers.Contains("PAYMODE") && headers.Contains("SALESEXEC") && headers.Contains("AMT"))
            || (headers.Contains("INVNO") && headers.Contains("INVDATE") && headers.Contains("PARTYNAME") && headers.Contains("GROSS") && headers.Contains("PAID") && headers.Contains("NETAMT"));
    }

    /// <summary>
    /// Loads rows, computes the headline metrics, then assembles seven sections whose charts and
    /// tables are each built separately from the same row list.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        // Throwing here also protects the First() call below, which needs at least one party
        // group.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No collection rows found in the collection company-wise file.");
        }

        var total = rows.Sum(r => r.Amount);
        var parties = rows.Select(r => r.Party).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var cities = rows.Select(r => r.City).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // The Payment groups metric counts distinct non-blank SalesExecutive values, ignoring
        // case; in invoice-wise sheets that field holds company headers.
        var paymentGroups = rows.Select(r => r.SalesExecutive).Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // GroupBy uses the default case-sensitive comparer, unlike the case-insensitive Distinct
        // counts above, so parties that differ only in case are ranked separately here.
        var topParty = rows.GroupBy(r => r.Party).Select(g => new { Party = g.Key, Amount = g.Sum(r => r.Amount) }).OrderByDescending(x => x.Amount).First();
        // Only positive amounts are kept, and they are sorted ascending before the median is
        // taken; when none exist the average falls back to 0.
        var positive = rows.Select(r => r.Amount).Where(v => v > 0).Order().ToList();
        var average = positive.Count == 0 ? 0 : positive.Average();
        var median = JalvanoReportHelpers.Median(positive);

        return new ReportResult
        {
            Title = "Collection Company Wise Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} entries | {parties} parties",
            Metrics =
            [
                new ReportMetric("Total collection", JalvanoReportHelpers.Inr(total)),
                new ReportMetric("Entries", rows.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Parties", parties.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Cities", cities.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Payment groups", paymentGroups.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Top party", topParty.Party),
                new ReportMetric("Average collection", JalvanoReportHelpers.Inr(average)),
                new ReportMetric("Median collection", JalvanoReportHelpers.Inr(median))
            ],
            Sections =
            [
                new ReportSection
                {
                    // Section totals and shares are all measured against the same total of Amount
                    // computed above.
                    Title = "1. Collection trend",
                    Narrative = $"Total collection is {JalvanoReportHelpers.Inr(total)}.",
                    Charts = [BuildDailyTrendChart(rows), BuildMonthlyChart(rows)],
                    Table = BuildMonthlyTable(rows)
                },
                new ReportSection
                {
                    Title = "2. Party contribution",
                    Narrative = $"{topParty.Party} contributes {JalvanoReportHelpers.Percent(topParty.Amount, total)} of collection.",
                    Charts = [BuildTopPartyChart(rows), BuildParetoChart(rows)],
                    Table = BuildTopPartyTable(rows, total)
                },
                new ReportSection
                {
                    Title = "3. City contribution",
                    Narrative = "Collections grouped by customer city.",
                    Charts = [BuildCityChart(rows)],
                    Table = BuildCityTable(rows, total)
                },
                new ReportSection
                {
                    Title = "4. Payment mode split",
                    Narrative = "Compares payment modes and amount columns.",
                    Charts = [BuildPaymentModeChart(rows), BuildPaymentBucketChart(rows)],
                    Table = BuildPaymentTable(rows, total)
                },
                new ReportSection
                {
                    Title = "5. Sales exec / company payment group",
                    Narrative = "Collections grouped by SALES EXEC field.",
                    Charts = [BuildSalesExecChart(rows)],
                    Table = BuildSalesExecTable(rows, total)
                },
                new ReportSection
                {
                    Title = "6. Invoice linkage",
                    Narrative = "Compares collection amount with linked invoice amount where available.",
                    Table = BuildInvoiceLinkTable(rows)
                },
                new ReportSection
                {
                    Title = "7. Statistical outlier collections",
                    Narrative = "Outlier collection entries are detected using the IQR rule on amount.",
                    Table = BuildOutlierTable(rows)
                }
            ]
        };
    }

    /// <summary>
    /// The header test repeats the invoice-wise condition in CanHandle, so a sheet matching both
    /// header sets is read as invoice-wise.
    /// </summary>
    private static List<CollectionRow> LoadRows(ExcelSheet sheet)
    {
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        if (headers.Contains("INVNO") && headers.Contains("INVDATE") && headers.Contains("PARTYNAME") && headers.Contains("GROSS") && headers.Contains("PAID") && headers.Contains("NETAMT"))
        {
            return LoadCompanyWiseRows(sheet);
        }

        var rows = new List<CollectionRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var party = ReadText(row, "PARTICULARS");
            var date = ReadDate(row, "DATE");
            // Rows are skipped when the date does not parse, the party is blank, or the normalized
            // party text contains TOTAL, which drops subtotal lines but also any party whose name
            // contains that word.
            if (date is null || string.IsNullOrWhiteSpace(party) || JalvanoReportHelpers.Normalize(party).Contains("TOTAL"))
            {
                continue;
            }

            // Arguments are positional and follow the CollectionRow order; a missing column
            // becomes "" or 0 through the read helpers, and INV AMT may list several amounts
            // separated by commas.
            rows.Add(new CollectionRow(
                date.Value,
                party,
                ReadText(row, "M. NO"),
                ReadNumber(row, "AMT"),
                ReadText(row, "PAY. MODE"),
                ReadText(row, "DD/CH NO"),
                ReadDate(row, "DD/CH DATE"),
                ReadText(row, "AGT INV"),
                ReadText(row, "INV DATE"),
                SumNumberList(ReadText(row, "INV AMT")),
                ReadText(row, "BANK NAME"),
                ReadText(row, "SALES EXEC"),
                ReadNumber(row, "CASH AMT"),
                ReadNumber(row, "CHQ AMT"),
                ReadNumber(row, "CARD AMT"),
                ReadNumber(row, "ESC AMT"),
                ReadNumber(row, "DRAFT AMT"),
                ReadNumber(row, "WALLET"),
                ReadNumber(row, "UPI"),
                ReadText(row, "CITY")));
        }

        // Both loaders return rows ordered by date, and OrderBy keeps equal dates in sheet order.
        return rows.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// Reads one row per invoice and dates each collection by its invoice date, since this layout
    /// has no receipt date.
    /// </summary>
    private static List<CollectionRow> LoadCompanyWiseRows(ExcelSheet sheet)
    {
        var rows = new List<CollectionRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var party = ReadText(row, "PARTY NAME");
            var invoiceDate = ReadDate(row, "INV DATE");
            var invoiceNo = ReadText(row, "INV NO");
            // Applies the same skip rules as the receipt-wise reader.
            if (invoiceDate is null || string.IsNullOrWhiteSpace(party) || JalvanoReportHelpers.Normalize(party).Contains("TOTAL"))
            {
                continue;
            }

            var paid = ReadNumber(row, "PAID");
            // A zero PAID cell falls back to the sum of every PAID-prefixed column; for example,
            // two such columns holding 500 and 300 give 800.
            if (paid == 0)
            {
                paid = SumPaidColumns(row);
            }

            // Paid is used for both Amount and CashAmount, so the payment bucket views show all
            // invoice-wise collection as Cash; GROSS becomes the invoice amount and the
            // highest-paid company becomes the sales-exec group.
            rows.Add(new CollectionRow(
                invoiceDate.Value,
                party,
                invoiceNo,
                paid,
                "Company Wise",
                "",
                null,
                invoiceNo,
                invoiceDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                ReadNumber(row, "GROSS"),
                "",
                HighestPaidCompany(row),
                paid,
                0,
                0,
                0,
                0,
                0,
                0,
                ""));
        }

        return rows.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// A missing column, a null cell or a DBNull cell all produce "", and other text is trimmed.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";

    /// <summary>
    /// A missing column reads as 0; otherwise parsing is done by the shared helper using the
    /// column's ordinal.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName) ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName]!.Ordinal) : 0;

    /// <summary>
    /// Matches columns by the normalized-name prefix PAID, so the PAID column itself is included
    /// along with any numbered variants.
    /// </summary>
    private static decimal SumPaidColumns(DataRow row)
        => row.Table.Columns.Cast<DataColumn>()
            .Where(column => JalvanoReportHelpers.Normalize(column.ColumnName).StartsWith("PAID", StringComparison.OrdinalIgnoreCase))
            .Sum(column => JalvanoReportHelpers.ReadNumber(row, column.Ordinal));

    /// <summary>
    /// Scans the PAID-prefixed columns and labels the row with the company header that sits before
    /// the largest payment.
    /// </summary>
    private static string HighestPaidCompany(DataRow row)
    {
        var bestColumn = "";
        var bestAmount = 0m;
        var columns = row.Table.Columns.Cast<DataColumn>().ToList();
        for (var index = 0; index < columns.Count; index++)
        {
            var column = columns[index];
            if (!JalvanoReportHelpers.Normalize(column.ColumnName).StartsWith("PAID", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var amount = JalvanoReportHelpers.ReadNumber(row, column.Ordinal);
            // Strict comparison keeps the earliest column on ties and never picks a zero or
            // negative amount, which leaves bestColumn empty and gives the "Company Wise"
            // fallback.
            if (amount > bestAmount)
            {
                bestAmount = amount;
                bestColumn = PreviousCompanyHeader(columns, index);
            }
        }

        return string.IsNullOrWhiteSpace(bestColumn) ? "Company Wise" : bestColumn;
    }

    /// <summary>
    /// Walks left from a PAID column and skips only blank names and the five fixed invoice columns,
    /// so the first other column found, whatever it holds, is taken as the company header.
    /// </summary>
    private static string PreviousCompanyHeader(IReadOnlyList<DataColumn> columns, int paidColumnIndex)
    {
        for (var index = paidColumnIndex - 1; index >= 0; index--)
        {
            var name = columns[index].ColumnName;
            var normalized = JalvanoReportHelpers.Normalize(name);
            if (!string.IsNullOrWhiteSpace(normalized)
                && normalized is not "GROSS" and not "NETAMT" and not "PARTYNAME" and not "INVDATE" and not "INVNO")
            {
                return name;
            }
        }

        // Empty result tells HighestPaidCompany to use its fallback label.
        return "";
    }

    /// <summary>
    /// A missing column passes "" to the date parser; both loaders treat a null result as a row to
    /// skip.
    /// </summary>
    private static DateTime? ReadDate(DataRow row, string columnName)
        => JalvanoReportHelpers.ParseHeaderDate(ReadText(row, columnName));

    /// <summary>
    /// Adds up a comma-separated amount list; for example "1200, 800" gives 2000, and a part that
    /// fails invariant parsing adds 0.
    /// </summary>
    private static decimal SumNumberList(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Sum(part => decimal.TryParse(part, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : 0);
    }

    /// <summary>
    /// Groups by calendar day in date order; the dd MMM labels omit the year, so the same day in
    /// different years shows the same label.
    /// </summary>
    private static ReportChart BuildDailyTrendChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Daily collection",
            Kind = ChartKind.Line,
            Series =
            [
                new ReportSeries("Daily collection", "#2E5E8C", rows.GroupBy(r => r.Date.Date).OrderBy(g => g.Key).Select(g => new ReportPoint(g.Key.ToString("dd MMM"), g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Groups by a first-of-month key so every day of a month falls into one bar.
    /// </summary>
    private static ReportChart BuildMonthlyChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Monthly collection",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Monthly collection", "#3C8C5E", rows.GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1)).OrderBy(g => g.Key).Select(g => new ReportPoint(g.Key.ToString("yyyy-MM"), g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Lists every month in order with its entry count, total and growth over the month before.
    /// </summary>
    private static DataTable BuildMonthlyTable(IReadOnlyList<CollectionRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Month", "Entries", "Collection", "Growth vs Previous");
        decimal? previous = null;
        foreach (var group in rows.GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1)).OrderBy(g => g.Key))
        {
            var amount = group.Sum(r => r.Amount);
            // Growth is N/A for the first month or after a zero month; for example, 1000 followed
            // by 1250 gives +25.0%, and the three format sections supply the sign.
            var growth = previous is { } prev && prev != 0 ? $"{(amount - prev) / prev * 100:+0.0;-0.0;0.0}%" : "N/A";
            table.Rows.Add(group.Key.ToString("yyyy-MM"), group.Count(), JalvanoReportHelpers.Inr(amount), growth);
            // Previous is updated even when the amount is zero, so the month after a zero month
            // shows N/A.
            previous = amount;
        }

        return table;
    }

    /// <summary>
    /// Takes the top 12 party totals, with labels cut to 18 characters by ShortLabel.
    /// </summary>
    private static ReportChart BuildTopPartyChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Top parties by collection",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Party collection", "#C8643C", rows.GroupBy(r => r.Party).OrderByDescending(g => g.Sum(r => r.Amount)).Take(12).Select(g => new ReportPoint(ShortLabel(g.Key), g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Drops parties with a non-positive total, sorts the rest in descending order and labels each
    /// point with its 1-based rank instead of the party name.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Collection Pareto",
            Kind = ChartKind.Pareto,
            Series =
            [
                new ReportSeries("Party rank", "#2E5E8C", rows.GroupBy(r => r.Party).Select(g => g.Sum(r => r.Amount)).Where(v => v > 0).OrderByDescending(v => v).Select((v, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), v)).ToList())
            ]
        };

    /// <summary>
    /// Lists the top 15 parties; Average Entry divides by the group count, which is at least 1
    /// because every group has a row.
    /// </summary>
    private static DataTable BuildTopPartyTable(IReadOnlyList<CollectionRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", "Party", "Entries", "Collection", "Share", "Average Entry");
        var rank = 1;
        foreach (var group in rows.GroupBy(r => r.Party).OrderByDescending(g => g.Sum(r => r.Amount)).Take(15))
        {
            var amount = group.Sum(r => r.Amount);
            table.Rows.Add(rank, group.Key, group.Count(), JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Percent(amount, total), JalvanoReportHelpers.Inr(amount / group.Count()));
            rank++;
        }

        return table;
    }

    /// <summary>
    /// Blank cities are pooled as Unknown, and only the 12 largest groups are charted.
    /// </summary>
    private static ReportChart BuildCityChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Collection by city",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("City collection", "#9C6FB0", rows.GroupBy(r => string.IsNullOrWhiteSpace(r.City) ? "Unknown" : r.City).OrderByDescending(g => g.Sum(r => r.Amount)).Take(12).Select(g => new ReportPoint(ShortLabel(g.Key), g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Unlike the chart, the table lists every city, counting distinct parties case-insensitively.
    /// </summary>
    private static DataTable BuildCityTable(IReadOnlyList<CollectionRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("City", "Parties", "Entries", "Collection", "Share");
        foreach (var group in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.City) ? "Unknown" : r.City).OrderByDescending(g => g.Sum(r => r.Amount)))
        {
            var amount = group.Sum(r => r.Amount);
            table.Rows.Add(group.Key, group.Select(r => r.Party).Distinct(StringComparer.OrdinalIgnoreCase).Count(), group.Count(), JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Percent(amount, total));
        }

        return table;
    }

    /// <summary>
    /// Pie over every payment mode text; all invoice-wise rows fall under the single mode "Company
    /// Wise".
    /// </summary>
    private static ReportChart BuildPaymentModeChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Collection by payment mode",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Mode", "#2E5E8C", rows.GroupBy(r => string.IsNullOrWhiteSpace(r.PaymentMode) ? "Unknown" : r.PaymentMode).OrderByDescending(g => g.Sum(r => r.Amount)).Select(g => new ReportPoint(g.Key, g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Buckets come from the separate split-amount columns, not from Amount, so their sum can
    /// differ from the total collection; buckets that are zero or negative are dropped.
    /// </summary>
    private static ReportChart BuildPaymentBucketChart(IReadOnlyList<CollectionRow> rows)
    {
        var buckets = new List<ReportPoint>
        {
            new("Cash", rows.Sum(r => r.CashAmount)),
            new("Cheque", rows.Sum(r => r.ChequeAmount)),
            new("Card", rows.Sum(r => r.CardAmount)),
            new("ECS", rows.Sum(r => r.EcsAmount)),
            new("Draft", rows.Sum(r => r.DraftAmount)),
            new("Wallet", rows.Sum(r => r.WalletAmount)),
            new("UPI", rows.Sum(r => r.UpiAmount))
        }.Where(p => p.Value > 0).ToList();

        return new()
        {
            Title = "Payment amount buckets",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Bucket", "#C9A227", buckets)]
        };
    }

    /// <summary>
    /// Always lists all seven payment types, including zero ones, with each share measured against
    /// the total of Amount.
    /// </summary>
    private static DataTable BuildPaymentTable(IReadOnlyList<CollectionRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Payment", "Amount", "Share");
        AddPaymentRow("Cash", rows.Sum(r => r.CashAmount), table, total);
        AddPaymentRow("Cheque", rows.Sum(r => r.ChequeAmount), table, total);
        AddPaymentRow("Card", rows.Sum(r => r.CardAmount), table, total);
        AddPaymentRow("ECS", rows.Sum(r => r.EcsAmount), table, total);
        AddPaymentRow("Draft", rows.Sum(r => r.DraftAmount), table, total);
        AddPaymentRow("Wallet", rows.Sum(r => r.WalletAmount), table, total);
        AddPaymentRow("UPI", rows.Sum(r => r.UpiAmount), table, total);
        return table;
    }

    /// <summary>
    /// Blank values are pooled as Unassigned, and every group is charted, with no top-N cut.
    /// </summary>
    private static ReportChart BuildSalesExecChart(IReadOnlyList<CollectionRow> rows)
        => new()
        {
            Title = "Collection by sales exec / company group",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Sales exec", "#3C8C5E", rows.GroupBy(r => string.IsNullOrWhiteSpace(r.SalesExecutive) ? "Unassigned" : r.SalesExecutive).OrderByDescending(g => g.Sum(r => r.Amount)).Select(g => new ReportPoint(ShortLabel(g.Key), g.Sum(r => r.Amount))).ToList())
            ]
        };

    /// <summary>
    /// Same grouping as the chart, with distinct party counts ignoring case.
    /// </summary>
    private static DataTable BuildSalesExecTable(IReadOnlyList<CollectionRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Sales Exec / Group", "Parties", "Entries", "Collection", "Share");
        foreach (var group in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.SalesExecutive) ? "Unassigned" : r.SalesExecutive).OrderByDescending(g => g.Sum(r => r.Amount)))
        {
            var amount = group.Sum(r => r.Amount);
            table.Rows.Add(group.Key, group.Select(r => r.Party).Distinct(StringComparer.OrdinalIgnoreCase).Count(), group.Count(), JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Percent(amount, total));
        }

        return table;
    }

    /// <summary>
    /// Only rows with a positive linked invoice amount are shown, ranked by absolute gap; for
    /// example, a collection of 900 against an invoice of 1000 ranks by 100 and shows Difference as
    /// -100.
    /// </summary>
    private static DataTable BuildInvoiceLinkTable(IReadOnlyList<CollectionRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Party", "Receipt No", "Collection", "Linked Invoice Amount", "Difference", "Invoice Ref");
        foreach (var row in rows.Where(r => r.InvoiceAmount > 0).OrderByDescending(r => Math.Abs(r.Amount - r.InvoiceAmount)).Take(25))
        {
            table.Rows.Add(row.Date.ToString("dd MMM yyyy"), row.Party, row.ReceiptNumber, JalvanoReportHelpers.Inr(row.Amount), JalvanoReportHelpers.Inr(row.InvoiceAmount), JalvanoReportHelpers.Inr(row.Amount - row.InvoiceAmount), row.InvoiceReference);
        }

        return table;
    }

    /// <summary>
    /// Flags high outliers with the IQR rule on positive amounts and reports low outliers as
    /// nothing.
    /// </summary>
    private static DataTable BuildOutlierTable(IReadOnlyList<CollectionRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Party", "Amount", "Payment Mode", "Signal");
        var amounts = rows.Select(r => r.Amount).Where(v => v > 0).Order().ToList();
        // Fewer than four positive amounts leaves a single placeholder row.
        if (amounts.Count < 4)
        {
            table.Rows.Add("N/A", "", "Not enough data", "", "");
            return table;
        }

        // For an odd count the middle value goes into neither half; for example,
        // 10,20,30,40,50,500 gives q1 20 and q3 50, so the fence is 95 and 500 is flagged.
        var lower = amounts.Take(amounts.Count / 2).ToList();
        var upper = amounts.Skip((amounts.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lower);
        var q3 = JalvanoReportHelpers.Median(upper);
        var highFence = q3 + 1.5m * (q3 - q1);
        // The fence is applied to every row, capped at the 25 largest.
        foreach (var row in rows.Where(r => r.Amount > highFence).OrderByDescending(r => r.Amount).Take(25))
        {
            table.Rows.Add(row.Date.ToString("dd MMM yyyy"), row.Party, JalvanoReportHelpers.Inr(row.Amount), row.PaymentMode, "High collection outlier");
        }

        // A placeholder row keeps the table from rendering empty when nothing exceeds the fence.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "No high collection outliers detected", "", "");
        }

        return table;
    }

    /// <summary>
    /// Share is measured against the total collection passed in, not against the sum of the payment
    /// buckets.
    /// </summary>
    private static void AddPaymentRow(string label, decimal amount, DataTable table, decimal total)
        => table.Rows.Add(label, JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Percent(amount, total));

    /// <summary>
    /// Cuts labels to 18 characters with no marker, so two names that share their first 18
    /// characters get the same label.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Common row shape filled positionally by both loaders; the invoice-wise reader leaves the
    /// cheque, bank and city fields empty and the non-cash buckets at 0.
    /// </summary>
    private sealed record CollectionRow(
        DateTime Date,
        string Party,
        string ReceiptNumber,
        decimal Amount,
        string PaymentMode,
        string ChequeNumber,
        DateTime? ChequeDate,
        string InvoiceReference,
        string InvoiceDateText,
        decimal InvoiceAmount,
        string BankName,
        string SalesExecutive,
        decimal CashAmount,
        decimal ChequeAmount,
        decimal CardAmount,
        decimal EcsAmount,
        decimal DraftAmount,
        decimal WalletAmount,
        decimal UpiAmount,
        string City);
}
