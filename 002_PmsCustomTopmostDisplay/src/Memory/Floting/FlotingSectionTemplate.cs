namespace PmsCustomTopmostDisplay.Memory.Floting;

/// <summary>
/// One heading on the panel. LabelPrefixes holds '|'-separated label prefixes, or "*" for the
/// section that takes every label no other section matches.
/// </summary>
internal sealed record FlotingSectionTemplate(
    string SectionKey,
    string Title,
    int DisplayOrder,
    bool Enabled,
    string LabelPrefixes)
{
    /// <summary>
    /// Used until the settings window stores its own choice: the status rows, the invoice and item
    /// rows of ProductionDataService, the party and sale rows of SaleReportMetricCatalog, then the
    /// catch-all.
    /// </summary>
    public static readonly IReadOnlyList<FlotingSectionTemplate> Defaults = new[]
    {
        new FlotingSectionTemplate("status", "Status", 10, true, "Status|Mode|DB Status|DB Helper|Source DB"),
        new FlotingSectionTemplate("invoice_item", "Invoice & Item", 20, true,
            "Invoice|Item|Batch|MRP|Qty|Free|Rpl|Entry Rate|Entry Disc|Tax"),
        new FlotingSectionTemplate("party", "Party", 30, true,
            "Party|Credit Limit|Outstanding|Available Credit|Credit Risk"),
        new FlotingSectionTemplate("sale", "Sale Info", 40, true,
            "Sales Performance|Outstanding Summary|Recent Invoices|Customer Purchase Pattern|Payment Behaviour|" +
            "Near Expiry Clearance|Stock Clearance Priority|Cross-Sell Opportunity|Current Invoice Impact|" +
            "Order Value Gap|Current Rate|Current Disc"),
        new FlotingSectionTemplate("other", "Other Info", 90, true, "*")
    };
}
