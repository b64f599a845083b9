/*
 * Lists each sale report metric key with its display label and a default-on flag.
 * DefaultEnabledKeys turns the flagged keys into a case-insensitive set. DashboardDefaultKeys is a
 * separate fixed set holding the fifteen report metrics without the four current_* keys.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace PmsCustomTopmostDisplay.Production
{
    internal static class SaleReportMetricCatalog
    {
        /// <summary>
        /// Keys are compared as plain strings, so the four current_* keys must stay spelled exactly
        /// as ProductionDataService tests them.
        /// </summary>
        public static readonly SaleReportMetric[] Metrics = new[]
        {
            new SaleReportMetric("party_name", "Party Name", true),
            new SaleReportMetric("credit_limit", "Credit Limit", true),
            new SaleReportMetric("party_outstanding", "Outstanding", true),
            new SaleReportMetric("available_credit", "Available Credit", true),
            new SaleReportMetric("credit_risk", "Credit Risk", true),
            new SaleReportMetric("sales_performance", "Sales Performance", true),
            new SaleReportMetric("outstanding_summary", "Outstanding Summary", true),
            new SaleReportMetric("recent_invoice_list", "Recent Invoices", true),
            new SaleReportMetric("purchase_pattern", "Customer Purchase Pattern", true),
            new SaleReportMetric("payment_behaviour", "Payment Behaviour", true),
            new SaleReportMetric("near_expiry_clearance", "Near Expiry Clearance", true),
            new SaleReportMetric("stock_clearance_priority", "Stock Clearance Priority", true),
            new SaleReportMetric("cross_sell_opportunity", "Cross-Sell Opportunity", true),
            new SaleReportMetric("current_invoice_impact", "Current Invoice Impact", true),
            new SaleReportMetric("order_value_gap", "Order Value Gap", true),
            // These switch on the rows that ProductionDataService builds from the request itself.
            new SaleReportMetric("current_invoice", "Invoice", true),
            new SaleReportMetric("current_item_detail", "Item", true),
            new SaleReportMetric("current_rate", "Current Rate", true),
            new SaleReportMetric("current_discount", "Current Disc", true)
        };

        /// <summary>
        /// This set uses the default case-sensitive comparer, unlike the set returned by
        /// DefaultEnabledKeys.
        /// </summary>
        public static readonly HashSet<string> DashboardDefaultKeys = new HashSet<string>
        {
            "party_name",
            "credit_limit",
            "party_outstanding",
            "available_credit",
            "credit_risk",
            "sales_performance",
            "outstanding_summary",
            "recent_invoice_list",
            "purchase_pattern",
            "payment_behaviour",
            "near_expiry_clearance",
            "stock_clearance_priority",
            "cross_sell_opportunity",
            "current_invoice_impact",
            "order_value_gap"
        };

        /// <summary>
        /// Every entry in Metrics is flagged true, so this returns all nineteen keys, in a new set
        /// on each call that callers may change.
        /// </summary>
        public static HashSet<string> DefaultEnabledKeys()
        {
            return Metrics.Where(metric => metric.DefaultEnabled).Select(metric => metric.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }
}
