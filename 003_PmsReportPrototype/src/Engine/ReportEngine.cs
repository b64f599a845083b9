/*
 * Picks the report handler for a loaded sheet. A caller-supplied report key is matched first
 * against each handler's name and alias list, after stripping punctuation and case. Only when no
 * key is given, or none matches, does it ask each handler in registration order whether it can
 * handle the sheet's content. Detect returns the first match or null and does not generate the
 * report itself. The handler instances are created once per engine, and the same instances are
 * returned on every call.
 */
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Engine;

public sealed class ReportEngine
{
    /// <summary>
    /// Registration order matters in both lookups, because each takes the first handler that
    /// matches. When two handlers' CanHandle both accept a sheet, the earlier entry wins. Every
    /// handler here has a branch in GetAliases; a handler added without one can be selected by key
    /// only through its ReportName.
    /// </summary>
    private readonly IReadOnlyList<IReportHandler> _handlers =
    [
        new InventoryJalvanoCompanyReport(),
        new InventoryJalvanoPartyReport(),
        new InventoryPurchaseAllReport(),
        new InventorySaleAllBillReport(),
        new InventorySalesOutstandingAgewiseReport(),
        new InventorySalesmanOutstandingReport(),
        new SalesmanSalesSummaryReport(),
        new SalesmanCollectionSummaryReport(),
        new SalesmanHqtrMboReport(),
        new SalesmanCompanySalesmanContributionReport(),
        new SalesmanWiseAnalysisReport(),
        new ComparativeSopcCompanyWiseReport(),
        new ComparativeSopcProductWiseReport(),
        new StockBatchWiseReport(),
        new AnalysisCollectionCompanyWiseReport(),
        new AccountTrialBalanceReport(),
        new AccountsProfitLossReport(),
        new DmwDailyInventoryReport(),
        new TerritoryAnalyticsReport(),
        new ManagementOverallAsmReport(),
        new ManagementOverallRsmReport(),
        new ManagementOverallPartyAllReport(),
        new MsrOverallPerformanceReport(),
        new ManagementCompByEntityAsmReport(),
        new ManagementMsrMonthlyRatioReport(),
        new ManagementMsrTargetSaleSampleReport()
    ];

    /// <summary>
    /// Returns null when the key matches nothing and no handler accepts the sheet. When the key
    /// does match, the sheet is not consulted at all.
    /// </summary>
    public IReportHandler? Detect(ExcelSheet sheet, string? reportKey = null)
    {
        // A null, empty or whitespace-only key skips the keyed lookup and goes straight to content
        // detection.
        if (!string.IsNullOrWhiteSpace(reportKey))
        {
            // The key is normalized once here, while ReportName and aliases are normalized on each
            // comparison, so both sides pass through the same rule. For example, the key
            // "salesman_sales summary" becomes "SALESMANSALESSUMMARY" and matches the alias
            // "SALESMAN_SALES_SUMMARY" of SalesmanSalesSummaryReport.
            var normalizedKey = Normalize(reportKey);
            // ReportName is tested before the aliases. Any stops at the first equal alias, and
            // because GetAliases is a lazy iterator, the later branches are not evaluated once a
            // match is found.
            var keyed = _handlers.FirstOrDefault(handler =>
                Normalize(handler.ReportName) == normalizedKey ||
                GetAliases(handler).Any(alias => Normalize(alias) == normalizedKey));
            // An unrecognised key is not an error: it falls through to content detection, so a
            // wrong key can still yield a handler chosen from the sheet.
            if (keyed is not null)
            {
                return keyed;
            }
        }

        // CanHandle is called on each handler in list order until one returns true; later handlers
        // are not asked.
        return _handlers.FirstOrDefault(handler => handler.CanHandle(sheet));
    }

    /// <summary>
    /// The branches are independent if statements, not else-if, so a handler yields the aliases of
    /// every type test it passes. Many entries are spellings that normalize to the same key; for
    /// example, "Inventory_Purchase_All" and "INVENTORY_PURCHASE_ALL" both become
    /// "INVENTORYPURCHASEALL". Others, such as "Purchase Report Bill Wise All", add a distinct key.
    /// </summary>
    private static IEnumerable<string> GetAliases(IReportHandler handler)
    {
        if (handler is InventoryJalvanoCompanyReport)
        {
            yield return "Inventory_DMW_Company";
            yield return "D-W-M Company Wise";
        }

        if (handler is InventoryJalvanoPartyReport)
        {
            yield return "Inventory_DMW_Party";
            yield return "D-W-M Party Wise";
        }

        if (handler is InventoryPurchaseAllReport)
        {
            yield return "Inventory_Purchase_All";
            yield return "INVENTORY_PURCHASE_ALL";
            yield return "Purchase_All";
            yield return "Purchase Report Bill Wise All";
        }

        if (handler is InventorySaleAllBillReport)
        {
            yield return "Inventory_Sale_All_Bill";
            yield return "INVENTORY_SALE_ALL_BILL";
            yield return "Sale_All_Bill";
            yield return "Bill Wise Sale Report All";
        }

        // This key shares a prefix with the agewise handler's
        // "Inventory_Sales_SalesMan_SalesManOutstanding_Agewise". Matching is whole-string
        // equality after normalization, so "INVENTORYSALESSALESMANSALESMANOUTSTANDING" selects
        // only this handler.
        if (handler is InventorySalesmanOutstandingReport)
        {
            yield return "Inventory_Sales_SalesMan_SalesManOutstanding";
            yield return "SALESMAN_OUTSTANDING";
            yield return "SalesMan Wise Summary";
        }

        if (handler is SalesmanSalesSummaryReport)
        {
            yield return "SalesMan_Summary_SalesSummary";
            yield return "SalesMan-Summary-Sales Summary";
            yield return "SALESMAN_SALES_SUMMARY";
            yield return "All SalesMan Wise Special Report";
        }

        if (handler is SalesmanCollectionSummaryReport)
        {
            yield return "SalesMan_Collection_SalesManCollectionDetailSummary";
            yield return "SalesMan_CollectionCollection_DetailSummary";
            yield return "SalesMan-CollectionCollection(DetailSummary)";
            yield return "SALESMAN_COLLECTION_SUMMARY";
            yield return "SaleMan Wise Collection Detail Summary";
        }

        if (handler is SalesmanHqtrMboReport)
        {
            yield return "SalesMan_Contribution_HQtrWiseMBOReport";
            yield return "SalesMan-Contribution-H.Qtr Wise MBO Report";
            // Both the "Contribution" and "Conytibution" spellings are listed, so keys using
            // either one reach this handler.
            yield return "SalesMan_Conytibution_HQtrWiseMBOReport";
            yield return "SalesMan-Conytibution-H.Qtr Wise MBO Report";
            yield return "SALESMAN_HQTR_MBO";
            yield return "HQtr Wise MBO Report";
        }

        if (handler is SalesmanCompanySalesmanContributionReport)
        {
            yield return "SalesMan_Contribution_CompanySalesManWiseContributionReport";
            yield return "SalesMan-Contribution-Company Sales Man Wise Contribution Report";
            yield return "SALESMAN_COMPANY_SALESMAN_CONTRIBUTION";
            yield return "Contribution Report Company SalesMan";
        }

        if (handler is SalesmanWiseAnalysisReport)
        {
            yield return "Salesman_Salesmanwise_SalesManWiseAnalysisReport";
            yield return "SalesMan-SalesMan Wise-SalesManWise Analysis Report";
            yield return "SALESMAN_WISE_ANALYSIS";
            yield return "Sales Person Analysis Report";
        }

        if (handler is ComparativeSopcCompanyWiseReport)
        {
            yield return "ComparativeAnalysis_AllSopcStockCompanyWise";
            yield return "Comparative Analysis-All SOPC Stock Company Wise";
            yield return "COMPARATIVE_SOPC_COMPANY_WISE";
            yield return "All SOPC Company Wise Report";
        }

        if (handler is ComparativeSopcProductWiseReport)
        {
            yield return "ComparativeAnalysis_CompanyWiseSOPC";
            yield return "ComparativeAnalysis_CompanyWiseSopc";
            yield return "Comparative Analysis-Company Wise SOPC";
            yield return "COMPARATIVE_SOPC_PRODUCT_WISE";
            yield return "Company Wise SOPC Comparative Analysis";
        }

        if (handler is InventorySalesOutstandingAgewiseReport)
        {
            yield return "Inventory_Sales_SalesMan_SalesManOutstanding_Agewise";
            yield return "Inventory_SalesOutstanding_All_Outstanding_Agewise";
            yield return "OUTSTANDING_AGEWISE";
            yield return "OutStandingAge Wise";
        }

        if (handler is StockBatchWiseReport)
        {
            yield return "Stock_Stock_BankReportBatchWise";
            yield return "stock_stock_bankreportbatchwise";
            yield return "STOCK_BATCH_WISE";
            yield return "Bank Report Stock Report";
        }

        if (handler is AnalysisCollectionCompanyWiseReport)
        {
            yield return "Analysis_Collection_Report_Company_Wise";
            yield return "Analysis_Collection_Report_Company_wise";
            yield return "COLLECTION_COMPANY_WISE";
            yield return "Collection Report Company Wise";
        }

        if (handler is AccountTrialBalanceReport)
        {
            yield return "Account_Finalaccount_TrialBalance";
            yield return "TRIAL_BALANCE";
            yield return "Trial Balance Group Wise";
        }

        if (handler is AccountsProfitLossReport)
        {
            yield return "Accounts_Finalaccount_ProfitLoss";
            yield return "PROFIT_LOSS";
            yield return "Trading and Profit Loss";
        }

        if (handler is DmwDailyInventoryReport)
        {
            yield return "Inventory_DMW_Overall";
            yield return "D-W-M Overall";
        }

        // Twelve territory keys plus the generic name all select this one handler. The key is not
        // passed on to Generate, which receives only the sheet.
        if (handler is TerritoryAnalyticsReport)
        {
            yield return "Territory_PastBudget_MonthlyHqtrWise";
            yield return "Territory_PastBudget_HqtrBudgetPlanning";
            yield return "Territory_Contribution_MonthlyOverallVsHqtr";
            yield return "Territory_Performance_MonthlyHqtrWisePerformance";
            yield return "Territory_Target_TargetAchievementHqtrWise";
            yield return "Territory_Contribution_MonthlyOverallVsProduct";
            yield return "Territory_OverallPerformance_HeadqtrPerformance";
            yield return "Territory_Profit_HeadQtrByNet";
            yield return "Territory_Profit_BySaleExpense";
            yield return "Territory_Target_TargetAchievement";
            yield return "Territory_Target_TargetSaleMonthly";
            yield return "Territory_Analysis_TSNC_TgtPrimarySecColl";
            yield return "Territory Analytics";
        }

        if (handler is ManagementOverallAsmReport)
        {
            yield return "Management_OverallPerformance_ASM";
            yield return "Management Comparative-Overall Performance-ASM";
        }

        if (handler is ManagementOverallRsmReport)
        {
            yield return "Management_OverallPerformance_RSM";
            yield return "Management Comparative-Overall Performance-RSM";
        }

        if (handler is ManagementOverallPartyAllReport)
        {
            yield return "Management_OverallPerformance_PartyAll";
            yield return "Management Comparative-Overall Performance-Party ALL";
        }

        if (handler is MsrOverallPerformanceReport)
        {
            yield return "MSR_OverallPerformance_MSR";
            yield return "Management Comparative-Overall Performance-MSR";
        }

        if (handler is ManagementCompByEntityAsmReport)
        {
            yield return "Management_CompByEntity_ASM";
            yield return "Management Comparative-Comp.By Entity-ASM";
        }

        if (handler is ManagementMsrMonthlyRatioReport)
        {
            yield return "Management_MSRAnalysis_MonthlyRatio";
            yield return "Management Comparative-MSR Analysis-Monthly Ratio Analysis";
        }

        if (handler is ManagementMsrTargetSaleSampleReport)
        {
            yield return "Management_MSRAnalysis_TargetSaleSample";
            yield return "Management Comparative-MSR TARGET/SALES/SAMPLE";
        }
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased with the invariant culture so the result does not
    /// depend on the machine's locale. For example, "D-W-M Company Wise" becomes "DWMCOMPANYWISE".
    /// Letters outside ASCII are kept, because char.IsLetterOrDigit follows Unicode categories.
    /// </summary>
    private static string Normalize(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
