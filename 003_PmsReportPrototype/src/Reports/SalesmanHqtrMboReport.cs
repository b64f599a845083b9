/*
 * Builds a six-section HQtr MBO analysis from one Excel sheet: CanHandle decides whether the sheet
 * looks like this report, and Generate turns it into metrics, charts and tables. LoadRows reads
 * the per-HQtr data rows and LoadTotalRow reads the exported total row; the two are disjoint
 * because each uses the same "TOTAL" test on the HQtr NAME column, one to skip and one to select.
 * Headline totals prefer the total row and fall back to row sums. Each Build method then works
 * only from the loaded row list, plus the sale total, median or total row passed in by Generate.
 */
using System.Data;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class SalesmanHqtrMboReport : IReportHandler
{
    public string ReportName => "Salesman HQtr Wise MBO";

    /// <summary>
    /// Accepts the sheet when the normalized file name plus title contains one of three title
    /// phrases, or when the normalized headers include all five HQtr, MBO, sale and contribution
    /// columns, so a renamed file is still recognized by its columns.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var normalized = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();

        return normalized.Contains("HQTRWISEMBOREPORT") ||
               normalized.Contains("SALESMANCONTRIBUTIONHQTRWISEMBOREPORT") ||
               normalized.Contains("SALESMANCONYTIBUTIONHQTRWISEMBOREPORT") ||
               (headers.Contains("HQTRNAME") &&
                headers.Contains("TOTALMBOS") &&
                headers.Contains("LIVEMBOS") &&
                headers.Contains("SALEQ") &&
                headers.Contains("CONT"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        // Rows come back already sorted by sale quantity, descending, with blank-name, total and
        // all-zero rows removed.
        var rows = LoadRows(sheet);
        // Every later step needs at least one row; in particular, the First calls in Generate and
        // BuildConcentrationTable would throw on an empty list.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No HQtr MBO rows found in the HQtr wise MBO file.");
        }

        // Null when no row's HQtr name contains "TOTAL" after normalization.
        var totalRow = LoadTotalRow(sheet);
        // The null-coalescing applies to the whole total row, not to each cell: if the total row
        // exists but a column is missing, ReadNumber gives 0 and that 0 is used instead of the row
        // sum.
        var totalMbos = totalRow?.TotalMbo ?? rows.Sum(row => row.TotalMbo);
        var liveMbos = totalRow?.LiveMbo ?? rows.Sum(row => row.LiveMbo);
        // Example: a total of 120 MBOs with 90 live gives 30 inactive.
        var inactiveMbos = totalMbos - liveMbos;
        var totalSale = totalRow?.SaleQuantity ?? rows.Sum(row => row.SaleQuantity);
        var topRow = rows.OrderByDescending(row => row.SaleQuantity).First();
        // An HQtr counts as active if it has any sale or any live MBO, so a row with live MBOs but
        // no sale is still active.
        var activeHqtrs = rows.Count(row => row.SaleQuantity > 0 || row.LiveMbo > 0);
        // Only HQtrs with live MBOs enter the median, since SalePerLiveMbo is 0 for the others and
        // would pull it down; the values are sorted ascending before being handed to Median.
        var medianProductivity = JalvanoReportHelpers.Median(
            rows.Where(row => row.LiveMbo > 0).Select(row => row.SalePerLiveMbo).Order().ToList());

        return new ReportResult
        {
            Title = "HQtr Wise MBO Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} HQtrs | {FormatQuantity(totalMbos)} total MBOs",
            Metrics =
            [
                new ReportMetric("Total MBOs", FormatQuantity(totalMbos)),
                new ReportMetric("Live MBOs", FormatQuantity(liveMbos)),
                new ReportMetric("Inactive MBOs", FormatQuantity(inactiveMbos)),
                new ReportMetric("Live rate", JalvanoReportHelpers.Percent(liveMbos, totalMbos)),
                new ReportMetric("Sale quantity", FormatQuantity(totalSale)),
                new ReportMetric("Active HQtrs", activeHqtrs.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new ReportMetric("Top HQtr", topRow.Hqtr),
                new ReportMetric("Top HQtr share", JalvanoReportHelpers.Percent(topRow.SaleQuantity, totalSale))
            ],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. HQtr sales contribution",
                    Narrative = $"{topRow.Hqtr} contributes {JalvanoReportHelpers.Percent(topRow.SaleQuantity, totalSale)} of total sale quantity.",
                    Charts = [BuildSalesChart(rows), BuildContributionChart(rows)],
                    Table = BuildContributionTable(rows, totalSale)
                },
                new ReportSection
                {
                    Title = "2. Live MBO activation",
                    Narrative = $"Overall live MBO rate is {JalvanoReportHelpers.Percent(liveMbos, totalMbos)}.",
                    Charts = [BuildMboChart(rows), BuildLiveRateChart(rows)],
                    Table = BuildActivationTable(rows)
                },
                new ReportSection
                {
                    Title = "3. MBO productivity",
                    Narrative = $"Median sale quantity per live MBO is {FormatQuantity(medianProductivity)}.",
                    Charts = [BuildProductivityChart(rows)],
                    Table = BuildProductivityTable(rows)
                },
                new ReportSection
                {
                    Title = "4. Concentration",
                    Narrative = "Shows dependency on top selling HQtrs.",
                    Charts = [BuildParetoChart(rows)],
                    Table = BuildConcentrationTable(rows, totalSale)
                },
                new ReportSection
                {
                    Title = "5. Low performance flags",
                    Narrative = "Highlights HQtrs with low live rate, weak productivity, or meaningful inactive MBO count.",
                    Table = BuildRiskTable(rows, medianProductivity)
                },
                new ReportSection
                {
                    Title = "6. Reconciliation checks",
                    Narrative = "Validates computed row totals against the exported total row.",
                    Table = BuildReconciliationTable(rows, totalRow)
                }
            ]
        };
    }

    /// <summary>
    /// Rows with an empty HQtr name, or one whose normalized form contains "TOTAL", are skipped,
    /// and a row is kept only if at least one of its four numeric columns is non-zero.
    /// </summary>
    private static List<HqtrMboRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<HqtrMboRow>();

        foreach (DataRow row in sheet.Table.Rows)
        {
            var hqtr = ReadText(row, "HQtr NAME");
            var normalizedHqtr = JalvanoReportHelpers.Normalize(hqtr);
            if (string.IsNullOrWhiteSpace(hqtr) || normalizedHqtr.Contains("TOTAL"))
            {
                continue;
            }

            var item = new HqtrMboRow(
                hqtr,
                ReadNumber(row, "TOTAL MBO'S"),
                ReadNumber(row, "LIVE MBO'S"),
                ReadNumber(row, "SALE(Q)"),
                ReadNumber(row, "CONT.%"));

            if (item.TotalMbo != 0 || item.LiveMbo != 0 || item.SaleQuantity != 0 || item.ContributionPercent != 0)
            {
                rows.Add(item);
            }
        }

        return rows.OrderByDescending(row => row.SaleQuantity).ToList();
    }

    /// <summary>
    /// Returns the first matching total row only; its numbers are read with the same column lookup
    /// as the data rows.
    /// </summary>
    private static HqtrMboRow? LoadTotalRow(ExcelSheet sheet)
    {
        foreach (DataRow row in sheet.Table.Rows)
        {
            if (JalvanoReportHelpers.Normalize(ReadText(row, "HQtr NAME")).Contains("TOTAL"))
            {
                return new HqtrMboRow(
                    "TOTAL",
                    ReadNumber(row, "TOTAL MBO'S"),
                    ReadNumber(row, "LIVE MBO'S"),
                    ReadNumber(row, "SALE(Q)"),
                    ReadNumber(row, "CONT.%"));
            }
        }

        return null;
    }

    /// <summary>
    /// Zero-sale HQtrs are left out of the bar chart, and the row order is kept, so bars run from
    /// highest to lowest sale.
    /// </summary>
    private static ReportChart BuildSalesChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "Sale quantity by HQtr",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Sale Qty", "#2E5E8C",
                    rows.Where(row => row.SaleQuantity > 0)
                        .Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.SaleQuantity))
                        .ToList())
            ]
        };
    }

    /// <summary>
    /// Plots raw sale quantities, not the report's CONT.% column, so each slice is the share
    /// computed from the sheet's sale figures.
    /// </summary>
    private static ReportChart BuildContributionChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "HQtr contribution share",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Contribution", "#3C8C5E",
                    rows.Where(row => row.SaleQuantity > 0)
                        .Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.SaleQuantity))
                        .ToList())
            ]
        };
    }

    /// <summary>
    /// Compares the share computed from sale quantity with the CONT.% value in the sheet. Example:
    /// a sale of 250 against a total of 1000 gives 25.0%; with a reported 24.6% the Delta column
    /// shows 0.4%.
    /// </summary>
    private static DataTable BuildContributionTable(IReadOnlyList<HqtrMboRow> rows, decimal totalSale)
    {
        var table = JalvanoReportHelpers.CreateTable("Rank", "HQtr", "Sale Qty", "Computed Share", "Report Cont.%", "Delta");
        var rank = 1;
        foreach (var row in rows.OrderByDescending(row => row.SaleQuantity))
        {
            // A zero total gives a share of 0 rather than a division by zero.
            var computedShare = totalSale == 0 ? 0 : row.SaleQuantity / totalSale * 100m;
            table.Rows.Add(
                rank,
                row.Hqtr,
                FormatQuantity(row.SaleQuantity),
                $"{computedShare:0.0}%",
                FormatPercentValue(row.ContributionPercent),
                $"{computedShare - row.ContributionPercent:0.0}%");
            rank++;
        }

        return table;
    }

    /// <summary>
    /// Both series use every row, including zero-sale ones, with the same labels, so the grouped
    /// bars line up per HQtr.
    /// </summary>
    private static ReportChart BuildMboChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "Total vs live MBOs",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Total MBOs", "#2E5E8C", rows.Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.TotalMbo)).ToList()),
                new ReportSeries("Live MBOs", "#3C8C5E", rows.Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.LiveMbo)).ToList())
            ]
        };
    }

    /// <summary>
    /// LiveRate is a ratio from 0 to 1, so it is scaled to a percentage for the axis; HQtrs with no
    /// MBOs plot as 0.
    /// </summary>
    private static ReportChart BuildLiveRateChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "Live MBO rate",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Live Rate %", "#C9A227", rows.Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.LiveRate * 100m)).ToList())
            ]
        };
    }

    private static DataTable BuildActivationTable(IReadOnlyList<HqtrMboRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("HQtr", "Total MBOs", "Live MBOs", "Inactive MBOs", "Live Rate");
        // Ascending live rate puts the weakest activation first; HQtrs with zero total MBOs have a
        // rate of 0 and sort to the top.
        foreach (var row in rows.OrderBy(row => row.LiveRate))
        {
            table.Rows.Add(row.Hqtr, FormatQuantity(row.TotalMbo), FormatQuantity(row.LiveMbo), FormatQuantity(row.InactiveMbo), Percent(row.LiveRate));
        }

        return table;
    }

    private static ReportChart BuildProductivityChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "Sale quantity per live MBO",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Sale / Live MBO", "#9C6FB0",
                    rows.OrderByDescending(row => row.SalePerLiveMbo)
                        .Select(row => new ReportPoint(ShortLabel(row.Hqtr), row.SalePerLiveMbo))
                        .ToList())
            ]
        };
    }

    /// <summary>
    /// Both ratios come from the record's guarded properties, so HQtrs with zero total or zero live
    /// MBOs show 0 instead of failing.
    /// </summary>
    private static DataTable BuildProductivityTable(IReadOnlyList<HqtrMboRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("HQtr", "Sale Qty", "Total MBOs", "Live MBOs", "Sale / Total MBO", "Sale / Live MBO");
        foreach (var row in rows.OrderByDescending(row => row.SalePerLiveMbo))
        {
            table.Rows.Add(
                row.Hqtr,
                FormatQuantity(row.SaleQuantity),
                FormatQuantity(row.TotalMbo),
                FormatQuantity(row.LiveMbo),
                FormatQuantity(row.SalePerTotalMbo),
                FormatQuantity(row.SalePerLiveMbo));
        }

        return table;
    }

    /// <summary>
    /// Points are labelled by rank ("1", "2", ...) rather than by HQtr name, and only HQtrs with
    /// sale are included.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<HqtrMboRow> rows)
    {
        return new ReportChart
        {
            Title = "HQtr sales Pareto",
            Kind = ChartKind.Pareto,
            Series =
            [
                new ReportSeries("HQtr rank", "#2E5E8C",
                    rows.Where(row => row.SaleQuantity > 0)
                        .OrderByDescending(row => row.SaleQuantity)
                        .Select((row, index) => new ReportPoint((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), row.SaleQuantity))
                        .ToList())
            ]
        };
    }

    /// <summary>
    /// Top 2 and Top 3 shares use Take, so with fewer HQtrs they sum whatever rows exist. The
    /// divisor is totalSale, which may come from the total row rather than from the rows
    /// themselves.
    /// </summary>
    private static DataTable BuildConcentrationTable(IReadOnlyList<HqtrMboRow> rows, decimal totalSale)
    {
        var table = JalvanoReportHelpers.CreateTable("Metric", "Value");
        var ordered = rows.OrderByDescending(row => row.SaleQuantity).ToList();
        var top = ordered.First();
        table.Rows.Add("Top HQtr", top.Hqtr);
        table.Rows.Add("Top HQtr sale", FormatQuantity(top.SaleQuantity));
        table.Rows.Add("Top HQtr share", JalvanoReportHelpers.Percent(top.SaleQuantity, totalSale));
        table.Rows.Add("Top 2 share", JalvanoReportHelpers.Percent(ordered.Take(2).Sum(row => row.SaleQuantity), totalSale));
        table.Rows.Add("Top 3 share", JalvanoReportHelpers.Percent(ordered.Take(3).Sum(row => row.SaleQuantity), totalSale));
        table.Rows.Add("HQtrs with sale", ordered.Count(row => row.SaleQuantity > 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return table;
    }

    /// <summary>
    /// Lists only flagged HQtrs, lowest sale per live MBO first. If nothing is flagged, a single
    /// placeholder row keeps the table from being empty.
    /// </summary>
    private static DataTable BuildRiskTable(IReadOnlyList<HqtrMboRow> rows, decimal medianProductivity)
    {
        var table = JalvanoReportHelpers.CreateTable("HQtr", "Live Rate", "Inactive MBOs", "Sale / Live MBO", "Signal");
        foreach (var row in rows.OrderBy(row => row.SalePerLiveMbo))
        {
            var signal = BuildRiskSignal(row, medianProductivity);
            if (signal == "Normal")
            {
                continue;
            }

            table.Rows.Add(row.Hqtr, Percent(row.LiveRate), FormatQuantity(row.InactiveMbo), FormatQuantity(row.SalePerLiveMbo), signal);
        }

        if (table.Rows.Count == 0)
        {
            table.Rows.Add("No flagged HQtr", "-", "-", "-", "Normal");
        }

        return table;
    }

    /// <summary>
    /// Combines every condition that applies into one comma-separated signal. Example: 10 total
    /// MBOs with 5 live gives a live rate of 0.5, which is below 0.6, plus 5 inactive, so the
    /// signal is "Low live rate, Inactive MBOs". The productivity and no-sale checks are skipped
    /// when there are no live MBOs.
    /// </summary>
    private static string BuildRiskSignal(HqtrMboRow row, decimal medianProductivity)
    {
        var flags = new List<string>();

        if (row.LiveRate < 0.6m)
        {
            flags.Add("Low live rate");
        }

        if (row.InactiveMbo > 0)
        {
            flags.Add("Inactive MBOs");
        }

        // Compared against the median from Generate, which was also taken over live-MBO rows only.
        if (row.LiveMbo > 0 && row.SalePerLiveMbo < medianProductivity)
        {
            flags.Add("Below median productivity");
        }

        if (row.LiveMbo > 0 && row.SaleQuantity == 0)
        {
            flags.Add("Live MBOs but no sale");
        }

        return flags.Count == 0 ? "Normal" : string.Join(", ", flags);
    }

    /// <summary>
    /// Recomputes each total from the rows and sets it beside the total row's value. The
    /// contribution column is expected to add up to 100% within 0.1 points.
    /// </summary>
    private static DataTable BuildReconciliationTable(IReadOnlyList<HqtrMboRow> rows, HqtrMboRow? totalRow)
    {
        var table = JalvanoReportHelpers.CreateTable("Check", "Computed", "Total Row", "Status");
        CheckTotal("Total MBOs", rows.Sum(row => row.TotalMbo), totalRow?.TotalMbo);
        CheckTotal("Live MBOs", rows.Sum(row => row.LiveMbo), totalRow?.LiveMbo);
        CheckTotal("Sale quantity", rows.Sum(row => row.SaleQuantity), totalRow?.SaleQuantity);
        table.Rows.Add("Contribution total", FormatPercentValue(rows.Sum(row => row.ContributionPercent)), "100.0%", Math.Abs(rows.Sum(row => row.ContributionPercent) - 100m) <= 0.1m ? "OK" : "Check");
        table.Rows.Add("Total row present", totalRow is null ? "No" : "Yes", "Expected", totalRow is null ? "Missing total row" : "OK");
        return table;

        // Local function that writes into the table captured above. A missing total row gives "Not
        // found" and "Total row missing" instead of a comparison.
        void CheckTotal(string label, decimal computed, decimal? total)
        {
            var formattedTotal = total is null ? "Not found" : FormatQuantity(total.Value);
            table.Rows.Add(label, FormatQuantity(computed), formattedTotal, total is null ? "Total row missing" : IsMatch(computed, total.Value));
        }
    }

    /// <summary>
    /// An unknown column yields an empty string, which LoadRows treats as a blank HQtr name and
    /// skips.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
    {
        var column = FindColumn(row.Table, columnName);
        return column is null ? string.Empty : row[column]?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// An unknown column reads as 0, so a missing numeric column silently zeroes that field instead
    /// of failing.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
    {
        var column = FindColumn(row.Table, columnName);
        return column is null ? 0m : JalvanoReportHelpers.ReadNumber(row, column.Ordinal);
    }

    /// <summary>
    /// Tries the exact column name first, then falls back to the first column whose normalized name
    /// equals the normalized request, so header spelling variants still resolve. Returns null if
    /// neither matches.
    /// </summary>
    private static DataColumn? FindColumn(DataTable table, string columnName)
    {
        if (table.Columns.Contains(columnName))
        {
            return table.Columns[columnName];
        }

        var normalized = JalvanoReportHelpers.Normalize(columnName);
        return table.Columns.Cast<DataColumn>()
            .FirstOrDefault(column => JalvanoReportHelpers.Normalize(column.ColumnName) == normalized);
    }

    /// <summary>
    /// Totals within a hundredth of each other count as matching, so small decimal rounding in the
    /// export does not raise a mismatch.
    /// </summary>
    private static string IsMatch(decimal left, decimal right)
    {
        return Math.Abs(left - right) < 0.01m ? "OK" : "Mismatch";
    }

    /// <summary>
    /// Whole numbers print with no decimals and fractions with up to two. Example: 12 gives "12",
    /// 12.3 gives "12.3", and 3.333 gives "3.33".
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString(value % 1 == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes a value that is already a percentage. Example: 24.6 gives "24.6%".
    /// </summary>
    private static string FormatPercentValue(decimal value)
    {
        return $"{value:0.0}%";
    }

    /// <summary>
    /// Takes a ratio rather than a percentage. Example: 0.625 gives "62.5%".
    /// </summary>
    private static string Percent(decimal ratio)
    {
        return $"{ratio * 100:0.0}%";
    }

    /// <summary>
    /// Chart labels are cut to their first 18 characters, so two HQtr names that share those
    /// characters get the same label.
    /// </summary>
    private static string ShortLabel(string value)
    {
        return value.Length <= 18 ? value : value[..18];
    }

    /// <summary>
    /// Each derived ratio returns 0 when its divisor is 0. Example: 8 total, 6 live and a sale of
    /// 30 gives a LiveRate of 0.75, a SalePerTotalMbo of 3.75 and a SalePerLiveMbo of 5.
    /// </summary>
    private sealed record HqtrMboRow(string Hqtr, decimal TotalMbo, decimal LiveMbo, decimal SaleQuantity, decimal ContributionPercent)
    {
        /// <summary>
        /// Goes negative if the sheet reports more live than total MBOs; nothing here clamps it.
        /// </summary>
        public decimal InactiveMbo => TotalMbo - LiveMbo;
        public decimal LiveRate => TotalMbo == 0 ? 0 : LiveMbo / TotalMbo;
        public decimal SalePerTotalMbo => TotalMbo == 0 ? 0 : SaleQuantity / TotalMbo;
        public decimal SalePerLiveMbo => LiveMbo == 0 ? 0 : SaleQuantity / LiveMbo;
    }
}
