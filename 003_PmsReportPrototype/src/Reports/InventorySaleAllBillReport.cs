/*
 * Recognises a bill-wise sale register export and turns it into a ReportResult. CanHandle accepts
 * a sheet by words in its file name or title, or by a set of register headers. Generate calls
 * LoadRows to pick out dated bill rows. It then derives totals, per-party and per-month
 * aggregates, the largest bills and high-value outliers. These are assembled into metrics and four
 * sections with tables and single-series charts. AmountHeaders serves both paths: CanHandle needs
 * any of them, while LoadRows uses the first one present in list order.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// The sale-side twin of InventoryPurchaseAllReport: one row per sale bill, analysed by party,
/// month and bill size.
/// </summary>
public sealed class InventorySaleAllBillReport : IReportHandler
{
    /// <summary>
    /// Order matters: when a sheet has both BILLAMT and AMOUNT, LoadRows reads BILLAMT.
    /// </summary>
    private static readonly string[] AmountHeaders = ["BILLAMT", "BILLAMOUNT", "NETAMT", "NETAMOUNT", "INVAMT", "AMOUNT", "AMT"];

    public string ReportName => "Inventory Sale All Bill";

    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined, so a match in either one is enough.
        var fileName = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // Accepted by name or title, or by the headers of a bill-wise sale register.
        return fileName.Contains("BILLWISESALEREPORTALL") ||
               fileName.Contains("INVENTORYSALEALLBILL") ||
               (headers.Contains("SNO") && (headers.Contains("DATE") || headers.Contains("BILLDATE")) &&
                headers.Contains("BILLNO") && headers.Contains("PARTYNAME") && AmountHeaders.Any(headers.Contains));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
        {
            // An empty result is an error rather than an empty report, so the window's Run shows
            // this message.
            throw new InvalidOperationException("No sale bills found in the bill-wise sale file.");
        }

        // The total includes every row, including zero and negative amounts.
        var total = rows.Sum(row => row.Amount);
        // Average and median use only positive bill amounts, while the totals include every row.
        var nonZero = rows.Select(row => row.Amount).Where(value => value > 0).Order().ToList();
        var average = nonZero.Count == 0 ? 0 : nonZero.Average();
        var median = JalvanoReportHelpers.Median(nonZero);
        // Parties are merged case-insensitively, and each group takes the spelling of its earliest
        // bill because rows are in date order. Sorting by amount descending makes parties[0] the
        // top party, which always exists because rows is non-empty.
        var parties = rows.GroupBy(row => row.Party, StringComparer.OrdinalIgnoreCase)
            .Select(group => (Party: group.Key, Bills: group.Count(), Amount: group.Sum(row => row.Amount)))
            .OrderByDescending(party => party.Amount)
            .ToList();
        var top = parties[0];
        // rows is non-empty here, so Min and Max always have a date.
        var period = $"{rows.Min(row => row.Date):dd MMM yyyy} - {rows.Max(row => row.Date):dd MMM yyyy}";

        var metrics = new List<ReportMetric>
        {
            new("Total sale", JalvanoReportHelpers.Inr(total)),
            new("Sale bills", rows.Count.ToString(CultureInfo.InvariantCulture)),
            new("Parties", parties.Count.ToString(CultureInfo.InvariantCulture)),
            new("Top party", top.Party),
            new("Top party share", JalvanoReportHelpers.Percent(top.Amount, total)),
            new("Average bill", JalvanoReportHelpers.Inr(average)),
            new("Median bill", JalvanoReportHelpers.Inr(median)),
        };

        var partyTable = JalvanoReportHelpers.CreateTable("Party", "Bills", "Bill Amount", "Share", "Average Bill");
        foreach (var party in parties)
        {
            // Bills is at least 1 for every group, so the division cannot fail. This per-party
            // average includes zero and negative bills, unlike the headline average.
            partyTable.Rows.Add(party.Party, party.Bills, JalvanoReportHelpers.Inr(party.Amount),
                JalvanoReportHelpers.Percent(party.Amount, total), JalvanoReportHelpers.Inr(party.Amount / party.Bills));
        }

        // Each bill is keyed by the first day of its month, so grouping and sorting work by
        // calendar month.
        var monthly = rows.GroupBy(row => new DateTime(row.Date.Year, row.Date.Month, 1)).OrderBy(group => group.Key)
            .Select(group => (Month: group.Key, Bills: group.Count(), Amount: group.Sum(row => row.Amount))).ToList();
        var monthlyTable = JalvanoReportHelpers.CreateTable("Month", "Bills", "Bill Amount", "Growth vs Previous");
        for (var index = 0; index < monthly.Count; index++)
        {
            // Growth is N/A for the first month and after a zero month, to avoid dividing by zero.
            var previous = index == 0 ? 0 : monthly[index - 1].Amount;
            // Example: a previous month of 200,000 and a current month of 250,000 give "+25.0%"; a
            // current month of 150,000 gives "-25.0%".
            var growth = previous == 0 ? "N/A" : $"{((monthly[index].Amount - previous) / previous * 100):+0.0;-0.0;0.0}%";
            monthlyTable.Rows.Add(monthly[index].Month.ToString("yyyy-MM"), monthly[index].Bills, JalvanoReportHelpers.Inr(monthly[index].Amount), growth);
        }

        // On equal amounts, MaxBy and MinBy return the earliest month, because monthly is in month
        // order.
        var best = monthly.MaxBy(month => month.Amount);
        var weakest = monthly.MinBy(month => month.Amount);
        // The sort is stable, so bills with equal amounts keep their date order in the top 15.
        var largest = rows.OrderByDescending(row => row.Amount).Take(15).ToList();
        var largestTable = JalvanoReportHelpers.CreateTable("Rank", "Date", "Bill No", "Party", "Bill Amount");
        for (var index = 0; index < largest.Count; index++)
        {
            largestTable.Rows.Add(index + 1, largest[index].Date.ToString("dd MMM yyyy"), largest[index].BillNumber, largest[index].Party, JalvanoReportHelpers.Inr(largest[index].Amount));
        }

        // Section numbers are written into the titles, so this list order is the order they are
        // shown in; the outlier section has no chart.
        var sections = new List<ReportSection>
        {
            new()
            {
                // Chart labels are cut to 18 characters. Names that agree in those characters
                // become one category in the bar chart, where their amounts are summed.
                Title = "1. Party contribution",
                Narrative = $"{top.Party} contributes {JalvanoReportHelpers.Percent(top.Amount, total)} of sale bill value.",
                Charts = [Chart("Sale by party", ChartKind.Bar, "#2E5E8C", parties.Take(15).Select(party => new ReportPoint(ShortLabel(party.Party), party.Amount)))],
                Table = partyTable,
            },
            new()
            {
                Title = "2. Monthly sale trend",
                Narrative = $"Best sale month: {best.Month:yyyy-MM} ({JalvanoReportHelpers.Inr(best.Amount)}). Weakest month: {weakest.Month:yyyy-MM} ({JalvanoReportHelpers.Inr(weakest.Amount)}).",
                Charts = [Chart("Monthly sale value", ChartKind.Line, "#3C8C5E", monthly.Select(month => new ReportPoint(month.Month.ToString("yyyy-MM"), month.Amount)))],
                Table = monthlyTable,
            },
            new()
            {
                Title = "3. Largest sale bills",
                Narrative = $"Average sale bill is {JalvanoReportHelpers.Inr(average)} and median bill is {JalvanoReportHelpers.Inr(median)}.",
                Charts = [Chart("Top sale bills", ChartKind.Bar, "#C8643C", largest.Take(12).Select(row => new ReportPoint(ShortLabel(row.BillNumber), row.Amount)))],
                Table = largestTable,
            },
            new()
            {
                Title = "4. Statistical outlier bills",
                Narrative = "Outlier sale bills are detected using the IQR rule on bill amount.",
                Table = BuildOutlierTable(rows, nonZero),
            },
        };

        // Title and ReportName are separate fields: the window shows Title and suggests ReportName
        // as the file name on save.
        return new ReportResult
        {
            Title = "Bill Wise Sale Report Analysis",
            ReportName = ReportName,
            PeriodText = $"Period: {period} | {rows.Count} bills | {JalvanoReportHelpers.Inr(total)} sale",
            Metrics = metrics,
            Sections = sections,
        };
    }

    private static List<SaleBill> LoadRows(ExcelSheet sheet)
    {
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToList();
        var serialIndex = headers.IndexOf("SNO");
        // BILLDATE is preferred over DATE when both columns exist.
        var dateIndex = headers.IndexOf("BILLDATE") >= 0 ? headers.IndexOf("BILLDATE") : headers.IndexOf("DATE");
        var billIndex = headers.IndexOf("BILLNO");
        var partyIndex = headers.IndexOf("PARTYNAME");
        // Gives the column of the first amount header in list order, or -1 when there is none.
        var amountIndex = AmountHeaders.Select(header => headers.IndexOf(header)).FirstOrDefault(index => index >= 0, -1);
        var rows = new List<SaleBill>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var party = JalvanoReportHelpers.ReadText(row, partyIndex);
            // A date that does not parse comes back as null, and that row is skipped below.
            var date = JalvanoReportHelpers.ParseHeaderDate(JalvanoReportHelpers.ReadText(row, dateIndex));
            // Rows without a date or a party, and total lines, are not bills.
            if (date is null || string.IsNullOrWhiteSpace(party) ||
                JalvanoReportHelpers.Normalize(JalvanoReportHelpers.ReadText(row, serialIndex)).Contains("TOTAL") ||
                JalvanoReportHelpers.Normalize(party).Contains("TOTAL"))
            {
                continue;
            }

            rows.Add(new SaleBill(date.Value, JalvanoReportHelpers.ReadText(row, billIndex), party, JalvanoReportHelpers.ReadNumber(row, amountIndex)));
        }

        // Sorted by date so the party grouping and the largest-bill ties follow date order.
        return rows.OrderBy(row => row.Date).ToList();
    }

    private static DataTable BuildOutlierTable(IReadOnlyList<SaleBill> rows, IReadOnlyList<decimal> ordered)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Bill No", "Party", "Bill Amount", "Signal");
        // Fewer than four positive amounts are too few for quartiles, so the table gets a single
        // placeholder row.
        if (ordered.Count < 4)
        {
            table.Rows.Add("N/A", "", "", "Not enough data", "");
            return table;
        }

        // Quartiles by the median-of-halves method, as the purchase report takes them.
        var q1 = JalvanoReportHelpers.Median(ordered.Take(ordered.Count / 2).ToList());
        // The lower half is the first floor(n/2) values and the upper half the last floor(n/2); an
        // odd middle value belongs to neither. Example: with 7 values, q1 comes from values 1-3
        // and q3 from values 5-7.
        var q3 = JalvanoReportHelpers.Median(ordered.Skip((ordered.Count + 1) / 2).ToList());
        // Only the upper fence is used. Example: q1 1,000 and q3 3,000 give a fence of 6,000.
        var highFence = q3 + 1.5m * (q3 - q1);
        // Bills above the fence are listed largest first, at most 20 of them.
        foreach (var row in rows.Where(row => row.Amount > highFence).OrderByDescending(row => row.Amount).Take(20))
        {
            table.Rows.Add(row.Date.ToString("dd MMM yyyy"), row.BillNumber, row.Party, JalvanoReportHelpers.Inr(row.Amount), "High-value outlier");
        }

        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "", "No high-value outlier bills detected", "");
        }

        return table;
    }

    /// <summary>
    /// Every chart has a single series named "Sale", so the renderer draws no legend for it.
    /// </summary>
    private static ReportChart Chart(string title, ChartKind kind, string color, IEnumerable<ReportPoint> points)
        => new() { Title = title, Kind = kind, Series = [new ReportSeries("Sale", color, points.ToList())] };

    /// <summary>
    /// Keeps the first 18 characters so chart category labels stay short.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    private sealed record SaleBill(DateTime Date, string BillNumber, string Party, decimal Amount);
}
