/*
 * Recognises a product sales-summary spreadsheet and turns it into a six-section salesman and
 * product report. In that sheet, columns from index 3 onward alternate between a salesman/company
 * quantity column and an amount column. Generate first finds those column pairs and loads every
 * product row with non-zero sales, skipping blank and TOTAL rows, into one list sorted by amount.
 * All per-salesman totals, product rankings, concentration buckets, multi-column splits, outliers
 * and zero-sale counts are derived from that list. Each reader rebuilds the pairs from the same
 * table, so they all see the same columns.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

/// <summary>
/// Report handler for the salesman-wise sales summary layout; CanHandle decides whether a sheet
/// fits, and Generate builds the full result from it.
/// </summary>
public sealed class SalesmanSalesSummaryReport : IReportHandler
{
    public string ReportName => "Salesman Sales Summary";

    /// <summary>
    /// A sheet matches by a known title or file-name phrase, or by its shape: PNO, PRODUCT NAME and
    /// PACKING headers plus at least one recognised amount column in the pair positions.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined and normalized together, so a phrase can match whether it
        // sits in the file name or in the title.
        var combined = JalvanoReportHelpers.Normalize($"{sheet.FileName} {sheet.Title}");
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToList();
        return combined.Contains("SALESMANSUMMARYSALESSUMMARY") ||
               combined.Contains("ALLSALESMANWISESPECIALREPORT") ||
               (headers.Contains("PNO") && headers.Contains("PRODUCTNAME") && headers.Contains("PACKING") && HasSalesmanAmountPairs(sheet));
    }

    /// <summary>
    /// Throws InvalidOperationException when no product row has non-zero sales; every later step
    /// assumes at least one row.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var pairs = GetSalesmanPairs(sheet.Table);
        var rows = LoadRows(sheet);
        // This check is what lets the First() call below run without failing on an empty sequence.
        if (rows.Count == 0) throw new InvalidOperationException("No non-zero salesman sales rows found in the sales summary file.");

        var totalAmount = rows.Sum(row => row.TotalAmount);
        var totalQuantity = rows.Sum(row => row.TotalQuantity);
        var zeroSaleProducts = CountZeroSaleProducts(sheet);
        var totals = BuildSalesmanTotals(rows, pairs);
        // Counts only pair columns with a positive amount or quantity; pairs whose totals are zero
        // or negative still appear in the salesman table but not in this metric.
        var activeSalesColumns = totals.Count(item => item.Amount > decimal.Zero || item.Quantity > decimal.Zero);
        // Rows are already sorted by amount and the sort is stable, so on a tie the earlier source
        // row wins.
        var topProduct = rows.OrderByDescending(row => row.TotalAmount).First();
        // Only positive amounts feed the average, median and deviation, so rows that carry
        // quantity but no amount, or a negative amount, are left out of these statistics.
        var positiveAmounts = rows.Select(row => row.TotalAmount).Where(value => value > decimal.Zero).Order().ToList();
        var average = positiveAmounts.Count == 0 ? decimal.Zero : positiveAmounts.Average();
        var median = JalvanoReportHelpers.Median(positiveAmounts);
        var deviation = JalvanoReportHelpers.StandardDeviation(positiveAmounts);

        return new ReportResult
        {
            Title = "Salesman Sales Summary Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} active products | {zeroSaleProducts} zero-sale products",
            Metrics =
            [
                new ReportMetric("Total sales", JalvanoReportHelpers.Inr(totalAmount)),
                new ReportMetric("Total quantity", totalQuantity.ToString("0.##", CultureInfo.InvariantCulture)),
                new ReportMetric("Active products", rows.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Zero-sale products", zeroSaleProducts.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Active sales columns", activeSalesColumns.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Top product", topProduct.ProductName),
                new ReportMetric("Average product sale", JalvanoReportHelpers.Inr(average)),
                new ReportMetric("Median product sale", JalvanoReportHelpers.Inr(median))
            ],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. Salesman / company contribution",
                    Narrative = BuildSalesmanNarrative(totals, totalAmount),
                    Charts = [BuildSalesmanAmountChart(totals), BuildSalesmanShareChart(totals)],
                    Table = BuildSalesmanTable(totals, totalAmount)
                },
                new ReportSection
                {
                    Title = "2. Top product contribution",
                    Narrative = $"{topProduct.ProductName} is the highest-value product at {JalvanoReportHelpers.Inr(topProduct.TotalAmount)}.",
                    Charts = [BuildTopProductAmountChart(rows), BuildTopProductQuantityChart(rows)],
                    Table = BuildTopProductTable(rows, totalAmount)
                },
                new ReportSection
                {
                    Title = "3. Product concentration",
                    Narrative = "Shows how much sales value is concentrated in the top product ranks.",
                    Charts = [BuildParetoChart(rows)],
                    Table = BuildConcentrationTable(rows, totalAmount)
                },
                new ReportSection
                {
                    Title = "4. Multi-salesman product split",
                    Narrative = "Highlights products sold through more than one active salesman/company column.",
                    Table = BuildSplitTable(rows)
                },
                new ReportSection
                {
                    Title = "5. Statistical outlier products",
                    Narrative = $"Average product sale is {JalvanoReportHelpers.Inr(average)}, median is {JalvanoReportHelpers.Inr(median)}, and standard deviation is {JalvanoReportHelpers.Inr(deviation)}.",
                    Table = BuildOutlierTable(rows)
                },
                new ReportSection
                {
                    Title = "6. Zero-sale product summary",
                    Narrative = "The source file contains many product master rows with no quantity or amount in the selected period.",
                    Table = BuildZeroSaleTable(sheet, rows.Count, zeroSaleProducts)
                }
            ]
        };
    }

    /// <summary>
    /// Accepts only the exact amount headers AMT through AMT5, while GetSalesmanPairs accepts any
    /// header starting with AMT. A sheet whose only amount header is AMT6 therefore fails this
    /// shape test but would still yield pairs once handled.
    /// </summary>
    private static bool HasSalesmanAmountPairs(ExcelSheet sheet)
    {
        var columns = sheet.Table.Columns.Cast<DataColumn>().ToList();
        // Walks quantity columns 3, 5, 7 and so on; with nine columns the amount headers checked
        // are at 4, 6 and 8, and the loop stops before a quantity column that has no amount
        // partner.
        for (var quantityColumn = 3; quantityColumn + 1 < columns.Count; quantityColumn += 2)
        {
            var amountHeader = JalvanoReportHelpers.Normalize(columns[quantityColumn + 1].ColumnName);
            if (amountHeader is "AMT" or "AMT2" or "AMT3" or "AMT4" or "AMT5") return true;
        }

        return false;
    }

    /// <summary>
    /// Builds one SalesProductRow per product line that has sales, keeping only the columns where
    /// that product actually sold.
    /// </summary>
    private static List<SalesProductRow> LoadRows(ExcelSheet sheet)
    {
        var pairs = GetSalesmanPairs(sheet.Table);
        var rows = new List<SalesProductRow>();
        foreach (DataRow row in sheet.Table.Rows)
        {
            var productName = ReadText(row, "PRODUCT NAME");
            // Blank product names and any name whose normalized form starts with TOTAL are
            // skipped, so subtotal lines are never counted as products.
            if (string.IsNullOrWhiteSpace(productName) || JalvanoReportHelpers.Normalize(productName).StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase)) continue;

            // Zero entries are dropped here, so Contributions.Count is the number of columns the
            // product sold through; the split table and the Active Sales Columns figure both
            // depend on this.
            var contributions = pairs
                .Select(pair => new SalesmanContribution(
                    pair.Name,
                    JalvanoReportHelpers.ReadNumber(row, pair.QuantityColumn),
                    JalvanoReportHelpers.ReadNumber(row, pair.AmountColumn)))
                .Where(item => item.Quantity != decimal.Zero || item.Amount != decimal.Zero)
                .ToList();

            var quantity = contributions.Sum(item => item.Quantity);
            var amount = contributions.Sum(item => item.Amount);
            // The test uses sums, so entries of +2 and -2 cancel out and the row is dropped even
            // though both entries were non-zero.
            if (quantity == decimal.Zero && amount == decimal.Zero) continue;

            rows.Add(new SalesProductRow(
                ReadText(row, "PNO"),
                productName,
                ReadText(row, "PACKING"),
                quantity,
                amount,
                contributions));
        }

        // Callers rely on this descending order for the top product, the rank numbers and the tie
        // order.
        return rows.OrderByDescending(row => row.TotalAmount).ToList();
    }

    /// <summary>
    /// Applies the same name filter and the same zero-sum test as LoadRows, so each non-blank,
    /// non-TOTAL row is either active or zero-sale, never both. BuildZeroSaleTable adds the two
    /// counts on that basis.
    /// </summary>
    private static int CountZeroSaleProducts(ExcelSheet sheet)
    {
        var pairs = GetSalesmanPairs(sheet.Table);
        var count = 0;
        foreach (DataRow row in sheet.Table.Rows)
        {
            var productName = ReadText(row, "PRODUCT NAME");
            if (string.IsNullOrWhiteSpace(productName) || JalvanoReportHelpers.Normalize(productName).StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase)) continue;
            var quantity = pairs.Sum(pair => JalvanoReportHelpers.ReadNumber(row, pair.QuantityColumn));
            var amount = pairs.Sum(pair => JalvanoReportHelpers.ReadNumber(row, pair.AmountColumn));
            if (quantity == decimal.Zero && amount == decimal.Zero) count++;
        }
        return count;
    }

    /// <summary>
    /// Each pair takes its name from the trimmed header of the quantity column and its amount from
    /// the next column. The pair is kept only when that name is not blank and the next header
    /// normalizes to something starting with AMT.
    /// </summary>
    private static List<SalesmanPair> GetSalesmanPairs(DataTable table)
    {
        var pairs = new List<SalesmanPair>();
        var columns = table.Columns.Cast<DataColumn>().ToList();
        for (var quantityColumn = 3; quantityColumn + 1 < columns.Count; quantityColumn += 2)
        {
            // The header is kept as written apart from trimming; it is the key used to match
            // contributions back to pairs.
            var name = columns[quantityColumn].ColumnName.Trim();
            var amountHeader = JalvanoReportHelpers.Normalize(columns[quantityColumn + 1].ColumnName);
            if (string.IsNullOrWhiteSpace(name) || !amountHeader.StartsWith("AMT", StringComparison.OrdinalIgnoreCase)) continue;
            pairs.Add(new SalesmanPair(name, quantityColumn, quantityColumn + 1));
        }
        return pairs;
    }

    /// <summary>
    /// Returns one total per pair column, in descending amount order with ties broken by name.
    /// Columns without any sales get a zero entry, so they still show in the salesman table.
    /// </summary>
    private static List<SalesmanTotal> BuildSalesmanTotals(IReadOnlyList<SalesProductRow> rows, IReadOnlyList<SalesmanPair> pairs)
    {
        // Grouping ignores case. Two pair columns whose names differ only in case both receive the
        // same combined total. ActiveProducts counts distinct PNO values, so several products with
        // a blank PNO count as one.
        var totalsByName = rows
            .SelectMany(row => row.Contributions.Select(item => new { item.Name, item.Quantity, item.Amount, Product = row.ProductNumber }))
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => new SalesmanTotal(
                    group.Key,
                    group.Sum(item => item.Quantity),
                    group.Sum(item => item.Amount),
                    group.Select(item => item.Product).Distinct(StringComparer.OrdinalIgnoreCase).Count()),
                StringComparer.OrdinalIgnoreCase);

        return pairs
            .Select(pair => totalsByName.TryGetValue(pair.Name, out var total) ? total : new SalesmanTotal(pair.Name, decimal.Zero, decimal.Zero, 0))
            .OrderByDescending(item => item.Amount)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Because totals are sorted by amount, the first positive entry is the largest contributor;
    /// its share is measured against the sum of all product totals.
    /// </summary>
    private static string BuildSalesmanNarrative(IReadOnlyList<SalesmanTotal> totals, decimal totalAmount)
    {
        var leader = totals.FirstOrDefault(item => item.Amount > decimal.Zero);
        return leader is null
            ? "No active salesman/company contribution found."
            : $"{leader.Name} contributes {JalvanoReportHelpers.Percent(leader.Amount, totalAmount)} of total sales.";
    }

    /// <summary>
    /// Only positive totals are plotted, so zero-sale columns take no bar. Labels are cut to 18
    /// characters and can collide when names share a long prefix.
    /// </summary>
    private static ReportChart BuildSalesmanAmountChart(IReadOnlyList<SalesmanTotal> totals) => new()
    {
        Title = "Sales amount by salesman / company",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Sales", "#2E5E8C", totals.Where(item => item.Amount > decimal.Zero).Select(item => new ReportPoint(ShortLabel(item.Name), item.Amount)).ToList())]
    };

    /// <summary>
    /// Uses the same positive-only filter as the amount chart, so the pie slices match the bars.
    /// </summary>
    private static ReportChart BuildSalesmanShareChart(IReadOnlyList<SalesmanTotal> totals) => new()
    {
        Title = "Sales share by salesman / company",
        Kind = ChartKind.Pie,
        Series = [new ReportSeries("Share", "#3C8C5E", totals.Where(item => item.Amount > decimal.Zero).Select(item => new ReportPoint(ShortLabel(item.Name), item.Amount)).ToList())]
    };

    /// <summary>
    /// Lists every pair column, including those at zero; Share divides each amount by the overall
    /// product total.
    /// </summary>
    private static DataTable BuildSalesmanTable(IReadOnlyList<SalesmanTotal> totals, decimal totalAmount)
    {
        var table = JalvanoReportHelpers.CreateTable(["Salesman / Company", "Quantity", "Sales", "Share", "Active Products"]);
        foreach (var item in totals) table.Rows.Add(item.Name, FormatQuantity(item.Quantity), JalvanoReportHelpers.Inr(item.Amount), JalvanoReportHelpers.Percent(item.Amount, totalAmount), item.ActiveProducts);
        return table;
    }

    /// <summary>
    /// Shows at most 12 products; with fewer rows, all of them are shown.
    /// </summary>
    private static ReportChart BuildTopProductAmountChart(IReadOnlyList<SalesProductRow> rows) => new()
    {
        Title = "Top products by sales amount",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Sales", "#C8643C", rows.OrderByDescending(row => row.TotalAmount).Take(12).Select(row => new ReportPoint(ShortLabel(row.ProductName), row.TotalAmount)).ToList())]
    };

    /// <summary>
    /// Ranks by quantity, so its set of products can differ from the amount chart.
    /// </summary>
    private static ReportChart BuildTopProductQuantityChart(IReadOnlyList<SalesProductRow> rows) => new()
    {
        Title = "Top products by quantity",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Quantity", "#3C8C5E", rows.OrderByDescending(row => row.TotalQuantity).Take(12).Select(row => new ReportPoint(ShortLabel(row.ProductName), row.TotalQuantity)).ToList())]
    };

    /// <summary>
    /// Rank starts at 1 and follows amount order, up to 20 rows; the last column is the count of
    /// non-zero contributions.
    /// </summary>
    private static DataTable BuildTopProductTable(IReadOnlyList<SalesProductRow> rows, decimal totalAmount)
    {
        var table = JalvanoReportHelpers.CreateTable(["Rank", "PNO", "Product", "Packing", "Quantity", "Sales", "Share", "Active Sales Columns"]);
        var rank = 1;
        foreach (var row in rows.OrderByDescending(row => row.TotalAmount).Take(20))
        {
            table.Rows.Add(rank, row.ProductNumber, row.ProductName, row.Packing, FormatQuantity(row.TotalQuantity), JalvanoReportHelpers.Inr(row.TotalAmount), JalvanoReportHelpers.Percent(row.TotalAmount, totalAmount), row.Contributions.Count);
            rank++;
        }
        return table;
    }

    /// <summary>
    /// Points are labelled by rank position ("1", "2", …) rather than by product name, and only
    /// positive amounts are included.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<SalesProductRow> rows) => new()
    {
        Title = "Product sales Pareto",
        Kind = ChartKind.Pareto,
        Series = [new ReportSeries("Product rank", "#2E5E8C", rows.Where(row => row.TotalAmount > decimal.Zero).OrderByDescending(row => row.TotalAmount).Select((row, index) => new ReportPoint((index + 1).ToString(CultureInfo.InvariantCulture), row.TotalAmount)).ToList())]
    };

    /// <summary>
    /// The buckets are cumulative. If there are fewer than 5, 10 or 20 products, Take returns all
    /// of them, so a bucket equals the full total. The final row is written as a fixed 100.0%
    /// string rather than computed.
    /// </summary>
    private static DataTable BuildConcentrationTable(IReadOnlyList<SalesProductRow> rows, decimal totalAmount)
    {
        var table = JalvanoReportHelpers.CreateTable(["Bucket", "Sales", "Share"]);
        foreach (var take in new[] { 5, 10, 20 })
        {
            var amount = rows.OrderByDescending(row => row.TotalAmount).Take(take).Sum(row => row.TotalAmount);
            table.Rows.Add($"Top {take} products", JalvanoReportHelpers.Inr(amount), JalvanoReportHelpers.Percent(amount, totalAmount));
        }
        table.Rows.Add("All active products", JalvanoReportHelpers.Inr(totalAmount), "100.0%");
        return table;
    }

    /// <summary>
    /// Includes only products with more than one non-zero contribution, capped at 25, and adds a
    /// placeholder row when none qualify, so the table is never empty.
    /// </summary>
    private static DataTable BuildSplitTable(IReadOnlyList<SalesProductRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["PNO", "Product", "Packing", "Sales Columns", "Quantity", "Sales", "Split Detail"]);
        foreach (var row in rows.Where(row => row.Contributions.Count > 1).OrderByDescending(row => row.TotalAmount).Take(25))
        {
            table.Rows.Add(row.ProductNumber, row.ProductName, row.Packing, row.Contributions.Count, FormatQuantity(row.TotalQuantity), JalvanoReportHelpers.Inr(row.TotalAmount), BuildSplitText(row.Contributions));
        }
        if (table.Rows.Count == 0) table.Rows.Add("N/A", "No products sold through multiple columns", "", "", "", "", "");
        return table;
    }

    /// <summary>
    /// Flags high-value products with a quartile fence built from the lower and upper halves of the
    /// positive amounts.
    /// </summary>
    private static DataTable BuildOutlierTable(IReadOnlyList<SalesProductRow> rows)
    {
        var table = JalvanoReportHelpers.CreateTable(["PNO", "Product", "Packing", "Quantity", "Sales", "Signal"]);
        var sorted = rows.Select(row => row.TotalAmount).Where(value => value > decimal.Zero).Order().ToList();
        // Fewer than four positive values leave too little to form two halves with meaningful
        // medians, so a single explanatory row is returned instead.
        if (sorted.Count < 4)
        {
            table.Rows.Add("N/A", "Not enough product rows for outlier detection", "", "", "", "");
            return table;
        }

        // With an odd count the middle value is left out of both halves. For five sorted values,
        // lowHalf holds the first two and highHalf the last two; for four values, each half holds
        // two.
        var lowHalf = sorted.Take(sorted.Count / 2).ToList();
        var highHalf = sorted.Skip((sorted.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lowHalf);
        var q3 = JalvanoReportHelpers.Median(highHalf);
        // Only the upper fence, q3 plus 1.5 times the spread between the quartile medians, is
        // checked; unusually low sellers are never flagged.
        var highFence = q3 + 1.5m * (q3 - q1);
        foreach (var row in rows.Where(row => row.TotalAmount > highFence).OrderByDescending(row => row.TotalAmount))
        {
            table.Rows.Add(row.ProductNumber, row.ProductName, row.Packing, FormatQuantity(row.TotalQuantity), JalvanoReportHelpers.Inr(row.TotalAmount), "High-value outlier");
        }
        if (table.Rows.Count == 0) table.Rows.Add("None", "No high-value product outliers detected", "", "", "", "");
        return table;
    }

    /// <summary>
    /// Source product rows are rebuilt as active plus zero-sale. For example, 40 active and 160
    /// zero-sale give 200 rows and a zero-sale share of 80.0%.
    /// </summary>
    private static DataTable BuildZeroSaleTable(ExcelSheet sheet, int activeProducts, int zeroSaleProducts)
    {
        var sourceRows = activeProducts + zeroSaleProducts;
        var table = JalvanoReportHelpers.CreateTable(["Metric", "Value"]);
        table.Rows.Add("Product rows in source", sourceRows.ToString(CultureInfo.InvariantCulture));
        table.Rows.Add("Active products", activeProducts.ToString(CultureInfo.InvariantCulture));
        table.Rows.Add("Zero-sale products", zeroSaleProducts.ToString(CultureInfo.InvariantCulture));
        // The guard avoids dividing by zero when the sheet holds no product rows at all.
        table.Rows.Add("Zero-sale share", sourceRows == 0 ? "0.0%" : $"{zeroSaleProducts / (decimal)sourceRows * 100m:0.0}%");
        table.Rows.Add("Excluded total rows", CountTotalRows(sheet).ToString(CultureInfo.InvariantCulture));
        return table;
    }

    /// <summary>
    /// Counts rows whose normalized product name starts with TOTAL, the same rule LoadRows and
    /// CountZeroSaleProducts use to skip them.
    /// </summary>
    private static int CountTotalRows(ExcelSheet sheet) => sheet.Table.Rows.Cast<DataRow>().Count(row => JalvanoReportHelpers.Normalize(ReadText(row, "PRODUCT NAME")).StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing column or a null cell yields an empty string, so callers can test with
    /// IsNullOrWhiteSpace without a null check.
    /// </summary>
    private static string ReadText(DataRow row, string columnName) => row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? "" : "";

    /// <summary>
    /// Lists each column's quantity and amount, largest amount first, joined with semicolons.
    /// </summary>
    private static string BuildSplitText(IEnumerable<SalesmanContribution> contributions) =>
        string.Join("; ", contributions.OrderByDescending(item => item.Amount).Select(item => $"{item.Name}: {FormatQuantity(item.Quantity)} / {JalvanoReportHelpers.Inr(item.Amount)}"));

    /// <summary>
    /// Whole numbers print without decimals and others with up to two. For example, 12 becomes
    /// "12", 2.5 becomes "2.5", and 1.234 becomes "1.23".
    /// </summary>
    private static string FormatQuantity(decimal value) => value.ToString(value % 1 == 0 ? "0" : "0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the first 18 characters so chart labels stay short.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Zero-based column indexes of one quantity/amount pair and the name taken from the quantity
    /// header.
    /// </summary>
    private sealed record SalesmanPair(string Name, int QuantityColumn, int AmountColumn);
    private sealed record SalesmanContribution(string Name, decimal Quantity, decimal Amount);
    private sealed record SalesmanTotal(string Name, decimal Quantity, decimal Amount, int ActiveProducts);
    /// <summary>
    /// One active product line; TotalQuantity and TotalAmount are the sums of its non-zero
    /// contributions.
    /// </summary>
    private sealed record SalesProductRow(string ProductNumber, string ProductName, string Packing, decimal TotalQuantity, decimal TotalAmount, IReadOnlyList<SalesmanContribution> Contributions);
}
