/*
 * Turns a worksheet of per-company opening stock, purchases, sales, closing stock, collections and
 * outstandings into a six-section comparative report. CanHandle recognises the sheet either by
 * phrases in its file name and title or by a full set of column headers. Generate then scans the
 * same table twice: LoadRows keeps the company rows, and LoadSummary keeps the rows whose COMPANY
 * cell holds a summary label. IsSummaryLabel is the shared test that splits rows between the two
 * scans. Headline totals prefer the workbook's summary figures, and the charts and tables are
 * built from the company rows.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class ComparativeSopcCompanyWiseReport : IReportHandler
{
    /// <summary>
    /// One company's figures, read from a single sheet row. Any column the sheet lacks is read as
    /// 0.
    /// </summary>
    private sealed record SopcCompanyRow(
        string Company,
        decimal OpeningStockQuantity,
        decimal OpeningStockAmount,
        decimal PurchaseQuantity,
        decimal PurchaseAmount,
        decimal SaleQuantity,
        decimal SalesAmount,
        decimal ClosingStockQuantity,
        decimal ClosingStockAmount,
        decimal Collections,
        decimal Payments,
        decimal Outstandings,
        decimal PurchaseGross)
    {
        public decimal AvailableQuantity => OpeningStockQuantity + PurchaseQuantity;

        /// <summary>
        /// Share of the available quantity that was sold. For example, opening 40 plus purchase 60
        /// gives 100 available, and a sale of 75 gives 0.75. When no quantity is available the
        /// ratio is 0, not a division error.
        /// </summary>
        public decimal SellThroughQuantityRatio =>
            AvailableQuantity == 0m ? 0m : SaleQuantity / AvailableQuantity;
    }

    public string ReportName => "Comparative SOPC Company Wise";

    /// <summary>
    /// A sheet matches when either known phrase appears in the normalised file name plus title, or
    /// when all eleven listed headers are present. PAYMENTS and PUR GROSS are not required here and
    /// are read as 0 when absent.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined so that the identifying phrase may sit in either one.
        var combinedName = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();

        return combinedName.Contains("COMPARATIVEANALYSISALLSOPCSTOCKCOMPANYWISE") ||
               combinedName.Contains("ALLSOPCCOMPANYWISEREPORT") ||
               (headers.Contains("COMPANY") &&
                headers.Contains("OPSTOCKQTY") && headers.Contains("OPSTOCKAMT") &&
                headers.Contains("PURQTY") && headers.Contains("PURAMT") &&
                headers.Contains("SALEQTY") && headers.Contains("SALEAMT") &&
                headers.Contains("CLSTOCKQTY") && headers.Contains("CLSTOCKAMT") &&
                headers.Contains("COLLECTIONS") && headers.Contains("OUTSTANDINGS"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        // The First calls below need at least one company row, so an empty result stops here with
        // a clear message.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No company rows found in the SOPC company-wise report.");
        }

        var summary = LoadSummary(sheet);
        // Each headline total takes the workbook's summary value when its label is found (trimmed,
        // case-insensitive) and otherwise falls back to the sum over company rows. These totals,
        // not the row sums, drive the share percentages further down.
        var purchaseTotal = summary.GetValueOrDefault("TOTAL PURCHASE", rows.Sum(r => r.PurchaseAmount));
        var salesTotal = summary.GetValueOrDefault("TOTAL SALES", rows.Sum(r => r.SalesAmount));
        var stockTotal = summary.GetValueOrDefault("CL STOCK AMT", rows.Sum(r => r.ClosingStockAmount));
        var collectionTotal = summary.GetValueOrDefault("TOTAL COLLECTION", rows.Sum(r => r.Collections));
        var openingStockTotal = summary.GetValueOrDefault("OP STOCK AMT", rows.Sum(r => r.OpeningStockAmount));
        // The summary labels include no outstanding total, so this figure is always the row sum.
        var outstandingTotal = rows.Sum(r => r.Outstandings);
        // Ties keep the first row in the loaded order, because OrderByDescending is stable and the
        // rows are already sorted by sales.
        var topSales = rows.OrderByDescending(r => r.SalesAmount).First();
        var biggestStock = rows.OrderByDescending(r => r.ClosingStockAmount).First();

        return new ReportResult
        {
            Title = "Comparative SOPC Company Wise Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} companies",
            Metrics =
            [
                new ReportMetric("Opening stock", JalvanoReportHelpers.Inr(openingStockTotal)),
                new ReportMetric("Purchase", JalvanoReportHelpers.Inr(purchaseTotal)),
                new ReportMetric("Sales", JalvanoReportHelpers.Inr(salesTotal)),
                new ReportMetric("Closing stock", JalvanoReportHelpers.Inr(stockTotal)),
                new ReportMetric("Collections", JalvanoReportHelpers.Inr(collectionTotal)),
                new ReportMetric("Outstanding", JalvanoReportHelpers.Inr(outstandingTotal)),
                new ReportMetric("Top sales company", topSales.Company),
                new ReportMetric("Top stock company", biggestStock.Company)
            ],
            Sections =
            [
                new ReportSection
                {
                    // The narrative share divides by salesTotal, which may be a summary figure, so
                    // it can differ from the top company's share of the row sum.
                    Title = "1. Company contribution",
                    Narrative = $"{topSales.Company} contributes {JalvanoReportHelpers.Percent(topSales.SalesAmount, salesTotal)} of total sales.",
                    Charts =
                    [
                        BuildSalesContributionChart(rows),
                        BuildSalesShareChart(rows),
                        BuildPurchaseShareChart(rows)
                    ],
                    Table = BuildContributionTable(rows, purchaseTotal, salesTotal, stockTotal, collectionTotal, outstandingTotal)
                },
                new ReportSection
                {
                    Title = "2. Purchase vs sales movement",
                    Narrative = "Compares business movement by company and highlights purchase-to-sale conversion.",
                    Charts =
                    [
                        BuildPurchaseSalesChart(rows),
                        BuildQuantityMovementChart(rows)
                    ],
                    Table = BuildPurchaseSalesTable(rows)
                },
                new ReportSection
                {
                    Title = "3. Inventory lock and stock movement",
                    Narrative = $"{biggestStock.Company} carries the highest closing stock at {JalvanoReportHelpers.Inr(biggestStock.ClosingStockAmount)}.",
                    Charts =
                    [
                        BuildClosingStockChart(rows),
                        BuildStockRatioChart(rows)
                    ],
                    Table = BuildStockRiskTable(rows)
                },
                new ReportSection
                {
                    Title = "4. Collections and outstanding risk",
                    Narrative = "Compares collections, outstandings, and recovery coverage by company.",
                    Charts =
                    [
                        BuildSalesCollectionOutstandingChart(rows),
                        BuildCollectionRatioChart(rows)
                    ],
                    Table = BuildCollectionRiskTable(rows)
                },
                new ReportSection
                {
                    Title = "5. Concentration and Pareto",
                    Narrative = "Shows dependency on the largest companies by sales value.",
                    Charts = [BuildParetoChart(rows)],
                    Table = BuildConcentrationTable(rows, salesTotal, purchaseTotal, stockTotal)
                },
                new ReportSection
                {
                    Title = "6. Reconciliation checks",
                    Narrative = "Validates company rows against the summary totals available in the workbook.",
                    Table = BuildReconciliationTable(rows, summary)
                }
            ]
        };
    }

    /// <summary>
    /// Blank and summary-labelled rows are skipped. The rest are parsed with missing columns read
    /// as 0, and the list comes back sorted by sales amount descending. Charts that do not sort
    /// again rely on this order.
    /// </summary>
    private static List<SopcCompanyRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<SopcCompanyRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var company = ReadText(row, "COMPANY");
            if (string.IsNullOrWhiteSpace(company) || IsSummaryLabel(company))
            {
                continue;
            }

            var parsed = new SopcCompanyRow(
                company,
                ReadNumber(row, "OP STOCK QTY"),
                ReadNumber(row, "OP STOCK AMT"),
                ReadNumber(row, "PUR QTY"),
                ReadNumber(row, "PUR AMT"),
                ReadNumber(row, "SALE QTY"),
                ReadNumber(row, "SALE AMT"),
                ReadNumber(row, "CL STOCK QTY"),
                ReadNumber(row, "CL STOCK AMT"),
                ReadNumber(row, "COLLECTIONS"),
                ReadNumber(row, "PAYMENTS"),
                ReadNumber(row, "OUTSTANDINGS"),
                ReadNumber(row, "PUR GROSS"));

            // A row is kept only if at least one of the six money fields is non-zero. A row with
            // only quantities, payments or gross purchase is dropped.
            if (parsed.OpeningStockAmount != 0m ||
                parsed.PurchaseAmount != 0m ||
                parsed.SalesAmount != 0m ||
                parsed.ClosingStockAmount != 0m ||
                parsed.Collections != 0m ||
                parsed.Outstandings != 0m)
            {
                rows.Add(parsed);
            }
        }

        return rows
            .OrderByDescending(r => r.SalesAmount)
            .ToList();
    }

    /// <summary>
    /// Collects summary rows keyed by their trimmed label, ignoring case. If a label appears twice,
    /// the later row overwrites the earlier value.
    /// </summary>
    private static Dictionary<string, decimal> LoadSummary(ExcelSheet sheet)
    {
        var summary = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in sheet.Table.Rows)
        {
            var label = ReadText(row, "COMPANY");
            if (IsSummaryLabel(label))
            {
                // The value is read from column index 1, whatever that column's header is, not
                // from a named column.
                summary[label.Trim()] = JalvanoReportHelpers.ReadNumber(row, 1);
            }
        }

        return summary;
    }

    /// <summary>
    /// Exactly six normalised labels count as summary rows. The same test excludes them from
    /// LoadRows and includes them in LoadSummary, so no row lands in both.
    /// </summary>
    private static bool IsSummaryLabel(string value)
    {
        var normalized = JalvanoReportHelpers.Normalize(value);
        return normalized is "OPSTOCKAMT" or "TOTALPURCHASE" or "TOTALSALES" or "CLSTOCKAMT" or "TOTALCOLLECTION" or "TOTALPAYMENT";
    }

    /// <summary>
    /// Shows at most 12 companies, ranked by sales, through TopPoints.
    /// </summary>
    private static ReportChart BuildSalesContributionChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Sales by company",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Sales", "#2E5E8C", TopPoints(rows, r => r.SalesAmount))
            ]
        };
    }

    /// <summary>
    /// Includes every company with positive sales, with no cap, in the loaded sales-descending
    /// order. Zero or negative values are left out of the pie.
    /// </summary>
    private static ReportChart BuildSalesShareChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Sales share",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Sales", "#3C8C5E", rows.Where(r => r.SalesAmount > 0m).Select(r => new ReportPoint(ShortLabel(r.Company), r.SalesAmount)).ToList())
            ]
        };
    }

    private static ReportChart BuildPurchaseShareChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Purchase share",
            Kind = ChartKind.Pie,
            Series =
            [
                new ReportSeries("Purchase", "#C8643C", rows.Where(r => r.PurchaseAmount > 0m).Select(r => new ReportPoint(ShortLabel(r.Company), r.PurchaseAmount)).ToList())
            ]
        };
    }

    /// <summary>
    /// Each share is measured against the passed totals, which may be summary figures rather than
    /// row sums. The total row writes the fixed text 100.0% for all three shares instead of adding
    /// them up.
    /// </summary>
    private static DataTable BuildContributionTable(
        IReadOnlyList<SopcCompanyRow> rows,
        decimal purchaseTotal,
        decimal salesTotal,
        decimal stockTotal,
        decimal collectionTotal,
        decimal outstandingTotal)
    {
        var table = JalvanoReportHelpers.CreateTable(["Company", "Purchase", "Purchase Share", "Sales", "Sales Share", "Closing Stock", "Stock Share", "Collections", "Outstanding"]);
        // Sorting again by sales keeps the same order as the loaded list, since that list is
        // already sales-descending.
        foreach (var row in rows.OrderByDescending(r => r.SalesAmount))
        {
            table.Rows.Add(
                row.Company,
                JalvanoReportHelpers.Inr(row.PurchaseAmount),
                JalvanoReportHelpers.Percent(row.PurchaseAmount, purchaseTotal),
                JalvanoReportHelpers.Inr(row.SalesAmount),
                JalvanoReportHelpers.Percent(row.SalesAmount, salesTotal),
                JalvanoReportHelpers.Inr(row.ClosingStockAmount),
                JalvanoReportHelpers.Percent(row.ClosingStockAmount, stockTotal),
                JalvanoReportHelpers.Inr(row.Collections),
                JalvanoReportHelpers.Inr(row.Outstandings));
        }

        // The footer repeats the headline totals passed in from Generate, so its amounts match the
        // metric cards.
        table.Rows.Add(
            "Total",
            JalvanoReportHelpers.Inr(purchaseTotal),
            "100.0%",
            JalvanoReportHelpers.Inr(salesTotal),
            "100.0%",
            JalvanoReportHelpers.Inr(stockTotal),
            "100.0%",
            JalvanoReportHelpers.Inr(collectionTotal),
            JalvanoReportHelpers.Inr(outstandingTotal));
        return table;
    }

    /// <summary>
    /// Plots every company, uncapped, in the loaded order, with purchase and sales bars side by
    /// side under the same labels.
    /// </summary>
    private static ReportChart BuildPurchaseSalesChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Purchase vs sales",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Purchase", "#C8643C", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.PurchaseAmount)).ToList()),
                new ReportSeries("Sales", "#2E5E8C", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.SalesAmount)).ToList())
            ]
        };
    }

    /// <summary>
    /// Quantity bars use the same company labels and order as the value chart, so the two can be
    /// read against each other.
    /// </summary>
    private static ReportChart BuildQuantityMovementChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Quantity movement",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Purchase Qty", "#9C6FB0", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.PurchaseQuantity)).ToList()),
                new ReportSeries("Sale Qty", "#3C8C5E", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.SaleQuantity)).ToList()),
                new ReportSeries("Closing Qty", "#C9A227", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.ClosingStockQuantity)).ToList())
            ]
        };
    }

    /// <summary>
    /// Rows are ranked by sales over purchase. For example, purchase 200 and sales 300 give 1.5,
    /// shown as 150.0%. A company with zero purchase gets a ratio of 0 and so sorts below every
    /// company with a positive ratio.
    /// </summary>
    private static DataTable BuildPurchaseSalesTable(IReadOnlyList<SopcCompanyRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["Company", "Purchase", "Sales", "Sales / Purchase", "Purchase Qty", "Sale Qty", "Sell-through Qty"]);
        foreach (var row in rows.OrderByDescending(r => SafeDivide(r.SalesAmount, r.PurchaseAmount)))
        {
            table.Rows.Add(
                row.Company,
                JalvanoReportHelpers.Inr(row.PurchaseAmount),
                JalvanoReportHelpers.Inr(row.SalesAmount),
                Percent(SafeDivide(row.SalesAmount, row.PurchaseAmount)),
                FormatQuantity(row.PurchaseQuantity),
                FormatQuantity(row.SaleQuantity),
                Percent(row.SellThroughQuantityRatio));
        }

        return table;
    }

    /// <summary>
    /// Limited to the top 12 companies with positive closing stock.
    /// </summary>
    private static ReportChart BuildClosingStockChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Closing stock by company",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Closing stock", "#C9A227", TopPoints(rows, r => r.ClosingStockAmount))
            ]
        };
    }

    /// <summary>
    /// Ratios are multiplied by 100 so the bars read as percentages. A company with zero sales gets
    /// 0 rather than an unbounded value.
    /// </summary>
    private static ReportChart BuildStockRatioChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Stock-to-sales ratio",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Stock / Sales %", "#9C6FB0", rows.OrderByDescending(r => SafeDivide(r.ClosingStockAmount, r.SalesAmount)).Select(r => new ReportPoint(ShortLabel(r.Company), SafeDivide(r.ClosingStockAmount, r.SalesAmount) * 100m)).ToList())
            ]
        };
    }

    /// <summary>
    /// Rows run from the heaviest stock against sales downward. Quantities are formatted without
    /// forcing decimals.
    /// </summary>
    private static DataTable BuildStockRiskTable(IReadOnlyList<SopcCompanyRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["Company", "Closing Stock", "Stock / Sales", "Stock / Purchase", "Closing Qty", "Sell-through Qty", "Signal"]);
        foreach (var row in rows.OrderByDescending(r => SafeDivide(r.ClosingStockAmount, r.SalesAmount)))
        {
            var stockToSales = SafeDivide(row.ClosingStockAmount, row.SalesAmount);
            // Closing stock at least equal to sales is High stock lock, and at least 75% of sales
            // is Watch. For example, stock 90 against sales 100 gives 0.9, which is Watch. Zero
            // sales gives 0 and so reads Normal.
            var signal = stockToSales >= 1m ? "High stock lock" : stockToSales >= 0.75m ? "Watch" : "Normal";
            table.Rows.Add(
                row.Company,
                JalvanoReportHelpers.Inr(row.ClosingStockAmount),
                Percent(stockToSales),
                Percent(SafeDivide(row.ClosingStockAmount, row.PurchaseAmount)),
                FormatQuantity(row.ClosingStockQuantity),
                Percent(row.SellThroughQuantityRatio),
                signal);
        }

        return table;
    }

    /// <summary>
    /// Three bars per company, all in the loaded sales order, so outstandings can be compared with
    /// the sales they come from.
    /// </summary>
    private static ReportChart BuildSalesCollectionOutstandingChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Sales, collection, outstanding",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Sales", "#2E5E8C", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.SalesAmount)).ToList()),
                new ReportSeries("Collections", "#3C8C5E", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.Collections)).ToList()),
                new ReportSeries("Outstanding", "#C8643C", rows.Select(r => new ReportPoint(ShortLabel(r.Company), r.Outstandings)).ToList())
            ]
        };
    }

    /// <summary>
    /// Both ratios divide by sales and are multiplied by 100. Zero sales shows as 0% for both.
    /// </summary>
    private static ReportChart BuildCollectionRatioChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Collection and outstanding ratios",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Collection / Sales %", "#3C8C5E", rows.Select(r => new ReportPoint(ShortLabel(r.Company), SafeDivide(r.Collections, r.SalesAmount) * 100m)).ToList()),
                new ReportSeries("Outstanding / Sales %", "#C8643C", rows.Select(r => new ReportPoint(ShortLabel(r.Company), SafeDivide(r.Outstandings, r.SalesAmount) * 100m)).ToList())
            ]
        };
    }

    /// <summary>
    /// Rows are sorted by outstanding over sales, descending, so the largest receivable exposure
    /// comes first.
    /// </summary>
    private static DataTable BuildCollectionRiskTable(IReadOnlyList<SopcCompanyRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["Company", "Sales", "Collections", "Collection / Sales", "Outstanding", "Outstanding / Sales", "Signal"]);
        foreach (var row in rows.OrderByDescending(r => SafeDivide(r.Outstandings, r.SalesAmount)))
        {
            var outstandingRatio = SafeDivide(row.Outstandings, row.SalesAmount);
            var collectionRatio = SafeDivide(row.Collections, row.SalesAmount);
            // The outstanding test is checked first. For example, sales 100, outstanding 40 and
            // collections 30 give 0.4 and 0.3, which reads Weak collection. Zero sales makes both
            // ratios 0, which also reads Weak collection.
            var signal = outstandingRatio >= 1m ? "High outstanding risk" : collectionRatio < 0.5m ? "Weak collection" : "Normal";
            table.Rows.Add(
                row.Company,
                JalvanoReportHelpers.Inr(row.SalesAmount),
                JalvanoReportHelpers.Inr(row.Collections),
                Percent(collectionRatio),
                JalvanoReportHelpers.Inr(row.Outstandings),
                Percent(outstandingRatio),
                signal);
        }

        return table;
    }

    /// <summary>
    /// Points are labelled by rank, 1, 2, 3 and so on, rather than by company name. Only companies
    /// with positive sales are ranked, so the ranks have no gaps.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<SopcCompanyRow> rows)
    {
        return new ReportChart
        {
            Title = "Sales Pareto",
            Kind = ChartKind.Pareto,
            Series =
            [
                new ReportSeries(
                    "Company rank",
                    "#2E5E8C",
                    rows.Where(r => r.SalesAmount > 0m)
                        .OrderByDescending(r => r.SalesAmount)
                        .Select((r, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), r.SalesAmount))
                        .ToList())
            ]
        };
    }

    /// <summary>
    /// Generate guarantees a non-empty row list before this runs, so the three First calls always
    /// find a row.
    /// </summary>
    private static DataTable BuildConcentrationTable(
        IReadOnlyList<SopcCompanyRow> rows,
        decimal salesTotal,
        decimal purchaseTotal,
        decimal stockTotal)
    {
        var table = JalvanoReportHelpers.CreateTable(["Metric", "Value"]);
        var topSales = rows.OrderByDescending(r => r.SalesAmount).First();
        var topPurchase = rows.OrderByDescending(r => r.PurchaseAmount).First();
        var topStock = rows.OrderByDescending(r => r.ClosingStockAmount).First();

        table.Rows.Add("Top sales company", topSales.Company);
        // A zero total goes to JalvanoReportHelpers.Percent for handling. The top-3 sum takes every
        // row when fewer than three companies exist.
        table.Rows.Add("Top sales share", JalvanoReportHelpers.Percent(topSales.SalesAmount, salesTotal));
        table.Rows.Add("Top purchase company", topPurchase.Company);
        table.Rows.Add("Top purchase share", JalvanoReportHelpers.Percent(topPurchase.PurchaseAmount, purchaseTotal));
        table.Rows.Add("Top stock company", topStock.Company);
        table.Rows.Add("Top stock share", JalvanoReportHelpers.Percent(topStock.ClosingStockAmount, stockTotal));
        table.Rows.Add("Top 3 sales share", JalvanoReportHelpers.Percent(rows.OrderByDescending(r => r.SalesAmount).Take(3).Sum(r => r.SalesAmount), salesTotal));
        table.Rows.Add("Company count", rows.Count.ToString(CultureInfo.InvariantCulture));
        return table;
    }

    /// <summary>
    /// The company sums here are always row sums, checked against the summary figure under the same
    /// label. TOTAL PAYMENT is checked here even though no headline metric uses it. Outstandings
    /// get a fixed Info row because no summary label exists for them.
    /// </summary>
    private static DataTable BuildReconciliationTable(IReadOnlyList<SopcCompanyRow> rows, IReadOnlyDictionary<string, decimal> summary)
    {
        var table = JalvanoReportHelpers.CreateTable(["Check", "Company Sum", "Summary Total", "Difference", "Status"]);
        Add("OP STOCK AMT", rows.Sum(r => r.OpeningStockAmount));
        Add("TOTAL PURCHASE", rows.Sum(r => r.PurchaseAmount));
        Add("TOTAL SALES", rows.Sum(r => r.SalesAmount));
        Add("CL STOCK AMT", rows.Sum(r => r.ClosingStockAmount));
        Add("TOTAL COLLECTION", rows.Sum(r => r.Collections));
        Add("TOTAL PAYMENT", rows.Sum(r => r.Payments));
        table.Rows.Add("OUTSTANDINGS", JalvanoReportHelpers.Inr(rows.Sum(r => r.Outstandings)), "No summary total", "N/A", "Info");
        return table;

        // A local function that writes into the table and reads the summary dictionary from the
        // enclosing method. A missing label gives a Missing summary total row instead of a
        // comparison.
        void Add(string label, decimal computed)
        {
            if (!summary.TryGetValue(label, out var expected))
            {
                table.Rows.Add(label, JalvanoReportHelpers.Inr(computed), "Not found", "N/A", "Missing summary total");
                return;
            }

            var diff = computed - expected;
            table.Rows.Add(
                label,
                JalvanoReportHelpers.Inr(computed),
                JalvanoReportHelpers.Inr(expected),
                JalvanoReportHelpers.Inr(diff),
                Math.Abs(diff) < 1m ? "OK" : "Mismatch");
        }
    }

    /// <summary>
    /// Take(12) runs before the filter, so non-positive values are trimmed from the tail of the top
    /// 12 rather than replaced. For example, with 15 companies of which 10 have positive values,
    /// the result has 10 points.
    /// </summary>
    private static List<ReportPoint> TopPoints(IReadOnlyList<SopcCompanyRow> rows, Func<SopcCompanyRow, decimal> selector)
    {
        return rows.OrderByDescending(selector)
            .Take(12)
            .Where(r => selector(r) > 0m)
            .Select(r => new ReportPoint(ShortLabel(r.Company), selector(r)))
            .ToList();
    }

    /// <summary>
    /// A missing column gives an empty string, and a null cell turns into an empty string through
    /// the null-conditional chain. Callers therefore never get null back.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
    {
        return row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";
    }

    /// <summary>
    /// A missing column gives 0. Otherwise the read goes to the shared helper by the column's
    /// position.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
    {
        return row.Table.Columns.Contains(columnName)
            ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName]!.Ordinal)
            : 0m;
    }

    /// <summary>
    /// Returns 0 instead of throwing when the denominator is zero. This is why companies with no
    /// sales or no purchase show 0% ratios.
    /// </summary>
    private static decimal SafeDivide(decimal numerator, decimal denominator)
    {
        return denominator == 0m ? 0m : numerator / denominator;
    }

    /// <summary>
    /// Takes a ratio rather than a part and a total. For example, 0.1234 becomes 12.3%. No culture
    /// is passed, so the decimal separator follows the current culture, unlike FormatQuantity.
    /// </summary>
    private static string Percent(decimal ratio)
    {
        return (ratio * 100m).ToString("0.0") + "%";
    }

    /// <summary>
    /// Whole values print without decimals, so 12.00 becomes 12. Fractional values keep up to two
    /// places, so 2.25 stays 2.25. The invariant culture fixes the separator.
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString(value % 1m == 0m ? "0" : "0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cuts names to their first 18 characters for chart labels. Two companies whose names share
    /// those 18 characters get the same label.
    /// </summary>
    private static string ShortLabel(string value)
    {
        return value.Length <= 18 ? value : value[..18];
    }
}
