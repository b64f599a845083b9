/*
 * Drives FlotingReportSystemForm directly: a request parsed with TestSupport.Parse is applied to
 * the panel for one copy key, and the labels it shows are read back in screen order. The first
 * test also shows that a panel's title and values are stored under its copy key and come back for
 * a later panel of that key. A different key starts with only its default status row. The second
 * test hands a close request over from another thread and pumps the message loop until the form is
 * disposed.
 */
using PmsCustomTopmostDisplay.Memory;

namespace PmsCustomTopmostDisplay.Tests;

public class PanelTests
{
    [Fact]
    public void RowsShowUnderTheirSectionsWithHiddenLabelsLeftOutAndStoredRowsReused()
    {
        TestSupport.ResetMemory();
        new FlotingMemoryStore().WriteDisabledDisplayLabels(new[] { "Mode" });
        using (var form = new FlotingReportSystemForm(TestSupport.Parse("--copy", "A"), isSingleInstanceOwner: true))
        {
            form.ApplyRequest(TestSupport.Parse("--copy", "A", "--title", "Counter 1", "Amount=1200", "Party=ABC", "--value", "Mode=Fast", "Status=Busy", "--left", "40", "--width", "300"));

            // "Mode" is left out because the stored label list hides it. Each section shows a
            // heading, then each label and value. Amount has no section of its own, so it lands
            // under "Other Info".
            Assert.Equal(new[] { "Status", "Status", "Busy", "Party", "Party", "ABC", "Other Info", "Amount", "1200" }, ShownTexts(form));
            Assert.Equal(("Counter 1", 40, 300), (form.Text, form.Left, form.Width));
            // No child control covers the bottom-right corner, so a point there reaches the form
            // itself.
            Assert.Null(form.GetChildAtPoint(new System.Drawing.Point(form.ClientSize.Width - 2, form.ClientSize.Height - 2)));
        }

        var store = new FlotingMemoryStore();
        Assert.True(store.ReadFlotingDisplayOpenState("A"));
        using (var restarted = new FlotingReportSystemForm(TestSupport.Parse("--copy", "A"), isSingleInstanceOwner: true))
        {
            // This request carries no values, so the title and the 1200 row can only come from
            // what the first panel stored.
            restarted.ApplyRequest(TestSupport.Parse("--copy", "A", "--not-topmost"));
            Assert.Equal("Counter 1", restarted.Text);
            Assert.Contains("1200", ShownTexts(restarted));
        }

        using var other = new FlotingReportSystemForm(TestSupport.Parse("--copy", "C"), isSingleInstanceOwner: true);
        other.ApplyRequest(TestSupport.Parse("--copy", "C", "--not-topmost"));
        // Copy C has nothing stored, so only Status=Ready shows. The default Mode=Topmost row
        // stays hidden by the label list written at the start of the test.
        Assert.Equal(new[] { "Status", "Status", "Ready" }, ShownTexts(other));
        Assert.False(other.TopMost);
    }

    [Fact]
    public void ACloseRequestHandedToARunningPanelClosesIt()
    {
        TestSupport.ResetMemory();
        using var form = new FlotingReportSystemForm(TestSupport.Parse("--copy", "A", "--startup-delay", "0"), isSingleInstanceOwner: true);
        // The request is handed over before the initial apply begins and before the form is shown.
        // Pump then runs the message loop until ABC is on screen.
        form.ApplyRequestDelayed(TestSupport.Parse("--copy", "A", "Party=ABC"));
        form.BeginApplyInitialRequest();
        form.Show();
        Pump(() => ShownTexts(form).Contains("ABC"));

        // The close comes from a different thread than the form's. The test passes only if the
        // form ends up disposed while this thread pumps messages.
        new Thread(() => form.ApplyRequestDelayed(TestSupport.Parse("--copy", "A", "--close"))).Start();
        Pump(() => form.IsDisposed);
        Assert.True(form.IsDisposed);
    }

    /// <summary>
    /// Runs the WinForms message loop every 10 ms until the condition holds or 10 seconds pass. On
    /// timeout it returns quietly, so the caller's own assertion reports the failure.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Each heading and each label and value, in screen order.
    /// </summary>
    private static List<string> ShownTexts(Form form) =>
        TestSupport.AllControls(form).OfType<Label>().Where(label => label.Parent is TableLayoutPanel).Select(label => label.Text).ToList();
}
