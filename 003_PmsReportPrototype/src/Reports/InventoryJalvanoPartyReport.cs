/*
 * Builds a party-wise net-amount analysis from a spreadsheet whose headers pair a date column with
 * a NETAMT column. CanHandle decides whether a sheet fits. Generate loads one PartyRow per party
 * through LoadRows and sums the per-date values into day totals. From these it computes headline
 * metrics and six sections, each pairing a chart and a table built by the static helpers below.
 * Every helper receives the same row list and overall total. None of them changes shared state.
 */
using System.Data;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class InventoryJalvanoPartyReport : IReportHandler
{
    public string ReportName => "Inventory JALVANO Party Wise";

    /// <summary>
    /// Matching is done on the normalized file name plus title, and on the normalized set of
    /// headers.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var name = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // The file is accepted if its name or title mentions JALVANO party, or, failing that, if its
        // headers include party name, city and net amount. Normalize is applied to both sides, so
        // these literals must match what it produces.
        return name.Contains("DWMPARTYWISE") ||
               name.Contains("DWMPARTY") ||
               (headers.Contains("PARTYNAME") && headers.Contains("CITY") && headers.Contains("NETAMT"));
    }

    /// <summary>
    /// Throws InvalidOperationException when no party rows load or no dated net columns exist;
    /// otherwise it returns a fully built ReportResult.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No party rows found in the JALVANO party-wise file.");
        }

        // Each party's per-date dictionary is merged here into one total per date across all
        // parties.
        var dateTotals = JalvanoReportHelpers.SumByDate(rows.Select(row => row.NetValues));
        // dateTotals has a key only if some NETAMT column has a date header; without one there is
        // no net amount and no period to show.
        if (dateTotals.Count == 0)
        {
            throw new InvalidOperationException("No dated NET AMT columns found in the JALVANO party-wise file.");
        }

        // This total includes negative day totals, so it can be smaller than the sum of the
        // positive parties alone.
        var totalNet = dateTotals.Values.Sum();
        // A party counts as active when its summed net is above zero; zero or negative totals are
        // excluded.
        var activeParties = rows.Count(row => row.TotalNet > 0);
        // Each party contributes the number of its dates with a positive value, so one calendar
        // date can count once per party.
        var activePartyDays = rows.Sum(row => row.ActiveDays);
        // The null-forgiving operator is sound here because the empty-rows case has already thrown
        // above.
        var topParty = rows.MaxBy(row => row.TotalNet)!;
        // Only days with a positive total feed the average and median, and the list is sorted
        // first because a median is taken from it.
        var positiveValues = dateTotals.Values.Where(value => value > 0).Order().ToList();
        var averageNet = positiveValues.Count == 0 ? 0 : positiveValues.Average();
        var medianNet = JalvanoReportHelpers.Median(positiveValues);

        var metrics = new List<ReportMetric>
        {
            new("Total net amount", JalvanoReportHelpers.Inr(totalNet)),
            new("Parties", rows.Count.ToString()),
            new("Active parties", activeParties.ToString()),
            new("Active party-days", activePartyDays.ToString()),
            new("Top party", topParty.Name),
            new("Top party share", JalvanoReportHelpers.Percent(topParty.TotalNet, totalNet)),
            new("Average active day", JalvanoReportHelpers.Inr(averageNet)),
            new("Median active day", JalvanoReportHelpers.Inr(medianNet))
        };

        // The period spans the earliest to the latest parsed header date, whether or not every
        // date in between has a column.
        var period = $"{dateTotals.Keys.Min():dd MMM yyyy} - {dateTotals.Keys.Max():dd MMM yyyy}";
        var sections = new List<ReportSection>
        {
            new()
            {
                Title = "1. Top party contribution",
                Narrative = $"{topParty.Name} contributes {JalvanoReportHelpers.Percent(topParty.TotalNet, totalNet)} of net amount. This section highlights party-level dependency.",
                Charts = [BuildTopPartyChart(rows)],
                Table = BuildTopPartyTable(rows, totalNet)
            },
            new()
            {
                Title = "2. Daily net amount trend",
                Narrative = $"Average active day is {JalvanoReportHelpers.Inr(averageNet)} and median active day is {JalvanoReportHelpers.Inr(medianNet)}.",
                Charts = [BuildDailyTrendChart(dateTotals)],
                Table = BuildTopDaysTable(dateTotals)
            },
            new()
            {
                Title = "3. City contribution",
                Narrative = "Net amount and party count grouped by city.",
                Charts = [BuildCityChart(rows)],
                Table = BuildCityTable(rows, totalNet)
            },
            new()
            {
                Title = "4. Frequency and value segmentation",
                Narrative = "Compares party value with billing/activity frequency to separate consistent parties from one-off high-value parties.",
                Charts = [BuildActiveDaysChart(rows)],
                Table = BuildSegmentationTable(rows)
            },
            new()
            {
                Title = "5. Pareto concentration",
                Narrative = BuildParetoNarrative(rows, totalNet),
                Charts = [BuildParetoChart(rows)],
                Table = BuildParetoTable(rows, totalNet)
            },
            new()
            {
                Title = "6. Outlier parties",
                Narrative = "Outlier parties are detected using the IQR rule on total net amount.",
                Table = BuildOutlierPartyTable(rows)
            }
        };

        return new ReportResult
        {
            Title = "Inventory JALVANO Party Wise Analysis",
            ReportName = ReportName,
            PeriodText = $"Period: {period} | {rows.Count} parties | {activePartyDays} active party-days",
            Metrics = metrics,
            Sections = sections
        };
    }

    /// <summary>
    /// Column 0 is read as the party name and column 1 as the city. Net values come only from
    /// NETAMT columns at index 3 or later, and each one takes its date from the header directly to
    /// its left. A NETAMT column whose left neighbour does not parse as a date is dropped.
    /// </summary>
    private static List<PartyRow> LoadRows(ExcelSheet sheet)
    {
        var dateColumns = sheet.Headers
            .Select((header, index) => new
            {
                Header = JalvanoReportHelpers.Normalize(header),
                Index = index
            })
            .Where(item => item.Index >= 3 && item.Header == "NETAMT")
            .Select(item => new
            {
                Date = JalvanoReportHelpers.ParseHeaderDate(sheet.Headers[item.Index - 1]),
                item.Index
            })
            .Where(item => item.Date.HasValue)
            .Select(item => (Date: item.Date!.Value, item.Index))
            .ToList();

        var rows = new List<PartyRow>();
        foreach (System.Data.DataRow row in sheet.Table.Rows)
        {
            var name = JalvanoReportHelpers.ReadText(row, 0);
            if (string.IsNullOrWhiteSpace(name) || name.Equals("GRAND TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var city = JalvanoReportHelpers.ReadText(row, 1);
            var values = new Dictionary<DateTime, decimal>();
            foreach (var dateColumn in dateColumns)
            {
                // When two NETAMT columns share a date, their amounts are added rather than
                // overwritten. For example, 100 and 40 under the same date give 140.
                values[dateColumn.Date] = values.GetValueOrDefault(dateColumn.Date) + JalvanoReportHelpers.ReadNumber(row, dateColumn.Index);
            }

            rows.Add(new PartyRow(name, city, values));
        }

        // Rows come back ordered by descending total. Builders still re-sort where order matters,
        // so they do not rely on this.
        return rows.OrderByDescending(row => row.TotalNet).ToList();
    }

    /// <summary>
    /// Shows only the top 10 parties, while the matching table lists 15.
    /// </summary>
    private static ReportChart BuildTopPartyChart(IReadOnlyList<PartyRow> rows) => new()
    {
        Title = "Top 10 parties by net amount",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries(
                "Net amount",
                "#2E5E8C",
                rows.OrderByDescending(row => row.TotalNet)
                    .Take(10)
                    .Select(row => new ReportPoint(ShortLabel(row.Name), row.TotalNet))
                    .ToList())
        ]
    };

    /// <summary>
    /// Rank follows descending total. Parties with equal totals keep their incoming order.
    /// </summary>
    private static DataTable BuildTopPartyTable(IReadOnlyList<PartyRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable(["Rank", "Party", "City", "Net Amount", "Share", "Active Days", "Avg Active Day"]);
        var rank = 1;
        foreach (var row in rows.OrderByDescending(row => row.TotalNet).Take(15))
        {
            table.Rows.Add(rank, row.Name, row.City, JalvanoReportHelpers.Inr(row.TotalNet), JalvanoReportHelpers.Percent(row.TotalNet, total), row.ActiveDays, JalvanoReportHelpers.Inr(row.AverageActiveDay));
            rank++;
        }
        return table;
    }

    /// <summary>
    /// Points are ordered by date and labelled with day and month only, so dates a year apart share
    /// a label.
    /// </summary>
    private static ReportChart BuildDailyTrendChart(IReadOnlyDictionary<DateTime, decimal> dateTotals) => new()
    {
        Title = "Daily net amount",
        Kind = ChartKind.Line,
        Series =
        [
            new ReportSeries(
                "Daily net",
                "#3C8C5E",
                dateTotals.OrderBy(pair => pair.Key)
                    .Select(pair => new ReportPoint(pair.Key.ToString("dd MMM"), pair.Value))
                    .ToList())
        ]
    };

    /// <summary>
    /// Lists the 15 highest day totals ranked by value, not in date order.
    /// </summary>
    private static DataTable BuildTopDaysTable(IReadOnlyDictionary<DateTime, decimal> dateTotals)
    {
        var table = JalvanoReportHelpers.CreateTable(["Rank", "Date", "Net Amount"]);
        var rank = 1;
        foreach (var pair in dateTotals.OrderByDescending(pair => pair.Value).Take(15))
        {
            table.Rows.Add(rank, pair.Key.ToString("dd MMM yyyy"), JalvanoReportHelpers.Inr(pair.Value));
            rank++;
        }
        return table;
    }

    /// <summary>
    /// A blank or whitespace city is grouped as "Unknown". Only the 12 largest cities are charted,
    /// while the table lists every city.
    /// </summary>
    private static ReportChart BuildCityChart(IReadOnlyList<PartyRow> rows) => new()
    {
        Title = "Net amount by city",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries(
                "City net",
                "#C8643C",
                rows.GroupBy(row => string.IsNullOrWhiteSpace(row.City) ? "Unknown" : row.City)
                    .OrderByDescending(group => group.Sum(row => row.TotalNet))
                    .Take(12)
                    .Select(group => new ReportPoint(ShortLabel(group.Key), group.Sum(row => row.TotalNet)))
                    .ToList())
        ]
    };

    private static DataTable BuildCityTable(IReadOnlyList<PartyRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable(["City", "Parties", "Active Parties", "Net Amount", "Share", "Avg Party Value"]);
        foreach (var group in rows.GroupBy(row => string.IsNullOrWhiteSpace(row.City) ? "Unknown" : row.City).OrderByDescending(group => group.Sum(row => row.TotalNet)))
        {
            var value = group.Sum(row => row.TotalNet);
            var activeParties = group.Count(row => row.TotalNet > 0);
            // The city's summed net, which includes non-positive parties, is divided by the count
            // of active parties only. The guard returns 0 when no party in the city is active.
            var averageValue = activeParties == 0 ? 0 : value / activeParties;
            table.Rows.Add(group.Key, group.Count(), activeParties, JalvanoReportHelpers.Inr(value), JalvanoReportHelpers.Percent(value, total), JalvanoReportHelpers.Inr(averageValue));
        }
        return table;
    }

    private static ReportChart BuildActiveDaysChart(IReadOnlyList<PartyRow> rows) => new()
    {
        Title = "Most frequently active parties",
        Kind = ChartKind.Bar,
        Series =
        [
            new ReportSeries(
                "Active days",
                "#9C6FB0",
                rows.OrderByDescending(row => row.ActiveDays)
                    .ThenByDescending(row => row.TotalNet)
                    .Take(12)
                    .Select(row => new ReportPoint(ShortLabel(row.Name), row.ActiveDays))
                    .ToList())
        ]
    };

    /// <summary>
    /// Medians are taken over active parties only. Because each pair of predicates uses &gt;=
    /// against &lt;, every active party lands in exactly one of the four segments. For example,
    /// with a median value of 500 and median days of 4, a party with 600 over 3 days is "High value
    /// / Low frequency".
    /// </summary>
    private static DataTable BuildSegmentationTable(IReadOnlyList<PartyRow> rows)
    {
        var activeRows = rows.Where(row => row.TotalNet > 0).ToList();
        var medianValue = JalvanoReportHelpers.Median(activeRows.Select(row => row.TotalNet).Order().ToList());
        var medianDays = JalvanoReportHelpers.Median(activeRows.Select(row => (decimal)row.ActiveDays).Order().ToList());
        var table = JalvanoReportHelpers.CreateTable(["Segment", "Parties", "Net Amount", "Definition"]);

        void AddSegment(string name, Func<PartyRow, bool> predicate, string definition)
        {
            var matches = activeRows.Where(predicate).ToList();
            table.Rows.Add(name, matches.Count, JalvanoReportHelpers.Inr(matches.Sum(row => row.TotalNet)), definition);
        }

        AddSegment("High value / High frequency", row => row.TotalNet >= medianValue && row.ActiveDays >= medianDays, "At or above median value and activity");
        AddSegment("High value / Low frequency", row => row.TotalNet >= medianValue && row.ActiveDays < medianDays, "High total with fewer active days");
        AddSegment("Low value / High frequency", row => row.TotalNet < medianValue && row.ActiveDays >= medianDays, "Frequent but lower value");
        AddSegment("Low value / Low frequency", row => row.TotalNet < medianValue && row.ActiveDays < medianDays, "Below median on both value and activity");
        return table;
    }

    /// <summary>
    /// Counts parties from the largest down until their running share of the total reaches 80%. For
    /// example, totals 50, 30 and 20 out of 100 reach 0.5 and then 0.8, giving 2. If the share
    /// never reaches 0.8, the count equals all positive parties.
    /// </summary>
    private static string BuildParetoNarrative(IReadOnlyList<PartyRow> rows, decimal total)
    {
        // This guard also prevents the division below from running with a zero total.
        if (total <= 0)
        {
            return "No positive net amount available for Pareto analysis.";
        }

        decimal cumulative = 0;
        var count = 0;
        foreach (var row in rows.Where(row => row.TotalNet > 0).OrderByDescending(row => row.TotalNet))
        {
            cumulative += row.TotalNet;
            count++;
            if (cumulative / total >= 0.8m)
            {
                break;
            }
        }

        return $"{count} parties generate about 80% of total net amount.";
    }

    /// <summary>
    /// Each point is labelled by its 1-based rank instead of the party name, so every positive
    /// party can be plotted.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<PartyRow> rows) => new()
    {
        Title = "Party Pareto - ranked net amount",
        Kind = ChartKind.Pareto,
        Series =
        [
            new ReportSeries(
                "Ranked party net",
                "#2E5E8C",
                rows.Where(row => row.TotalNet > 0)
                    .OrderByDescending(row => row.TotalNet)
                    .Select((row, index) => new ReportPoint((index + 1).ToString(), row.TotalNet))
                    .ToList())
        ]
    };

    /// <summary>
    /// The cumulative share runs only over the first 15 positive parties, so the last row need not
    /// reach 100%.
    /// </summary>
    private static DataTable BuildParetoTable(IReadOnlyList<PartyRow> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable(["Rank", "Party", "Net Amount", "Cumulative Share"]);
        decimal cumulative = 0;
        var rank = 1;
        foreach (var row in rows.Where(row => row.TotalNet > 0).OrderByDescending(row => row.TotalNet).Take(15))
        {
            cumulative += row.TotalNet;
            table.Rows.Add(rank, row.Name, JalvanoReportHelpers.Inr(row.TotalNet), JalvanoReportHelpers.Percent(cumulative, total));
            rank++;
        }
        return table;
    }

    /// <summary>
    /// Flags only high outliers, meaning totals above Q3 + 1.5 × IQR, with the quartiles computed
    /// from positive totals only.
    /// </summary>
    private static DataTable BuildOutlierPartyTable(IReadOnlyList<PartyRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["Party", "City", "Net Amount", "Signal"]);
        var values = rows.Select(row => row.TotalNet).Where(value => value > 0).Order().ToList();
        // At least four positive values are needed so that each half used for a quartile holds at
        // least two values.
        if (values.Count < 4)
        {
            table.Rows.Add("N/A", "", "Not enough data", "");
            return table;
        }

        // For an odd count the middle value is left out of both halves. With 5 values, the lower
        // quartile uses the first 2 and the upper quartile uses the last 2.
        var lowerQuartile = JalvanoReportHelpers.Median(values.Take(values.Count / 2).ToList());
        var upperQuartile = JalvanoReportHelpers.Median(values.Skip((values.Count + 1) / 2).ToList());
        var interquartileRange = upperQuartile - lowerQuartile;
        var highFence = upperQuartile + 1.5m * interquartileRange;
        foreach (var row in rows.Where(row => row.TotalNet > highFence).OrderByDescending(row => row.TotalNet))
        {
            table.Rows.Add(row.Name, row.City, JalvanoReportHelpers.Inr(row.TotalNet), "High-value outlier");
        }

        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "No high-value outlier parties detected", "");
        }
        return table;
    }

    /// <summary>
    /// Names are truncated to 18 characters, so two parties sharing that prefix get identical chart
    /// labels.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Key is the date and value is the summed net for that date. All three properties below are
    /// recomputed from this dictionary on every access.
    /// </summary>
    private sealed record PartyRow(string Name, string City, Dictionary<DateTime, decimal> NetValues)
    {
        public decimal TotalNet => NetValues.Values.Sum();

        /// <summary>
        /// Only dates with a strictly positive value count; zero and negative dates do not.
        /// </summary>
        public int ActiveDays => NetValues.Count(pair => pair.Value > 0);

        /// <summary>
        /// Negative dates lower TotalNet but not ActiveDays, so they pull this average down. For
        /// example, +300 and −100 over one active day give 200.
        /// </summary>
        public decimal AverageActiveDay => ActiveDays == 0 ? 0 : TotalNet / ActiveDays;
    }
}
