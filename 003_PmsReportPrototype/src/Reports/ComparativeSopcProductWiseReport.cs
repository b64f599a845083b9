/*
 * Builds a company-wise stock, purchase and sales comparison report from one worksheet of product
 * rows. CanHandle claims a sheet by a phrase in its file name or title, or by a full set of nine
 * column headers. Generate loads the product rows and the workbook's summary rows, and prefers the
 * summary totals, falling back to row sums when a label is missing. It then passes the same row
 * list, already ordered by sales amount, to the chart and table builders of six sections. None of
 * the builders change the rows, so they can run in any order.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;
using static PmsReportPrototype.Reports.JalvanoReportHelpers;

namespace PmsReportPrototype.Reports;

public sealed class ComparativeSopcProductWiseReport : IReportHandler
{
    public string ReportName => "Comparative SOPC Product Wise";

    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined so that the phrase can appear in either. Both the name
        // and the headers are compared in normalized form, which is why the expected keys carry no
        // spaces.
        var name = Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(Normalize).ToHashSet();
        return name.Contains("COMPARATIVEANALYSISCOMPANYWISESOPC")
            || name.Contains("COMPANYWISESOPCCOMPARATIVEANALYSIS")
            || (headers.Contains("PRODUCTNAME")
                && headers.Contains("OPQTY")
                && headers.Contains("OPSTOCKVALUE")
                && headers.Contains("PURCHASEQTY")
                && headers.Contains("PURCHASEAMT")
                && headers.Contains("SALESQTY")
                && headers.Contains("SALESAMT")
                && headers.Contains("CLSTOCKQTY")
                && headers.Contains("CLSTOCKAMT"));
    }

    /// <summary>
    /// Needs at least one product row: the First() calls below rely on the non-empty check, and an
    /// empty sheet throws instead of producing a report of zeros.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
            throw new InvalidOperationException("No product rows found in the company-wise SOPC report.");

        var workbookSummary = LoadSummary(sheet);
        // Each total is the workbook's own summary figure when LoadSummary found that label, and
        // the sum over the product rows otherwise. Shares and ratios across the report divide by
        // these values, so a product share is of the workbook total and not of the row sum.
        var purchaseTotal = workbookSummary.GetValueOrDefault("TOTAL PURCHASE DURING PERIOD", rows.Sum(r => r.PurchaseAmount));
        var salesTotal = workbookSummary.GetValueOrDefault("TOTAL SALES DURING PERIOD", rows.Sum(r => r.SalesAmount));
        var closingTotal = workbookSummary.GetValueOrDefault("CLOSING STOCK AMT", rows.Sum(r => r.ClosingStockAmount));
        var openingTotal = workbookSummary.GetValueOrDefault("OPENING STOCK AMT", rows.Sum(r => r.OpeningStockAmount));
        // LoadRows already orders by sales amount, so this picks the first row. With tied amounts
        // the stable sort keeps the earlier sheet row first.
        var topSales = rows.OrderByDescending(r => r.SalesAmount).First();
        var topStock = rows.OrderByDescending(r => r.ClosingStockAmount).First();

        return new ReportResult
        {
            Title = "Company Wise SOPC Comparative Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} active products",
            Metrics =
            [
                new("Opening stock", Inr(openingTotal)),
                new("Purchase", Inr(purchaseTotal)),
                new("Sales", Inr(salesTotal)),
                new("Closing stock", Inr(closingTotal)),
                new("Active products", rows.Count.ToString(CultureInfo.InvariantCulture)),
                new("Top sales product", topSales.Product),
                new("Top stock product", topStock.Product),
                new("Sales / purchase", JalvanoReportHelpers.Percent(salesTotal, purchaseTotal))
            ],
            Sections =
            [
                new ReportSection
                {
                    // The narrative share uses salesTotal, so it can differ from the product's
                    // share of the row sum when the summary disagrees with the rows.
                    Title = "1. Product contribution",
                    Narrative = $"{topSales.Product} contributes {JalvanoReportHelpers.Percent(topSales.SalesAmount, salesTotal)} of selected-company sales.",
                    Charts = [BuildTopSalesChart(rows), BuildSalesParetoChart(rows)],
                    Table = BuildTopProductTable(rows, purchaseTotal, salesTotal, closingTotal)
                },
                new ReportSection
                {
                    Title = "2. Purchase vs sales",
                    Narrative = "Compares product-wise purchase and sale movement for the selected PMS company/scope.",
                    Charts = [BuildPurchaseSalesChart(rows), BuildQuantityMovementChart(rows)],
                    Table = BuildPurchaseSalesTable(rows)
                },
                new ReportSection
                {
                    Title = "3. Closing stock and inventory lock",
                    Narrative = $"{topStock.Product} carries the highest closing stock at {Inr(topStock.ClosingStockAmount)}.",
                    Charts = [BuildClosingStockChart(rows), BuildStockRatioChart(rows)],
                    Table = BuildStockRiskTable(rows)
                },
                new ReportSection
                {
                    Title = "4. Fast, slow and dead stock",
                    Narrative = "Classifies products by sell-through and remaining stock.",
                    Table = BuildMovementSignalTable(rows)
                },
                new ReportSection
                {
                    Title = "5. Concentration summary",
                    Narrative = "Shows how much selected-company business is concentrated in top products.",
                    Table = BuildConcentrationTable(rows, salesTotal, purchaseTotal, closingTotal)
                },
                new ReportSection
                {
                    Title = "6. Reconciliation checks",
                    Narrative = "Validates product rows against workbook summary totals and excludes the TOTAL row.",
                    Table = BuildReconciliationTable(rows, workbookSummary)
                }
            ]
        };
    }

    /// <summary>
    /// One product line of the sheet, with amounts and quantities read as decimals. Absent columns
    /// read as 0.
    /// </summary>
    private sealed record SopcProductRow(
        string Product,
        decimal OpeningQuantity,
        decimal OpeningStockAmount,
        decimal PurchaseQuantity,
        decimal PurchaseAmount,
        decimal SalesQuantity,
        decimal SalesAmount,
        decimal ClosingStockQuantity,
        decimal ClosingStockAmount)
    {
        public decimal AvailableQuantity => OpeningQuantity + PurchaseQuantity;
        /// <summary>
        /// Sales quantity over opening plus purchase quantity, or 0 when nothing was available. For
        /// example, opening 20 and purchase 80 with sales 85 gives 0.85.
        /// </summary>
        public decimal SellThroughQuantityRatio => Divide(SalesQuantity, AvailableQuantity);
    }

    /// <summary>
    /// Returns only real product rows, ordered by sales amount, highest first; the builders and
    /// Generate depend on that order.
    /// </summary>
    private static List<SopcProductRow> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<SopcProductRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var product = ReadText(row, "PRODUCT NAME");
            // Blank names, the four summary labels and any TOTAL row are skipped, so the summary
            // figures are not counted as products.
            if (string.IsNullOrWhiteSpace(product) || IsSummaryLabel(product) || Normalize(product).StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase))
                continue;
            var parsed = new SopcProductRow(
                product,
                ReadNumber(row, "OP QTY"),
                ReadNumber(row, "OP STOCK VALUE"),
                ReadNumber(row, "PURCHASE QTY"),
                ReadNumber(row, "PURCHASE AMT"),
                ReadNumber(row, "SALES QTY"),
                ReadNumber(row, "SALES AMT"),
                ReadNumber(row, "CL STOCK QTY"),
                ReadNumber(row, "CL STOCK AMT"));
            // A row is kept when any of these seven values is non-zero. Opening quantity is not
            // among them, so a row whose only value is an opening quantity is dropped.
            if (parsed.OpeningStockAmount != 0 || parsed.PurchaseAmount != 0 || parsed.SalesAmount != 0 || parsed.ClosingStockAmount != 0
                || parsed.PurchaseQuantity != 0 || parsed.SalesQuantity != 0 || parsed.ClosingStockQuantity != 0)
                rows.Add(parsed);
        }

        return rows.OrderByDescending(r => r.SalesAmount).ToList();
    }

    /// <summary>
    /// Maps each recognised summary label to the number in the column at ordinal 1 of its row. The
    /// result is case-insensitive and holds at most the four labels in SummaryLabels.
    /// </summary>
    private static Dictionary<string, decimal> LoadSummary(ExcelSheet sheet)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in sheet.Table.Rows)
        {
            // A summary label is stored under its fixed name, so "CLOSING STOCK AMT :" and
            // "Closing  Stock Amt." map to the key the lookups use; a repeated label keeps the
            // last value.
            var label = ReadText(row, "PRODUCT NAME").Trim().TrimEnd(':').Trim();
            if (IsSummaryLabel(label))
                result[SummaryLabels.First(summaryLabel => Normalize(summaryLabel) == Normalize(label))] = JalvanoReportHelpers.ReadNumber(row, 1);
        }
        return result;
    }

    /// <summary>
    /// The canonical keys used by Generate, LoadSummary and BuildReconciliationTable; lookups there
    /// use these exact strings.
    /// </summary>
    private static readonly string[] SummaryLabels = ["OPENING STOCK AMT", "TOTAL PURCHASE DURING PERIOD", "TOTAL SALES DURING PERIOD", "CLOSING STOCK AMT"];

    /// <summary>
    /// Matches the normalized form of the four summary labels. LoadRows and LoadSummary both use
    /// it, so a label is never read as both a product and a total.
    /// </summary>
    private static bool IsSummaryLabel(string value)
    {
        var key = Normalize(value);
        return key is "OPENINGSTOCKAMT" or "TOTALPURCHASEDURINGPERIOD" or "TOTALSALESDURINGPERIOD" or "CLOSINGSTOCKAMT";
    }

    private static ReportChart BuildTopSalesChart(IReadOnlyList<SopcProductRow> rows)
        => new()
        {
            Title = "Top products by sales",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Sales", "#2E5E8C", TopPoints(rows, r => r.SalesAmount))]
        };

    /// <summary>
    /// Points are labelled by rank ("1", "2", ...) and not by product name. Products with zero or
    /// negative sales are left out.
    /// </summary>
    private static ReportChart BuildSalesParetoChart(IReadOnlyList<SopcProductRow> rows)
        => new()
        {
            Title = "Product sales Pareto",
            Kind = ChartKind.Pareto,
            Series = [new ReportSeries("Product rank", "#2E5E8C", rows
                .Where(r => r.SalesAmount > 0)
                .OrderByDescending(r => r.SalesAmount)
                .Select((r, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), r.SalesAmount))
                .ToList())]
        };

    /// <summary>
    /// Lists the 20 highest-selling products. Each amount is shown with its share of the matching
    /// report-wide total.
    /// </summary>
    private static System.Data.DataTable BuildTopProductTable(IReadOnlyList<SopcProductRow> rows, decimal purchaseTotal, decimal salesTotal, decimal closingTotal)
    {
        var table = CreateTable("Rank", "Product", "Purchase", "Purchase Share", "Sales", "Sales Share", "Closing Stock", "Stock Share");
        var rank = 1;
        foreach (var item in rows.OrderByDescending(r => r.SalesAmount).Take(20))
        {
            table.Rows.Add(rank, item.Product, Inr(item.PurchaseAmount), JalvanoReportHelpers.Percent(item.PurchaseAmount, purchaseTotal), Inr(item.SalesAmount), JalvanoReportHelpers.Percent(item.SalesAmount, salesTotal), Inr(item.ClosingStockAmount), JalvanoReportHelpers.Percent(item.ClosingStockAmount, closingTotal));
            rank++;
        }
        return table;
    }

    private static ReportChart BuildPurchaseSalesChart(IReadOnlyList<SopcProductRow> rows)
    {
        // Ranks by purchase plus sales, so a product with large purchases and no sales can still
        // make the 12. Labels are cut to 18 characters, so two names sharing that prefix get the
        // same label.
        var top = rows.OrderByDescending(r => r.PurchaseAmount + r.SalesAmount).Take(12).ToList();
        return new ReportChart
        {
            Title = "Purchase vs sales",
            Kind = ChartKind.GroupedBar,
            Series = [new ReportSeries("Purchase", "#C8643C", top.Select(r => new ReportPoint(ShortLabel(r.Product), r.PurchaseAmount)).ToList()), new ReportSeries("Sales", "#2E5E8C", top.Select(r => new ReportPoint(ShortLabel(r.Product), r.SalesAmount)).ToList())]
        };
    }

    private static ReportChart BuildQuantityMovementChart(IReadOnlyList<SopcProductRow> rows)
    {
        // Ranks by the sum of purchase, sales and closing quantities, then plots the three values
        // side by side for the top 12.
        var top = rows.OrderByDescending(r => r.PurchaseQuantity + r.SalesQuantity + r.ClosingStockQuantity).Take(12).ToList();
        return new ReportChart
        {
            Title = "Quantity movement",
            Kind = ChartKind.GroupedBar,
            Series = [new ReportSeries("Purchase Qty", "#9C6FB0", top.Select(r => new ReportPoint(ShortLabel(r.Product), r.PurchaseQuantity)).ToList()), new ReportSeries("Sales Qty", "#3C8C5E", top.Select(r => new ReportPoint(ShortLabel(r.Product), r.SalesQuantity)).ToList()), new ReportSeries("Closing Qty", "#C9A227", top.Select(r => new ReportPoint(ShortLabel(r.Product), r.ClosingStockQuantity)).ToList())]
        };
    }

    private static System.Data.DataTable BuildPurchaseSalesTable(IReadOnlyList<SopcProductRow> rows)
    {
        var table = CreateTable("Product", "Purchase", "Sales", "Sales / Purchase", "Purchase Qty", "Sales Qty", "Sell-through Qty");
        // Sales / Purchase is 0% when the purchase amount is 0, because Divide returns 0 there.
        foreach (var item in rows.OrderByDescending(r => r.SalesAmount).Take(25))
            table.Rows.Add(item.Product, Inr(item.PurchaseAmount), Inr(item.SalesAmount), Percent(Divide(item.SalesAmount, item.PurchaseAmount)), FormatQuantity(item.PurchaseQuantity), FormatQuantity(item.SalesQuantity), Percent(item.SellThroughQuantityRatio));
        return table;
    }

    private static ReportChart BuildClosingStockChart(IReadOnlyList<SopcProductRow> rows)
        => new()
        {
            Title = "Top products by closing stock",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Closing stock", "#C9A227", TopPoints(rows, r => r.ClosingStockAmount))]
        };

    /// <summary>
    /// Products without sales are excluded here, because Divide would give them 0. The plotted
    /// value is the ratio times 100: 150 stock on 100 sales plots as 150.
    /// </summary>
    private static ReportChart BuildStockRatioChart(IReadOnlyList<SopcProductRow> rows)
        => new()
        {
            Title = "Stock-to-sales ratio",
            Kind = ChartKind.Bar,
            Series = [new ReportSeries("Stock / Sales %", "#9C6FB0", rows.Where(r => r.SalesAmount > 0).OrderByDescending(r => Divide(r.ClosingStockAmount, r.SalesAmount)).Take(12).Select(r => new ReportPoint(ShortLabel(r.Product), Divide(r.ClosingStockAmount, r.SalesAmount) * 100)).ToList())]
        };

    private static System.Data.DataTable BuildStockRiskTable(IReadOnlyList<SopcProductRow> rows)
    {
        var table = CreateTable("Product", "Closing Stock", "Stock / Sales", "Stock / Purchase", "Closing Qty", "Signal");
        // Zero sales gives ratio 0 via Divide, so products holding stock with no sales are put
        // first, ahead of the stock/sales order, rather than cut by Take(25).
        foreach (var item in rows.OrderByDescending(r => r.SalesAmount == 0 && r.ClosingStockAmount > 0).ThenByDescending(r => Divide(r.ClosingStockAmount, r.SalesAmount)).Take(25))
        {
            var ratio = Divide(item.ClosingStockAmount, item.SalesAmount);
            // Thresholds apply to closing stock divided by sales amount: 100 stock on 80 sales is
            // 1.25, "High stock lock"; 60 on 80 is 0.75, "Watch". Stock with no sales at all is the
            // worst lock, so it is "High stock lock" too.
            var signal = ratio >= 1m || (item.SalesAmount == 0 && item.ClosingStockAmount > 0) ? "High stock lock" : ratio >= .75m ? "Watch" : "Normal";
            table.Rows.Add(item.Product, Inr(item.ClosingStockAmount), Percent(ratio), Percent(Divide(item.ClosingStockAmount, item.PurchaseAmount)), FormatQuantity(item.ClosingStockQuantity), signal);
        }
        return table;
    }

    /// <summary>
    /// Takes the 30 products with the largest closing stock amount and labels each by quantity
    /// movement.
    /// </summary>
    private static System.Data.DataTable BuildMovementSignalTable(IReadOnlyList<SopcProductRow> rows)
    {
        var table = CreateTable("Product", "Purchase Qty", "Sales Qty", "Closing Qty", "Sell-through", "Signal");
        foreach (var item in rows.OrderByDescending(r => r.ClosingStockAmount).Take(30))
        {
            // The checks run in order, so dead stock wins over the others. For example, with 100
            // available, 40 sold and 60 closing, the sell-through is 0.4, giving "Slow moving"; 85
            // sold of 100 gives "Fast moving". A product with under 50% sell-through and no
            // closing quantity falls to "Normal".
            var signal = item.SalesQuantity == 0 && item.ClosingStockQuantity > 0 ? "Dead stock" : item.SellThroughQuantityRatio >= .85m ? "Fast moving" : item.SellThroughQuantityRatio < .5m && item.ClosingStockQuantity > 0 ? "Slow moving" : "Normal";
            table.Rows.Add(item.Product, FormatQuantity(item.PurchaseQuantity), FormatQuantity(item.SalesQuantity), FormatQuantity(item.ClosingStockQuantity), Percent(item.SellThroughQuantityRatio), signal);
        }
        return table;
    }

    /// <summary>
    /// Each share is the sum of the top N products over the report total. With the summary figures
    /// as totals, the shares need not reach 100% even for all products.
    /// </summary>
    private static System.Data.DataTable BuildConcentrationTable(IReadOnlyList<SopcProductRow> rows, decimal salesTotal, decimal purchaseTotal, decimal closingTotal)
    {
        var table = CreateTable("Metric", "Value");
        Add("Top 5 sales share", rows.OrderByDescending(r => r.SalesAmount).Take(5).Sum(r => r.SalesAmount), salesTotal);
        Add("Top 10 sales share", rows.OrderByDescending(r => r.SalesAmount).Take(10).Sum(r => r.SalesAmount), salesTotal);
        Add("Top 5 purchase share", rows.OrderByDescending(r => r.PurchaseAmount).Take(5).Sum(r => r.PurchaseAmount), purchaseTotal);
        Add("Top 5 stock share", rows.OrderByDescending(r => r.ClosingStockAmount).Take(5).Sum(r => r.ClosingStockAmount), closingTotal);
        table.Rows.Add("Active product count", rows.Count.ToString(CultureInfo.InvariantCulture));
        return table;

        // Local helper that writes a label and its percentage into the table captured from the
        // enclosing method.
        void Add(string label, decimal amount, decimal total) => table.Rows.Add(label, JalvanoReportHelpers.Percent(amount, total));
    }

    /// <summary>
    /// Sets each row sum beside the summary figure for the same label. A label absent from the
    /// summary is reported as missing and not compared.
    /// </summary>
    private static System.Data.DataTable BuildReconciliationTable(IReadOnlyList<SopcProductRow> rows, IReadOnlyDictionary<string, decimal> summary)
    {
        var table = CreateTable("Check", "Product Sum", "Summary Total", "Difference", "Status");
        Add("OPENING STOCK AMT", rows.Sum(r => r.OpeningStockAmount));
        Add("TOTAL PURCHASE DURING PERIOD", rows.Sum(r => r.PurchaseAmount));
        Add("TOTAL SALES DURING PERIOD", rows.Sum(r => r.SalesAmount));
        Add("CLOSING STOCK AMT", rows.Sum(r => r.ClosingStockAmount));
        // Fixed text row: it states how TOTAL rows are handled and is not counted from the data.
        table.Rows.Add("Excluded TOTAL rows", "1 expected if present", "TOTAL : skipped", "N/A", "OK");
        return table;

        void Add(string label, decimal computed)
        {
            if (!summary.TryGetValue(label, out var expected))
            {
                table.Rows.Add(label, Inr(computed), "Not found", "N/A", "Missing summary total");
                return;
            }
            var diff = computed - expected;
            // A difference smaller than 1 in absolute value counts as OK, for example 1000.40
            // against 1000. A difference of exactly 1.00 is a mismatch.
            table.Rows.Add(label, Inr(computed), Inr(expected), Inr(diff), Math.Abs(diff) < 1 ? "OK" : "Mismatch");
        }
    }

    /// <summary>
    /// The top 12 are taken before the positive filter, so a chart gets fewer than 12 points when
    /// some of those 12 have zero or negative values.
    /// </summary>
    private static List<ReportPoint> TopPoints(IReadOnlyList<SopcProductRow> rows, Func<SopcProductRow, decimal> selector)
        => rows.OrderByDescending(selector).Take(12).Where(r => selector(r) > 0).Select(r => new ReportPoint(ShortLabel(r.Product), selector(r))).ToList();

    /// <summary>
    /// A missing column or a null cell gives an empty string. Other values are trimmed.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";

    /// <summary>
    /// A missing column reads as 0, so sheets lacking an optional column still load.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName) ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName]!.Ordinal) : 0m;

    /// <summary>
    /// Returns 0 for a zero denominator, so every ratio in the report is defined. Callers that must
    /// tell "no sales" apart from a low ratio check the amount themselves.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;
    /// <summary>
    /// Takes a ratio, not a percentage: 0.853 prints "85.3%". This differs from
    /// JalvanoReportHelpers.Percent, which takes an amount and a total.
    /// </summary>
    private static string Percent(decimal ratio) => $"{ratio * 100:0.0}%";
    /// <summary>
    /// Whole numbers print without decimals and others with up to two, in invariant culture: 12
    /// prints "12", 2.5 prints "2.5", 2.456 prints "2.46".
    /// </summary>
    private static string FormatQuantity(decimal value) => value.ToString(value % 1 == 0 ? "0" : "0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps the first 18 characters for chart labels. Tables use the full product name.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];
}
