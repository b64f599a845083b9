/*
 * Holds what a handler's Generate returns: a titled result with headline metrics and ordered
 * sections. Each section carries an optional narrative, an optional DataTable and any number of
 * charts, built from named, colored series of labeled decimal points. All members are init-only,
 * so a result is fixed once built.
 */
using System.Data;

namespace PmsReportPrototype.Engine;

public sealed class ReportResult
{
    public required string Title { get; init; }
    public string PeriodText { get; init; } = "";
    public required string ReportName { get; init; }
    public IReadOnlyList<ReportMetric> Metrics { get; init; } = [];
    public IReadOnlyList<ReportSection> Sections { get; init; } = [];
}

public sealed class ReportSection
{
    public required string Title { get; init; }
    public string Narrative { get; init; } = "";
    /// <summary>
    /// Null when a section carries only narrative or charts.
    /// </summary>
    public DataTable? Table { get; init; }
    public IReadOnlyList<ReportChart> Charts { get; init; } = [];
}

public sealed class ReportChart
{
    public required string Title { get; init; }
    public ChartKind Kind { get; init; }
    public IReadOnlyList<ReportSeries> Series { get; init; } = [];
}

public enum ChartKind
{
    Bar,
    GroupedBar,
    StackedBar,
    Line,
    Pie,
    Pareto
}

/// <summary>
/// Value is a string, so numbers arrive already formatted.
/// </summary>
public sealed record ReportMetric(string Label, string Value);

/// <summary>
/// Color is a "#RRGGBB" string; the chart renderer draws the series in it.
/// </summary>
public sealed record ReportSeries(string Name, string Color, IReadOnlyList<ReportPoint> Points);

public sealed record ReportPoint(string Label, decimal Value);
