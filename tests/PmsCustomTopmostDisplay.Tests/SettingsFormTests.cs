/*
 * Builds FlotingSettingsForm for copy A and edits its checklists, checkboxes and title box, then
 * clicks Apply All. It checks both the stored choices and the request handed to the callback.
 * Controls are found by their order in the control tree: the three CheckedListBoxes are taken as
 * sections, items and metrics in that order. Reordering the form's controls therefore breaks this
 * test.
 */
using PmsCustomTopmostDisplay.Memory;
using PmsCustomTopmostDisplay.Memory.Floting;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay.Tests;

public class SettingsFormTests
{
    [Fact]
    public void ApplyAllStoresTheChoicesAndHandsThisCopysRequestBack()
    {
        TestSupport.ResetMemory();
        CustomDisplayRequest? applied = null;
        using var form = new FlotingSettingsForm(TestSupport.Parse("--copy", "A", "--title", "Counter 1", "Party=ABC", "Amount=1200"), request => applied = request);
        var controls = TestSupport.AllControls(form).ToList();
        var lists = controls.OfType<CheckedListBox>().ToList();
        var sections = lists[0];
        var items = lists[1];
        var metrics = lists[2];
        // Finds the party section by its SectionKey and unchecks it.
        sections.SetItemChecked(sections.Items.Cast<FlotingSectionTemplate>().ToList().FindIndex(template => template.SectionKey == "party"), false);
        // Items are matched by their display text, so the Amount entry is found whatever else that
        // text holds.
        items.SetItemChecked(items.Items.Cast<object>().Select(item => item.ToString()).ToList().FindIndex(text => text.Contains("Amount")), false);
        // Leaves party_name as the only checked metric.
        for (var index = 0; index < metrics.Items.Count; index++)
        {
            metrics.SetItemChecked(index, ((SaleReportMetric)metrics.Items[index]).Key == "party_name");
        }

        var displayBoxes = controls.OfType<CheckBox>().Where(box => box.Text == "Display").ToList();
        // The first Display box is disabled, and A is stored as open afterwards. Clearing the
        // second box leaves B stored as closed.
        Assert.False(displayBoxes[0].Enabled);
        displayBoxes[1].Checked = false;
        controls.OfType<TextBox>().First().Text = "Counter 9";
        // Showing the form lays out its controls before the hit test below.
        form.Show();
        // The edge band is the borderless form's own, so it can act as a resize edge.
        Assert.Null(form.GetChildAtPoint(new System.Drawing.Point(form.ClientSize.Width - 2, form.ClientSize.Height / 2)));
        controls.OfType<Button>().Single(button => button.Text == "Apply All").PerformClick();

        var store = new FlotingMemoryStore();
        Assert.Equal((false, true), (store.ReadSectionTemplates().Single(template => template.SectionKey == "party").Enabled,
            store.ReadSectionTemplates().Single(template => template.SectionKey == "status").Enabled));
        // Only the unchecked item's label, Amount, is stored as disabled.
        Assert.Equal(new[] { "Amount" }, store.ReadDisabledDisplayLabels());
        Assert.Equal(new[] { "party_name" }, store.ReadEnabledSaleReportMetrics());
        Assert.Equal((true, false), (store.ReadFlotingDisplayOpenState("A"), store.ReadFlotingDisplayOpenState("B")));
        // The callback gets copy A's request with the edited title and the values it was built
        // with.
        Assert.Equal(("A", "Counter 9", true), (applied!.CopyKey, applied.Title, applied.HasExplicitDisplayData));
        Assert.Equal(new[] { "Party=ABC", "Amount=1200" }, applied.Values.Select(value => value.Label + "=" + value.Value));
    }
}
