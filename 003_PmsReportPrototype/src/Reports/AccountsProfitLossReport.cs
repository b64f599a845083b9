/*
 * Builds a profit-and-loss analysis report from a spreadsheet export laid out in two columns of
 * heads, one on each side. CanHandle picks sheets by file name, title or header set. Generate then
 * reads every row into one name-to-amount map, takes nine fixed heads from it (zero when absent)
 * and derives margins and a shortfall. Those values are passed by argument to static builders that
 * each return one chart or table for the four report sections; no state is kept between calls.
 */
using System.Data;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class AccountsProfitLossReport : IReportHandler
{
    public string ReportName => "Accounts Profit Loss";

    /// <summary>
    /// Either a file-name or title match or the presence of all three headers is enough. File name
    /// and title are joined with a space so a key found in either one passes the same substring
    /// test.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        var normalizedFileName = JalvanoReportHelpers.Normalize($"{sheet.FileName} {sheet.Title}");
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet(StringComparer.Ordinal);
        return normalizedFileName.Contains("TRADINGANDPROFITLOSS")
            || normalizedFileName.Contains("FINALACCOUNTPROFITLOSS")
            || (headers.Contains("LIABILITIES") && headers.Contains("ASSETS") && headers.Contains("GTOTAL"));
    }

    /// <summary>
    /// Heads are looked up by exact label, ignoring case. A label spelled differently in the export
    /// silently reads as zero rather than failing.
    /// </summary>
    public ReportResult Generate(ExcelSheet sheet)
    {
        var items = LoadItems(sheet);
        var openingStock = Get(items, "Opening Stock");
        var purchase = Get(items, "PURCHASE");
        var directExpenses = Get(items, "EXPENSES(DIRECT)");
        var sale = Get(items, "SALE");
        var closingStock = Get(items, "Closing Stock");
        var grossLoss = Get(items, "Gross Loss");
        var indirectExpenses = Get(items, "EXPENSES(INDIRECT)");
        var income = Get(items, "INCOME");
        var netLoss = Get(items, "Net Loss");

        // Gross and net loss are negated so that a loss shows as a negative margin. For example,
        // sale 1000 and gross loss 200 give -20.0%. Any ratio over zero sales is reported as 0
        // instead of dividing by zero.
        var grossMargin = sale == 0m ? 0m : (-grossLoss / sale) * 100m;
        var netMargin = sale == 0m ? 0m : (-netLoss / sale) * 100m;
        var purchaseRatio = sale == 0m ? 0m : (purchase / sale) * 100m;
        // The shortfall is debit-side heads minus credit-side heads, clamped at zero. For example,
        // opening 100, purchase 800, direct 50 and indirect 150 give 1100. With closing 50, income
        // 30 and sale 700 the gap is 320; if credits exceed debits it is 0.
        var totalExpenseBeforeCredit = openingStock + purchase + directExpenses + indirectExpenses;
        var breakEvenGap = Math.Max(0m, totalExpenseBeforeCredit - closingStock - income - sale);

        return new ReportResult
        {
            Title = "Profit & Loss Analysis",
            ReportName = ReportName,
            PeriodText = sheet.Title,
            Metrics =
            [
                new("Sales", JalvanoReportHelpers.Inr(sale)),
                new("Purchase", JalvanoReportHelpers.Inr(purchase)),
                new("Gross loss", JalvanoReportHelpers.Inr(grossLoss)),
                new("Net loss", JalvanoReportHelpers.Inr(netLoss)),
                new("Gross margin", $"{grossMargin:0.0}%"),
                new("Net margin", $"{netMargin:0.0}%"),
                new("Purchase / sales", $"{purchaseRatio:0.0}%"),
                new("Break-even shortfall", JalvanoReportHelpers.Inr(breakEvenGap))
            ],
            Sections =
            [
                new ReportSection
                {
                    Title = "1. P&L major heads",
                    Narrative = $"Sales are {JalvanoReportHelpers.Inr(sale)} against purchase of {JalvanoReportHelpers.Inr(purchase)}.",
                    Charts =
                    [
                        BuildMajorHeadsChart(openingStock, purchase, directExpenses, sale, closingStock, indirectExpenses)
                    ],
                    Table = BuildMajorHeadsTable(openingStock, purchase, directExpenses, sale, closingStock, grossLoss, indirectExpenses, income, netLoss)
                },
                new ReportSection
                {
                    Title = "2. Loss bridge",
                    Narrative = $"Net loss is {JalvanoReportHelpers.Inr(netLoss)}, equal to {netMargin:0.0}% of sales.",
                    Charts =
                    [
                        BuildLossBridgeChart(grossLoss, indirectExpenses, income, netLoss)
                    ],
                    Table = BuildLossBridgeTable(grossLoss, indirectExpenses, income, netLoss)
                },
                new ReportSection
                {
                    Title = "3. Ratio analysis",
                    Narrative = "Key P&L ratios for margin and cost pressure.",
                    Charts =
                    [
                        BuildRatioChart(sale, purchase, directExpenses, indirectExpenses, closingStock, netLoss)
                    ],
                    Table = BuildRatioTable(sale, purchase, directExpenses, indirectExpenses, closingStock, grossLoss, netLoss)
                },
                new ReportSection
                {
                    Title = "4. Financial checks",
                    Narrative = "Basic accounting reasonability checks from the P&L export.",
                    Table = BuildChecksTable(openingStock, purchase, directExpenses, sale, closingStock, grossLoss, indirectExpenses, income, netLoss)
                }
            ]
        };
    }

    /// <summary>
    /// The map is built from both sides of each row. The left label pairs with "Amount" and the
    /// right label with "Amount 2". Blank labels are skipped. A label seen again, even in different
    /// case, overwrites the earlier amount, so the last occurrence wins.
    /// </summary>
    private static Dictionary<string, decimal> LoadItems(ExcelSheet sheet)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        void Add(string name, decimal amount)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                result[name] = amount;
            }
        }

        foreach (DataRow row in sheet.Table.Rows)
        {
            // A sheet lacking one of these columns yields an empty label or a zero amount for that
            // side, so the row adds nothing there instead of throwing.
            Add(ReadText(row, "Liabilities"), ReadNumber(row, "Amount"));
            Add(ReadText(row, "Assets"), ReadNumber(row, "Amount 2"));
        }

        return result;
    }

    private static decimal Get(IReadOnlyDictionary<string, decimal> items, string name)
        => items.TryGetValue(name, out var value) ? value : 0m;

    /// <summary>
    /// A missing column gives an empty string, which the caller treats as "no head". Cell text is
    /// trimmed so padded labels still match the lookup keys.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString()?.Trim() ?? string.Empty : string.Empty;

    /// <summary>
    /// Resolves the column name to its ordinal before delegating to the shared reader. A missing
    /// column reads as zero.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
        => row.Table.Columns.Contains(columnName)
            ? JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName].Ordinal)
            : 0m;

    /// <summary>
    /// All six heads share one series, so they are drawn on a common scale as bars in the listed
    /// order. The derived gross and net loss are not included here.
    /// </summary>
    private static ReportChart BuildMajorHeadsChart(decimal openingStock, decimal purchase, decimal directExpenses, decimal sale, decimal closingStock, decimal indirectExpenses)
        => new()
        {
            Title = "Major P&L heads",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Amount", "#2E5E8C", new[]
                {
                    new ReportPoint("Sales", sale),
                    new ReportPoint("Purchase", purchase),
                    new ReportPoint("Open stock", openingStock),
                    new ReportPoint("Close stock", closingStock),
                    new ReportPoint("Direct exp", directExpenses),
                    new ReportPoint("Indirect exp", indirectExpenses)
                })
            ]
        };

    /// <summary>
    /// Each row's third column tags the head with its side of the trading or P&amp;L account. The
    /// two loss rows are marked as results rather than entries. Amounts are stored as formatted
    /// text, not numbers.
    /// </summary>
    private static DataTable BuildMajorHeadsTable(decimal openingStock, decimal purchase, decimal directExpenses, decimal sale, decimal closingStock, decimal grossLoss, decimal indirectExpenses, decimal income, decimal netLoss)
    {
        var table = JalvanoReportHelpers.CreateTable(["Head", "Amount", "Side"]);
        table.Rows.Add("Opening Stock", JalvanoReportHelpers.Inr(openingStock), "Trading debit");
        table.Rows.Add("Purchase", JalvanoReportHelpers.Inr(purchase), "Trading debit");
        table.Rows.Add("Direct Expenses", JalvanoReportHelpers.Inr(directExpenses), "Trading debit");
        table.Rows.Add("Sale", JalvanoReportHelpers.Inr(sale), "Trading credit");
        table.Rows.Add("Closing Stock", JalvanoReportHelpers.Inr(closingStock), "Trading credit");
        table.Rows.Add("Gross Loss", JalvanoReportHelpers.Inr(grossLoss), "Result");
        table.Rows.Add("Indirect Expenses", JalvanoReportHelpers.Inr(indirectExpenses), "P&L debit");
        table.Rows.Add("Income", JalvanoReportHelpers.Inr(income), "P&L credit");
        table.Rows.Add("Net Loss", JalvanoReportHelpers.Inr(netLoss), "Result");
        return table;
    }

    /// <summary>
    /// Income is plotted negated because it reduces the loss on the way from gross to net. The
    /// other three bars keep their stored sign.
    /// </summary>
    private static ReportChart BuildLossBridgeChart(decimal grossLoss, decimal indirectExpenses, decimal income, decimal netLoss)
        => new()
        {
            Title = "Gross loss to net loss",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Loss bridge", "#C8643C", new[]
                {
                    new ReportPoint("Gross loss", grossLoss),
                    new ReportPoint("Indirect exp", indirectExpenses),
                    new ReportPoint("Income", -income),
                    new ReportPoint("Net loss", netLoss)
                })
            ]
        };

    /// <summary>
    /// Unlike the chart, income is listed unsigned here. The "Less:" label carries the subtraction
    /// instead.
    /// </summary>
    private static DataTable BuildLossBridgeTable(decimal grossLoss, decimal indirectExpenses, decimal income, decimal netLoss)
    {
        var table = JalvanoReportHelpers.CreateTable(["Step", "Amount"]);
        table.Rows.Add("Gross Loss", JalvanoReportHelpers.Inr(grossLoss));
        table.Rows.Add("Add: Indirect Expenses", JalvanoReportHelpers.Inr(indirectExpenses));
        table.Rows.Add("Less: Income", JalvanoReportHelpers.Inr(income));
        table.Rows.Add("Net Loss", JalvanoReportHelpers.Inr(netLoss));
        return table;
    }

    /// <summary>
    /// Every bar is a percentage of sales computed with PercentValue, so zero sales flattens the
    /// chart to zeros. Closing stock is measured against sales here, while the table measures it
    /// against purchase.
    /// </summary>
    private static ReportChart BuildRatioChart(decimal sale, decimal purchase, decimal directExpenses, decimal indirectExpenses, decimal closingStock, decimal netLoss)
        => new()
        {
            Title = "Key ratios vs sales (%)",
            Kind = ChartKind.Bar,
            Series =
            [
                new ReportSeries("Ratio", "#3C8C5E", new[]
                {
                    new ReportPoint("Purchase", PercentValue(purchase, sale)),
                    new ReportPoint("Direct exp", PercentValue(directExpenses, sale)),
                    new ReportPoint("Indirect exp", PercentValue(indirectExpenses, sale)),
                    new ReportPoint("Closing stock", PercentValue(closingStock, sale)),
                    new ReportPoint("Net loss", PercentValue(netLoss, sale))
                })
            ]
        };

    /// <summary>
    /// Percentages here come from the shared helper rather than PercentValue. Closing stock is the
    /// one ratio taken over purchase instead of sales.
    /// </summary>
    private static DataTable BuildRatioTable(decimal sale, decimal purchase, decimal directExpenses, decimal indirectExpenses, decimal closingStock, decimal grossLoss, decimal netLoss)
    {
        var table = JalvanoReportHelpers.CreateTable(["Ratio", "Value"]);
        table.Rows.Add("Purchase / Sales", JalvanoReportHelpers.Percent(purchase, sale));
        table.Rows.Add("Direct Expenses / Sales", JalvanoReportHelpers.Percent(directExpenses, sale));
        table.Rows.Add("Indirect Expenses / Sales", JalvanoReportHelpers.Percent(indirectExpenses, sale));
        table.Rows.Add("Closing Stock / Purchase", JalvanoReportHelpers.Percent(closingStock, purchase));
        table.Rows.Add("Gross Loss / Sales", JalvanoReportHelpers.Percent(grossLoss, sale));
        table.Rows.Add("Net Loss / Sales", JalvanoReportHelpers.Percent(netLoss, sale));
        return table;
    }

    /// <summary>
    /// Both account halves are re-totalled to show whether the export balances. Gross loss sits on
    /// the trading credit side and the P&amp;L debit side. For example, opening 100, purchase 800
    /// and direct 50 give a debit of 950. Sale 700, closing 50 and gross loss 200 also total 950,
    /// so the difference is 0.
    /// </summary>
    private static DataTable BuildChecksTable(decimal openingStock, decimal purchase, decimal directExpenses, decimal sale, decimal closingStock, decimal grossLoss, decimal indirectExpenses, decimal income, decimal netLoss)
    {
        var table = JalvanoReportHelpers.CreateTable(["Check", "Value", "Comment"]);
        var tradingDebit = openingStock + purchase + directExpenses;
        var tradingCredit = sale + closingStock + grossLoss;
        var profitDebit = grossLoss + indirectExpenses;
        // The net loss is added to income to close the P&L side. A nonzero difference means the
        // nine heads read from the sheet do not reconcile.
        var profitCredit = income + netLoss;
        table.Rows.Add("Trading debit total", JalvanoReportHelpers.Inr(tradingDebit), "Opening stock + purchase + direct expenses");
        table.Rows.Add("Trading credit total", JalvanoReportHelpers.Inr(tradingCredit), "Sales + closing stock + gross loss");
        table.Rows.Add("Trading difference", JalvanoReportHelpers.Inr(tradingDebit - tradingCredit), "Should be near zero");
        table.Rows.Add("P&L debit total", JalvanoReportHelpers.Inr(profitDebit), "Gross loss + indirect expenses");
        table.Rows.Add("P&L credit total", JalvanoReportHelpers.Inr(profitCredit), "Income + net loss");
        table.Rows.Add("P&L difference", JalvanoReportHelpers.Inr(profitDebit - profitCredit), "Should be near zero");
        return table;
    }

    /// <summary>
    /// Returns a raw decimal for charting, not formatted text. A zero denominator gives 0; for
    /// example, 250 over 1000 gives 25.
    /// </summary>
    private static decimal PercentValue(decimal numerator, decimal denominator)
        => denominator == 0m ? 0m : (numerator / denominator) * 100m;
}
