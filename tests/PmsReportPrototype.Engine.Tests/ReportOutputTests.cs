/*
 * Renders the purchase export to HTML twice, once by full path and once by bare file name from the
 * current folder, and checks that both files match and that the page carries the encoded branding,
 * metrics, numbered sections and embedded chart images.
 */
using PmsReportPrototype.Engine;
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Engine.Tests;

public class ReportOutputTests
{
    /// <summary>
    /// Invoice amounts total 1180+590+2360 = 4,130, the expected total purchase; the angle brackets
    /// in the company name test HTML encoding, and RuleTests reuses this text with its title
    /// swapped.
    /// </summary>
    internal const string PurchaseCsv = """
        Purchase Report Bill Wise All
        S.NO,DATE,INV NO,INV DATE,COMPANY,GROSS,INV_AMT,INV TYPE,MrpVal,PURCAHASE A/C
        1,2024-04-02,P-11,2024-04-02,Cipla <Ltd>,1000,1180,GST,1500,1000
        2,2024-04-20,P-12,2024-04-20,Sun Pharma,500,590,GST,800,500
        3,2024-05-03,P-13,2024-05-03,Cipla <Ltd>,2000,2360,GST,3100,2000
        ,,,,TOTAL,3500,4130,,5400,3500
        """;

    [Fact]
    public void PurchaseExportBecomesAnHtmlPageWithItsMetricsSectionsAndCharts()
    {
        var result = Exports.Generate<InventoryPurchaseAllReport>("purchase.csv", PurchaseCsv);
        var path = Path.Combine(Path.GetTempPath(), "pms-report-tests", Guid.NewGuid().ToString("N"), "purchase.html");
        var currentDirectory = Environment.CurrentDirectory;
        // The company name is process-wide, so the finally block resets it and restores the
        // working folder even when saving throws.
        ReportBranding.SetCompanyName("Acme & Sons");
        try
        {
            new HtmlReportService().Save(result, path);
            // A bare file name, as --output-html may give, is written to the current folder.
            Environment.CurrentDirectory = Path.GetDirectoryName(path)!;
            new HtmlReportService().Save(result, "bare.html");
        }
        finally
        {
            ReportBranding.SetCompanyName(null);
            Environment.CurrentDirectory = currentDirectory;
        }

        var html = File.ReadAllText(path);
        Assert.Equal(html, File.ReadAllText(Path.Combine(Path.GetDirectoryName(path)!, "bare.html")));
        Assert.Equal("Rs 4,130", result.Metric("Total purchase"));
        Assert.Contains("<h1>Inventory Purchase All Analysis</h1>", html);
        Assert.Contains("<span>Acme &amp; Sons</span>", html);
        Assert.Contains("<span>Top company</span><strong>Cipla &lt;Ltd&gt;</strong>", html);
        Assert.Contains("1. Supplier contribution", html);
        Assert.Contains("5. Statistical outlier bills", html);
        Assert.Contains("<img alt=\"Purchase by company\" src=\"data:image/png;base64,", html);
    }
}
