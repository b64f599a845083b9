/*
 * Turns a spreadsheet of purchase bills into a report result with headline metrics and five
 * sections, each holding charts and tables. CanHandle accepts a sheet by its file name, title or
 * header set. Generate first calls LoadRows, which filters and date-sorts the bills, and then
 * computes totals, average, median and the top supplier. Each section builder works on that same
 * sorted list and re-groups it by company or month as it needs. The helpers keep no shared state,
 * and Generate throws when no bill rows survive filtering.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// Report handler for bill-wise purchase exports; it holds no instance state beyond the constant
/// ReportName.
/// </summary>
public sealed class InventoryPurchaseAllReport : IReportHandler
{
    public string ReportName => "Inventory Purchase All";

    /// <summary>
    /// Normalizes the file name and title joined by a space and checks them for either keyword.
    /// Otherwise it needs all five normalized headers. Note that LoadRows looks columns up by their
    /// exact names such as "INV NO" and "INV_AMT", not by these normalized forms.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var fileName = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        return fileName.Contains("PURCHASEREPORTBILLWISEALL") ||
               fileName.Contains("INVENTORYPURCHASEALL") ||
               (headers.Contains("SNO") && headers.Contains("DATE") && headers.Contains("INVNO") &&
                headers.Contains("COMPANY") && headers.Contains("INVAMT"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        // The empty check must stay ahead of the aggregates, because Min, Max and First below
        // throw on an empty sequence.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No purchase bills found in the purchase-all file.");
        }

        var total = rows.Sum(row => row.InvoiceAmount);
        var purchaseAc = rows.Sum(row => row.PurchaseAccount);
        var mrpTotal = rows.Sum(row => row.MrpValue);
        // Average and median use only bills with a positive invoice amount, while total includes
        // every bill, zero and negative ones too.
        var nonZero = rows.Select(row => row.InvoiceAmount).Where(value => value > 0).Order().ToList();
        var average = nonZero.Count == 0 ? 0 : nonZero.Average();
        var median = JalvanoReportHelpers.Median(nonZero);
        // Groups by the exact company string, so names that differ only in case form separate
        // groups here, while the Companies metric below counts them once. On a tie, the group
        // first seen in date order wins, because GroupBy keeps first-seen order and
        // OrderByDescending is stable.
        var top = rows.GroupBy(row => row.Company).Select(group => new CompanySummary(
            group.Key,
            group.Count(),
            group.Sum(row => row.InvoiceAmount),
            group.Sum(row => row.MrpValue),
            group.Sum(row => row.PurchaseAccount)))
            .OrderByDescending(summary => summary.TotalInvoice)
            .First();

        // The period spans the bill Date column, not InvoiceDate.
        var period =
            $"{rows.Min(row => row.Date):dd MMM yyyy} - {rows.Max(row => row.Date):dd MMM yyyy}";

        // MRP / purchase is the MRP total over the invoice total; for example 15000 / 10000 gives
        // "1.50x", and a zero total gives "0.00x" instead of dividing.
        var metrics = new List<ReportMetric>
        {
            new("Total purchase", JalvanoReportHelpers.Inr(total)),
            new("Purchase bills", rows.Count.ToString(CultureInfo.InvariantCulture)),
            new("Companies", rows.Select(row => row.Company).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                .ToString(CultureInfo.InvariantCulture)),
            new("Top company", top.Company),
            new("Top company share", JalvanoReportHelpers.Percent(top.TotalInvoice, total)),
            new("Average bill", JalvanoReportHelpers.Inr(average)),
            new("Median bill", JalvanoReportHelpers.Inr(median)),
            new("MRP / purchase", total == 0 ? "0.00x" : $"{(mrpTotal / total):0.00}x"),
        };

        var sections = new List<ReportSection>
        {
            new()
            {
                Title = "1. Supplier contribution",
                Narrative = $"{top.Company} contributes {JalvanoReportHelpers.Percent(top.TotalInvoice, total)} of purchase invoice value.",
                Charts = [BuildCompanyChart(rows)],
                Table = BuildCompanyTable(rows, total),
            },
            new()
            {
                Title = "2. Monthly purchase trend",
                Narrative = BuildMonthlyNarrative(rows),
                Charts = [BuildMonthlyChart(rows)],
                Table = BuildMonthlyTable(rows),
            },
            new()
            {
                Title = "3. Largest purchase bills",
                Narrative = $"Average purchase bill is {JalvanoReportHelpers.Inr(average)} and median bill is {JalvanoReportHelpers.Inr(median)}.",
                Charts = [BuildTopBillsChart(rows)],
                Table = BuildTopBillsTable(rows),
            },
            new()
            {
                Title = "4. MRP vs purchase value",
                Narrative = $"Total MRP value is {JalvanoReportHelpers.Inr(mrpTotal)} against invoice amount of {JalvanoReportHelpers.Inr(total)}.",
                Charts = [BuildMrpRatioChart(rows)],
                Table = BuildMrpRatioTable(rows),
            },
            new()
            {
                Title = "5. Statistical outlier bills",
                Narrative = "Outlier purchase bills are detected using the IQR rule on invoice amount.",
                Table = BuildOutlierTable(rows),
            },
        };

        // The period line reports the purchase A/C sum, which is a separate column from the
        // invoice total used in the metrics.
        return new ReportResult
        {
            Title = "Inventory Purchase All Analysis",
            ReportName = ReportName,
            PeriodText = $"Period: {period} | {rows.Count} bills | {JalvanoReportHelpers.Inr(purchaseAc)} purchase A/C",
            Metrics = metrics,
            Sections = sections,
        };
    }

    /// <summary>
    /// Skips rows whose DATE does not parse, whose company is blank, or whose SNO or COMPANY
    /// contains TOTAL after Normalize, so summary lines are dropped. An unparsable INV DATE falls
    /// back to DATE. Missing columns give "" or 0 instead of failing. Column names, including
    /// "PURCAHASE A/C", must match the sheet exactly.
    /// </summary>
    private static List<PurchaseBill> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<PurchaseBill>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var serial = ReadByName(row, "SNO");
            var company = ReadByName(row, "COMPANY");
            var date = ReadDate(row, "DATE");
            if (date is null || string.IsNullOrWhiteSpace(company) || JalvanoReportHelpers.Normalize(serial).Contains("TOTAL") ||
                JalvanoReportHelpers.Normalize(company).Contains("TOTAL"))
            {
                continue;
            }

            rows.Add(new PurchaseBill(
                serial,
                date.Value,
                ReadByName(row, "INV NO"),
                ReadDate(row, "INV DATE") ?? date.Value,
                company,
                ReadNumber(row, "GROSS"),
                ReadNumber(row, "INV_AMT"),
                ReadByName(row, "INV TYPE"),
                ReadNumber(row, "MrpVal"),
                ReadNumber(row, "PURCAHASE A/C"),
                ReadNumber(row, "PURCHASE RETURN")));
        }

        // OrderBy is stable, so bills on the same date keep their sheet order, and later
        // tie-breaks depend on that.
        return rows.OrderBy(row => row.Date).ToList();
    }

    private static string ReadByName(DataRow row, string columnName)
    {
        // The guard is needed because the DataRow indexer throws for an unknown column name, and
        // this way absent optional columns read as empty.
        if (!row.Table.Columns.Contains(columnName))
        {
            return "";
        }

        // A DBNull cell stringifies to an empty string, so blank cells come back as "".
        return row[columnName]?.ToString()?.Trim() ?? "";
    }

    private static decimal ReadNumber(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            return 0;
        }

        // Resolves the name to an ordinal because the shared helper reads by column index.
        return JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName].Ordinal);
    }

    private static DateTime? ReadDate(DataRow row, string columnName)
    {
        // The cell is read as trimmed text and parsed by the shared helper; a null result makes
        // LoadRows skip the row (for DATE) or fall back (for INV DATE).
        return JalvanoReportHelpers.ParseHeaderDate(ReadByName(row, columnName));
    }

    private static ReportChart BuildCompanyChart(IReadOnlyList<PurchaseBill> rows)
    {
        // Bars run from the largest to the smallest company total. Labels are cut to 18
        // characters, so two companies sharing those first 18 characters get the same label.
        var points = rows.GroupBy(row => row.Company).OrderByDescending(group => group.Sum(row => row.InvoiceAmount))
            .Select(group => new ReportPoint(ShortLabel(group.Key), group.Sum(row => row.InvoiceAmount))).ToList();
        return new ReportChart
        {
            Title = "Purchase by company",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Purchase", "#2E5E8C", points)],
        };
    }

    private static DataTable BuildCompanyTable(IReadOnlyList<PurchaseBill> rows, decimal totalInv)
    {
        // Share divides by the grand total passed in from Generate. Average Bill divides by the
        // group count, which is at least one because every group has a member.
        var table = JalvanoReportHelpers.CreateTable("Company", "Bills", "Invoice Amount", "Share", "Average Bill", "MRP / Inv");
        foreach (var group in rows.GroupBy(row => row.Company).OrderByDescending(group => group.Sum(row => row.InvoiceAmount)))
        {
            var amount = group.Sum(row => row.InvoiceAmount);
            var mrp = group.Sum(row => row.MrpValue);
            table.Rows.Add(
                group.Key,
                group.Count(),
                JalvanoReportHelpers.Inr(amount),
                JalvanoReportHelpers.Percent(amount, totalInv),
                JalvanoReportHelpers.Inr(amount / group.Count()),
                amount == 0 ? "0.00x" : $"{(mrp / amount):0.00}x");
        }

        return table;
    }

    private static string BuildMonthlyNarrative(IReadOnlyList<PurchaseBill> rows)
    {
        // Iterates months in ascending order; MaxBy and MinBy return the first match, so a tie
        // picks the earliest month.
        var monthly = MonthlyTotals(rows);
        var best = monthly.MaxBy(pair => pair.Value);
        var weakest = monthly.MinBy(pair => pair.Value);
        return $"Best purchase month: {best.Key:yyyy-MM} ({JalvanoReportHelpers.Inr(best.Value)}). Weakest month: {weakest.Key:yyyy-MM} ({JalvanoReportHelpers.Inr(weakest.Value)}).";
    }

    private static ReportChart BuildMonthlyChart(IReadOnlyList<PurchaseBill> rows)
    {
        return new ReportChart
        {
            Title = "Monthly purchase value",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Purchase", "#3C8C5E", MonthlyTotals(rows).Select(
                pair => new ReportPoint(pair.Key.ToString("yyyy-MM"), pair.Value)).ToList())],
        };
    }

    private static DataTable BuildMonthlyTable(IReadOnlyList<PurchaseBill> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Month", "Bills", "Invoice Amount", "Growth vs Previous");
        decimal? previous = null;
        // Months are keyed by their first day. Months with no bills are absent, so growth compares
        // against the previous month that had bills. Example: 20000 then 25000 gives +25.0%. A
        // zero previous month gives N/A instead of dividing by zero.
        foreach (var group in rows.GroupBy(row => new DateTime(row.Date.Year, row.Date.Month, 1)).OrderBy(group => group.Key))
        {
            var amount = group.Sum(row => row.InvoiceAmount);
            // The three-part format adds an explicit sign to positive values, keeps the minus on
            // negative values and shows zero as 0.0.
            var growth = previous is null || previous == 0
                ? "N/A"
                : $"{((amount - previous.Value) / previous.Value * 100):+0.0;-0.0;0.0}%";
            table.Rows.Add(group.Key.ToString("yyyy-MM"), group.Count(), JalvanoReportHelpers.Inr(amount), growth);
            previous = amount;
        }

        return table;
    }

    /// <summary>
    /// SortedDictionary keeps months in chronological order for both the chart and the narrative.
    /// </summary>
    private static SortedDictionary<DateTime, decimal> MonthlyTotals(IReadOnlyList<PurchaseBill> rows)
    {
        return new SortedDictionary<DateTime, decimal>(rows.GroupBy(
                row => new DateTime(row.Date.Year, row.Date.Month, 1))
            .ToDictionary(group => group.Key, group => group.Sum(row => row.InvoiceAmount)));
    }

    private static ReportChart BuildTopBillsChart(IReadOnlyList<PurchaseBill> rows)
    {
        // Takes the 12 largest bills for the chart, while the table below lists 15. Ties keep date
        // order. A missing INV NO column gives blank labels.
        var points = rows.OrderByDescending(row => row.InvoiceAmount).Take(12)
            .Select(row => new ReportPoint(ShortLabel(row.InvoiceNumber), row.InvoiceAmount)).ToList();
        return new ReportChart { Title = "Top purchase bills", Kind = ChartKind.Bar, Series = [new ReportSeries("Invoice amount", "#C8643C", points)] };
    }

    private static DataTable BuildTopBillsTable(IReadOnlyList<PurchaseBill> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", "Date", "Invoice No", "Company", "Invoice Amount", "MRP Value");
        var rank = 1;
        foreach (var row in rows.OrderByDescending(row => row.InvoiceAmount).Take(15))
        {
            table.Rows.Add(rank, row.Date.ToString("dd MMM yyyy"), row.InvoiceNumber, row.Company, JalvanoReportHelpers.Inr(row.InvoiceAmount), JalvanoReportHelpers.Inr(row.MrpValue));
            rank++;
        }

        return table;
    }

    private static ReportChart BuildMrpRatioChart(IReadOnlyList<PurchaseBill> rows)
    {
        // Companies are ordered by MRP total here, not by invoice total. The ratio is plotted as 0
        // when the invoice sum is zero.
        var points = rows.GroupBy(row => row.Company).OrderByDescending(group => group.Sum(row => row.MrpValue)).Select(group =>
        {
            var amount = group.Sum(row => row.InvoiceAmount);
            var mrp = group.Sum(row => row.MrpValue);
            return new ReportPoint(ShortLabel(group.Key), amount == 0 ? 0 : mrp / amount);
        }).ToList();
        return new ReportChart { Title = "MRP multiple by company", Kind = ChartKind.Bar, Series = [new ReportSeries("MRP / Invoice", "#9C6FB0", points)] };
    }

    private static DataTable BuildMrpRatioTable(IReadOnlyList<PurchaseBill> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Company", "Invoice Amount", "MRP Value", "MRP / Invoice", "Purchase A/C");
        foreach (var group in rows.GroupBy(row => row.Company).OrderByDescending(group => group.Sum(row => row.MrpValue)))
        {
            var amount = group.Sum(row => row.InvoiceAmount);
            var mrp = group.Sum(row => row.MrpValue);
            table.Rows.Add(group.Key, JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Inr(mrp), amount == 0 ? "0.00x" : $"{(mrp / amount):0.00}x", JalvanoReportHelpers.Inr(group.Sum(row => row.PurchaseAccount)));
        }

        return table;
    }

    /// <summary>
    /// IQR fence: Q1 and Q3 are the medians of the lower and upper halves of the sorted positive
    /// amounts, and the middle value is excluded when the count is odd. Example: 10,20,30,40,50,200
    /// gives halves 10,20,30 and 40,50,200, so Q1=20 and Q3=50. The fence is then 50+1.5×30=95,
    /// which flags 200. Only the high side is tested, and at most 20 bills are listed.
    /// </summary>
    private static DataTable BuildOutlierTable(IReadOnlyList<PurchaseBill> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Invoice No", "Company", "Invoice Amount", "Signal");
        var ordered = rows.Select(row => row.InvoiceAmount).Where(value => value > 0).Order().ToList();
        // Fewer than four positive amounts leave halves too small for quartiles, so a placeholder
        // row is returned.
        if (ordered.Count < 4)
        {
            table.Rows.Add("N/A", "", "", "Not enough data", "");
            return table;
        }

        var lowerHalf = ordered.Take(ordered.Count / 2).ToList();
        var upperHalf = ordered.Skip((ordered.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lowerHalf);
        var q3 = JalvanoReportHelpers.Median(upperHalf);
        var highFence = q3 + 1.5m * (q3 - q1);
        foreach (var row in rows.Where(row => row.InvoiceAmount > highFence).OrderByDescending(row => row.InvoiceAmount).Take(20))
        {
            table.Rows.Add(row.Date.ToString("dd MMM yyyy"), row.InvoiceNumber, row.Company, JalvanoReportHelpers.Inr(row.InvoiceAmount), "High-value outlier");
        }

        // Adds a marker row so the section never renders an empty table.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "", "No high-value outlier bills detected", "");
        }

        return table;
    }

    /// <summary>
    /// Truncates chart labels to their first 18 characters; shorter values pass through unchanged.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// One bill per accepted sheet row, built in LoadRows with defaults of "" or 0 for missing
    /// columns.
    /// </summary>
    private sealed record PurchaseBill(
        string Serial,
        DateTime Date,
        string InvoiceNumber,
        DateTime InvoiceDate,
        string Company,
        decimal Gross,
        decimal InvoiceAmount,
        string InvoiceType,
        decimal MrpValue,
        decimal PurchaseAccount,
        decimal PurchaseReturn);

    /// <summary>
    /// Per-company aggregate that Generate builds only to pick the top supplier by TotalInvoice.
    /// </summary>
    private sealed record CompanySummary(
        string Company,
        int BillCount,
        decimal TotalInvoice,
        decimal TotalMrp,
        decimal TotalPurchaseAccount);
}
