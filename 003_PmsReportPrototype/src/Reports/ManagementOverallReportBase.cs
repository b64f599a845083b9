using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Library;

/// <summary>
/// Shared handler for dimension-and-measures sheets: one column names the entity (ASM, RSM, party,
/// MSR, headquarter...) and the other numeric columns are its measures (target, sale, sample,
/// collection, ratio...). A report supplies only its names and the dimension headers it accepts.
/// </summary>
public abstract class ManagementOverallReportBase : IReportHandler
{
    private static readonly string[] SerialHeaders = ["SNO", "SRNO", "SLNO", "SN", "NO"];

    // One of each report built on this base, to tell whether a title names any of them.
    private static readonly ManagementOverallReportBase[] Reports = typeof(ManagementOverallReportBase).Assembly.GetTypes()
        .Where(type => type.IsSubclassOf(typeof(ManagementOverallReportBase)) && !type.IsAbstract)
        .Select(type => (ManagementOverallReportBase)Activator.CreateInstance(type)!)
        .ToArray();

    public abstract string ReportName { get; }
    protected abstract string ReportTitle { get; }
    protected abstract string DimensionLabel { get; }
    protected abstract string[] DimensionCandidates { get; }

    /// <summary>
    /// Content alone counts only when the file name and title name none of these reports, so an
    /// earlier report does not take a sheet whose title names a later one.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var nameAndTitle = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        if (NamesReport(nameAndTitle))
        {
            return true;
        }

        if (Reports.Any(report => report.NamesReport(nameAndTitle)))
        {
            return false;
        }

        var data = LoadData(sheet);
        return data.DimensionIndex >= 0 && data.Measures.Count > 0;
    }

    /// <summary>
    /// The export titles spell the report's words in their own order and punctuation, e.g.
    /// "Management Comparative-Overall Performance-ASM", so every word of ReportName must appear.
    /// </summary>
    protected virtual bool NamesReport(string normalizedNameAndTitle) =>
        ReportName.Split([' ', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .All(word => normalizedNameAndTitle.Contains(JalvanoReportHelpers.Normalize(word)));

    public ReportResult Generate(ExcelSheet sheet)
    {
        var data = LoadData(sheet);
        if (data.DimensionIndex < 0 || data.Measures.Count == 0 || data.Entities.Count == 0)
        {
            throw new InvalidOperationException($"No {DimensionLabel} rows found in the {ReportName} file.");
        }

        var main = data.Measures.FirstOrDefault(measure => measure.Kind == MeasureKind.Sale) ?? data.Measures[0];
        // A target column is measured against before a budget or plan column.
        var targets = data.Measures.Where(measure => measure.Kind == MeasureKind.Target).ToList();
        var target = targets.FirstOrDefault(measure => JalvanoReportHelpers.Normalize(measure.Name) is var name &&
                                                       (name.Contains("TARGET") || name.Contains("TGT"))) ?? targets.FirstOrDefault();
        var sale = data.Measures.FirstOrDefault(measure => measure.Kind == MeasureKind.Sale);
        var total = data.Entities.Sum(entity => entity.Values[main.Index]);
        var ranked = data.Entities.OrderByDescending(entity => entity.Values[main.Index]).ToList();
        var top = ranked[0];

        var metrics = new List<ReportMetric>
        {
            new(DimensionLabel + " count", data.Entities.Count.ToString(CultureInfo.InvariantCulture)),
            new("Total " + main.Name, Format(main, total)),
            new("Top " + DimensionLabel, top.Name),
            new("Top " + DimensionLabel + " share", JalvanoReportHelpers.Percent(top.Values[main.Index], total)),
        };
        foreach (var measure in data.Measures.Where(measure => measure != main && measure.Kind is not MeasureKind.Ratio and not MeasureKind.Other))
        {
            metrics.Add(new("Total " + measure.Name, Format(measure, data.Entities.Sum(entity => entity.Values[measure.Index]))));
        }

        if (target is not null && sale is not null)
        {
            metrics.Add(new("Achievement", JalvanoReportHelpers.Percent(
                data.Entities.Sum(entity => entity.Values[sale.Index]), data.Entities.Sum(entity => entity.Values[target.Index]))));
        }

        var sections = new List<ReportSection>
        {
            new()
            {
                Title = $"1. {main.Name} by {DimensionLabel}",
                Narrative = $"{top.Name} leads with {Format(main, top.Values[main.Index])}, {JalvanoReportHelpers.Percent(top.Values[main.Index], total)} of total {main.Name} across {data.Entities.Count} {DimensionLabel} rows.",
                Charts =
                [
                    new ReportChart
                    {
                        Title = $"{main.Name} by {DimensionLabel}",
                        Kind = ChartKind.Bar,
                        Series = [new ReportSeries(main.Name, "#2E5E8C", ranked.Take(15).Select(entity => new ReportPoint(ShortLabel(entity.Name), entity.Values[main.Index])).ToList())],
                    },
                    new ReportChart
                    {
                        Title = $"{main.Name} share (Pareto)",
                        Kind = ChartKind.Pareto,
                        Series = [new ReportSeries(main.Name, "#3C8C5E", ranked.Take(20).Select(entity => new ReportPoint(ShortLabel(entity.Name), entity.Values[main.Index])).ToList())],
                    },
                ],
                Table = BuildShareTable(ranked, main, total),
            },
        };

        if (target is not null && sale is not null)
        {
            var shortfall = data.Entities.Where(entity => entity.Values[sale.Index] < entity.Values[target.Index]).ToList();
            sections.Add(new ReportSection
            {
                Title = $"{sections.Count + 1}. {target.Name} vs {sale.Name}",
                Narrative = $"{data.Entities.Count - shortfall.Count} of {data.Entities.Count} {DimensionLabel} rows reach their {target.Name}; {shortfall.Count} fall short.",
                Charts = [BuildGroupedChart($"{target.Name} vs {sale.Name}", ranked, [target, sale])],
                Table = BuildAchievementTable(ranked, target, sale),
            });
        }

        var costs = data.Measures.Where(measure => measure.Kind is MeasureKind.Expense or MeasureKind.Profit).ToList();
        if (sale is not null && costs.Count > 0)
        {
            sections.Add(new ReportSection
            {
                Title = $"{sections.Count + 1}. {string.Join(" and ", costs.Select(measure => measure.Name))} against {sale.Name}",
                Narrative = string.Join(" ", costs.Select(measure =>
                    $"{measure.Name} is {JalvanoReportHelpers.Percent(data.Entities.Sum(entity => entity.Values[measure.Index]), data.Entities.Sum(entity => entity.Values[sale.Index]))} of {sale.Name}.")),
                Charts = [BuildGroupedChart($"{sale.Name} with {string.Join(" and ", costs.Select(measure => measure.Name))}", ranked, [sale, .. costs])],
            });
        }

        if (data.Measures.Count > 1)
        {
            var shown = data.Measures.Where(measure => measure.Kind != MeasureKind.Ratio).Take(4).ToList();
            sections.Add(new ReportSection
            {
                Title = $"{sections.Count + 1}. Measures side by side",
                Narrative = $"{string.Join(", ", shown.Select(measure => measure.Name))} for the leading {DimensionLabel} rows.",
                Charts = shown.Count > 1 ? [BuildGroupedChart("Measures by " + DimensionLabel, ranked, shown)] : [],
            });
        }

        sections.Add(new ReportSection
        {
            Title = $"{sections.Count + 1}. Full {DimensionLabel} table",
            Narrative = $"Every {DimensionLabel} row of the export, ordered by {main.Name}.",
            Table = BuildFullTable(ranked, data.Measures),
        });

        return new ReportResult
        {
            Title = ReportTitle,
            ReportName = ReportName,
            PeriodText = $"{(string.IsNullOrWhiteSpace(sheet.Title) ? sheet.FileName : sheet.Title)} | {data.Entities.Count} {DimensionLabel} rows",
            Metrics = metrics,
            Sections = sections,
        };
    }

    private SheetData LoadData(ExcelSheet sheet)
    {
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToList();
        // Candidates are tried in their order, so a specific header wins over a generic "Name".
        var dimensionIndex = DimensionCandidates
            .Select(candidate => headers.IndexOf(JalvanoReportHelpers.Normalize(candidate)))
            .FirstOrDefault(index => index >= 0, -1);
        if (dimensionIndex < 0)
        {
            return new SheetData(-1, [], []);
        }

        var rows = sheet.Table.Rows.Cast<DataRow>()
            .Where(row => !string.IsNullOrWhiteSpace(JalvanoReportHelpers.ReadText(row, dimensionIndex)) &&
                          !JalvanoReportHelpers.Normalize(JalvanoReportHelpers.ReadText(row, dimensionIndex)).Contains("TOTAL"))
            .ToList();
        var kinds = headers.Select(KindOf).ToList();
        // The readers keep a date (a Month of "Apr-2025") as text whose digits read as a number, so
        // a cell that the CSV reader's own typing gives as a date does not make a measure.
        static bool IsDate(object cell) => CsvReportReader.ParseValue(cell.ToString() ?? "") is DateTime;
        var measures = headers
            .Select((header, index) => new Measure(index, sheet.Headers[index].Trim(), kinds[index]))
            .Where(measure => measure.Index != dimensionIndex && !SerialHeaders.Contains(headers[measure.Index]) &&
                              rows.Any(row => JalvanoReportHelpers.TryReadNumber(row[measure.Index], out _) && !IsDate(row[measure.Index])))
            .ToList();
        // Repeated names (one line per month, say) add up; ratios are averaged instead.
        var entities = rows
            .GroupBy(row => JalvanoReportHelpers.ReadText(row, dimensionIndex), StringComparer.OrdinalIgnoreCase)
            .Select(group => new Entity(group.Key, Enumerable.Range(0, headers.Count).Select(index =>
            {
                var values = group.Select(row => JalvanoReportHelpers.ReadNumber(row, index)).ToList();
                return kinds[index] == MeasureKind.Ratio ? values.Average() : values.Sum();
            }).ToArray()))
            .ToList();
        return new SheetData(dimensionIndex, measures, entities);
    }

    private static MeasureKind KindOf(string normalizedHeader)
    {
        bool Has(params string[] markers) => markers.Any(normalizedHeader.Contains);
        return Has("RATIO", "PERCENT", "ACH", "SHARE", "CONT") ? MeasureKind.Ratio
            : Has("TARGET", "TGT", "BUDGET", "PLAN") ? MeasureKind.Target
            : Has("EXPENSE", "EXP") ? MeasureKind.Expense
            : Has("PROFIT", "MARGIN") ? MeasureKind.Profit
            : Has("SALE", "PRIMARY", "SECONDARY", "VALUE", "AMOUNT", "AMT") ? MeasureKind.Sale
            : MeasureKind.Other;
    }

    private ReportChart BuildGroupedChart(string title, IReadOnlyList<Entity> ranked, IReadOnlyList<Measure> measures)
    {
        string[] colors = ["#2E5E8C", "#C8643C", "#3C8C5E", "#9C6FB0"];
        return new ReportChart
        {
            Title = title,
            Kind = ChartKind.GroupedBar,
            Series = measures.Select((measure, index) => new ReportSeries(measure.Name, colors[index % colors.Length],
                ranked.Take(10).Select(entity => new ReportPoint(ShortLabel(entity.Name), entity.Values[measure.Index])).ToList())).ToList(),
        };
    }

    private DataTable BuildShareTable(IReadOnlyList<Entity> ranked, Measure main, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", DimensionLabel, main.Name, "Share", "Cumulative Share");
        decimal running = 0;
        for (var index = 0; index < ranked.Count; index++)
        {
            running += ranked[index].Values[main.Index];
            table.Rows.Add(index + 1, ranked[index].Name, Format(main, ranked[index].Values[main.Index]),
                JalvanoReportHelpers.Percent(ranked[index].Values[main.Index], total), JalvanoReportHelpers.Percent(running, total));
        }

        return table;
    }

    private DataTable BuildAchievementTable(IReadOnlyList<Entity> ranked, Measure target, Measure sale)
    {
        var table = JalvanoReportHelpers.CreateTable(DimensionLabel, target.Name, sale.Name, "Gap", "Achievement");
        foreach (var entity in ranked)
        {
            var gap = entity.Values[sale.Index] - entity.Values[target.Index];
            table.Rows.Add(entity.Name, Format(target, entity.Values[target.Index]), Format(sale, entity.Values[sale.Index]),
                JalvanoReportHelpers.Inr(gap), JalvanoReportHelpers.Percent(entity.Values[sale.Index], entity.Values[target.Index]));
        }

        return table;
    }

    private DataTable BuildFullTable(IReadOnlyList<Entity> ranked, IReadOnlyList<Measure> measures)
    {
        var table = JalvanoReportHelpers.CreateTable([DimensionLabel, .. measures.Select(measure => measure.Name)]);
        foreach (var entity in ranked)
        {
            table.Rows.Add([entity.Name, .. measures.Select(measure => Format(measure, entity.Values[measure.Index]))]);
        }

        return table;
    }

    private static string Format(Measure measure, decimal value) => measure.Kind switch
    {
        MeasureKind.Ratio => value.ToString("0.##", CultureInfo.InvariantCulture),
        MeasureKind.Other => value.ToString("#,##0.##", CultureInfo.InvariantCulture),
        _ => JalvanoReportHelpers.Inr(value)
    };

    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    private enum MeasureKind
    {
        Target,
        Sale,
        Expense,
        Profit,
        Ratio,
        Other
    }

    private sealed record Measure(int Index, string Name, MeasureKind Kind);

    private sealed record Entity(string Name, decimal[] Values);

    private sealed record SheetData(int DimensionIndex, IReadOnlyList<Measure> Measures, IReadOnlyList<Entity> Entities);
}
