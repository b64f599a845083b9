/*
 * Recognises an aged sales-outstanding export and turns it into a report of headline metrics plus
 * five numbered sections. CanHandle matches the sheet by its normalized file name and title, or by
 * a set of column headers. Generate first calls LoadParties, which walks the rows in order. A NAME
 * row opens a party, HQtr and PH rows fill in its details, and a row whose DATE starts with TOTAL
 * emits the party with its bucket amounts. The builders then read that party list, while the
 * subset with a positive Total drives the ranking, Pareto and outlier views.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class InventorySalesOutstandingAgewiseReport : IReportHandler
{
    public string ReportName => "Inventory Sales Outstanding Agewise";

    public bool CanHandle(ExcelSheet sheet)
    {
        var haystack = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        // The two name checks are separate because the second literal has ALL in the middle and
        // does not contain the first. The header fallback needs all five headers present at once.
        return haystack.Contains("OUTSTANDINGAGEWISE")
            || haystack.Contains("SALESOUTSTANDINGALLAGEWISE")
            || (headers.Contains("PARTYINFO") && headers.Contains("DUEDATE") && headers.Contains("30DAYS") && headers.Contains("60DAYS") && headers.Contains("TOTAL"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        // An export with no completed party block gets the fixed empty report, so the builders
        // below never see an empty list.
        var parties = LoadParties(sheet);
        if (parties.Count == 0)
        {
            return EmptyReport();
        }

        // Net, positive and credit totals deliberately differ. With party totals 100, 50 and -30,
        // net is 120, positive dues 150 and credit balances -30.
        var positiveParties = parties.Where(p => p.Total > 0).ToList();
        var netOutstanding = parties.Sum(p => p.Total);
        var grossPositive = positiveParties.Sum(p => p.Total);
        var creditBalances = parties.Where(p => p.Total < 0).Sum(p => p.Total);
        // This sums the > 60 days bucket over every party, including those with a negative Total,
        // yet its share is taken against positive dues only.
        var over60 = parties.Sum(p => p.Over60Days);
        // FirstOrDefault gives null when no party has a positive total, which the metric shows as
        // N/A and the section 2 narrative handles separately.
        var topParty = positiveParties.OrderByDescending(p => p.Total).FirstOrDefault();

        var metrics = new List<ReportMetric>
        {
            new("Net outstanding", JalvanoReportHelpers.Inr(netOutstanding)),
            new("Positive dues", JalvanoReportHelpers.Inr(grossPositive)),
            new("Credit balances", JalvanoReportHelpers.Inr(creditBalances)),
            new("Parties", parties.Count.ToString(CultureInfo.InvariantCulture)),
            new("Parties with dues", positiveParties.Count.ToString(CultureInfo.InvariantCulture)),
            new("> 60 days", JalvanoReportHelpers.Inr(over60)),
            new("> 60 days share", JalvanoReportHelpers.Percent(over60, grossPositive)),
            new("Top party", topParty?.Name ?? "N/A")
        };

        var sections = new List<ReportSection>
        {
            new()
            {
                Title = "1. Aging bucket summary",
                Narrative = $"Positive outstanding is {JalvanoReportHelpers.Inr(grossPositive)}. The > 60 days bucket is {JalvanoReportHelpers.Inr(over60)}, equal to {JalvanoReportHelpers.Percent(over60, grossPositive)} of positive dues.",
                Charts = [BuildBucketChart(parties)],
                Table = BuildBucketTable(parties)
            },
            new()
            {
                Title = "2. Top outstanding parties",
                Narrative = topParty is null ? "No positive outstanding parties found." : $"{topParty.Name} has the highest positive outstanding at {JalvanoReportHelpers.Inr(topParty.Total)}.",
                Charts = [BuildTopPartyChart(positiveParties), BuildParetoChart(positiveParties)],
                Table = BuildTopPartyTable(positiveParties, grossPositive)
            },
            new()
            {
                Title = "3. Old dues risk",
                Narrative = "Parties ranked by > 60 days exposure and risk score.",
                Charts = [BuildOver60Chart(parties)],
                Table = BuildRiskTable(parties)
            },
            new()
            {
                Title = "4. Credit balance / adjustment watch",
                Narrative = "Negative totals may indicate advances, credit notes, or over-adjustments.",
                Table = BuildCreditBalanceTable(parties)
            },
            new()
            {
                Title = "5. Statistical outliers",
                Narrative = "Outlier parties are detected using the IQR rule on positive outstanding balances.",
                Table = BuildOutlierTable(positiveParties)
            }
        };

        return new ReportResult
        {
            Title = "Sales Outstanding Agewise Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {parties.Count} parties",
            Metrics = metrics,
            Sections = sections
        };
    }

    /// <summary>
    /// ReportName is written out here because this static method cannot read the instance property.
    /// Both strings must be kept equal.
    /// </summary>
    private static ReportResult EmptyReport() => new()
    {
        Title = "Sales Outstanding Agewise Analysis",
        ReportName = "Inventory Sales Outstanding Agewise",
        PeriodText = "No party outstanding rows found.",
        Metrics = [new("Parties", "0"), new("Net outstanding", JalvanoReportHelpers.Inr(0))],
        Sections =
        [
            new()
            {
                Title = "1. No data",
                Narrative = "No party outstanding rows were found in this export."
            }
        ]
    };

    private static List<OutstandingParty> LoadParties(ExcelSheet sheet)
    {
        var parties = new List<OutstandingParty>();
        // Holds the party being assembled across rows. Because the record is immutable, each
        // detail row replaces it through a with expression.
        OutstandingParty? current = null;
        foreach (DataRow row in sheet.Table.Rows)
        {
            var partyInfo = ReadText(row, "PARTY INFO");
            // A new NAME row replaces any party still open, so a block without a TOTAL row is
            // dropped silently.
            if (partyInfo.StartsWith("NAME:", StringComparison.OrdinalIgnoreCase))
            {
                current = new OutstandingParty(ParseName(partyInfo), ParseCity(partyInfo), "", "", 0m, 0m, 0m, 0m, 0m);
                continue;
            }

            // Rows that come before the first NAME row belong to no party and are skipped.
            if (current is null)
            {
                continue;
            }

            if (partyInfo.StartsWith("HQtr:", StringComparison.OrdinalIgnoreCase))
            {
                current = current with { Headquarters = partyInfo["HQtr:".Length..].Trim() };
                continue;
            }

            if (partyInfo.StartsWith("PH:", StringComparison.OrdinalIgnoreCase))
            {
                current = current with { Phone = partyInfo["PH:".Length..].Trim().TrimEnd(',') };
                continue;
            }

            // Only the TOTAL row supplies the bucket amounts. Other rows inside a block fall
            // through without being used, and current is not cleared after the party is added.
            if (ReadText(row, "DATE").StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                parties.Add(current with
                {
                    Days30 = ReadNumber(row, "30 DAYS"),
                    Days31To0 = ReadNumber(row, "31-0 DAYS"),
                    Days1To60 = ReadNumber(row, "1-60 DAYS"),
                    Over60Days = ReadNumber(row, "> 60 DAYS"),
                    Total = ReadNumber(row, "TOTAL")
                });
            }
        }

        return parties;
    }

    /// <summary>
    /// Takes everything before the last comma, so "NAME: A B Stores, Town" yields "A B Stores". If
    /// there is no comma, or the comma is the first character, the whole value is kept.
    /// </summary>
    private static string ParseName(string partyInfo)
    {
        var value = partyInfo["NAME:".Length..].Trim();
        var comma = value.LastIndexOf(',');
        return comma > 0 ? value[..comma].Trim() : value;
    }

    /// <summary>
    /// Mirrors ParseName and takes the text after the last comma. It returns an empty string when
    /// ParseName kept the whole value.
    /// </summary>
    private static string ParseCity(string partyInfo)
    {
        var value = partyInfo["NAME:".Length..].Trim();
        var comma = value.LastIndexOf(',');
        return comma > 0 ? value[(comma + 1)..].Trim() : "";
    }

    /// <summary>
    /// A missing column reads as an empty string, so export layouts that lack a column do not
    /// throw.
    /// </summary>
    private static string ReadText(DataRow row, string columnName) =>
        row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";

    /// <summary>
    /// A missing column reads as zero, which leaves that bucket out of every sum.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName) =>
        row.Table.Columns.Contains(columnName) ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName]!.Ordinal) : 0m;

    /// <summary>
    /// Unlike the top-party views, this chart sums the buckets over all parties, so negative
    /// balances reduce the bars.
    /// </summary>
    private static ReportChart BuildBucketChart(IReadOnlyList<OutstandingParty> parties) => new()
    {
        Title = "Outstanding by aging bucket",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Aging", "#2E5E8C", [new ReportPoint("30 days", parties.Sum(p => p.Days30)), new ReportPoint("31-0", parties.Sum(p => p.Days31To0)), new ReportPoint("1-60", parties.Sum(p => p.Days1To60)), new ReportPoint(">60", parties.Sum(p => p.Over60Days))])]
    };

    private static DataTable BuildBucketTable(IReadOnlyList<OutstandingParty> parties)
    {
        var table = JalvanoReportHelpers.CreateTable(["Bucket", "Amount", "Share of Positive Dues"]);
        // The TOTAL row divides net outstanding by positive dues. With the figures above it
        // computes 120 over 150, so it falls below the full share whenever credit balances exist.
        var positive = parties.Where(p => p.Total > 0).Sum(p => p.Total);
        void AddRow(string label, decimal value)
        {
            table.Rows.Add(label, JalvanoReportHelpers.Inr(value), JalvanoReportHelpers.Percent(value, positive));
        }
        AddRow("30 DAYS", parties.Sum(p => p.Days30));
        AddRow("31-0 DAYS", parties.Sum(p => p.Days31To0));
        AddRow("1-60 DAYS", parties.Sum(p => p.Days1To60));
        AddRow("> 60 DAYS", parties.Sum(p => p.Over60Days));
        AddRow("TOTAL", parties.Sum(p => p.Total));
        return table;
    }

    /// <summary>
    /// Callers pass only positive parties. The chart keeps the 12 largest and shortens their
    /// labels.
    /// </summary>
    private static ReportChart BuildTopPartyChart(IReadOnlyList<OutstandingParty> parties) => new()
    {
        Title = "Top parties by outstanding",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Outstanding", "#C8643C", parties.OrderByDescending(p => p.Total).Take(12).Select(p => new ReportPoint(ShortLabel(p.Name), p.Total)).ToList())]
    };

    /// <summary>
    /// Every positive party appears here, labelled by its rank from 1 in descending Total order,
    /// rather than by name.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<OutstandingParty> parties) => new()
    {
        Title = "Outstanding Pareto",
        Kind = ChartKind.Pareto,
        Series = [new ReportSeries("Party rank", "#2E5E8C", parties.OrderByDescending(p => p.Total).Select((p, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), p.Total)).ToList())]
    };

    private static DataTable BuildTopPartyTable(IReadOnlyList<OutstandingParty> parties, decimal positiveOutstanding)
    {
        var table = JalvanoReportHelpers.CreateTable(["Rank", "Party", "City", "Outstanding", "Share", "> 60 Days"]);
        var rank = 1;
        // Limited to the top 15. Each share is measured against the positive outstanding that the
        // caller passes in.
        foreach (var party in parties.OrderByDescending(p => p.Total).Take(15))
        {
            table.Rows.Add(rank++, party.Name, party.City, JalvanoReportHelpers.Inr(party.Total), JalvanoReportHelpers.Percent(party.Total, positiveOutstanding), JalvanoReportHelpers.Inr(party.Over60Days));
        }
        return table;
    }

    /// <summary>
    /// Only parties that actually carry &gt; 60 days dues are charted, at most 12 of them.
    /// </summary>
    private static ReportChart BuildOver60Chart(IReadOnlyList<OutstandingParty> parties) => new()
    {
        Title = "Top > 60 days exposure",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries(">60 days", "#9C6FB0", parties.Where(p => p.Over60Days > 0).OrderByDescending(p => p.Over60Days).Take(12).Select(p => new ReportPoint(ShortLabel(p.Name), p.Over60Days)).ToList())]
    };

    private static DataTable BuildRiskTable(IReadOnlyList<OutstandingParty> parties)
    {
        var table = JalvanoReportHelpers.CreateTable(["Priority", "Party", "City", "Outstanding", "> 60 Days", "Risk Score"]);
        // A party with a non-positive Total still qualifies if it has > 60 days dues. The rows are
        // ranked by RiskScore and limited to 20.
        foreach (var party in parties.Where(p => p.Total > 0 || p.Over60Days > 0).OrderByDescending(p => p.RiskScore).Take(20))
        {
            table.Rows.Add(RiskPriority(party), party.Name, party.City, JalvanoReportHelpers.Inr(party.Total), JalvanoReportHelpers.Inr(party.Over60Days), JalvanoReportHelpers.Inr(party.RiskScore));
        }
        return table;
    }

    /// <summary>
    /// The checks run in order. For example, &gt; 60 days of 200000 and 1-60 days of 300000 give a
    /// score of 1200000, which is Critical even though neither bucket exceeds 500000.
    /// </summary>
    private static string RiskPriority(OutstandingParty party)
    {
        if (party.Over60Days > 500000m || party.RiskScore > 1000000m)
        {
            return "Critical";
        }

        if (party.Over60Days > 0)
        {
            return "Watchlist";
        }

        return "Normal";
    }

    private static DataTable BuildCreditBalanceTable(IReadOnlyList<OutstandingParty> parties)
    {
        var table = JalvanoReportHelpers.CreateTable(["Party", "City", "Credit / Negative Balance", "30 Days", "> 60 Days"]);
        // The most negative totals come first. A party with a positive Total still appears if its
        // 30-day bucket is negative.
        foreach (var party in parties.Where(p => p.Total < 0 || p.Days30 < 0).OrderBy(p => p.Total).Take(20))
        {
            table.Rows.Add(party.Name, party.City, JalvanoReportHelpers.Inr(party.Total), JalvanoReportHelpers.Inr(party.Days30), JalvanoReportHelpers.Inr(party.Over60Days));
        }
        // A placeholder row keeps the section from rendering an empty table.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "No credit balance parties found", "", "");
        }
        return table;
    }

    private static DataTable BuildOutlierTable(IReadOnlyList<OutstandingParty> parties)
    {
        var table = JalvanoReportHelpers.CreateTable(["Party", "City", "Outstanding", "Signal"]);
        var sorted = parties.Select(p => p.Total).Where(v => v > 0).Order().ToList();
        // Below four values the halves are too small for meaningful quartiles.
        if (sorted.Count < 4)
        {
            table.Rows.Add("N/A", "", "Not enough data", "");
            return table;
        }

        // For odd counts the middle value goes into neither half. With 5 sorted values, lower
        // takes the first 2 and upper skips 3, leaving the last 2.
        var lower = sorted.Take(sorted.Count / 2).ToList();
        var upper = sorted.Skip((sorted.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lower);
        var q3 = JalvanoReportHelpers.Median(upper);
        // Only a high fence is computed, so unusually small balances are never flagged.
        var highFence = q3 + 1.5m * (q3 - q1);

        foreach (var party in parties.Where(p => p.Total > highFence).OrderByDescending(p => p.Total))
        {
            table.Rows.Add(party.Name, party.City, JalvanoReportHelpers.Inr(party.Total), "High outstanding outlier");
        }
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("None", "", "No high outstanding outliers detected", "");
        }
        return table;
    }

    /// <summary>
    /// The label is cut to its first 18 characters with no ellipsis, so two names that share a long
    /// prefix can look the same on a chart.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    private sealed record OutstandingParty(string Name, string City, string Headquarters, string Phone, decimal Days30, decimal Days31To0, decimal Days1To60, decimal Over60Days, decimal Total)
    {
        /// <summary>
        /// Older buckets weigh more, and a negative 30-day amount counts as zero. For example, 30
        /// days -5000, 31-0 10000, 1-60 20000 and &gt; 60 30000 give 0 + 10000 + 40000 + 90000 =
        /// 140000.
        /// </summary>
        public decimal RiskScore => Math.Max(0, Days30) + Days31To0 + Days1To60 * 2 + Over60Days * 3;
    }
}
