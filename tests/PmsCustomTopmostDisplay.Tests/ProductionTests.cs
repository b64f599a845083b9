/*
 * Covers two services. ProductionDatabaseService.Prepare picks a source company database, keeps a
 * working copy beside it and reports a status. ProductionDataService.BuildDisplayValues turns that
 * context and a request into panel rows. The .accdb files here hold plain key=value text, and the
 * data test reads that text back as rows such as Party Name. Each test works in its own temporary
 * folder, and the service is given a FlotingMemoryStore so a chosen source can be remembered
 * between calls.
 */
using PmsCustomTopmostDisplay.Memory;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay.Tests;

public class ProductionTests
{
    [Fact]
    public void PrepareMakesTheWorkingCopyOfTheMainCompanyFileAndKeepsItCurrent()
    {
        TestSupport.ResetMemory();
        var folder = TestSupport.NewFolder();
        var source = Path.Combine(folder, "pms2024.accdb");
        File.WriteAllText(source, "party_name=ABC Medicals\n");
        // pmswt01 and pmsarai2023 sit in the same folder, yet pms2024 must still be picked as the
        // source.
        File.WriteAllText(Path.Combine(folder, "pmswt01.accdb"), "other company");
        File.WriteAllText(Path.Combine(folder, "pmsarai2023.accdb"), "an old working copy");
        // Backdating the source means the later append gives it a clearly newer write time than
        // the working copy made now.
        File.SetLastWriteTimeUtc(source, DateTime.UtcNow.AddDays(-1));
        var service = new ProductionDatabaseService(new FlotingMemoryStore());

        var created = service.Prepare(null, folder);
        // Worked example: pms2024.accdb gets the working copy pmsarai2024.accdb in the same
        // folder, and the first call reports the copy as changed.
        Assert.Equal((source, Path.Combine(folder, "pmsarai2024.accdb"), true, "Working database created"),
            (created.SourceDatabasePath, created.WorkingDatabasePath, created.WorkingCopyChanged, created.Status));
        Assert.Equal("party_name=ABC Medicals\n", File.ReadAllText(created.WorkingDatabasePath));
        // A second call with an unchanged source reports "ready" instead of "created".
        Assert.Equal("Working database ready", service.Prepare(null, folder).Status);

        File.AppendAllText(source, "credit_limit=50000\n");
        // Only the source path is passed; once the source is explicit, the folder is not needed.
        var refreshed = service.Prepare(source, null);
        Assert.Equal(("Working database refreshed", true), (refreshed.Status, refreshed.WorkingCopyChanged));
        Assert.Contains("credit_limit", File.ReadAllText(refreshed.WorkingDatabasePath));

        // A source path that doesn't exist gives a status, not an exception, and the copy is
        // reported unchanged.
        var missing = service.Prepare(Path.Combine(folder, "pms2030.accdb"), null);
        Assert.Equal(("Source database missing", false), (missing.Status, missing.WorkingCopyChanged));
    }

    [Fact]
    public void TheSourceIsTheExplicitPathThenTheNewestMainFileThenAnyPmsFileThenTheRememberedOne()
    {
        TestSupport.ResetMemory();
        var service = new ProductionDatabaseService(new FlotingMemoryStore());
        // With no path, no folder and nothing remembered, Prepare returns null instead of a
        // context.
        Assert.Null(service.Prepare(null, null));

        var folder = TestSupport.NewFolder();
        var older = Path.Combine(folder, "pms2023.accdb");
        var newer = Path.Combine(folder, "pms2024.accdb");
        var branch = Path.Combine(folder, "pmswtAB.accdb");
        foreach (var path in new[] { older, newer, branch })
        {
            File.WriteAllText(path, path);
        }

        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-2));
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddDays(-1));
        // The explicit path wins even though a newer main file sits in the same folder.
        Assert.Equal(older, service.Prepare(older, folder).SourceDatabasePath);
        // Without a path, the newer pmsYYYY file by write time is chosen over the older one and
        // over the pmswt file.
        Assert.Equal(newer, service.Prepare(null, folder).SourceDatabasePath);

        var branchFolder = TestSupport.NewFolder();
        var branchOnly = Path.Combine(branchFolder, "pmswtAB.accdb");
        File.WriteAllText(branchOnly, "branch");
        var branchContext = service.Prepare(null, branchFolder);
        // A pmswt file is used only when no main file exists. Its working copy is "PmsArAi" plus
        // the part after "pmswt", so pmswtAB gives PmsArAiAB.
        Assert.Equal((branchOnly, Path.Combine(branchFolder, "PmsArAiAB.accdb")), (branchContext.SourceDatabasePath, branchContext.WorkingDatabasePath));

        // An empty folder falls back to the source remembered from the previous call.
        Assert.Equal(branchOnly, service.Prepare(null, TestSupport.NewFolder()).SourceDatabasePath);
    }

    [Fact]
    public void DisplayValuesComeInPanelOrderAndTheSaleHistoryViewKeepsOnlySaleRows()
    {
        TestSupport.ResetMemory();
        var folder = TestSupport.NewFolder();
        var source = Path.Combine(folder, "pms2024.accdb");
        File.WriteAllText(source, "party_name=ABC Medicals\ncredit_limit=50000\nunknown_metric=1\n");
        var store = new FlotingMemoryStore();
        // Every default metric except credit_limit is enabled, so the file's credit_limit line
        // gives no row. unknown_metric gives none either.
        store.WriteEnabledSaleReportMetrics(SaleReportMetricCatalog.DefaultEnabledKeys().Where(key => key != "credit_limit"));
        var context = new ProductionDatabaseService(store).Prepare(source, null);
        var request = TestSupport.Parse("--invoice", "INV-9", "--party-id", "P1", "--sale-field", "productName=Paracetamol",
            "--sale-field", "rate=12.5", "--sale-field", "discount=2");

        var rows = new ProductionDataService().BuildDisplayValues(context, request).Select(value => value.Label + "=" + value.Value);
        // Rows come in panel order: database rows, then invoice and sale fields, then party,
        // current values and the source file name. The rate and discount sale fields each feed
        // both an Entry row and a Current row.
        Assert.Equal(new[]
        {
            "DB Status=Working database created", "DB Helper=Database opened: pmsarai2024.accdb", "Invoice=INV-9",
            "Item=Paracetamol", "Entry Rate=12.5", "Entry Disc=2", "Party Name=ABC Medicals", "Party ID=P1",
            "Current Rate=12.5", "Current Disc=2", "Source DB=pms2024.accdb"
        }, rows);

        // Copy B defaults to the sale-history view, which here keeps only Party Name and Current
        // Rate. The database, invoice and source rows are dropped.
        var history = new ProductionDataService().BuildDisplayValues(context, TestSupport.Parse("--copy", "B", "--sale-field", "rate=12.5"));
        Assert.Equal(new[] { "Party Name", "Current Rate" }, history.Select(value => value.Label));
    }
}
