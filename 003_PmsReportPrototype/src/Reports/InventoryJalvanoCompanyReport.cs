/*
 * Turns a company-wise inventory sheet into a report of metrics, charts and tables. The sheet has
 * one row per company, a city column and one column per date. CanHandle decides whether a sheet
 * fits. Generate then calls LoadRows to build per-company date values and sums them across
 * companies into one total per date. Each section builder receives either the company rows or
 * those date totals. Monthly views are grouped from the date totals through MonthlyTotals, and
 * outliers are judged against quartiles of the positive daily totals.
 */
using System.Data;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class InventoryJalvanoCompanyReport : IReportHandler
{
    public string ReportName => "Inventory JALVANO Company Wise";

    /// <summary>
    /// A sheet is accepted by file name or title alone, or by its headers. Both comparisons use
    /// values normalized by JalvanoReportHelpers.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined with a space before normalizing, so a match in either one
        // is enough.
        var fileName = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // The header route needs both a company name column and a city column, plus at least three
        // date headers after the first two columns.
        return fileName.Contains("DWMCOMPANYWISE", StringComparison.Ordinal)
            || fileName.Contains("DWMCOMPANY", StringComparison.Ordinal)
            || (headers.Contains("COMPANYNAME") && headers.Contains("CITY") && CountDateColumns(sheet) >= 3);
    }

    /// <summary>
    /// Throws InvalidOperationException when no company rows survive LoadRows or when no header
    /// parses as a date, so every later step works on non-empty data.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No company rows found in the JALVANO company-wise file.");
        }

        var dateTotals = JalvanoReportHelpers.SumByDate(rows.Select(row => row.Values));
        // Without a header that parses as a date there is no movement and no period to show.
        if (dateTotals.Count == 0)
        {
            throw new InvalidOperationException("No date columns found in the JALVANO company-wise file.");
        }

        var totalMovement = dateTotals.Values.Sum();
        // A day is active when its summed total across all companies is above zero. Zero or
        // negative days still count toward totalMovement but not here.
        var activeDays = dateTotals.Count(pair => pair.Value > 0);
        // rows is non-empty at this point, so MaxBy returns a row. Because LoadRows sorts by
        // total, descending, this is the first row.
        var topCompany = rows.MaxBy(row => row.Total)!;
        // Average, median and volatility use only positive days. The list is sorted ascending
        // before Median receives it.
        var activeValues = dateTotals.Values.Where(value => value > 0).Order().ToList();
        var averageActiveDay = activeValues.Count == 0 ? 0m : activeValues.Average();
        var medianActiveDay = JalvanoReportHelpers.Median(activeValues);
        var stddev = JalvanoReportHelpers.StandardDeviation(activeValues);

        var metrics = new List<ReportMetric>
        {
            new("Total movement", JalvanoReportHelpers.Inr(totalMovement)),
            new("Companies", rows.Count.ToString()),
            new("Active days", activeDays.ToString()),
            new("Top company", topCompany.Name),
            new("Top company share", JalvanoReportHelpers.Percent(topCompany.Total, totalMovement)),
            new("Average active day", JalvanoReportHelpers.Inr(averageActiveDay)),
            new("Median active day", JalvanoReportHelpers.Inr(medianActiveDay)),
            new("Daily volatility", JalvanoReportHelpers.Inr(stddev))
        };

        // Min and Max need at least one element, which the date-column check above guarantees.
        var period = $"{dateTotals.Keys.Min():dd MMM yyyy} - {dateTotals.Keys.Max():dd MMM yyyy}";
        var sections = new List<ReportSection>
        {
            new()
            {
                Title = "1. Company contribution",
                Narrative = $"{topCompany.Name} contributes {JalvanoReportHelpers.Percent(topCompany.Total, totalMovement)} of the period total. Use this section to understand concentration risk by company.",
                Charts = [BuildCompanyContributionChart(rows)],
                Table = BuildCompanyContributionTable(rows, totalMovement)
            },
            new()
            {
                Title = "2. Daily trend",
                Narrative = $"Average active day is {JalvanoReportHelpers.Inr(averageActiveDay)} and median active day is {JalvanoReportHelpers.Inr(medianActiveDay)}.",
                Charts = [BuildDailyTrendChart(dateTotals)],
                Table = BuildTopDaysTable(dateTotals)
            },
            new()
            {
                Title = "3. Monthly movement",
                Narrative = BuildMonthlyNarrative(dateTotals),
                Charts = [BuildMonthlyChart(dateTotals)],
                Table = BuildMonthlyTable(dateTotals)
            },
            new()
            {
                Title = "4. City contribution",
                Narrative = "Company totals grouped by city/location.",
                Charts = [BuildCityChart(rows)],
                Table = BuildCityTable(rows, totalMovement)
            },
            new()
            {
                Title = "5. Volatility and outlier days",
                Narrative = "Outlier days are detected using the IQR rule on daily total movement.",
                Table = BuildOutlierTable(dateTotals)
            }
        };

        return new ReportResult
        {
            Title = "Inventory JALVANO Company Wise Analysis",
            ReportName = ReportName,
            PeriodText = $"Period: {period} | {rows.Count} companies | {activeDays} active days",
            Metrics = metrics,
            Sections = sections
        };
    }

    /// <summary>
    /// Skips the first two headers, where LoadRows reads company and city, and counts the rest that
    /// parse as dates. For example, Company, City, 01-Apr, 02-Apr, 03-Apr gives 3.
    /// </summary>
    private static int CountDateColumns(ExcelSheet sheet)
        => sheet.Headers.Skip(2).Count(header => JalvanoReportHelpers.ParseHeaderDate(header).HasValue);

    private static List<CompanyRow> LoadRows(ExcelSheet sheet)
    {
        // Each parsed date keeps its column index, because row values are read by position.
        var dateHeaders = sheet.Headers
            .Select((header, index) => new { Date = JalvanoReportHelpers.ParseHeaderDate(header), Index = index })
            .Where(item => item.Date.HasValue)
            .Select(item => (Date: item.Date!.Value, Index: item.Index))
            .ToList();

        var result = new List<CompanyRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            // Column 0 holds the company name and column 1 the city.
            var name = JalvanoReportHelpers.ReadText(row, 0);
            // Blank rows and the grand total line are skipped. Kept, the grand total would count
            // as a company, double the overall total and become the top company.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("GRAND TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var city = JalvanoReportHelpers.ReadText(row, 1);
            var values = new Dictionary<DateTime, decimal>();
            foreach (var (date, index) in dateHeaders)
            {
                // Values are added rather than overwritten, so two headers that parse to the same
                // date are combined. For example, 100 and 50 give 150 for that date.
                values[date] = values.GetValueOrDefault(date) + JalvanoReportHelpers.ReadNumber(row, index);
            }

            result.Add(new CompanyRow(name, city, values));
        }

        // Rows come back sorted by total, largest first. Generate depends on a non-empty list here
        // so that MaxBy has values to work on.
        return result.OrderByDescending(row => row.Total).ToList();
    }

    /// <summary>
    /// One pie slice per company, with labels cut by ShortLabel to at most 18 characters.
    /// </summary>
    private static ReportChart BuildCompanyContributionChart(IReadOnlyList<CompanyRow> rows)
        => new()
        {
            Title = "Company contribution to total movement",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries(
                    "Company",
                    "#2E5E8C",
                    rows.OrderByDescending(row => row.Total).Select(row => new ReportPoint(ShortLabel(row.Name), row.Total)).ToList())
            ]
        };

    private static DataTable BuildCompanyContributionTable(IReadOnlyList<CompanyRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Company", "City", "Total", "Share", "Active Days", "Avg Active Day");
        foreach (var row in rows.OrderByDescending(row => row.Total))
        {
            // Active days for a company are the dates where its own value is above zero.
            var activeDays = row.Values.Count(pair => pair.Value > 0);
            // The average divides the full total, including any negative days, by the count of
            // positive days. For example, a total of 900 over 3 positive days gives 300. With no
            // positive days it falls back to 0.
            var avg = activeDays == 0 ? 0m : row.Total / activeDays;
            table.Rows.Add(row.Name, row.City, JalvanoReportHelpers.Inr(row.Total), JalvanoReportHelpers.Percent(row.Total, total), activeDays, JalvanoReportHelpers.Inr(avg));
        }

        return table;
    }

    private static ReportChart BuildDailyTrendChart(IReadOnlyDictionary<DateTime, decimal> dateTotals)
        => new()
        {
            Title = "Daily total movement",
            Kind = ChartKind.Line,
            Series =
            [
                new ReportSeries(
                    "Daily total",
                    "#2E5E8C",
                    dateTotals.OrderBy(pair => pair.Key).Select(pair => new ReportPoint(pair.Key.ToString("dd MMM"), pair.Value)).ToList())
            ]
        };

    /// <summary>
    /// Lists at most the 15 highest daily totals, ranked from 1.
    /// </summary>
    private static DataTable BuildTopDaysTable(IReadOnlyDictionary<DateTime, decimal> dateTotals)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", "Date", "Total Movement");
        var rank = 1;
        foreach (var pair in dateTotals.OrderByDescending(pair => pair.Value).Take(15))
        {
            table.Rows.Add(rank, pair.Key.ToString("dd MMM yyyy"), JalvanoReportHelpers.Inr(pair.Value));
            rank++;
        }

        return table;
    }

    private static string BuildMonthlyNarrative(IReadOnlyDictionary<DateTime, decimal> dateTotals)
    {
        var monthly = MonthlyTotals(dateTotals);
        if (monthly.Count == 0)
        {
            return "No monthly movement available.";
        }

        // On a tie, MaxBy and MinBy keep the first month they meet, which in the sorted monthly
        // order is the earliest.
        var best = monthly.MaxBy(pair => pair.Value);
        var weakest = monthly.MinBy(pair => pair.Value);
        return $"Best month: {best.Key:yyyy-MM} ({JalvanoReportHelpers.Inr(best.Value)}). Weakest month: {weakest.Key:yyyy-MM} ({JalvanoReportHelpers.Inr(weakest.Value)}).";
    }

    private static ReportChart BuildMonthlyChart(IReadOnlyDictionary<DateTime, decimal> dateTotals)
        => new()
        {
            Title = "Monthly total movement",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries(
                    "Monthly total",
                    "#3C8C5E",
                    MonthlyTotals(dateTotals).Select(pair => new ReportPoint(pair.Key.ToString("yyyy-MM"), pair.Value)).ToList())
            ]
        };

    private static DataTable BuildMonthlyTable(IReadOnlyDictionary<DateTime, decimal> dateTotals)
    {
        var table = JalvanoReportHelpers.CreateTable("Month", "Total Movement", "Growth vs Previous");
        // previous stays null for the first month, so that row shows N/A.
        decimal? previous = null;
        foreach (var pair in MonthlyTotals(dateTotals))
        {
            // Growth compares with the previous listed month, so a month with no data is passed
            // over. For example, 200 then 250 gives (250 - 200) / 200 * 100 = 25, formatted as
            // +25.0%. A previous total of zero also shows N/A, which avoids division by zero.
            var growth = previous.HasValue && previous.Value != 0
                ? $"{(pair.Value - previous.Value) / previous.Value * 100m:+0.0;-0.0;0.0}%"
                : "N/A";

            table.Rows.Add(pair.Key.ToString("yyyy-MM"), JalvanoReportHelpers.Inr(pair.Value), growth);
            previous = pair.Value;
        }

        return table;
    }

    /// <summary>
    /// Each date is keyed to the first day of its month, so 5 Jan and 20 Jan both add into 1 Jan.
    /// The SortedDictionary returns months in date order, which the chart, the narrative and the
    /// growth column rely on.
    /// </summary>
    private static SortedDictionary<DateTime, decimal> MonthlyTotals(IReadOnlyDictionary<DateTime, decimal> dateTotals)
        => new(
            dateTotals
                .GroupBy(pair => new DateTime(pair.Key.Year, pair.Key.Month, 1))
                .ToDictionary(group => group.Key, group => group.Sum(pair => pair.Value)));

    /// <summary>
    /// Companies with a blank city are grouped under "Unknown". Bars are ordered by city total,
    /// largest first.
    /// </summary>
    private static ReportChart BuildCityChart(IReadOnlyList<CompanyRow> rows)
        => new()
        {
            Title = "Movement by city",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries(
                    "City total",
                    "#C8643C",
                    rows
                        .GroupBy(row => string.IsNullOrWhiteSpace(row.City) ? "Unknown" : row.City)
                        .OrderByDescending(group => group.Sum(row => row.Total))
                        .Select(group => new ReportPoint(ShortLabel(group.Key), group.Sum(row => row.Total)))
                        .ToList())
            ]
        };

    private static DataTable BuildCityTable(IReadOnlyList<CompanyRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("City", "Companies", "Total", "Share");
        // Uses the same city grouping and order as BuildCityChart, so table rows line up with the
        // bars, though table names are not shortened.
        foreach (var group in rows
                     .GroupBy(row => string.IsNullOrWhiteSpace(row.City) ? "Unknown" : row.City)
                     .OrderByDescending(group => group.Sum(row => row.Total)))
        {
            var cityTotal = group.Sum(row => row.Total);
            table.Rows.Add(group.Key, group.Count(), JalvanoReportHelpers.Inr(cityTotal), JalvanoReportHelpers.Percent(cityTotal, total));
        }

        return table;
    }

    private static DataTable BuildOutlierTable(IReadOnlyDictionary<DateTime, decimal> dateTotals)
    {
        var table = JalvanoReportHelpers.CreateTable("Date", "Total Movement", "Signal");
        // Quartiles are taken only from positive daily totals, sorted ascending.
        var values = dateTotals.Values.Where(value => value > 0).Order().ToList();
        // Below four positive days the halves would be too small for quartiles, so a single
        // placeholder row is returned.
        if (values.Count < 4)
        {
            table.Rows.Add("N/A", "Not enough data", "");
            return table;
        }

        // Integer division splits the values into halves. With five values, lower gets the first
        // two and upper the last two, so the middle value is in neither half. With four values,
        // each half gets two.
        var lower = values.Take(values.Count / 2).ToList();
        var upper = values.Skip((values.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lower);
        var q3 = JalvanoReportHelpers.Median(upper);
        var iqr = q3 - q1;
        // For example, if q1 is 15 and q3 is 70, the IQR is 55 and the fences are -67.5 and 152.5.
        var lowFence = q1 - 1.5m * iqr;
        var highFence = q3 + 1.5m * iqr;

        // Every date is tested against the fences, including zero days left out of the quartiles.
        // A zero day is therefore flagged as a low dip whenever the low fence is above zero. At
        // most 20 days are listed, farthest from the median first.
        foreach (var pair in dateTotals
                     .Where(pair => pair.Value < lowFence || pair.Value > highFence)
                     .OrderByDescending(pair => Math.Abs(pair.Value - JalvanoReportHelpers.Median(values)))
                     .Take(20))
        {
            table.Rows.Add(pair.Key.ToString("dd MMM yyyy"), JalvanoReportHelpers.Inr(pair.Value), pair.Value > highFence ? "High spike" : "Low dip");
        }

        // With no day outside the fences, one "None" row is added so the table is not empty.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "No IQR outlier days detected", "");
        }

        return table;
    }

    /// <summary>
    /// Names of 18 characters or fewer stay whole. Longer ones keep only their first 18 characters.
    /// </summary>
    private static string ShortLabel(string value)
        => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Total is an expression-bodied property, so it is summed again from Values on every access.
    /// </summary>
    private sealed record CompanyRow(string Name, string City, Dictionary<DateTime, decimal> Values)
    {
        public decimal Total => Values.Values.Sum();
    }
}
