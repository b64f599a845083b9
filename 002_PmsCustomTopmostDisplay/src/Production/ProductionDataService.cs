/*
 * Builds the ordered label/value rows shown for one sale request. It first pings the working
 * database through the helper client and records the result in the memory store's "production"
 * checklist. It then reads the enabled metric keys from the store and appends rows in a fixed
 * order: database status, invoice and current item fields taken from the request, helper-built
 * sale info, party ID, current rate and discount, and the source file name. In the "sale-history"
 * view, only the helper rows and the rate and discount rows are added.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PmsCustomTopmostDisplay.Memory;

namespace PmsCustomTopmostDisplay.Production
{
    internal sealed class ProductionDataService
    {
        private readonly DatabaseHelperClient _helperClient = new DatabaseHelperClient();
        private readonly FlotingMemoryStore _memoryStore = new FlotingMemoryStore();

        public IReadOnlyList<CustomDisplayValue> BuildDisplayValues(ProductionDatabaseContext databaseContext, CustomDisplayRequest request)
        {
            var helperStatus = _helperClient.Ping(databaseContext.WorkingDatabasePath);
            // Pass or fail is decided by the status text's prefix alone, so any other text, such
            // as an error message, is recorded as failed.
            var helperPassed = helperStatus.StartsWith("Database opened", StringComparison.OrdinalIgnoreCase);
            _memoryStore.WriteChecklistItem("production", "db_helper_32", helperPassed ? "passed" : "failed", helperStatus, "32-bit helper can open working Access database");

            var enabledMetrics = _memoryStore.ReadEnabledSaleReportMetrics();
            var isSaleHistory = request.ReportView.Equals("sale-history", StringComparison.OrdinalIgnoreCase);
            var values = new List<CustomDisplayValue>();
            if (!isSaleHistory)
            {
                values.Add(new CustomDisplayValue("DB Status", databaseContext.Status));
                values.Add(new CustomDisplayValue("DB Helper", helperStatus));
            }

            if (!isSaleHistory && enabledMetrics.Contains("current_invoice") &&
                !string.IsNullOrWhiteSpace(request.InvoiceNo))
            {
                values.Add(new CustomDisplayValue("Invoice", request.InvoiceNo));
            }

            if (!isSaleHistory && enabledMetrics.Contains("current_item_detail"))
            {
                AddCurrentItemValues(values, request);
            }

            // Helper rows sit here, after the item rows and before Party ID, and the helper
            // receives the enabled set along with the request.
            values.AddRange(_helperClient.BuildSaleInfo(databaseContext.WorkingDatabasePath, request, enabledMetrics));

            if (!isSaleHistory && !string.IsNullOrWhiteSpace(request.PartyId))
            {
                values.Add(new CustomDisplayValue("Party ID", request.PartyId));
            }

            // Rate and discount rows are added in every view; when current_item_detail is also on,
            // the same values show twice, as Entry Rate/Entry Disc and as Current Rate/Current
            // Disc.
            if (enabledMetrics.Contains("current_rate") &&
                request.SaleFields.TryGetValue("rate", out var currentRate) &&
                !string.IsNullOrWhiteSpace(currentRate))
            {
                values.Add(new CustomDisplayValue("Current Rate", currentRate));
            }

            if (enabledMetrics.Contains("current_discount") &&
                request.SaleFields.TryGetValue("discount", out var currentDiscount) &&
                !string.IsNullOrWhiteSpace(currentDiscount))
            {
                values.Add(new CustomDisplayValue("Current Disc", currentDiscount));
            }

            if (!isSaleHistory)
            {
                values.Add(new CustomDisplayValue("Source DB", Path.GetFileName(databaseContext.SourceDatabasePath)));
            }
            return values;
        }

        private static void AddCurrentItemValues(List<CustomDisplayValue> values, CustomDisplayRequest request)
        {
            AddSaleField(values, request, "productName", "Item");
            AddSaleField(values, request, "batch", "Batch");
            AddSaleField(values, request, "mrp", "MRP");
            AddSaleField(values, request, "quantity", "Qty");
            AddSaleField(values, request, "freeQuantity", "Free");
            AddSaleField(values, request, "replacementQuantity", "Rpl");
            AddSaleField(values, request, "rate", "Entry Rate");
            AddSaleField(values, request, "discount", "Entry Disc");
            AddSaleField(values, request, "tax", "Tax");
        }

        /// <summary>
        /// A row is added only when the key is present and its value is not blank, so absent fields
        /// leave no empty rows.
        /// </summary>
        private static void AddSaleField(List<CustomDisplayValue> values, CustomDisplayRequest request, string key, string label)
        {
            if (request.SaleFields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                values.Add(new CustomDisplayValue(label, value));
            }
        }
    }
}
