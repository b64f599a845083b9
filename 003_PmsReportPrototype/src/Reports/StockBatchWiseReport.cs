/*
 * Turns a batch-wise stock export into a stock analysis report made of headline metrics and seven
 * sections of charts and tables. CanHandle decides from the sheet's name and headers whether the
 * sheet fits. Generate then calls LoadRows once, which walks the sheet table from top to bottom,
 * carries each product name down to the batch rows beneath it, fills in missing quantities and
 * amounts, and yields a list of StockBatch records. Every metric, chart and table is computed from
 * that list by static builders, and none of them read the sheet again. Expiry figures are measured
 * against the current system date, so the output shifts from day to day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class StockBatchWiseReport : IReportHandler
{
    public string ReportName => "Stock Batch Wise";

    /// <summary>
    /// Accepts a sheet when its file name plus title contains either known report marker, or when
    /// its headers hold all of one of the two column sets checked below. Headers are normalized
    /// with the same helper used for the markers, so spacing and punctuation differences in the
    /// export do not matter as long as that helper treats them alike.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var name = JalvanoReportHelpers.Normalize(sheet.FileName + " " + sheet.Title);
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();

        if (name.Contains("BANKREPORTSTOCKREPORT") || name.Contains("STOCKBANKREPORTBATCHWISE"))
            return true;

        // First layout: product and batch columns together with closing quantity and closing
        // amount taken directly from the sheet.
        var hasProductBatch = headers.Contains("PRODUCTNAME")
            && headers.Contains("BATCH")
            && headers.Contains("EXPDATE")
            && headers.Contains("CLQTY")
            && headers.Contains("CLAMT");

        // Second layout: no closing columns are needed here, because LoadRows can derive closing
        // quantity and closing amount from opening, purchase, sale and rate.
        var hasStockBankHeaders = headers.Contains("COMPANYPRODUCTNAME")
            && headers.Contains("BATCHNO")
            && headers.Contains("PURRATE")
            && headers.Contains("OPQTY")
            && headers.Contains("PURQTY")
            && headers.Contains("TOTALSALEQTY");

        return hasProductBatch || hasStockBankHeaders;
    }

    /// <summary>
    /// Throws when no usable batch rows are found. Because of that check, each aggregate below
    /// works on a non-empty list, and the First() call on the top product always finds a group.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var rows = LoadRows(sheet);
        if (rows.Count == 0)
            throw new InvalidOperationException("No stock batch rows found in the stock batch-wise file.");

        var totalClosingQty = rows.Sum(r => r.ClosingQuantity);
        var totalClosingValue = rows.Sum(r => r.ClosingAmount);
        var totalClosingWithTax = rows.Sum(r => r.ClosingAmountWithTax);
        var purchaseAmount = rows.Sum(r => r.PurchaseAmount);
        var saleAmount = rows.Sum(r => r.SaleAmount);
        // Blank suppliers are left out of this count, while the supplier chart and table group
        // them under "Unknown". The count can therefore be one lower than the number of bars
        // shown.
        var suppliers = rows.Select(r => r.Supplier).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var products = rows.Select(r => r.ProductName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Counts a batch as expiring soon when it expires between today and 180 days from today,
        // both ends included. A batch with no expiry date gives null, which fails the pattern, so
        // it is never counted here.
        var expiringSoon = rows.Where(r => DaysToExpiry(r) is >= 0 and <= 180).Sum(r => r.ClosingAmount);
        // Groups on the exact product text. The value is the summed closing amount of all batches
        // of that product.
        var topProduct = rows.GroupBy(r => r.ProductName).Select(g => new { Product = g.Key, Value = g.Sum(r => r.ClosingAmount) }).OrderByDescending(x => x.Value).First();

        var metrics = new List<ReportMetric>
        {
            new("Closing quantity", totalClosingQty.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture)),
            new("Closing value", JalvanoReportHelpers.Inr(totalClosingValue)),
            new("Closing value + tax", JalvanoReportHelpers.Inr(totalClosingWithTax)),
            new("Products", products.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Suppliers", suppliers.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Purchase amount", JalvanoReportHelpers.Inr(purchaseAmount)),
            new("Sale amount", JalvanoReportHelpers.Inr(saleAmount)),
            new("Expiring <=180 days", JalvanoReportHelpers.Inr(expiringSoon))
        };

        // The section order and titles are fixed. Every section reuses the same row list and the
        // totals computed above, so a share column always measures against the overall closing
        // value.
        var sections = new[]
        {
            new ReportSection
            {
                Title = "1. Closing stock value",
                Narrative = $"{topProduct.Product} has the highest closing value at {JalvanoReportHelpers.Inr(topProduct.Value)}.",
                Charts = new[] { BuildTopProductChart(rows), BuildParetoChart(rows) },
                Table = BuildTopProductTable(rows, totalClosingValue)
            },
            new ReportSection
            {
                Title = "2. Supplier stock exposure",
                Narrative = "Closing value grouped by supplier.",
                Charts = new[] { BuildSupplierChart(rows) },
                Table = BuildSupplierTable(rows, totalClosingValue)
            },
            new ReportSection
            {
                Title = "3. Purchase, sale and closing movement",
                Narrative = $"Purchase value is {JalvanoReportHelpers.Inr(purchaseAmount)} and sale value is {JalvanoReportHelpers.Inr(saleAmount)}.",
                Charts = new[] { BuildMovementChart(rows) },
                Table = BuildMovementTable(rows)
            },
            new ReportSection
            {
                Title = "4. Expiry risk",
                Narrative = "Expiry buckets use the current system date.",
                Charts = new[] { BuildExpiryChart(rows) },
                Table = BuildExpiryTable(rows)
            },
            new ReportSection
            {
                Title = "5. Slow / dead stock",
                Narrative = "Batches with closing stock but little or no sale movement.",
                Table = BuildSlowStockTable(rows)
            },
            new ReportSection
            {
                Title = "6. MRP vs purchase rate",
                Narrative = "Shows margin room using MRP divided by purchase rate.",
                Charts = new[] { BuildMrpMultipleChart(rows) },
                Table = BuildMrpMultipleTable(rows)
            },
            new ReportSection
            {
                Title = "7. High-value batch outliers",
                Narrative = "Outliers are detected using the IQR rule on closing amount.",
                Table = BuildOutlierTable(rows)
            }
        };

        // PeriodText combines the sheet title, the number of batch rows kept and the top product
        // name.
        return new ReportResult
        {
            Title = "Stock Batch Wise Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {rows.Count} batches | Top product: {topProduct.Product}",
            Metrics = metrics,
            Sections = sections
        };
    }

    /// <summary>
    /// The product name appears only on its own header row. The batch rows below it leave that cell
    /// blank, so currentProduct holds the most recent non-total product name and is applied to each
    /// batch row that follows.
    /// </summary>
    private static List<StockBatch> LoadRows(ExcelSheet sheet)
    {
        var rows = new List<StockBatch>();
        var currentProduct = "";

        foreach (DataRow row in sheet.Table.Rows)
        {
            // The first of the two header spellings that exists in the table is used. A blank cell
            // does not fall through to the other spelling.
            var productRaw = ReadText(row, "PRODUCT NAME", "COMPANY / PRODUCT NAME");
            // A total row must not become the current product. Otherwise the batch rows after it
            // would be filed under the total label.
            if (!string.IsNullOrWhiteSpace(productRaw) && !productRaw.Contains("TOTAL", StringComparison.OrdinalIgnoreCase))
                currentProduct = productRaw;
            // Rows that appear before the first product header are skipped.
            if (string.IsNullOrWhiteSpace(currentProduct))
                continue;
            // Total rows are dropped even when their batch cell holds a value, so subtotals are
            // never counted twice in the sums.
            if (productRaw.Contains("TOTAL", StringComparison.OrdinalIgnoreCase))
                continue;

            var batch = ReadText(row, "Batch", "BATCH NO");
            // The product header row itself usually has no batch, so it is skipped here. Only rows
            // with a batch become StockBatch records.
            if (string.IsNullOrWhiteSpace(batch))
                continue;

            var opQty = ReadNumber(row, "OP QTY");
            var purQty = ReadNumber(row, "PUR QTY");
            var saleQty = ReadNumber(row, "SALE QTY", "TOTAL SALE QTY");
            var issueQty = ReadNumber(row, "ISSUE QTY");
            var purchaseRate = ReadNumber(row, "PURCHASERATE", "PUR RATE");
            var saleRate = ReadNumber(row, "SALE RATE");
            // The CL QTY column is used whenever it exists, even if this row's cell is blank. Only
            // when the column is missing is closing quantity derived as opening + purchase - sale
            // - issue, for example 10 + 5 - 3 - 2 = 10. Credit and receipt quantities are not part
            // of this formula.
            var closingQty = HasAnyColumn(row, "CL QTY") ? ReadNumber(row, "CL QTY") : (opQty + purQty - saleQty - issueQty);

            var purchaseAmount = ReadNumber(row, "PUR AMT");
            // The amount is derived only when the read value is exactly zero and both factors are
            // non-zero. For example, 4 units at a rate of 12.5 gives 50. A real zero amount with a
            // zero quantity stays zero.
            if (purchaseAmount == 0 && purQty != 0 && purchaseRate != 0)
                purchaseAmount = purQty * purchaseRate;

            var saleAmount = ReadNumber(row, "SALE AMT");
            if (saleAmount == 0 && saleQty != 0 && saleRate != 0)
                saleAmount = saleQty * saleRate;

            var closingAmount = ReadNumber(row, "CL AMT");
            // Closing stock is valued at the purchase rate, not the sale rate or MRP. For example,
            // 8 units at a rate of 20 gives 160.
            if (closingAmount == 0 && closingQty != 0 && purchaseRate != 0)
                closingAmount = closingQty * purchaseRate;

            // The argument order must match the StockBatch record's parameter order exactly. Every
            // argument is either a string or a decimal, so a swapped pair of the same type would
            // still compile.
            rows.Add(new StockBatch(
                ReadText(row, "NO", "PNO"),
                currentProduct,
                ReadText(row, "PACK"),
                batch,
                ReadDate(row, "EXP DATE"),
                opQty,
                ReadNumber(row, "OP AMT"),
                purQty,
                purchaseAmount,
                ReadNumber(row, "CREDIT QTY"),
                ReadNumber(row, "CREDIT AMT"),
                ReadNumber(row, "REC QTY"),
                ReadNumber(row, "REC AMT"),
                saleQty,
                saleAmount,
                issueQty,
                ReadNumber(row, "ISSUE AMT"),
                closingQty,
                purchaseRate,
                closingAmount,
                ReadNumber(row, "MRP"),
                ReadNumber(row, "TAX AMT"),
                ReadText(row, "SUPPLIER"),
                ReadText(row, "SNO / INVNO"),
                ReadText(row, "S DATE / INV DATE"),
                ReadNumber(row, "CL AMT + TAX")));
        }

        return rows;
    }

    /// <summary>
    /// True when at least one of the given names resolves to a column of the row's table.
    /// </summary>
    private static bool HasAnyColumn(DataRow row, params string[] columnNames)
        => columnNames.Any(columnName => FindColumn(row.Table, columnName) != null);

    /// <summary>
    /// Returns the trimmed text of the first name that matches a column, and an empty string when
    /// none match. A DBNull cell converts to an empty string.
    /// </summary>
    private static string ReadText(DataRow row, params string[] columnNames)
    {
        foreach (var columnName in columnNames)
        {
            var column = FindColumn(row.Table, columnName);
            if (column != null) return row[column]?.ToString()?.Trim() ?? "";
        }
        return "";
    }

    /// <summary>
    /// As with ReadText, the first matching column wins and later names are ignored even if that
    /// cell is empty. When no name matches, the result is 0, so absent columns add nothing to the
    /// sums.
    /// </summary>
    private static decimal ReadNumber(DataRow row, params string[] columnNames)
    {
        foreach (var columnName in columnNames)
        {
            var column = FindColumn(row.Table, columnName);
            if (column != null) return JalvanoReportHelpers.ReadNumber(row, column.Ordinal);
        }
        return 0;
    }

    /// <summary>
    /// Dates are parsed from the cell text by the shared helper. A null result leaves the batch
    /// undated, which places it in the "No date" bucket.
    /// </summary>
    private static DateTime? ReadDate(DataRow row, params string[] columnNames)
        => JalvanoReportHelpers.ParseHeaderDate(ReadText(row, columnNames));

    /// <summary>
    /// Scans every column and normalizes both sides on each call, so each field read costs one pass
    /// over the columns. If two columns normalize to the same text, the first one in column order
    /// is used.
    /// </summary>
    private static DataColumn? FindColumn(DataTable table, string columnName)
    {
        var expected = JalvanoReportHelpers.Normalize(columnName);
        return table.Columns.Cast<DataColumn>()
            .FirstOrDefault(column => JalvanoReportHelpers.Normalize(column.ColumnName) == expected);
    }

    /// <summary>
    /// Uses whole calendar days between the expiry date and today, ignoring time of day. An expiry
    /// 10 days ahead gives 10, an expired batch gives a negative number, and a missing date gives
    /// null.
    /// </summary>
    private static int? DaysToExpiry(StockBatch row)
        => row.ExpiryDate is { } date ? (date.Date - DateTime.Today).Days : null;

    /// <summary>
    /// Shows at most 12 products, highest closing value first. Labels are cut to 18 characters, so
    /// two long names that share a prefix show the same label.
    /// </summary>
    private static ReportChart BuildTopProductChart(IReadOnlyList<StockBatch> rows)
        => new()
        {
            Title = "Top products by closing value",
            Kind = ChartKind.Bar,
            Series = new[]
            {
                new ReportSeries("Closing value", "#2E5E8C", rows.GroupBy(r => r.ProductName)
                    .Select(g => new { Product = g.Key, Value = g.Sum(r => r.ClosingAmount) })
                    .OrderByDescending(x => x.Value)
                    .Take(12)
                    .Select(x => new ReportPoint(ShortLabel(x.Product), x.Value))
                    .ToList())
            }
        };

    /// <summary>
    /// Only products with a positive total are ranked. Points are labelled with their rank (1, 2,
    /// 3...) instead of the product name, in descending order of value, as the Pareto chart kind
    /// expects.
    /// </summary>
    private static ReportChart BuildParetoChart(IReadOnlyList<StockBatch> rows)
    {
        var productValues = rows.GroupBy(r => r.ProductName)
            .Select(g => g.Sum(r => r.ClosingAmount))
            .Where(v => v > 0)
            .OrderByDescending(v => v)
            .Select((v, index) => new ReportPoint((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), v))
            .ToList();

        return new ReportChart
        {
            Title = "Product stock-value Pareto",
            Kind = ChartKind.Pareto,
            Series = new[] { new ReportSeries("Product rank", "#2E5E8C", productValues) }
        };
    }

    /// <summary>
    /// Lists the 20 largest products by closing value. Share is each product's value against the
    /// total closing value of every row, not just the 20 shown.
    /// </summary>
    private static DataTable BuildTopProductTable(IReadOnlyList<StockBatch> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Product", "Batches", "Closing Qty", "Closing Value", "Share", "Sale Value");
        foreach (var group in rows.GroupBy(r => r.ProductName).OrderByDescending(g => g.Sum(r => r.ClosingAmount)).Take(20))
        {
            var value = group.Sum(r => r.ClosingAmount);
            table.Rows.Add(group.Key, group.Count(), group.Sum(r => r.ClosingQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(value), JalvanoReportHelpers.Percent(value, total), JalvanoReportHelpers.Inr(group.Sum(r => r.SaleAmount)));
        }
        return table;
    }

    /// <summary>
    /// Blank suppliers are merged into an "Unknown" bar. Supplier names are grouped exactly as
    /// written, and every supplier is shown with no cap on the number of bars.
    /// </summary>
    private static ReportChart BuildSupplierChart(IReadOnlyList<StockBatch> rows)
        => new()
        {
            Title = "Closing value by supplier",
            Kind = ChartKind.Bar,
            Series = new[]
            {
                new ReportSeries("Supplier", "#3C8C5E", rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Supplier) ? "Unknown" : r.Supplier)
                    .Select(g => new { Supplier = g.Key, Value = g.Sum(r => r.ClosingAmount) })
                    .OrderByDescending(x => x.Value)
                    .Select(x => new ReportPoint(ShortLabel(x.Supplier), x.Value))
                    .ToList())
            }
        };

    private static DataTable BuildSupplierTable(IReadOnlyList<StockBatch> rows, decimal total)
    {
        var table = JalvanoReportHelpers.CreateTable("Supplier", "Products", "Batches", "Closing Value", "Share", "Expiring <=180 Days");
        // Uses the same "Unknown" grouping as the chart, so the chart bars and the table rows line
        // up.
        foreach (var group in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Supplier) ? "Unknown" : r.Supplier).OrderByDescending(g => g.Sum(r => r.ClosingAmount)))
        {
            var value = group.Sum(r => r.ClosingAmount);
            // Uses the same 0 to 180 day window as the headline metric, limited to this supplier's
            // batches.
            var expiring = group.Where(r => DaysToExpiry(r) is >= 0 and <= 180).Sum(r => r.ClosingAmount);
            // Distinct products are counted without regard to letter case, while the supplier
            // grouping itself is case-sensitive.
            table.Rows.Add(group.Key, group.Select(r => r.ProductName).Distinct(StringComparer.OrdinalIgnoreCase).Count(), group.Count(), JalvanoReportHelpers.Inr(value), JalvanoReportHelpers.Percent(value, total), JalvanoReportHelpers.Inr(expiring));
        }
        return table;
    }

    /// <summary>
    /// Each bar is a plain sum over all rows. Purchase, sale and closing amounts include any values
    /// derived in LoadRows, while credit, receipt and issue amounts are taken only as read.
    /// </summary>
    private static ReportChart BuildMovementChart(IReadOnlyList<StockBatch> rows)
        => new()
        {
            Title = "Stock movement values",
            Kind = ChartKind.Bar,
            Series = new[]
            {
                new ReportSeries("Movement", "#C8643C", new[]
                {
                    new ReportPoint("Purchase", rows.Sum(r => r.PurchaseAmount)),
                    new ReportPoint("Credit", rows.Sum(r => r.CreditAmount)),
                    new ReportPoint("Receipt", rows.Sum(r => r.ReceiptAmount)),
                    new ReportPoint("Sale", rows.Sum(r => r.SaleAmount)),
                    new ReportPoint("Issue", rows.Sum(r => r.IssueAmount)),
                    new ReportPoint("Closing", rows.Sum(r => r.ClosingAmount))
                })
            }
        };

    /// <summary>
    /// Gives one row per movement type with quantity and amount side by side. The quantity
    /// formatting keeps up to two decimals and drops trailing zeros.
    /// </summary>
    private static DataTable BuildMovementTable(IReadOnlyList<StockBatch> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Metric", "Quantity", "Amount");
        table.Rows.Add("Opening", rows.Sum(r => r.OpeningQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.OpeningAmount)));
        table.Rows.Add("Purchase", rows.Sum(r => r.PurchaseQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.PurchaseAmount)));
        table.Rows.Add("Credit", rows.Sum(r => r.CreditQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.CreditAmount)));
        table.Rows.Add("Receipt", rows.Sum(r => r.ReceiptQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.ReceiptAmount)));
        table.Rows.Add("Sale", rows.Sum(r => r.SaleQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.SaleAmount)));
        table.Rows.Add("Issue", rows.Sum(r => r.IssueQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.IssueAmount)));
        table.Rows.Add("Closing", rows.Sum(r => r.ClosingQuantity).ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(rows.Sum(r => r.ClosingAmount)));
        return table;
    }

    /// <summary>
    /// The buckets do not overlap, and together they cover every row. Comparing a null day count
    /// gives false, so undated batches reach only "No date". The six bars therefore add up to the
    /// total closing value.
    /// </summary>
    private static ReportChart BuildExpiryChart(IReadOnlyList<StockBatch> rows)
        => new()
        {
            Title = "Closing value by expiry bucket",
            Kind = ChartKind.Bar,
            Series = new[]
            {
                new ReportSeries("Expiry", "#9C6FB0", new[]
                {
                    new ReportPoint("Expired", rows.Where(r => DaysToExpiry(r) < 0).Sum(r => r.ClosingAmount)),
                    new ReportPoint("0-90", rows.Where(r => DaysToExpiry(r) is >= 0 and <= 90).Sum(r => r.ClosingAmount)),
                    new ReportPoint("91-180", rows.Where(r => DaysToExpiry(r) is > 90 and <= 180).Sum(r => r.ClosingAmount)),
                    new ReportPoint("181-365", rows.Where(r => DaysToExpiry(r) is > 180 and <= 365).Sum(r => r.ClosingAmount)),
                    new ReportPoint(">365", rows.Where(r => DaysToExpiry(r) > 365).Sum(r => r.ClosingAmount)),
                    new ReportPoint("No date", rows.Where(r => DaysToExpiry(r) == null).Sum(r => r.ClosingAmount))
                })
            }
        };

    private static DataTable BuildExpiryTable(IReadOnlyList<StockBatch> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Product", "Batch", "Expiry", "Days Left", "Closing Qty", "Closing Value", "Supplier");
        // Sorts the most urgent batches first: expired ones with negative days, then the nearest
        // expiry. Undated batches sort last through int.MaxValue, ties go to the higher value
        // first, and at most 25 rows are shown. Only batches with a positive closing amount
        // appear.
        foreach (var row in rows.Where(r => r.ClosingAmount > 0).OrderBy(r => DaysToExpiry(r) ?? int.MaxValue).ThenByDescending(r => r.ClosingAmount).Take(25))
            table.Rows.Add(row.ProductName, row.Batch, row.ExpiryDate?.ToString("dd MMM yyyy") ?? "", DaysToExpiry(row)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", row.ClosingQuantity.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(row.ClosingAmount), row.Supplier);
        return table;
    }

    private static DataTable BuildSlowStockTable(IReadOnlyList<StockBatch> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Product", "Batch", "Closing Qty", "Closing Value", "Sale Qty", "Signal");
        // A batch is flagged when it still holds stock and its sale quantity is zero or negative.
        // Issues and other movements are not considered.
        foreach (var row in rows.Where(r => r.ClosingQuantity > 0 && r.SaleQuantity <= 0).OrderByDescending(r => r.ClosingAmount).Take(25))
            table.Rows.Add(row.ProductName, row.Batch, row.ClosingQuantity.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), JalvanoReportHelpers.Inr(row.ClosingAmount), row.SaleQuantity.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture), "No sale movement");
        // A single placeholder row stands in for an empty result, so the section never renders an
        // empty table.
        if (table.Rows.Count == 0)
            table.Rows.Add("None", "", "", "No zero-sale closing batches found", "", "");
        return table;
    }

    /// <summary>
    /// Batches without a positive rate and a positive MRP are excluded, which keeps the division
    /// defined. Each supplier's value is the plain average of its per-batch ratios, not weighted by
    /// stock value.
    /// </summary>
    private static ReportChart BuildMrpMultipleChart(IReadOnlyList<StockBatch> rows)
        => new()
        {
            Title = "Average MRP / purchase rate by supplier",
            Kind = ChartKind.Bar,
            Series = new[]
            {
                new ReportSeries("MRP multiple", "#C9A227", rows.Where(r => r.PurchaseRate > 0 && r.Mrp > 0).GroupBy(r => string.IsNullOrWhiteSpace(r.Supplier) ? "Unknown" : r.Supplier)
                    .Select(g => new { Supplier = g.Key, Value = g.Average(r => r.Mrp / r.PurchaseRate) })
                    .OrderByDescending(x => x.Value)
                    .Select(x => new ReportPoint(ShortLabel(x.Supplier), x.Value))
                    .ToList())
            }
        };

    private static DataTable BuildMrpMultipleTable(IReadOnlyList<StockBatch> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Product", "Batch", "Purchase Rate", "MRP", "MRP / Purchase", "Closing Value");
        // Shows the 20 highest-value batches with a valid ratio. For example, an MRP of 120
        // against a rate of 80 is displayed as 1.50x.
        foreach (var row in rows.Where(r => r.PurchaseRate > 0 && r.Mrp > 0).OrderByDescending(r => r.ClosingAmount).Take(20))
            table.Rows.Add(row.ProductName, row.Batch, row.PurchaseRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), row.Mrp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), $"{(row.Mrp / row.PurchaseRate):0.00}x", JalvanoReportHelpers.Inr(row.ClosingAmount));
        return table;
    }

    private static DataTable BuildOutlierTable(IReadOnlyList<StockBatch> rows)
    {
        var table = JalvanoReportHelpers.CreateTable("Product", "Batch", "Supplier", "Closing Value", "Signal");
        // Quartiles are taken only over positive closing amounts, sorted in ascending order. At
        // least 4 values are required so that each half has two or more.
        var values = rows.Select(r => r.ClosingAmount).Where(v => v > 0).Order().ToList();
        if (values.Count < 4)
        {
            table.Rows.Add("N/A", "", "", "Not enough data", "");
            return table;
        }
        // The lower half is the first Count/2 values and the upper half skips (Count+1)/2, so for
        // an odd count the middle value falls in neither half. For example, with 1,2,3,4,5,6,100,
        // Q1 is the median of 1,2,3, which is 2, and Q3 is the median of 5,6,100, which is 6.
        var q1 = JalvanoReportHelpers.Median(values.Take(values.Count / 2).ToList());
        var q3 = JalvanoReportHelpers.Median(values.Skip((values.Count + 1) / 2).ToList());
        // Continuing that example, the fence is 6 + 1.5 × (6 - 2) = 12, so only the batch worth
        // 100 is listed. Only high outliers are reported, with no low fence.
        var highFence = q3 + 1.5m * (q3 - q1);
        foreach (var row in rows.Where(r => r.ClosingAmount > highFence).OrderByDescending(r => r.ClosingAmount).Take(25))
            table.Rows.Add(row.ProductName, row.Batch, row.Supplier, JalvanoReportHelpers.Inr(row.ClosingAmount), "High-value stock outlier");
        if (table.Rows.Count == 0)
            table.Rows.Add("None", "", "", "No high-value stock outliers detected", "");
        return table;
    }

    /// <summary>
    /// Cuts the text to its first 18 characters with no ellipsis. Shorter text is returned
    /// unchanged.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    /// <summary>
    /// Each record holds one batch row after LoadRows has filled in the derived values. Closing
    /// amount is valued at the purchase rate when the sheet leaves it at zero. Invoice number and
    /// date stay as raw text.
    /// </summary>
    private sealed record StockBatch(
        string Number,
        string ProductName,
        string Pack,
        string Batch,
        DateTime? ExpiryDate,
        decimal OpeningQuantity,
        decimal OpeningAmount,
        decimal PurchaseQuantity,
        decimal PurchaseAmount,
        decimal CreditQuantity,
        decimal CreditAmount,
        decimal ReceiptQuantity,
        decimal ReceiptAmount,
        decimal SaleQuantity,
        decimal SaleAmount,
        decimal IssueQuantity,
        decimal IssueAmount,
        decimal ClosingQuantity,
        decimal PurchaseRate,
        decimal ClosingAmount,
        decimal Mrp,
        decimal TaxAmount,
        string Supplier,
        string InvoiceNumber,
        string InvoiceDateText,
        decimal ClosingAmountWithTax);
}
