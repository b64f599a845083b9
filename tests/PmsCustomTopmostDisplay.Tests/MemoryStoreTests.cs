/*
 * Checks that FlotingMemoryStore gives its defaults on an empty memory file, and that whatever one
 * store instance writes a fresh instance reads back. So the values live in the shared file, not in
 * the object. Each test first calls TestSupport.ResetMemory, which deletes that file, so nothing
 * carries over from an earlier test.
 */
using PmsCustomTopmostDisplay.Memory;
using PmsCustomTopmostDisplay.Memory.Floting;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay.Tests;

public class MemoryStoreTests
{
    [Fact]
    public void AnEmptyStoreGivesTheDefaults()
    {
        TestSupport.ResetMemory();
        var store = new FlotingMemoryStore();

        Assert.Null(store.ReadText("production", "source_database_path"));
        // With nothing stored, the enabled sale-report metrics equal the catalogue's default set,
        // and that set includes CURRENT_RATE.
        Assert.True(store.ReadEnabledSaleReportMetrics().SetEquals(SaleReportMetricCatalog.DefaultEnabledKeys()));
        Assert.Contains("CURRENT_RATE", store.ReadEnabledSaleReportMetrics());
        Assert.Empty(store.ReadDisabledDisplayLabels());
        Assert.Equal(FlotingSectionTemplate.Defaults, store.ReadSectionTemplates());
        Assert.False(store.ReadFlotingDisplayOpenState("B"));
        Assert.Null(store.ReadFlotingDisplaySettings("A"));
    }

    [Fact]
    public void WhatOneStoreWritesANewStoreReadsBack()
    {
        TestSupport.ResetMemory();
        var store = new FlotingMemoryStore();
        store.WriteText("production", "source_database_path", "C:\\pms\\pms2024.accdb");
        store.WriteChecklistItem("production", "db_helper_32", "failed", "first", "helper");
        store.WriteChecklistItem("production", "db_helper_32", "passed", "second", "helper");
        // An empty metric list is written on purpose: the read-back below must stay empty rather
        // than fall back to the default set.
        store.WriteEnabledSaleReportMetrics(new string[0]);
        store.WriteDisabledDisplayLabels(new[] { "Mode", "Party ID" });
        // The template's text looks like SQL, so the round trip shows it is stored as plain data
        // and comes back unchanged.
        var templates = new[] { new FlotingSectionTemplate("s", "Only'; DROP TABLE x;--", 5, false, "Status|*") };
        store.WriteSectionTemplates(templates);
        store.WriteFlotingDisplayOpenState("B", true);
        store.WriteFlotingDisplaySettings("A", "Counter 1", false, new[] { new CustomDisplayValue("Party", "ABC"), new CustomDisplayValue("Amount", "1200") });

        var next = new FlotingMemoryStore();
        Assert.Equal("C:\\pms\\pms2024.accdb", next.ReadText("production", "source_database_path"));
        Assert.Empty(next.ReadEnabledSaleReportMetrics());
        // The labels were written as "Mode" and "Party ID" yet match "mode" and "PARTY ID", so the
        // returned set compares labels without regard to case.
        Assert.True(next.ReadDisabledDisplayLabels().SetEquals(new[] { "mode", "PARTY ID" }));
        Assert.Equal(templates, next.ReadSectionTemplates());
        Assert.True(next.ReadFlotingDisplayOpenState("B"));
        // Only copy B was marked open, so copy A reads as closed even though its settings were
        // written.
        Assert.False(next.ReadFlotingDisplayOpenState("A"));
        var settings = next.ReadFlotingDisplaySettings("A")!;
        Assert.Equal(("Counter 1", false), (settings.Title, settings.TopMost));
        // Sorting by Order gives back the write order, Party then Amount.
        Assert.Equal(new[] { "Party=ABC", "Amount=1200" }, settings.Values.OrderBy(value => value.Order).Select(value => value.Label + "=" + value.Value));
        Assert.Null(next.ReadFlotingDisplaySettings("B"));
    }
}
