/*
 * Shows one copy's rows in a borderless, resizable panel: the request's own values first, then
 * production values, grouped under section headings. Every request ends in ApplyRequest. The start
 * request arrives after its delay timer, requests from other threads come through
 * ApplyRequestDelayed, which queues them until the window handle exists, and the settings window
 * calls back into it. ApplyRequest merges stored settings, records them when this process owns the
 * copy, rebuilds the rows, moves or resizes the window and resets the auto-close timer. WndProc
 * turns the right and bottom edges into resize areas, and left presses on the title bar are
 * forwarded with Htcaption.
 */
using PmsCustomTopmostDisplay.Memory;
using PmsCustomTopmostDisplay.Memory.Floting;
using PmsCustomTopmostDisplay.Production;

namespace PmsCustomTopmostDisplay;

/// <summary>
/// The always-on-top panel of one copy: a compact dark title bar, then the rows grouped under the
/// enabled section headings.
/// </summary>
internal sealed class FlotingReportSystemForm : Form
{
    /// <summary>
    /// Standard Windows hit-test values; WndProc only rewrites a default answer of Htclient, the
    /// code for the form's own client area.
    /// </summary>
    private const int WmNchittest = 0x0084;
    private const int Htclient = 1;
    private const int Htcaption = 2;
    private const int Htright = 11;
    private const int Htbottom = 15;
    private const int Htbottomright = 17;
    /// <summary>
    /// One width serves both the padding set in the constructor and the hit-test zone in WndProc,
    /// so the two stay aligned when it changes.
    /// </summary>
    private const int ResizeGripSize = 6;

    /// <summary>
    /// Only the owner stores display settings and the open state in ApplyRequest; the × button
    /// writes the closed state either way.
    /// </summary>
    private readonly bool _isSingleInstanceOwner;
    private readonly FlotingMemoryStore _memoryStore = new();
    private readonly Label _titleLabel = new();
    private readonly TableLayoutPanel _rowsPanel = new();
    /// <summary>
    /// Guards _pendingRequests together with the IsHandleCreated check, so a request cannot slip in
    /// between that check and the flush in OnHandleCreated.
    /// </summary>
    private readonly object _pendingLock = new();
    private readonly List<CustomDisplayRequest> _pendingRequests = new();
    /// <summary>
    /// The last applied request: ShowRows reads its Height, the × button reads its CopyKey, and the
    /// settings window starts from it.
    /// </summary>
    private CustomDisplayRequest _request;
    /// <summary>
    /// There is at most one auto-close timer; ApplyRequest disposes the old one before it decides
    /// on a new one.
    /// </summary>
    private System.Windows.Forms.Timer? _autoCloseTimer;

    public FlotingReportSystemForm(CustomDisplayRequest request, bool isSingleInstanceOwner)
    {
        _request = request;
        _isSingleInstanceOwner = isSingleInstanceOwner;
        Text = request.Title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(20, 20);
        ClientSize = new Size(340, 120);
        MinimumSize = new Size(160, 60);
        // The right and bottom padding keep the docked controls off the edges that WndProc turns
        // into resize edges, so hit tests there reach the form.
        Padding = new Padding(0, 0, ResizeGripSize, ResizeGripSize);
        ShowInTaskbar = false;
        TopMost = request.TopMost;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 8F);

        _rowsPanel.Dock = DockStyle.Fill;
        _rowsPanel.ColumnCount = 2;
        _rowsPanel.AutoScroll = true;
        _rowsPanel.Padding = new Padding(3);
        _rowsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
        _rowsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
        // The fill panel is added before the top-docked title bar, so the title bar is docked
        // first and the rows take the space left below it.
        Controls.Add(_rowsPanel);
        Controls.Add(BuildCompactTitleBar());
    }

    /// <summary>
    /// The start request is applied once its startup delay has passed.
    /// </summary>
    public void BeginApplyInitialRequest()
    {
        // A WinForms timer needs an interval of at least 1, so a delay of 0 or less becomes 1 ms.
        // The request is captured now, so the tick applies the start request and not whatever
        // _request holds by then.
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, _request.StartupDelayMs) };
        var initialRequest = _request;
        timer.Tick += (_, _) =>
        {
            // Disposing the timer inside its first tick makes it fire only once.
            timer.Dispose();
            ApplyRequest(initialRequest);
        };
        timer.Start();
    }

    /// <summary>
    /// Safe from any thread, also before the window exists: the request is applied on the form's
    /// thread once it can be.
    /// </summary>
    public void ApplyRequestDelayed(CustomDisplayRequest request)
    {
        lock (_pendingLock)
        {
            // BeginInvoke needs a window handle, so until one exists the request is queued for
            // OnHandleCreated.
            if (!IsHandleCreated)
            {
                _pendingRequests.Add(request);
                return;
            }
        }

        // Posted outside the lock, because the handle exists by now; the request runs on the
        // form's thread in posting order.
        BeginInvoke(new Action(() => ApplyRequest(request)));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        lock (_pendingLock)
        {
            // Queued requests are posted in arrival order and run after handle creation has
            // finished. The list is cleared under the same lock, so no request is applied twice.
            foreach (var request in _pendingRequests)
            {
                BeginInvoke(new Action(() => ApplyRequest(request)));
            }

            _pendingRequests.Clear();
        }
    }

    internal void ApplyRequest(CustomDisplayRequest request)
    {
        // A close request ends here: nothing is stored, shown or positioned.
        if (request.CloseRequested)
        {
            Close();
            return;
        }

        // Stored settings replace the title, Topmost and rows only when the request brings no
        // display data of its own and the store holds at least one row. Stored rows with Order 2,
        // 0, 1 come back sorted as 0, 1, 2. Position, size and database fields still come from the
        // request.
        var stored = request.HasExplicitDisplayData ? null : _memoryStore.ReadFlotingDisplaySettings(request.CopyKey);
        if (stored is not null && stored.Values.Count > 0)
        {
            request = request with
            {
                Title = stored.Title,
                TopMost = stored.TopMost,
                Values = stored.Values.OrderBy(value => value.Order)
                    .Select(value => new CustomDisplayValue(value.Label, value.Value)).ToList()
            };
        }

        _request = request;
        Text = request.Title;
        _titleLabel.Text = request.Title;
        TopMost = request.TopMost;
        if (_isSingleInstanceOwner)
        {
            // Explicit data is stored so that a later start without data shows the same rows.
            if (request.HasExplicitDisplayData)
            {
                _memoryStore.WriteFlotingDisplaySettings(request.CopyKey, request.Title, request.TopMost, request.Values);
            }

            _memoryStore.WriteFlotingDisplayOpenState(request.CopyKey, true);
        }

        // Request rows come first and production rows after them; ShowRows then decides the
        // sections and their order.
        ShowRows(request.Values.Concat(BuildProductionValues(request)).ToList());
        if (request.Left.HasValue || request.Top.HasValue)
        {
            // A missing coordinate keeps the current one: Left 100 with no Top moves the window to
            // (100, current Top).
            Location = new Point(request.Left ?? Left, request.Top ?? Top);
        }

        if (request.Width.HasValue || request.Height.HasValue)
        {
            Size = new Size(request.Width ?? Width, request.Height ?? Height);
        }

        // Each request resets auto-close. No value or 0 leaves no timer, and 30 seconds gives an
        // interval of 30000 ms counted from this request.
        _autoCloseTimer?.Dispose();
        _autoCloseTimer = null;
        if (request.AutoCloseSeconds > 0)
        {
            _autoCloseTimer = new System.Windows.Forms.Timer { Interval = request.AutoCloseSeconds.Value * 1000 };
            _autoCloseTimer.Tick += (_, _) => Close();
            _autoCloseTimer.Start();
        }
    }

    /// <summary>
    /// Returns no rows when there is no database source at all, and also when
    /// ProductionDatabaseService.Prepare returns no context.
    /// </summary>
    private IReadOnlyList<CustomDisplayValue> BuildProductionValues(CustomDisplayRequest request)
    {
        // Production rows need a database: named on the command line, or remembered from an
        // earlier start.
        if (string.IsNullOrWhiteSpace(request.DatabasePath) &&
            string.IsNullOrWhiteSpace(request.DatabaseDirectory) &&
            string.IsNullOrWhiteSpace(_memoryStore.ReadText("production", "source_database_path")))
        {
            return Array.Empty<CustomDisplayValue>();
        }

        var context = new ProductionDatabaseService(_memoryStore).Prepare(request.DatabasePath, request.DatabaseDirectory);
        return context is null
            ? Array.Empty<CustomDisplayValue>()
            : new ProductionDataService().BuildDisplayValues(context, request);
    }

    private void ShowRows(IReadOnlyList<CustomDisplayValue> values)
    {
        // Hidden labels are matched with the set's own comparer; the store returns
        // case-insensitive sets.
        var disabledLabels = _memoryStore.ReadDisabledDisplayLabels();
        var templates = _memoryStore.ReadSectionTemplates();
        // A row belongs to the section the settings window shows it under; rows of a disabled
        // section and hidden labels are left out.
        var sections = values
            .Where(value => !disabledLabels.Contains(value.Label))
            .GroupBy(value => FlotingSettingsForm.FindMatchingTemplate(value.Label, templates))
            .Where(group => group.Key is null || group.Key.Enabled)
            .OrderBy(group => group.Key?.DisplayOrder ?? 9999);
        // Layout is suspended while every row is rebuilt, so the table lays out only once, at
        // ResumeLayout.
        _rowsPanel.SuspendLayout();
        _rowsPanel.Controls.Clear();
        _rowsPanel.RowStyles.Clear();
        var rowIndex = 0;
        foreach (var section in sections)
        {
            var heading = BuildCell(section.Key?.Title ?? "Other Info", FontStyle.Bold, Color.FromArgb(38, 50, 61));
            heading.BackColor = Color.FromArgb(232, 238, 244);
            // Headings span both columns and are 18 px high, like every value row.
            _rowsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
            _rowsPanel.Controls.Add(heading, 0, rowIndex++);
            _rowsPanel.SetColumnSpan(heading, 2);
            foreach (var value in section)
            {
                _rowsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
                _rowsPanel.Controls.Add(BuildCell(value.Label, FontStyle.Regular, Color.FromArgb(91, 107, 122)), 0, rowIndex);
                _rowsPanel.Controls.Add(BuildCell(value.Value, FontStyle.Bold, Color.FromArgb(36, 49, 61)), 1, rowIndex++);
            }
        }

        // One extra row with a 100 percent style takes the leftover height, so the fixed rows stay
        // at the top.
        _rowsPanel.RowCount = rowIndex + 1;
        _rowsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rowsPanel.ResumeLayout();
        if (!_request.Height.HasValue)
        {
            // Without a requested height the window fits its rows: three sections holding five
            // values give rowIndex 8 and a client height of 20 + 8 + 8 × 18 = 172.
            ClientSize = new Size(ClientSize.Width, 20 + 8 + rowIndex * 18);
        }
    }

    private Label BuildCell(string text, FontStyle style, Color color)
    {
        // UseMnemonic false shows '&' as written, as in "Invoice & Item". AutoEllipsis cuts text
        // that does not fit the cell.
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            UseMnemonic = false,
            Margin = Padding.Empty,
            Padding = new Padding(2, 0, 2, 0),
            Font = new Font(Font.FontFamily, 8F, style),
            ForeColor = color,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    private Control BuildCompactTitleBar()
    {
        var titleBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 20,
            BackColor = Color.FromArgb(38, 50, 61)
        };
        titleBar.MouseDown += TitleBar_MouseDown;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 44,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = titleBar.BackColor
        };
        buttons.Controls.Add(FlotingSettingsForm.BuildTitleButton("⚙", (_, _) => OpenSettings(), Font.FontFamily));
        buttons.Controls.Add(FlotingSettingsForm.BuildTitleButton("×", (_, _) =>
        {
            // Closed by hand, so the copy is not started again until it is opened.
            _memoryStore.WriteFlotingDisplayOpenState(_request.CopyKey, false);
            Close();
        }, Font.FontFamily));

        _titleLabel.Text = _request.Title;
        _titleLabel.Dock = DockStyle.Fill;
        _titleLabel.AutoSize = false;
        _titleLabel.Padding = new Padding(4, 1, 2, 0);
        _titleLabel.Font = new Font(Font.FontFamily, 7.5F, FontStyle.Bold);
        _titleLabel.ForeColor = Color.White;
        _titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _titleLabel.MouseDown += TitleBar_MouseDown;

        // The fill label is added before the right-docked buttons, so the buttons are docked first
        // and the label takes the remaining width.
        titleBar.Controls.Add(_titleLabel);
        titleBar.Controls.Add(buttons);
        return titleBar;
    }

    private void OpenSettings()
    {
        // The settings window gets ApplyRequest as its callback and is owned by this form.
        new FlotingSettingsForm(_request, ApplyRequest).Show(this);
    }

    protected override void WndProc(ref Message m)
    {
        // The default handling runs first, so only points it calls client area are changed. For a
        // 340 × 120 client, (336, 50) gives Htright and (336, 116) gives Htbottomright.
        base.WndProc(ref m);
        if (m.Msg != WmNchittest || m.Result != (IntPtr)Htclient)
        {
            return;
        }

        // The panel sits in a corner of the screen, so only its right and bottom edges resize it.
        var point = PointToClient(Cursor.Position);
        var right = point.X >= ClientSize.Width - ResizeGripSize;
        var bottom = point.Y >= ClientSize.Height - ResizeGripSize;
        m.Result = right && bottom ? (IntPtr)Htbottomright
            : right ? (IntPtr)Htright
            : bottom ? (IntPtr)Htbottom
            : (IntPtr)Htclient;
    }

    private void TitleBar_MouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button is forwarded; presses of other buttons are ignored.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Capture is released through FlotingSettingsForm before the message carrying Htcaption is
        // sent to this form's handle.
        FlotingSettingsForm.ReleaseCapture();
        FlotingSettingsForm.SendMessage(Handle, 0xA1, Htcaption, 0);
    }
}
