/*
 * Builds a seven-section contribution report from a sheet that holds an overall totals block
 * followed by company and salesman blocks. CanHandle accepts a sheet by a marker in its file name
 * or title, or by a fixed set of headers. Generate calls LoadModel, which reads the rows once,
 * switching blocks on marker rows, collecting the overall totals and turning each company or
 * salesman line into a ContributionRow. Generate then works out the totals, the ratios and the top
 * entries, and hands the sorted rows to the chart and table builders. No state is kept between
 * calls, so each Generate call stands alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// Report handler for company and salesman contribution sheets; every helper below is static and
/// works only on the model built from the sheet passed in.
/// </summary>
public sealed class SalesmanCompanySalesmanContributionReport : IReportHandler
{
    public string ReportName => "Company Salesman Contribution";

    /// <summary>
    /// Accepts the sheet on either file or title marker; without one, all four headers must be
    /// present, so a sheet with only SALES and CREDIT is rejected.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined before normalizing, so a marker in either one is enough.
        var fileName = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();
        return fileName.Contains("CONTRIBUTIONREPORTCOMPANYSALESMAN")
            || fileName.Contains("COMPANYSALESMANWISECONTRIBUTIONREPORT")
            || (headers.Contains("OVERALLCOMPANYSALESMANDETAILS") && headers.Contains("SALES") && headers.Contains("OUTSTANDING") && headers.Contains("CREDIT"));
    }

    /// <summary>
    /// Throws only when both blocks are empty; if just one block is empty, its sections still
    /// render, using their fallback narratives and empty charts.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var model = LoadModel(sheet);
        if (model.CompanyRows.Count == 0 && model.SalesmanRows.Count == 0)
        {
            throw new InvalidOperationException("No company or salesman contribution rows found.");
        }

        // An overall total of zero, whether absent or really zero, falls back to the company sum,
        // never the salesman sum. Example: no TOTAL SALES row, companies at 600 and 400, so
        // totalSales is 1000.
        var totalSales = model.TotalSales != 0 ? model.TotalSales : model.CompanyRows.Sum(row => row.Sales);
        var totalOutstanding = model.TotalOutstanding != 0 ? model.TotalOutstanding : model.CompanyRows.Sum(row => row.Outstanding);
        var totalCredit = model.TotalCredit != 0 ? model.TotalCredit : model.CompanyRows.Sum(row => row.Credit);
        // SafeDivide gives 0 when total sales is zero, so both ratios then show as 0.0%.
        var outstandingRatio = SafeDivide(totalOutstanding, totalSales);
        var creditRatio = SafeDivide(totalCredit, totalSales);
        // The lists are already sorted by LoadModel; FirstOrDefault returns null on an empty list,
        // which the metrics turn into N/A.
        var topCompany = model.CompanyRows.OrderByDescending(row => row.Sales).FirstOrDefault();
        var topSalesman = model.SalesmanRows.OrderByDescending(row => row.Sales).FirstOrDefault();

        return new ReportResult
        {
            Title = "Company Salesman Contribution Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {model.CompanyRows.Count} companies | {model.SalesmanRows.Count} salesmen",
            Metrics =
            [
                new ReportMetric("Total sales", JalvanoReportHelpers.Inr(totalSales)),
                new ReportMetric("Total outstanding", JalvanoReportHelpers.Inr(totalOutstanding)),
                new ReportMetric("Outstanding / sales", Percent(outstandingRatio)),
                new ReportMetric("Total credit", JalvanoReportHelpers.Inr(totalCredit)),
                new ReportMetric("Credit / sales", Percent(creditRatio)),
                new ReportMetric("Top company", topCompany?.Name ?? "N/A"),
                new ReportMetric("Top company share", topCompany is null ? "0.0%" : JalvanoReportHelpers.Percent(topCompany.Sales, totalSales)),
                new ReportMetric("Top salesman", topSalesman?.Name ?? "N/A"),
            ],
            Sections =
            [
                new ReportSection
                {
                    // Salesman shares in section 3 are taken against the same totalSales as
                    // companies, so they depend on the company-sum fallback when the overall row
                    // is missing.
                    Title = "1. Company contribution",
                    Narrative = topCompany is null
                        ? "No company contribution rows found."
                        : $"{topCompany.Name} contributes {JalvanoReportHelpers.Percent(topCompany.Sales, totalSales)} of total sales.",
                    Charts =
                    [
                        BuildAmountChart("Sales by company", "Sales", model.CompanyRows, row => row.Sales),
                        BuildShareChart("Company sales share", model.CompanyRows, row => row.Sales),
                    ],
                    Table = BuildContributionTable(model.CompanyRows, totalSales, totalOutstanding, totalCredit),
                },
                new ReportSection
                {
                    Title = "2. Company outstanding and credit exposure",
                    Narrative = $"Outstanding is {Percent(outstandingRatio)} of sales and credit is {Percent(creditRatio)} of sales.",
                    Charts =
                    [
                        BuildGroupedAmountChart("Company sales, outstanding, credit", model.CompanyRows),
                    ],
                    Table = BuildExposureTable(model.CompanyRows),
                },
                new ReportSection
                {
                    Title = "3. Salesman contribution",
                    Narrative = topSalesman is null
                        ? "No salesman contribution rows found."
                        : $"{topSalesman.Name} contributes {JalvanoReportHelpers.Percent(topSalesman.Sales, totalSales)} of total sales.",
                    Charts =
                    [
                        BuildAmountChart("Sales by salesman", "Sales", model.SalesmanRows, row => row.Sales),
                        BuildShareChart("Salesman sales share", model.SalesmanRows, row => row.Sales),
                    ],
                    Table = BuildContributionTable(model.SalesmanRows, totalSales, totalOutstanding, totalCredit),
                },
                new ReportSection
                {
                    Title = "4. Salesman outstanding and credit exposure",
                    Narrative = "Compares salesman sales with collection pressure and credit exposure.",
                    Charts =
                    [
                        BuildGroupedAmountChart("Salesman sales, outstanding, credit", model.SalesmanRows),
                    ],
                    Table = BuildExposureTable(model.SalesmanRows),
                },
                new ReportSection
                {
                    Title = "5. Concentration",
                    Narrative = "Shows dependency on the top companies and salesmen.",
                    Charts =
                    [
                        BuildParetoChart("Company sales Pareto", model.CompanyRows),
                        BuildParetoChart("Salesman sales Pareto", model.SalesmanRows),
                    ],
                    Table = BuildConcentrationTable(model.CompanyRows, model.SalesmanRows, totalSales),
                },
                new ReportSection
                {
                    Title = "6. Risk flags",
                    Narrative = "Highlights high outstanding, high credit, and zero-sales credit cases.",
                    Table = BuildRiskTable(model.CompanyRows, model.SalesmanRows),
                },
                new ReportSection
                {
                    Title = "7. Reconciliation checks",
                    Narrative = "Validates company and salesman blocks against overall totals.",
                    Table = BuildReconciliationTable(model, totalSales, totalOutstanding, totalCredit),
                },
            ],
        };
    }

    /// <summary>
    /// Reads the sheet as a state machine: marker rows in column 0 switch the current block, and
    /// each block stays active until the next marker.
    /// </summary>
    private static ContributionModel LoadModel(ExcelSheet sheet)
    {
        var companies = new List<ContributionRow>();
        var salesmen = new List<ContributionRow>();
        var totalSales = 0m;
        var totalOutstanding = 0m;
        var totalCredit = 0m;
        // Starting at None means rows before the first marker are skipped.
        var section = Section.None;

        foreach (DataRow row in sheet.Table.Rows)
        {
            var name = JalvanoReportHelpers.ReadText(row, 0);
            var normalized = JalvanoReportHelpers.Normalize(name);
            // Blank names are dropped before any marker check, so an empty line never ends a
            // block.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Markers must match the whole normalized cell; a longer label only containing the
            // phrase is treated as data.
            if (normalized == "OVERALLDETAILS")
            {
                section = Section.Overall;
                continue;
            }

            if (normalized == "COMPANYDETAILS")
            {
                section = Section.Company;
                continue;
            }

            if (normalized == "SALESMANDETAILS")
            {
                section = Section.Salesman;
                continue;
            }

            // Inside the overall block, only labels containing one of the three phrases are used,
            // read from column 1; a later matching row overwrites an earlier one.
            if (section == Section.Overall)
            {
                if (normalized.Contains("TOTALSALES"))
                {
                    totalSales = JalvanoReportHelpers.ReadNumber(row, 1);
                }
                else if (normalized.Contains("TOTALOUTSTANDING"))
                {
                    totalOutstanding = JalvanoReportHelpers.ReadNumber(row, 1);
                }
                else if (normalized.Contains("TOTALCREDIT"))
                {
                    totalCredit = JalvanoReportHelpers.ReadNumber(row, 1);
                }

                continue;
            }

            // Only None can reach this check, so rows before the first marker are dropped here.
            if (section is not Section.Company and not Section.Salesman)
            {
                continue;
            }

            // Column layout is fixed: 2 sales, 3 sales %, 4 outstanding, 5 outstanding %, 6
            // credit, 7 credit %; column 1 is not read for these blocks.
            var contributionRow = new ContributionRow(
                name,
                JalvanoReportHelpers.ReadNumber(row, 2),
                JalvanoReportHelpers.ReadNumber(row, 3),
                JalvanoReportHelpers.ReadNumber(row, 4),
                JalvanoReportHelpers.ReadNumber(row, 5),
                JalvanoReportHelpers.ReadNumber(row, 6),
                JalvanoReportHelpers.ReadNumber(row, 7));

            // Rows whose three amounts are all zero are left out, even if their percentage columns
            // are not zero.
            if (contributionRow.Sales == 0 && contributionRow.Outstanding == 0 && contributionRow.Credit == 0)
            {
                continue;
            }

            if (section == Section.Company)
            {
                companies.Add(contributionRow);
            }
            else
            {
                salesmen.Add(contributionRow);
            }
        }

        // Both lists are sorted by sales, descending, so every later ranking and top pick starts
        // from the same order.
        return new ContributionModel(
            totalSales,
            totalOutstanding,
            totalCredit,
            companies.OrderByDescending(row => row.Sales).ToList(),
            salesmen.OrderByDescending(row => row.Sales).ToList());
    }

    /// <summary>
    /// Leaves out rows whose selected amount is zero or negative, and cuts labels to 18 characters,
    /// so two names sharing the same first 18 characters get the same label.
    /// </summary>
    private static ReportChart BuildAmountChart(
        string title,
        string seriesName,
        IReadOnlyList<ContributionRow> rows,
        Func<ContributionRow, decimal> selector) =>
        new()
        {
            Title = title,
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries(
                    seriesName,
                    "#2E5E8C",
                    rows
                        .Where(row => selector(row) > 0)
                        .OrderByDescending(selector)
                        .Select(row => new ReportPoint(ShortLabel(row.Name), selector(row)))
                        .ToList()),
            ],
        };

    /// <summary>
    /// Uses the same filter and order as the bar chart, so every slice comes from a positive
    /// amount.
    /// </summary>
    private static ReportChart BuildShareChart(
        string title,
        IReadOnlyList<ContributionRow> rows,
        Func<ContributionRow, decimal> selector) =>
        new()
        {
            Title = title,
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries(
                    "Share",
                    "#3C8C5E",
                    rows
                        .Where(row => selector(row) > 0)
                        .OrderByDescending(selector)
                        .Select(row => new ReportPoint(ShortLabel(row.Name), selector(row)))
                        .ToList()),
            ],
        };

    /// <summary>
    /// Ranks by the sum of the three amounts and keeps every row, zero-sales ones included; the
    /// three series share this order, so the points line up by index.
    /// </summary>
    private static ReportChart BuildGroupedAmountChart(string title, IReadOnlyList<ContributionRow> rows)
    {
        var ranked = rows
            .OrderByDescending(row => row.Sales + row.Outstanding + row.Credit)
            .ToList();
        return new ReportChart
        {
            Title = title,
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Sales", "#2E5E8C", ranked.Select(row => new ReportPoint(ShortLabel(row.Name), row.Sales)).ToList()),
                new ReportSeries("Outstanding", "#C8643C", ranked.Select(row => new ReportPoint(ShortLabel(row.Name), row.Outstanding)).ToList()),
                new ReportSeries("Credit", "#C9A227", ranked.Select(row => new ReportPoint(ShortLabel(row.Name), row.Credit)).ToList()),
            ],
        };
    }

    /// <summary>
    /// Labels are 1-based ranks, not names: the largest positive sales row becomes "1", the next
    /// "2".
    /// </summary>
    private static ReportChart BuildParetoChart(string title, IReadOnlyList<ContributionRow> rows) =>
        new()
        {
            Title = title,
            Kind = ChartKind.Pareto,
            Series =
            [
                new ReportSeries(
                    "Rank",
                    "#2E5E8C",
                    rows
                        .Where(row => row.Sales > 0)
                        .OrderByDescending(row => row.Sales)
                        .Select((row, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), row.Sales))
                        .ToList()),
            ],
        };

    /// <summary>
    /// Sales Share is worked out against totalSales, while Report Sales % shows the sheet's own
    /// column 3 value unchanged.
    /// </summary>
    private static DataTable BuildContributionTable(
        IReadOnlyList<ContributionRow> rows,
        decimal totalSales,
        decimal totalOutstanding,
        decimal totalCredit)
    {
        var table = JalvanoReportHelpers.CreateTable(
            "Name",
            "Sales",
            "Sales Share",
            "Report Sales %",
            "Outstanding",
            "Outstanding Share",
            "Credit",
            "Credit Share");

        foreach (var row in rows.OrderByDescending(row => row.Sales))
        {
            // Outstanding and credit shares use the sheet's percentage, except when it is exactly
            // 0; then they are computed from the totals. Example: outstanding 200 of 1000 with
            // sheet value 0 gives 20.0%.
            table.Rows.Add(
                row.Name,
                JalvanoReportHelpers.Inr(row.Sales),
                JalvanoReportHelpers.Percent(row.Sales, totalSales),
                FormatPercentValue(row.SalesContributionPercent),
                JalvanoReportHelpers.Inr(row.Outstanding),
                row.OutstandingContributionPercent == 0 ? JalvanoReportHelpers.Percent(row.Outstanding, totalOutstanding) : FormatPercentValue(row.OutstandingContributionPercent),
                JalvanoReportHelpers.Inr(row.Credit),
                row.CreditContributionPercent == 0 ? JalvanoReportHelpers.Percent(row.Credit, totalCredit) : FormatPercentValue(row.CreditContributionPercent));
        }

        return table;
    }

    /// <summary>
    /// Sorted by outstanding-to-sales, highest first; zero-sales rows get a ratio of 0, so they
    /// fall below any row with positive sales and outstanding.
    /// </summary>
    private static DataTable BuildExposureTable(IReadOnlyList<ContributionRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Name", "Sales", "Outstanding", "Outstanding / Sales", "Credit", "Credit / Sales", "Signal");
        foreach (var row in rows.OrderByDescending(row => row.OutstandingToSales))
        {
            table.Rows.Add(
                row.Name,
                JalvanoReportHelpers.Inr(row.Sales),
                JalvanoReportHelpers.Inr(row.Outstanding),
                Percent(row.OutstandingToSales),
                JalvanoReportHelpers.Inr(row.Credit),
                Percent(row.CreditToSales),
                BuildRiskSignal(row));
        }

        return table;
    }

    /// <summary>
    /// Take on a shorter list just sums what is there; with one company, its top-2 and top-3 shares
    /// equal the top share.
    /// </summary>
    private static DataTable BuildConcentrationTable(IReadOnlyList<ContributionRow> companies, IReadOnlyList<ContributionRow> salesmen, decimal totalSales)
    {
        var table = JalvanoReportHelpers.CreateTable("Metric", "Value");
        AddContributionRow(table, "Top company", companies.OrderByDescending(row => row.Sales).FirstOrDefault(), totalSales);
        table.Rows.Add("Top 2 company share", JalvanoReportHelpers.Percent(companies.OrderByDescending(row => row.Sales).Take(2).Sum(row => row.Sales), totalSales));
        table.Rows.Add("Top 3 company share", JalvanoReportHelpers.Percent(companies.OrderByDescending(row => row.Sales).Take(3).Sum(row => row.Sales), totalSales));
        AddContributionRow(table, "Top salesman", salesmen.OrderByDescending(row => row.Sales).FirstOrDefault(), totalSales);
        table.Rows.Add("Top 2 salesman share", JalvanoReportHelpers.Percent(salesmen.OrderByDescending(row => row.Sales).Take(2).Sum(row => row.Sales), totalSales));
        table.Rows.Add("Top 3 salesman share", JalvanoReportHelpers.Percent(salesmen.OrderByDescending(row => row.Sales).Take(3).Sum(row => row.Sales), totalSales));
        return table;
    }

    /// <summary>
    /// Lists only rows whose signal is not Normal, companies first and then salesmen, each in the
    /// sorted order LoadModel gave them.
    /// </summary>
    private static DataTable BuildRiskTable(IReadOnlyList<ContributionRow> companies, IReadOnlyList<ContributionRow> salesmen)
    {
        var table = JalvanoReportHelpers.CreateTable("Block", "Name", "Sales", "Outstanding / Sales", "Credit / Sales", "Signal");

        void AddRows(string block, IReadOnlyList<ContributionRow> rows)
        {
            foreach (var row in rows)
            {
                var signal = BuildRiskSignal(row);
                if (signal == "Normal")
                {
                    continue;
                }

                table.Rows.Add(block, row.Name, JalvanoReportHelpers.Inr(row.Sales), Percent(row.OutstandingToSales), Percent(row.CreditToSales), signal);
            }
        }

        AddRows("Company", companies);
        AddRows("Salesman", salesmen);
        // A single placeholder row keeps the table from being empty when nothing is flagged.
        if (table.Rows.Count == 0)
        {
            table.Rows.Add("All", "No flagged row", "-", "-", "-", "Normal");
        }

        return table;
    }

    /// <summary>
    /// Both blocks are checked against the same totals. When an overall total was missing, it
    /// already equals the company sum, so the company check for it passes by construction.
    /// </summary>
    private static DataTable BuildReconciliationTable(ContributionModel model, decimal totalSales, decimal totalOutstanding, decimal totalCredit)
    {
        var table = JalvanoReportHelpers.CreateTable("Check", "Computed", "Overall Total", "Status");
        AddMoneyCheck(table, "Company sales", model.CompanyRows.Sum(row => row.Sales), totalSales);
        AddMoneyCheck(table, "Company outstanding", model.CompanyRows.Sum(row => row.Outstanding), totalOutstanding);
        AddMoneyCheck(table, "Company credit", model.CompanyRows.Sum(row => row.Credit), totalCredit);
        AddMoneyCheck(table, "Salesman sales", model.SalesmanRows.Sum(row => row.Sales), totalSales);
        AddMoneyCheck(table, "Salesman outstanding", model.SalesmanRows.Sum(row => row.Outstanding), totalOutstanding);
        AddMoneyCheck(table, "Salesman credit", model.SalesmanRows.Sum(row => row.Credit), totalCredit);
        // Adds up the sheet's own sales percentages and expects about 100; this checks the source
        // column, not the values computed here.
        table.Rows.Add("Company sales contribution", FormatPercentValue(model.CompanyRows.Sum(row => row.SalesContributionPercent)), "100.0%", IsPercentTotal(model.CompanyRows.Sum(row => row.SalesContributionPercent)));
        table.Rows.Add("Salesman sales contribution", FormatPercentValue(model.SalesmanRows.Sum(row => row.SalesContributionPercent)), "100.0%", IsPercentTotal(model.SalesmanRows.Sum(row => row.SalesContributionPercent)));
        return table;
    }

    /// <summary>
    /// Adds every label that applies, in a fixed order. Example: sales 1000, outstanding 600,
    /// credit 50 gives ratios 0.6 and 0.05, so only "Watch outstanding".
    /// </summary>
    private static string BuildRiskSignal(ContributionRow row)
    {
        var signals = new List<string>();
        if (row.Sales == 0 && row.Credit > 0)
        {
            signals.Add("Credit without sales");
        }
        // Else-if means a row gets at most one outstanding label, the higher one winning.
        if (row.OutstandingToSales >= 0.75m)
        {
            signals.Add("High outstanding");
        }
        else if (row.OutstandingToSales >= 0.50m)
        {
            signals.Add("Watch outstanding");
        }

        // CreditToSales is 0 when sales is zero, so the second condition is needed to flag credit
        // with no sales; such a row gets both "Credit without sales" and "High credit exposure".
        if (row.CreditToSales >= 0.10m || (row.Sales == 0 && row.Credit > 0))
        {
            signals.Add("High credit exposure");
        }

        // Risk table filtering depends on the exact "Normal" string returned here.
        return signals.Count == 0 ? "Normal" : string.Join(", ", signals);
    }

    /// <summary>
    /// A null row, from an empty block, shows as N/A instead of a name and share.
    /// </summary>
    private static void AddContributionRow(DataTable table, string label, ContributionRow? row, decimal totalSales) =>
        table.Rows.Add(label, row is null ? "N/A" : $"{row.Name} ({JalvanoReportHelpers.Percent(row.Sales, totalSales)})");

    private static void AddMoneyCheck(DataTable table, string label, decimal computed, decimal overall) =>
        table.Rows.Add(label, JalvanoReportHelpers.Inr(computed), JalvanoReportHelpers.Inr(overall), IsMoneyMatch(computed, overall));

    /// <summary>
    /// Allows one currency unit of difference either way: 1000.50 against 1000 is OK, 1002 against
    /// 1000 is a Mismatch.
    /// </summary>
    private static string IsMoneyMatch(decimal left, decimal right) => Math.Abs(left - right) <= 1m ? "OK" : "Mismatch";

    /// <summary>
    /// Allows 0.2 percentage points: 99.85 is OK, 99.7 needs a check.
    /// </summary>
    private static string IsPercentTotal(decimal value) =>
        Math.Abs(value - 100m) <= 0.2m ? "OK" : "Check";

    /// <summary>
    /// Guards every ratio in Generate against a zero denominator by returning 0.
    /// </summary>
    private static decimal SafeDivide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Takes a value already in percent units: 12.34 becomes "12.3%".
    /// </summary>
    private static string FormatPercentValue(decimal value) => $"{value:0.0}%";

    /// <summary>
    /// Takes a ratio and scales it: 0.1234 becomes "12.3%"; using it on a percent value would show
    /// a figure 100 times too large.
    /// </summary>
    private static string Percent(decimal ratio) => $"{ratio * 100m:0.0}%";

    /// <summary>
    /// Labels of 18 characters or fewer pass through unchanged.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// The totals are held as read from the overall block, 0 when missing; Generate applies the
    /// fallback, not this record.
    /// </summary>
    private sealed record ContributionModel(
        decimal TotalSales,
        decimal TotalOutstanding,
        decimal TotalCredit,
        IReadOnlyList<ContributionRow> CompanyRows,
        IReadOnlyList<ContributionRow> SalesmanRows);

    /// <summary>
    /// The three percentage fields hold the sheet's values in percent units, not ratios.
    /// </summary>
    private sealed record ContributionRow(
        string Name,
        decimal Sales,
        decimal SalesContributionPercent,
        decimal Outstanding,
        decimal OutstandingContributionPercent,
        decimal Credit,
        decimal CreditContributionPercent)
    {
        /// <summary>
        /// Zero sales gives a ratio of 0 rather than a division error, so such rows never reach the
        /// outstanding thresholds.
        /// </summary>
        public decimal OutstandingToSales => Sales == 0 ? 0 : Outstanding / Sales;
        public decimal CreditToSales => Sales == 0 ? 0 : Credit / Sales;
    }

    /// <summary>
    /// Current block while LoadModel reads rows; None lasts until the first marker row.
    /// </summary>
    private enum Section
    {
        None,
        Overall,
        Company,
        Salesman,
    }
}
