/*
 * Recognises a trial-balance worksheet and turns it into a report of headline metrics and seven
 * sections of charts and tables. Generate first calls LoadRows, which walks the sheet's rows in
 * order. It carries the most recent group heading forward, so each ledger row and each "Group
 * Total:" row is tagged with that group. The resulting ledger and group lists are the only shared
 * state, and every Build method reads them through LINQ without changing them before returning a
 * new chart or DataTable. Amounts stay decimal until they are placed into a table or metric, where
 * the helper's Inr method turns them into text.
 */
using System.Data;
using System.Globalization;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype.Reports;

public sealed class AccountTrialBalanceReport : IReportHandler
{
    public string ReportName => "Account Trial Balance";

    /// <summary>
    /// Accepts the sheet on either of two tests: the file name and title contain one of two marker
    /// words, or the headers include all six key columns. Both tests compare against text that has
    /// passed through JalvanoReportHelpers.Normalize.
    /// </summary>
    public bool CanHandle(ExcelSheet sheet)
    {
        // File name and title are joined with a space, so a marker in either one is enough to
        // match.
        var joined = JalvanoReportHelpers.Normalize($"{sheet.FileName} {sheet.Title}");
        var headers = sheet.Headers.Select(JalvanoReportHelpers.Normalize).ToHashSet();

        // The header test needs all six keys, so a sheet that lacks any one of them is accepted
        // only through the marker words.
        return joined.Contains("TRIALBALANCEGROUPWISE")
            || joined.Contains("FINALACCOUNTTRIALBALANCE")
            || (headers.Contains("PCODE") && headers.Contains("NAME") && headers.Contains("DEBIT") && headers.Contains("CREDIT") && headers.Contains("CLBLDR") && headers.Contains("CLBLCR"));
    }

    public ReportResult Generate(ExcelSheet sheet)
    {
        var data = LoadRows(sheet);
        // Without this guard, the First calls below would throw on an empty sequence with a less
        // specific message.
        if (data.Ledgers.Count == 0)
        {
            throw new InvalidOperationException("No ledger rows found in the trial balance file.");
        }

        var totalDebit = data.Ledgers.Sum(l => l.Debit);
        var totalCredit = data.Ledgers.Sum(l => l.Credit);
        var totalClosingDr = data.Ledgers.Sum(l => l.ClosingDebit);
        var totalClosingCr = data.Ledgers.Sum(l => l.ClosingCredit);
        // OrderByDescending is stable, so when closing balances tie, the ledger loaded first wins.
        // If every closing debit is zero, the first ledger is still named as the top ledger.
        var biggestDebit = data.Ledgers.OrderByDescending(l => l.ClosingDebit).First();
        var biggestCredit = data.Ledgers.OrderByDescending(l => l.ClosingCredit).First();

        return new ReportResult
        {
            Title = "Trial Balance Analysis",
            ReportName = ReportName,
            PeriodText = $"{sheet.Title} | {data.Ledgers.Count} ledgers | {data.Groups.Count} groups",
            Metrics =
            [
                new ReportMetric("Ledgers", data.Ledgers.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Groups", data.Groups.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportMetric("Period debit", JalvanoReportHelpers.Inr(totalDebit)),
                new ReportMetric("Period credit", JalvanoReportHelpers.Inr(totalCredit)),
                new ReportMetric("Closing Dr", JalvanoReportHelpers.Inr(totalClosingDr)),
                new ReportMetric("Closing Cr", JalvanoReportHelpers.Inr(totalClosingCr)),
                new ReportMetric("Top Dr ledger", biggestDebit.Name),
                new ReportMetric("Top Cr ledger", biggestCredit.Name)
            ],
            Sections =
            [
                new ReportSection
                {
                    // Section titles carry their numbers as literal text, so reordering these
                    // entries also means renumbering the titles.
                    Title = "1. Group closing balances",
                    Narrative = "Closing debit and credit balances summarized by group.",
                    Charts =
                    [
                        BuildGroupDebitChart(data.Groups),
                        BuildGroupCreditChart(data.Groups)
                    ],
                    Table = BuildGroupTable(data.Groups)
                },
                new ReportSection
                {
                    Title = "2. Top closing debit ledgers",
                    Narrative = $"{biggestDebit.Name} has the highest closing debit at {JalvanoReportHelpers.Inr(biggestDebit.ClosingDebit)}.",
                    Charts = [BuildLedgerDebitChart(data.Ledgers)],
                    Table = BuildTopDebitLedgerTable(data.Ledgers)
                },
                new ReportSection
                {
                    Title = "3. Top closing credit ledgers",
                    Narrative = $"{biggestCredit.Name} has the highest closing credit at {JalvanoReportHelpers.Inr(biggestCredit.ClosingCredit)}.",
                    Charts = [BuildLedgerCreditChart(data.Ledgers)],
                    Table = BuildTopCreditLedgerTable(data.Ledgers)
                },
                new ReportSection
                {
                    Title = "4. Debtor and creditor exposure",
                    Narrative = "Focuses on Party/Sundry Debtor and Company/Sundry Creditor groups.",
                    Charts = [BuildDebtorCreditorChart(data.Groups)],
                    Table = BuildDebtorCreditorTable(data.Ledgers)
                },
                new ReportSection
                {
                    Title = "5. Cash, bank and tax position",
                    Narrative = "Key liquidity and statutory groups.",
                    Charts = [BuildCashBankTaxChart(data.Groups)],
                    Table = BuildCashBankTaxTable(data.Groups)
                },
                new ReportSection
                {
                    Title = "6. Movement and anomaly checks",
                    Narrative = "Highlights large movement ledgers, inactive opening balances, and unusual dual-side balances.",
                    Table = BuildAnomalyTable(data.Ledgers)
                },
                new ReportSection
                {
                    Title = "7. Statistical outlier ledgers",
                    Narrative = "Outliers are detected using the IQR rule on absolute closing balance.",
                    Table = BuildOutlierTable(data.Ledgers)
                }
            ]
        };
    }

    /// <summary>
    /// Each row is classified by its Pcode and Name cells. A blank Pcode with a Name sets the
    /// current group, a "Group Total:" Name records that group's totals, and a row with both Pcode
    /// and Name is a ledger. For example, a heading row "Sundry Debtors" tags the ledger rows below
    /// it, and the total row after them becomes a GroupRow with that name. Rows with neither cell,
    /// or with a Pcode but no Name, are skipped.
    /// </summary>
    private static TrialBalanceData LoadRows(ExcelSheet sheet)
    {
        var ledgers = new List<LedgerRow>();
        var groups = new List<GroupRow>();
        // Ledgers or totals that appear before any heading get an empty group name.
        var currentGroup = "";

        foreach (DataRow row in sheet.Table.Rows)
        {
            var pcode = ReadText(row, "Pcode");
            var name = ReadText(row, "Name");

            // The "Group Total:" exclusion matters because total rows usually have a blank Pcode.
            // Without it they would be taken as headings and would overwrite the current group.
            if (string.IsNullOrWhiteSpace(pcode) && !string.IsNullOrWhiteSpace(name) && !name.Equals("Group Total:", StringComparison.OrdinalIgnoreCase))
            {
                currentGroup = name;
            }
            else if (name.Equals("Group Total:", StringComparison.OrdinalIgnoreCase))
            {
                // The match is exact apart from case, and ReadText has already trimmed the text. A
                // second total with no new heading in between reuses the previous group name, so
                // duplicate group names are possible.
                groups.Add(new GroupRow(currentGroup, ReadNumber(row, "Op. Dr"), ReadNumber(row, "Op. Cr"), ReadNumber(row, "Debit"), ReadNumber(row, "Credit"), ReadNumber(row, "Cl.Bl. Dr"), ReadNumber(row, "Cl.Bl. Cr")));
            }
            else if (!string.IsNullOrWhiteSpace(pcode) && !string.IsNullOrWhiteSpace(name))
            {
                ledgers.Add(new LedgerRow(currentGroup, pcode, name, ReadText(row, "HQtr"), ReadNumber(row, "Op. Dr"), ReadNumber(row, "Op. Cr"), ReadNumber(row, "Debit"), ReadNumber(row, "Credit"), ReadNumber(row, "Cl.Bl. Dr"), ReadNumber(row, "Cl.Bl. Cr")));
            }
        }

        return new TrialBalanceData(ledgers, groups);
    }

    /// <summary>
    /// Returns an empty string when the column is absent or the cell is DBNull, so callers can call
    /// string methods on the result without null checks.
    /// </summary>
    private static string ReadText(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            return "";
        }

        return row[columnName]?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// An absent column reads as zero, so sheets without the opening columns still load. Otherwise
    /// the value is parsed by the shared helper, looked up by the column's ordinal.
    /// </summary>
    private static decimal ReadNumber(DataRow row, string columnName)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            return 0m;
        }

        return JalvanoReportHelpers.ReadNumber(row, row.Table.Columns[columnName].Ordinal);
    }

    /// <summary>
    /// Group and ledger charts are capped at 12 bars, and each label is shortened by ShortLabel.
    /// </summary>
    private static ReportChart BuildGroupDebitChart(IReadOnlyList<GroupRow> groups) => new()
    {
        Title = "Top groups by closing debit",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Closing Dr", "#2E5E8C", groups.OrderByDescending(g => g.ClosingDebit).Take(12).Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingDebit)).ToList())]
    };

    private static ReportChart BuildGroupCreditChart(IReadOnlyList<GroupRow> groups) => new()
    {
        Title = "Top groups by closing credit",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Closing Cr", "#C8643C", groups.OrderByDescending(g => g.ClosingCredit).Take(12).Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingCredit)).ToList())]
    };

    private static DataTable BuildGroupTable(IReadOnlyList<GroupRow> groups)
    {
        var groupTable = JalvanoReportHelpers.CreateTable("Group", "Debit", "Credit", "Closing Dr", "Closing Cr", "Net Balance");
        // Groups are ranked by their larger closing side, so large credit groups sort among large
        // debit ones. For example, a group with Dr 0 and Cr 500 comes above a group with Dr 300
        // and Cr 0.
        foreach (var group in groups.OrderByDescending(g => Math.Max(g.ClosingDebit, g.ClosingCredit)))
        {
            groupTable.Rows.Add(group.Name, JalvanoReportHelpers.Inr(group.Debit), JalvanoReportHelpers.Inr(group.Credit), JalvanoReportHelpers.Inr(group.ClosingDebit), JalvanoReportHelpers.Inr(group.ClosingCredit), JalvanoReportHelpers.Inr(group.NetBalance));
        }

        return groupTable;
    }

    private static ReportChart BuildLedgerDebitChart(IReadOnlyList<LedgerRow> ledgers) => new()
    {
        Title = "Top closing debit ledgers",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Closing Dr", "#3C8C5E", ledgers.OrderByDescending(l => l.ClosingDebit).Take(12).Select(l => new ReportPoint(ShortLabel(l.Name), l.ClosingDebit)).ToList())]
    };

    private static DataTable BuildTopDebitLedgerTable(IReadOnlyList<LedgerRow> ledgers)
    {
        var ledgerTable = JalvanoReportHelpers.CreateTable("Rank", "Group", "Ledger", "Closing Dr", "Debit", "Credit");
        // Rank follows the sorted order starting at 1; ties keep the order in which rows were
        // loaded.
        var rank = 1;
        foreach (var ledger in ledgers.OrderByDescending(l => l.ClosingDebit).Take(20))
        {
            ledgerTable.Rows.Add(rank, ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.ClosingDebit), JalvanoReportHelpers.Inr(ledger.Debit), JalvanoReportHelpers.Inr(ledger.Credit));
            rank++;
        }

        return ledgerTable;
    }

    private static ReportChart BuildLedgerCreditChart(IReadOnlyList<LedgerRow> ledgers) => new()
    {
        Title = "Top closing credit ledgers",
        Kind = ChartKind.Bar,
        Series = [new ReportSeries("Closing Cr", "#9C6FB0", ledgers.OrderByDescending(l => l.ClosingCredit).Take(12).Select(l => new ReportPoint(ShortLabel(l.Name), l.ClosingCredit)).ToList())]
    };

    private static DataTable BuildTopCreditLedgerTable(IReadOnlyList<LedgerRow> ledgers)
    {
        var ledgerTable = JalvanoReportHelpers.CreateTable("Rank", "Group", "Ledger", "Closing Cr", "Debit", "Credit");
        var rank = 1;
        foreach (var ledger in ledgers.OrderByDescending(l => l.ClosingCredit).Take(20))
        {
            ledgerTable.Rows.Add(rank, ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.ClosingCredit), JalvanoReportHelpers.Inr(ledger.Debit), JalvanoReportHelpers.Inr(ledger.Credit));
            rank++;
        }

        return ledgerTable;
    }

    private static ReportChart BuildDebtorCreditorChart(IReadOnlyList<GroupRow> groups)
    {
        // The name filter is a case-insensitive substring match, so this list holds both the PARTY
        // and the COMPANY groups. If no group name matches, both series are empty.
        var debtors = groups.Where(g => g.Name.Contains("PARTY", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("COMPANY", StringComparison.OrdinalIgnoreCase)).ToList();
        return new ReportChart
        {
            Title = "Debtor / creditor closing balances",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Closing Dr", "#2E5E8C", debtors.Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingDebit)).ToList()),
                new ReportSeries("Closing Cr", "#C8643C", debtors.Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingCredit)).ToList())
            ]
        };
    }

    private static DataTable BuildDebtorCreditorTable(IReadOnlyList<LedgerRow> ledgers)
    {
        var debtorTable = JalvanoReportHelpers.CreateTable("Group", "Ledger", "Closing Dr", "Closing Cr", "Net");
        // This filters on the heading name carried onto each ledger, not on the group total rows,
        // and keeps the 30 ledgers with the largest closing side.
        foreach (var ledger in ledgers.Where(l => l.Group.Contains("PARTY", StringComparison.OrdinalIgnoreCase) || l.Group.Contains("COMPANY", StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(l => Math.Max(l.ClosingDebit, l.ClosingCredit))
                     .Take(30))
        {
            debtorTable.Rows.Add(ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.ClosingDebit), JalvanoReportHelpers.Inr(ledger.ClosingCredit), JalvanoReportHelpers.Inr(ledger.NetBalance));
        }

        return debtorTable;
    }

    private static ReportChart BuildCashBankTaxChart(IReadOnlyList<GroupRow> groups)
    {
        // Substring matching means any group whose name contains CASH, BANK or TAX is included.
        // The groups keep their input order and the list has no cap.
        var filtered = groups.Where(g => g.Name.Contains("CASH", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("BANK", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("TAX", StringComparison.OrdinalIgnoreCase)).ToList();
        return new ReportChart
        {
            Title = "Cash, bank and tax closing balances",
            Kind = ChartKind.GroupedBar,
            Series =
            [
                new ReportSeries("Closing Dr", "#3C8C5E", filtered.Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingDebit)).ToList()),
                new ReportSeries("Closing Cr", "#C8643C", filtered.Select(g => new ReportPoint(ShortLabel(g.Name), g.ClosingCredit)).ToList())
            ]
        };
    }

    private static DataTable BuildCashBankTaxTable(IReadOnlyList<GroupRow> groups)
    {
        var statTable = JalvanoReportHelpers.CreateTable("Group", "Closing Dr", "Closing Cr", "Net");
        // The filter repeats the chart's predicate, so the chart and the table list the same
        // groups in the same order.
        foreach (var group in groups.Where(g => g.Name.Contains("CASH", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("BANK", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("TAX", StringComparison.OrdinalIgnoreCase)))
        {
            statTable.Rows.Add(group.Name, JalvanoReportHelpers.Inr(group.ClosingDebit), JalvanoReportHelpers.Inr(group.ClosingCredit), JalvanoReportHelpers.Inr(group.NetBalance));
        }

        return statTable;
    }

    private static DataTable BuildAnomalyTable(IReadOnlyList<LedgerRow> ledgers)
    {
        var anomalyTable = JalvanoReportHelpers.CreateTable("Signal", "Group", "Ledger", "Value");

        // The three blocks are independent, and each adds up to 10 rows. A ledger can therefore
        // appear under more than one signal.
        foreach (var ledger in ledgers.Where(l => l.ClosingDebit > 0 && l.ClosingCredit > 0).OrderByDescending(l => l.AbsoluteClosing).Take(10))
        {
            anomalyTable.Rows.Add("Both Dr and Cr closing", ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.ClosingDebit) + " / " + JalvanoReportHelpers.Inr(ledger.ClosingCredit));
        }

        // Zero movement means Debit + Credit equals 0. The value shown is the larger closing side,
        // not the opening balance.
        foreach (var ledger in ledgers.Where(l => l.PeriodMovement == 0 && (l.OpeningDebit > 0 || l.OpeningCredit > 0)).OrderByDescending(l => l.AbsoluteClosing).Take(10))
        {
            anomalyTable.Rows.Add("Opening balance with no movement", ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.AbsoluteClosing));
        }

        // This block always adds up to 10 rows, even when those ledgers have no movement.
        foreach (var ledger in ledgers.OrderByDescending(l => l.PeriodMovement).Take(10))
        {
            anomalyTable.Rows.Add("High period movement", ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.PeriodMovement));
        }

        return anomalyTable;
    }

    private static DataTable BuildOutlierTable(IReadOnlyList<LedgerRow> ledgers)
    {
        var outlierTable = JalvanoReportHelpers.CreateTable("Group", "Ledger", "Closing Balance", "Signal");
        // Zero balances are left out of the quartile estimate, but the fence below is then applied
        // to every ledger.
        var values = ledgers.Select(l => l.AbsoluteClosing).Where(v => v > 0).Order().ToList();

        // Fewer than four nonzero values would leave a half too small for a quartile, so a single
        // placeholder row is returned instead.
        if (values.Count < 4)
        {
            outlierTable.Rows.Add("N/A", "", "Not enough data", "");
            return outlierTable;
        }

        // The halves exclude the middle value when the count is odd. For example, with seven
        // values [1,2,3,4,5,6,100], lower is [1,2,3] and upper is [5,6,100]. If Median returns the
        // middle element, q1 = 2 and q3 = 6.
        var lower = values.Take(values.Count / 2).ToList();
        var upper = values.Skip((values.Count + 1) / 2).ToList();
        var q1 = JalvanoReportHelpers.Median(lower);
        var q3 = JalvanoReportHelpers.Median(upper);
        // Only a high fence is used, so unusually small balances are never flagged. Continuing the
        // example, the fence is 6 + 1.5 × 4 = 12, so the ledger holding 100 is listed.
        var highFence = q3 + (1.5m * (q3 - q1));

        foreach (var ledger in ledgers.Where(l => l.AbsoluteClosing > highFence).OrderByDescending(l => l.AbsoluteClosing).Take(25))
        {
            outlierTable.Rows.Add(ledger.Group, ledger.Name, JalvanoReportHelpers.Inr(ledger.AbsoluteClosing), "High closing balance outlier");
        }

        // A marker row is added so the section never renders as an empty table.
        if (outlierTable.Rows.Count == 0)
        {
            outlierTable.Rows.Add("None", "", "No high balance outliers detected", "");
        }

        return outlierTable;
    }

    /// <summary>
    /// Cuts the label to its first 18 characters, so two names that share the same first 18
    /// characters produce identical chart labels.
    /// </summary>
    private static string ShortLabel(string value) => value.Length <= 18 ? value : value[..18];

    private sealed record TrialBalanceData(List<LedgerRow> Ledgers, List<GroupRow> Groups);

    /// <summary>
    /// Holds one ledger as loaded, together with the values derived from it that the sorting and
    /// anomaly checks use.
    /// </summary>
    private sealed record LedgerRow(string Group, string Pcode, string Name, string Headquarters, decimal OpeningDebit, decimal OpeningCredit, decimal Debit, decimal Credit, decimal ClosingDebit, decimal ClosingCredit)
    {
        /// <summary>
        /// A positive result is a net debit and a negative one a net credit. For example, Dr 100
        /// and Cr 40 give 60.
        /// </summary>
        public decimal NetBalance => ClosingDebit - ClosingCredit;
        /// <summary>
        /// This is the larger closing side, not the absolute value of the net. Dr 100 and Cr 40
        /// give 100 here, not 60.
        /// </summary>
        public decimal AbsoluteClosing => Math.Max(ClosingDebit, ClosingCredit);
        /// <summary>
        /// Gross activity on both sides, so entries that offset each other still count. Debit 50
        /// and Credit 50 give 100.
        /// </summary>
        public decimal PeriodMovement => Debit + Credit;
    }

    /// <summary>
    /// Holds the totals read from one "Group Total:" row, under the name of the heading that came
    /// before it.
    /// </summary>
    private sealed record GroupRow(string Name, decimal OpeningDebit, decimal OpeningCredit, decimal Debit, decimal Credit, decimal ClosingDebit, decimal ClosingCredit)
    {
        /// <summary>
        /// Uses the same sign rule as the ledger NetBalance: positive means the debit side is
        /// larger.
        /// </summary>
        public decimal NetBalance => ClosingDebit - ClosingCredit;
    }
}
