/*
 * Builds a borderless settings window that edits two floating display copies, keyed "A" and "B",
 * side by side, plus three checklists of shared display options. The editors are built first, each
 * loading its copy's title, topmost flag and label/value rows from the active request or the
 * memory store. The checklists come after them, and the display-item list is collected from the
 * labels in those editors' grids. Rows can be dragged within one grid or between the two grids.
 * Apply All writes the checklist choices to the store, then updates each copy: the active one
 * through the callback given to the constructor, any other by launching a separate executable with
 * command-line arguments, or with a close command when its Display box is unchecked.
 */
using System.Diagnostics;
using PmsCustomTopmostDisplay.Memory;
using PmsCustomTopmostDisplay.Memory.Floting;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay;

/// <summary>
/// Takes the request of the copy currently showing plus a callback that applies a new request to
/// that copy; the form itself never changes that copy's window directly.
/// </summary>
internal sealed class FlotingSettingsForm : Form
{
    /// <summary>
    /// Standard Win32 hit-test results: WndProc swaps Htclient for one of the edge or corner codes,
    /// and TitleBar_MouseDown sends Htcaption.
    /// </summary>
    private const int WmNchittest = 0x0084;
    private const int Htclient = 1;
    private const int Htcaption = 2;
    private const int Htleft = 10;
    private const int Htright = 11;
    private const int Httop = 12;
    private const int Httopleft = 13;
    private const int Httopright = 14;
    private const int Htbottom = 15;
    private const int Htbottomleft = 16;
    private const int Htbottomright = 17;
    /// <summary>
    /// Width in pixels of the band that resizes the form, used both as the form's padding and in
    /// the WndProc edge tests, so the two stay in step.
    /// </summary>
    private const int ResizeGripSize = 6;

    /// <summary>
    /// The request of the copy that opened this form; every request built here also copies its
    /// remaining fields from it through `with`.
    /// </summary>
    private readonly CustomDisplayRequest _activeRequest;
    /// <summary>
    /// Applies a request to the active copy in-process; ApplySettings uses it instead of launching
    /// the executable for that copy.
    /// </summary>
    private readonly Action<CustomDisplayRequest> _applyActiveRequest;
    private readonly FlotingMemoryStore _memoryStore = new();
    /// <summary>
    /// One editor per managed copy, keyed by copy key; filled by BuildCopyEditor and read by
    /// BuildDisplayItemOptions and ApplySettings.
    /// </summary>
    private readonly Dictionary<string, CopyEditor> _editors = new();
    /// <summary>
    /// The three checklists are fields because ApplySettings reads their checked state long after
    /// the panels hosting them were built.
    /// </summary>
    private readonly CheckedListBox _sectionList = new();
    private readonly CheckedListBox _displayItemList = new();
    private readonly CheckedListBox _saleMetricList = new();
    private Button? _maximizeButton;
    /// <summary>
    /// Row picked up by the last left press on a data row, shared by both grids; cleared when a
    /// press misses a data row or a drop completes.
    /// </summary>
    private DraggedGridRow? _draggedGridRow;
    /// <summary>
    /// Where that press happened, in the grid's client coordinates, used for the drag threshold in
    /// ValuesGrid_MouseMove.
    /// </summary>
    private Point _dragStartPoint;

    /// <summary>
    /// Native calls used by TitleBar_MouseDown so the borderless form can be moved from its custom
    /// title bar.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Everything is built here, so the store is read once when the form opens; later store changes
    /// are not shown by this instance.
    /// </summary>
    public FlotingSettingsForm(CustomDisplayRequest activeRequest, Action<CustomDisplayRequest> applyActiveRequest)
    {
        _activeRequest = activeRequest;
        _applyActiveRequest = applyActiveRequest;
        InitializeForm();
    }

    private void InitializeForm()
    {
        Text = "Floting Settings";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(620, 420);
        ClientSize = new Size(820, 520);
        // The padding keeps the docked controls off the edge band, so hit tests there reach the
        // form and WndProc can turn them into resize edges.
        Padding = new Padding(ResizeGripSize);
        Font = new Font("Segoe UI", 8F);

        // Two rows: the 20-pixel custom title bar, then the settings layout taking all remaining
        // height.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // One equal-width column per managed copy, 50% each for the two copies.
        var editors = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = ManagedCopies.Length,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        foreach (var copyKey in ManagedCopies)
        {
            editors.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / ManagedCopies.Length));
            // BuildCopyEditor runs before the column index is worked out, so _editors already
            // holds the new copy: "A" lands in column 0 and "B" in column 1.
            editors.Controls.Add(BuildCopyEditor(copyKey), _editors.Count - 1, 0);
        }

        // Five rows: the copy editors get almost half the height, the three checklists share the
        // rest, and the button row is fixed at 28 pixels.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(3)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 15F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 18F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 19F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        layout.Controls.Add(editors, 0, 0);
        layout.Controls.Add(BuildSectionPanel(), 0, 1);
        // BuildDisplayItemPanel reads the labels already loaded into _editors, so it only works
        // after the loop above has built every copy editor; called earlier it would list no items.
        layout.Controls.Add(BuildDisplayItemPanel(), 0, 2);
        layout.Controls.Add(BuildSaleMetricPanel(), 0, 3);
        layout.Controls.Add(BuildButtonPanel(), 0, 4);

        // Adding the bar and layout last keeps all field-dependent building done before the form
        // shows anything.
        root.Controls.Add(BuildCompactTitleBar(), 0, 0);
        root.Controls.Add(layout, 0, 1);
        Controls.Add(root);
    }

    /// <summary>
    /// Lists the stored section templates sorted by DisplayOrder, each checked from its Enabled
    /// flag; the template objects themselves are the items, so ApplySettings can cast them back.
    /// </summary>
    private Control BuildSectionPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(1, 2, 1, 1),
            Padding = new Padding(2),
            BackColor = Color.FromArgb(245, 247, 250)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.Controls.Add(new Label
        {
            Text = "Display sections",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(38, 50, 61),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        _sectionList.Dock = DockStyle.Fill;
        _sectionList.CheckOnClick = true;
        _sectionList.MultiColumn = true;
        _sectionList.IntegralHeight = false;
        _sectionList.BorderStyle = BorderStyle.FixedSingle;
        _sectionList.BackColor = Color.White;
        _sectionList.Margin = Padding.Empty;
        _sectionList.ItemHeight = 16;
        foreach (var template in _memoryStore.ReadSectionTemplates().OrderBy(template => template.DisplayOrder))
        {
            _sectionList.Items.Add(template, template.Enabled);
        }

        _sectionList.DisplayMember = nameof(FlotingSectionTemplate.Title);
        panel.Controls.Add(_sectionList, 0, 1);
        return panel;
    }

    /// <summary>
    /// Lists every distinct label found in the copy grids, shown as section and label; an item
    /// starts checked unless its label is in the stored set of disabled labels.
    /// </summary>
    private Control BuildDisplayItemPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(1, 2, 1, 1),
            Padding = new Padding(2),
            BackColor = Color.FromArgb(245, 247, 250)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.Controls.Add(new Label
        {
            Text = "Items inside sections",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(38, 50, 61),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        // The store keeps disabled labels rather than enabled ones, so a label it has never seen
        // starts checked.
        var disabledItems = _memoryStore.ReadDisabledDisplayLabels();
        var sectionTemplates = _memoryStore.ReadSectionTemplates();
        _displayItemList.Dock = DockStyle.Fill;
        _displayItemList.CheckOnClick = true;
        _displayItemList.MultiColumn = true;
        _displayItemList.IntegralHeight = false;
        _displayItemList.BorderStyle = BorderStyle.FixedSingle;
        _displayItemList.BackColor = Color.White;
        _displayItemList.Margin = Padding.Empty;
        _displayItemList.ItemHeight = 16;
        foreach (var item in BuildDisplayItemOptions(sectionTemplates))
        {
            _displayItemList.Items.Add(item, !disabledItems.Contains(item.Label));
        }

        _displayItemList.DisplayMember = nameof(DisplayItemOption.DisplayText);
        panel.Controls.Add(_displayItemList, 0, 1);
        return panel;
    }

    /// <summary>
    /// Shows every metric in SaleReportMetricCatalog in catalog order; here the store keeps enabled
    /// keys, so a metric not stored starts unchecked.
    /// </summary>
    private Control BuildSaleMetricPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(1, 2, 1, 1),
            Padding = new Padding(2),
            BackColor = Color.FromArgb(245, 247, 250)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.Controls.Add(new Label
        {
            Text = "Sale floating data",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(38, 50, 61),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        var enabledMetrics = _memoryStore.ReadEnabledSaleReportMetrics();
        _saleMetricList.Dock = DockStyle.Fill;
        _saleMetricList.CheckOnClick = true;
        _saleMetricList.MultiColumn = true;
        _saleMetricList.IntegralHeight = false;
        _saleMetricList.BorderStyle = BorderStyle.FixedSingle;
        _saleMetricList.BackColor = Color.White;
        _saleMetricList.Margin = Padding.Empty;
        _saleMetricList.ItemHeight = 16;
        foreach (var metric in SaleReportMetricCatalog.Metrics)
        {
            _saleMetricList.Items.Add(metric, enabledMetrics.Contains(metric.Key));
        }

        _saleMetricList.DisplayMember = nameof(SaleReportMetric.Label);
        panel.Controls.Add(_saleMetricList, 0, 1);
        return panel;
    }

    /// <summary>
    /// Registers the copy's editor in _editors before building its controls, then fills them from
    /// LoadRequest: title text, Display and Topmost boxes, and one grid row per value in request
    /// order.
    /// </summary>
    private Control BuildCopyEditor(string copyKey)
    {
        var request = LoadRequest(copyKey);
        var editor = new CopyEditor(copyKey);
        _editors[copyKey] = editor;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = new Padding(1),
            Padding = new Padding(2),
            BackColor = Color.FromArgb(245, 247, 250)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        panel.Controls.Add(new Label
        {
            Text = $"Copy {copyKey}",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(38, 50, 61),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        editor.TitleTextBox.Dock = DockStyle.Fill;
        editor.TitleTextBox.Text = request.Title;
        panel.Controls.Add(editor.TitleTextBox, 0, 1);

        var optionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            WrapContents = false
        };
        editor.DisplayCheckBox.Text = "Display";
        editor.DisplayCheckBox.Width = 70;
        // Only copy B's Display box is editable and reflects its stored open state; every other
        // copy, including A, is shown checked and disabled, so ApplySettings always sends it a
        // request and never closes it.
        editor.DisplayCheckBox.Checked = !copyKey.Equals("B", StringComparison.OrdinalIgnoreCase)
                                      || _memoryStore.ReadFlotingDisplayOpenState(copyKey);
        editor.DisplayCheckBox.Enabled = copyKey.Equals("B", StringComparison.OrdinalIgnoreCase);
        editor.DisplayCheckBox.Margin = Padding.Empty;
        editor.TopMostCheckBox.Text = "Topmost";
        editor.TopMostCheckBox.Width = 78;
        editor.TopMostCheckBox.Checked = request.TopMost;
        editor.TopMostCheckBox.Margin = Padding.Empty;
        optionsPanel.Controls.Add(editor.DisplayCheckBox);
        optionsPanel.Controls.Add(editor.TopMostCheckBox);
        panel.Controls.Add(optionsPanel, 0, 2);

        // ConfigureGrid must run first: it adds the two columns that Rows.Add fills by position.
        ConfigureGrid(editor.ValuesGrid);
        foreach (var value in request.Values)
        {
            editor.ValuesGrid.Rows.Add(value.Label, value.Value);
        }

        panel.Controls.Add(editor.ValuesGrid, 0, 3);
        return panel;
    }

    /// <summary>
    /// Picks the starting data for one copy: the active copy gets the live request unchanged; a
    /// copy with stored settings gets its stored title, topmost flag and values sorted by Order; a
    /// copy with nothing stored gets a title such as "Floting Copy B" and one Status = Ready row.
    /// </summary>
    private CustomDisplayRequest LoadRequest(string copyKey)
    {
        if (copyKey.Equals(_activeRequest.CopyKey, StringComparison.OrdinalIgnoreCase))
        {
            return _activeRequest;
        }

        var settings = _memoryStore.ReadFlotingDisplaySettings(copyKey);
        if (settings is null)
        {
            // Only the listed fields are replaced, so this default copy inherits TopMost and every
            // other field from the active request.
            return _activeRequest with
            {
                CopyKey = copyKey,
                Title = "Floting Copy " + copyKey,
                Values = new[] { new CustomDisplayValue("Status", "Ready") },
                HasExplicitDisplayData = false
            };
        }

        // Both non-active cases clear HasExplicitDisplayData, while BuildRequest sets it.
        return _activeRequest with
        {
            CopyKey = copyKey,
            Title = settings.Title,
            Values = settings.Values.OrderBy(value => value.Order)
                .Select(value => new CustomDisplayValue(value.Label, value.Value))
                .ToList(),
            TopMost = settings.TopMost,
            HasExplicitDisplayData = false
        };
    }

    /// <summary>
    /// Adds the two named columns that ReadCell looks up by name and wires the drag handlers. The
    /// new-row placeholder stays on, which the drag code has to step around.
    /// </summary>
    private void ConfigureGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = true;
        grid.AllowUserToDeleteRows = true;
        grid.AllowDrop = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 20;
        grid.RowTemplate.Height = 20;
        // Fill weights split the grid width 42:58 between label and value.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Label",
            Name = "LabelColumn",
            FillWeight = 42
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Value",
            Name = "ValueColumn",
            FillWeight = 58
        });
        grid.MouseDown += ValuesGrid_MouseDown;
        grid.MouseMove += ValuesGrid_MouseMove;
        grid.DragEnter += ValuesGrid_DragEnter;
        // DragOver reuses the DragEnter handler so the Move effect is rechecked on every move over
        // the grid.
        grid.DragOver += ValuesGrid_DragEnter;
        grid.DragDrop += ValuesGrid_DragDrop;
    }

    /// <summary>
    /// Prepares a possible row drag: a left press on a data row selects it and snapshots its label
    /// and value; any other press, on headers, empty space or the new-row placeholder, clears the
    /// pending drag.
    /// </summary>
    private void ValuesGrid_MouseDown(object? sender, MouseEventArgs e)
    {
        if (sender is not DataGridView grid || e.Button != MouseButtons.Left)
        {
            _draggedGridRow = null;
            return;
        }

        var hitTest = grid.HitTest(e.X, e.Y);
        if (hitTest.RowIndex < 0 || hitTest.RowIndex >= grid.Rows.Count || grid.Rows[hitTest.RowIndex].IsNewRow)
        {
            _draggedGridRow = null;
            return;
        }

        // EndEdit commits any cell being edited, so the snapshot, and later the moved row, carries
        // the typed text.
        grid.EndEdit();
        grid.ClearSelection();
        grid.Rows[hitTest.RowIndex].Selected = true;
        _dragStartPoint = e.Location;
        _draggedGridRow = new DraggedGridRow(
            grid,
            hitTest.RowIndex,
            ReadCell(grid.Rows[hitTest.RowIndex], "LabelColumn"),
            ReadCell(grid.Rows[hitTest.RowIndex], "ValueColumn"));
    }

    /// <summary>
    /// Starts the drag only once the pointer leaves a DragSize rectangle centred on the press
    /// point. Example: with a 4×4 drag size and a press at (100, 50), the rectangle covers x 98 to
    /// 101 and y 48 to 51, so moving to (103, 50) starts the drag.
    /// </summary>
    private void ValuesGrid_MouseMove(object? sender, MouseEventArgs e)
    {
        // A row pressed in one grid only starts a drag from move events of that same grid.
        if (sender is not DataGridView grid
            || e.Button != MouseButtons.Left
            || _draggedGridRow is null
            || !ReferenceEquals(_draggedGridRow.SourceGrid, grid))
        {
            return;
        }

        var dragSize = SystemInformation.DragSize;
        var dragRectangle = new Rectangle(
            _dragStartPoint.X - dragSize.Width / 2,
            _dragStartPoint.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);
        if (dragRectangle.Contains(e.Location))
        {
            return;
        }

        // The record itself is the drag data; DragEnter and DragDrop look it up by type.
        grid.DoDragDrop(_draggedGridRow, DragDropEffects.Move);
    }

    /// <summary>
    /// Accepts only a DraggedGridRow payload; any other dropped data gets no effect.
    /// </summary>
    private static void ValuesGrid_DragEnter(object? sender, DragEventArgs e)
    {
        e.Effect = e.Data?.GetDataPresent(typeof(DraggedGridRow)) == true
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    /// <summary>
    /// Moves the dragged row so it lands just above the row under the pointer, in the same grid or
    /// the other. Example in one grid with rows a, b, c, d: dragging a onto c removes a, shifts the
    /// target from 2 to 1 and inserts there, giving b, a, c, d; dragging d onto b gives a, d, b, c.
    /// </summary>
    private void ValuesGrid_DragDrop(object? sender, DragEventArgs e)
    {
        if (sender is not DataGridView targetGrid
            || e.Data?.GetData(typeof(DraggedGridRow)) is not DraggedGridRow dragged)
        {
            return;
        }

        // e.X and e.Y are screen coordinates, so they are converted before the hit test.
        var targetPoint = targetGrid.PointToClient(new Point(e.X, e.Y));
        var targetIndex = targetGrid.HitTest(targetPoint.X, targetPoint.Y).RowIndex;
        // A drop on empty space, a header or the new-row placeholder appends: with four data rows
        // plus the placeholder, Count is 5 and the index becomes 4, just above the placeholder.
        if (targetIndex < 0 || targetIndex >= targetGrid.Rows.Count || targetGrid.Rows[targetIndex].IsNewRow)
        {
            targetIndex = Math.Max(0, targetGrid.Rows.Count - (targetGrid.AllowUserToAddRows ? 1 : 0));
        }

        var sourceGrid = dragged.SourceGrid;
        // The source index is checked again against the source grid; if it no longer points at a
        // data row, nothing is moved.
        if (dragged.SourceIndex < 0
            || dragged.SourceIndex >= sourceGrid.Rows.Count
            || sourceGrid.Rows[dragged.SourceIndex].IsNewRow)
        {
            return;
        }

        sourceGrid.Rows.RemoveAt(dragged.SourceIndex);
        // Removing a row above the target in the same grid moves the target up by one.
        if (ReferenceEquals(sourceGrid, targetGrid) && targetIndex > dragged.SourceIndex)
        {
            targetIndex--;
        }

        // Clamping keeps the insert at or above the new-row placeholder once the removal has
        // shrunk the grid.
        var lastInsertableIndex = Math.Max(0, targetGrid.Rows.Count - (targetGrid.AllowUserToAddRows ? 1 : 0));
        targetIndex = Math.Min(targetIndex, lastInsertableIndex);
        targetGrid.Rows.Insert(targetIndex, dragged.Label, dragged.Value);
        targetGrid.ClearSelection();
        targetGrid.Rows[targetIndex].Selected = true;
        // Clearing the field ends the pending drag; the inserted values came from e.Data, not from
        // this field.
        _draggedGridRow = null;
    }

    /// <summary>
    /// With RightToLeft flow the first control added sits rightmost, so Apply All is at the right
    /// edge and Close to its left.
    /// </summary>
    private Control BuildButtonPanel()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 2, 0, 0),
            Margin = Padding.Empty
        };

        var applyButton = new Button
        {
            Text = "Apply All",
            Width = 78,
            Height = 24,
            Margin = new Padding(2, 0, 0, 0)
        };
        applyButton.Click += (_, _) => ApplySettings();

        var closeButton = new Button
        {
            Text = "Close",
            Width = 68,
            Height = 24,
            Margin = new Padding(2, 0, 0, 0)
        };
        closeButton.Click += (_, _) => Close();

        panel.Controls.Add(applyButton);
        panel.Controls.Add(closeButton);
        return panel;
    }

    /// <summary>
    /// Writes all three checklists to the store first, then handles each copy in _editors: it
    /// records the copy's open state, then closes it, applies it in-process, or sends it to another
    /// process.
    /// </summary>
    private void ApplySettings()
    {
        // Sections are written back in list order with Enabled rebuilt from the checks, matched on
        // SectionKey case-insensitively.
        var enabledSectionKeys = _sectionList.CheckedItems
            .Cast<FlotingSectionTemplate>()
            .Select(template => template.SectionKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _memoryStore.WriteSectionTemplates(
            _sectionList.Items.Cast<FlotingSectionTemplate>()
                .Select(template => template with { Enabled = enabledSectionKeys.Contains(template.SectionKey) }));
        // Only unchecked labels are stored. Labels typed into a grid after the form opened are not
        // in the list, so they are never written as disabled.
        var enabledLabels = _displayItemList.CheckedItems.Cast<DisplayItemOption>()
            .Select(item => item.Label)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _memoryStore.WriteDisabledDisplayLabels(
            _displayItemList.Items.Cast<DisplayItemOption>()
                .Select(item => item.Label)
                .Where(label => !enabledLabels.Contains(label)));
        _memoryStore.WriteEnabledSaleReportMetrics(
            _saleMetricList.CheckedItems.Cast<SaleReportMetric>().Select(metric => metric.Key));
        foreach (var editor in _editors.Values)
        {
            // An unchecked Display box, possible only for B, records the copy as closed and
            // launches a close command; no request is built for it.
            if (!editor.DisplayCheckBox.Checked)
            {
                _memoryStore.WriteFlotingDisplayOpenState(editor.CopyKey, false);
                SendCloseToCopy(editor.CopyKey);
                continue;
            }

            _memoryStore.WriteFlotingDisplayOpenState(editor.CopyKey, true);
            var request = BuildRequest(editor);
            if (editor.CopyKey.Equals(_activeRequest.CopyKey, StringComparison.OrdinalIgnoreCase))
            {
                _applyActiveRequest(request);
                continue;
            }

            SendRequestToCopy(request);
        }
    }

    /// <summary>
    /// Raises the form above other windows and gives it focus once it is visible.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        TopMost = true;
        BringToFront();
        Activate();
    }

    /// <summary>
    /// Turns an editor's grid into a request: the placeholder and fully blank rows are skipped, a
    /// blank label becomes "Value", and an empty result falls back to one Status = Ready row.
    /// Example: rows ("", "5") and ("", "") give the single value Value = 5. A blank title becomes
    /// "Floting Copy " plus the key; other titles are trimmed.
    /// </summary>
    private CustomDisplayRequest BuildRequest(CopyEditor editor)
    {
        var values = editor.ValuesGrid.Rows
            .Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow)
            .Select(row => new CustomDisplayValue(
                ReadCell(row, "LabelColumn"),
                ReadCell(row, "ValueColumn")))
            .Where(value => !string.IsNullOrWhiteSpace(value.Label) || !string.IsNullOrWhiteSpace(value.Value))
            .Select(value => new CustomDisplayValue(string.IsNullOrWhiteSpace(value.Label) ? "Value" : value.Label, value.Value))
            .ToList();
        if (values.Count == 0)
        {
            values.Add(new CustomDisplayValue("Status", "Ready"));
        }

        return _activeRequest with
        {
            CopyKey = editor.CopyKey,
            Title = string.IsNullOrWhiteSpace(editor.TitleTextBox.Text)
                ? "Floting Copy " + editor.CopyKey
                : editor.TitleTextBox.Text.Trim(),
            Values = values,
            TopMost = editor.TopMostCheckBox.Checked,
            HasExplicitDisplayData = true
        };
    }

    /// <summary>
    /// Collects the non-blank labels from every copy's grid, merged case-insensitively so "Net" and
    /// "net" give one item, and sorts them by their section's DisplayOrder, then by label. Labels
    /// that no template matches, not even a "*" one, sort with order 9999 and are titled "Other
    /// Info".
    /// </summary>
    private IReadOnlyList<DisplayItemOption> BuildDisplayItemOptions(
        IReadOnlyList<FlotingSectionTemplate> templates)
    {
        return _editors.Values
            .SelectMany(editor => editor.ValuesGrid.Rows.Cast<DataGridViewRow>())
            .Where(row => !row.IsNewRow)
            .Select(row => ReadCell(row, "LabelColumn"))
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => GetSectionOrder(label, templates))
            .ThenBy(label => label, StringComparer.OrdinalIgnoreCase)
            .Select(label => new DisplayItemOption(GetSectionTitle(label, templates), label))
            .ToList();
    }

    private static int GetSectionOrder(
        string label,
        IReadOnlyList<FlotingSectionTemplate> templates)
    {
        // 9999 places unmatched labels after every template with a smaller DisplayOrder.
        return FindMatchingTemplate(label, templates)?.DisplayOrder ?? 9999;
    }

    private static string GetSectionTitle(
        string label,
        IReadOnlyList<FlotingSectionTemplate> templates)
    {
        return FindMatchingTemplate(label, templates)?.Title ?? "Other Info";
    }

    /// <summary>
    /// Finds a label's section in three passes: exact then starts-with matching, case-insensitive,
    /// against the "|"-separated entries of templates not marked "*", each pass in DisplayOrder;
    /// then the first "*" template, or null. Exact matches win first, so a template with entry
    /// "Sales" at order 2 takes the label "Sales" from one with "Sale" at order 1.
    /// </summary>
    internal static FlotingSectionTemplate? FindMatchingTemplate(
        string label,
        IReadOnlyList<FlotingSectionTemplate> templates)
    {
        foreach (var template in templates.Where(template => template.LabelPrefixes.Trim() != "*")
                     .OrderBy(template => template.DisplayOrder))
        {
            // Entries are trimmed and empty ones dropped, so "Sale | Net|" yields Sale and Net.
            var prefixes = template.LabelPrefixes.Split('|').Select(prefix => prefix.Trim()).Where(prefix => prefix.Length > 0);
            if (prefixes.Any(prefix => label.Equals(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return template;
            }
        }

        foreach (var template in templates.Where(template => template.LabelPrefixes.Trim() != "*")
                     .OrderBy(template => template.DisplayOrder))
        {
            var prefixes = template.LabelPrefixes.Split('|').Select(prefix => prefix.Trim()).Where(prefix => prefix.Length > 0);
            if (prefixes.Any(prefix => label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return template;
            }
        }

        // This fallback takes the first "*" template in list order, not by DisplayOrder.
        return templates.FirstOrDefault(template => template.LabelPrefixes.Trim() == "*");
    }

    /// <summary>
    /// Hands a request to another copy by starting FlotingReportSystem.exe from the application
    /// folder with the copy key, title, an optional --not-topmost flag and one --value argument per
    /// row. ArgumentList quotes each entry, so spaces in titles or values survive. The process is
    /// not waited on, and any failure to start shows one warning.
    /// </summary>
    private static void SendRequestToCopy(CustomDisplayRequest request)
    {
        try
        {
            var executablePath = Path.Combine(AppContext.BaseDirectory, "FlotingReportSystem.exe");
            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--copy");
            startInfo.ArgumentList.Add(request.CopyKey);
            startInfo.ArgumentList.Add("--title");
            startInfo.ArgumentList.Add(request.Title);
            if (!request.TopMost)
            {
                startInfo.ArgumentList.Add("--not-topmost");
            }

            foreach (var value in request.Values)
            {
                startInfo.ArgumentList.Add("--value");
                // Each row travels as one Label=Value argument, for example Status=Ready.
                startInfo.ArgumentList.Add($"{value.Label}={value.Value}");
            }

            // Process.Start can return null, hence the conditional Dispose; disposing the handle
            // does not stop the started process.
            Process.Start(startInfo)?.Dispose();
        }
        catch
        {
            MessageBox.Show(
                "Could not apply settings to the other floating copy.",
                "Floting Settings",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Same launch as SendRequestToCopy, but carrying only the copy key and --close.
    /// </summary>
    private static void SendCloseToCopy(string copyKey)
    {
        try
        {
            var executablePath = Path.Combine(AppContext.BaseDirectory, "FlotingReportSystem.exe");
            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("--copy");
            startInfo.ArgumentList.Add(copyKey);
            startInfo.ArgumentList.Add("--close");
            Process.Start(startInfo)?.Dispose();
        }
        catch
        {
            MessageBox.Show(
                "Could not close the floating copy " + copyKey + ".",
                "Floting Settings",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The bar is 20 pixels high, matching the root layout's first row; the title label and the
    /// panel both take the drag handler, so a press on either moves the form.
    /// </summary>
    private Control BuildCompactTitleBar()
    {
        var titleBar = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 20,
            BackColor = Color.FromArgb(38, 50, 61)
        };
        titleBar.MouseDown += TitleBar_MouseDown;

        // 66 pixels hold the three 22-pixel title buttons.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 66,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = titleBar.BackColor
        };
        buttons.Controls.Add(BuildTitleButton("_", (_, _) => WindowState = FormWindowState.Minimized, Font.FontFamily));
        _maximizeButton = BuildTitleButton(
            "□",
            (_, _) => ToggleMaximize(), Font.FontFamily);
        buttons.Controls.Add(_maximizeButton);
        buttons.Controls.Add(BuildTitleButton("×", (_, _) => Close(), Font.FontFamily));

        var title = new Label
        {
            Text = "Floting Settings - A / B",
            Dock = DockStyle.Fill,
            AutoSize = false,
            Padding = new Padding(4, 1, 2, 0),
            Font = new Font(Font.FontFamily, 7.5F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        title.MouseDown += TitleBar_MouseDown;

        // Adding the label before the right-docked buttons lets the buttons claim their width
        // first and the label fill what remains.
        titleBar.Controls.Add(title);
        titleBar.Controls.Add(buttons);
        return titleBar;
    }

    /// <summary>
    /// Flat, borderless 22×20 button in the title-bar colours; the caller supplies the click
    /// handler and font family.
    /// </summary>
    internal static Button BuildTitleButton(string text, EventHandler onClick, FontFamily fontFamily)
    {
        var button = new Button
        {
            Text = text,
            Width = 22,
            Height = 20,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(38, 50, 61),
            Font = new Font(fontFamily, 7.5F, FontStyle.Bold)
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Returns the trimmed text of a named cell, or an empty string for a null cell, so callers can
    /// test it with IsNullOrWhiteSpace alone.
    /// </summary>
    private static string ReadCell(DataGridViewRow row, string columnName)
    {
        return row.Cells[columnName].Value?.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// Flips between normal and maximized and swaps the glyph to match.
    /// </summary>
    private void ToggleMaximize()
    {
        WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
        if (_maximizeButton is not null)
        {
            _maximizeButton.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
        }
    }

    /// <summary>
    /// Keeps the maximize glyph in step when the state changes some other way, such as minimize and
    /// restore. The null check covers size changes raised while InitializeForm sets ClientSize,
    /// before the title bar exists.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (_maximizeButton is not null)
        {
            _maximizeButton.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
        }
    }

    /// <summary>
    /// Lets the default handler decide first and rewrites only a plain client-area result; nothing
    /// is changed while maximized. Example: with a client width of 820, a point at X 814 or more
    /// counts as the right edge.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WmNchittest || m.Result != (IntPtr)Htclient || WindowState == FormWindowState.Maximized)
        {
            return;
        }

        // The cursor position is read and converted here instead of decoding the message
        // parameters.
        var point = PointToClient(Cursor.Position);
        // The 6-pixel band of padding inside each client edge acts as a resize border, since the
        // form has no border of its own. Corners are tested before single edges.
        var left = point.X <= ResizeGripSize;
        var right = point.X >= ClientSize.Width - ResizeGripSize;
        var top = point.Y <= ResizeGripSize;
        var bottom = point.Y >= ClientSize.Height - ResizeGripSize;
        m.Result = left && top ? (IntPtr)Httopleft
            : right && top ? (IntPtr)Httopright
            : left && bottom ? (IntPtr)Htbottomleft
            : right && bottom ? (IntPtr)Htbottomright
            : left ? (IntPtr)Htleft
            : right ? (IntPtr)Htright
            : top ? (IntPtr)Httop
            : bottom ? (IntPtr)Htbottom
            : (IntPtr)Htclient;
    }

    /// <summary>
    /// Releasing capture frees the mouse from the pressed control, then the form sends itself a
    /// message carrying Htcaption, so the press is handled as one on a caption and the window
    /// follows the mouse.
    /// </summary>
    private void TitleBar_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        ReleaseCapture();
        SendMessage(Handle, 0xA1, Htcaption, 0);
    }

    /// <summary>
    /// Groups one copy's controls; they are created here and then placed and filled by
    /// BuildCopyEditor.
    /// </summary>
    private sealed class CopyEditor
    {
        public CopyEditor(string copyKey)
        {
            CopyKey = copyKey;
            TitleTextBox = new TextBox();
            DisplayCheckBox = new CheckBox();
            TopMostCheckBox = new CheckBox();
            ValuesGrid = new DataGridView();
        }
        public string CopyKey { get; }
        public TextBox TitleTextBox { get; }
        public CheckBox DisplayCheckBox { get; }
        public CheckBox TopMostCheckBox { get; }
        public DataGridView ValuesGrid { get; }
    }

    /// <summary>
    /// DisplayText, for example "Other Info / Status", is what the display-item checklist shows;
    /// Label is what gets stored.
    /// </summary>
    private sealed record DisplayItemOption(string SectionTitle, string Label)
    {
        public string DisplayText => SectionTitle + " / " + Label;
    }

    /// <summary>
    /// Drag payload: the grid and index the row came from, plus the label and value read at
    /// mouse-down, which are what get inserted at the drop.
    /// </summary>
    private sealed record DraggedGridRow(
        DataGridView SourceGrid,
        int SourceIndex,
        string Label,
        string Value);

    /// <summary>
    /// Editor columns follow this array's order; only "B" gets an editable Display box.
    /// </summary>
    private static readonly string[] ManagedCopies = { "A", "B" };
}
