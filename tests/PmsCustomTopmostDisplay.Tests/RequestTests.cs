/*
 * Checks CustomDisplayRequest.Parse on several points: option names in any case and their aliases,
 * and cleaning of the copy key. It also covers how bare and --value label=value pairs add up, and
 * what a flag gets when the text after it can't be read.
 */
namespace PmsCustomTopmostDisplay.Tests;

public class RequestTests
{
    [Fact]
    public void OptionsMatchAnyCaseAndAliasesAndValuesAccumulate()
    {
        // " b! " is read as the copy key "b", with the spaces and the "!" dropped.
        var request = TestSupport.Parse("--INSTANCE", " b! ", "--DB", "x.accdb", "--db-dir", "dir", "--Party", "P1",
            "--product", "D1", "--invoice", "I1", "--view", "stock", "--value", "Qty=1", "Amount = 5", "=7",
            "--sale-field", "Qty=1", "--sale-field", "qty=2", "--title", "a=b");

        Assert.Equal(("b", "x.accdb", "dir", "P1", "D1", "I1", "stock", "a=b"),
            (request.CopyKey, request.DatabasePath, request.DatabaseDirectory, request.PartyId, request.ProductId, request.InvoiceNo, request.ReportView, request.Title));
        // Spaces around "=" are trimmed. An entry with no label before "=" is still kept, under
        // the label Value.
        Assert.Equal(new[] { "Qty=1", "Amount=5", "Value==7" }, request.Values.Select(value => value.Label + "=" + value.Value));
        // "Qty" and "qty" count as one sale field, and the later value, 2, is the one kept.
        Assert.Equal("2", Assert.Single(request.SaleFields).Value);
        Assert.True(request.HasExplicitDisplayData);
    }

    [Fact]
    public void FlagsWithoutAReadableValueKeepTheirDefaults()
    {
        var request = TestSupport.Parse("--left", "x", "--startup-delay", "-5", "--auto-close", "-1", "--copy", "?!", "--height");

        // Worked values: "x" leaves Left null, and "?!" leaves the copy key "default". The startup
        // delay of -5 becomes 0, not the default 1200, while -1 for auto-close stays -1.
        Assert.Equal((null, 0, -1, "default"), (request.Left, request.StartupDelayMs, request.AutoCloseSeconds, request.CopyKey));
        // "--height" is the last argument and has no value after it, so Height stays null.
        Assert.Null(request.Height);
        Assert.Equal(1200, TestSupport.Parse().StartupDelayMs);
        // With no values given, the request holds the two default rows, and HasExplicitDisplayData
        // is false.
        Assert.Equal(new[] { "Status=Ready", "Mode=Topmost" }, request.Values.Select(value => value.Label + "=" + value.Value));
        Assert.False(request.HasExplicitDisplayData);
        Assert.True(request.TopMost);
        Assert.False(TestSupport.Parse("--not-topmost").TopMost);
    }

    [Fact]
    public void CopyBTakesTheSaleHistoryViewUnlessAViewIsGiven()
    {
        Assert.Equal("sale-history", TestSupport.Parse("--copy", "B").ReportView);
        Assert.Equal("", TestSupport.Parse("--copy", "A").ReportView);
        // An explicit report view wins for copy B even when it comes before --copy.
        Assert.Equal("stock", TestSupport.Parse("--report-view", "stock", "--copy", "B").ReportView);
    }
}
