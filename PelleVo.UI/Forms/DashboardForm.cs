/*
 * Shows a dashboard window that gets range limits and default dates from the API, then fetches
 * dashboard data for the chosen dates. It renders that data as a plan-limits table, KPI cards,
 * list cards and an HTML bar-chart page in an embedded WebView2. On Shown the form sets up the web
 * view and calls BootstrapAsync, which reads /dashboard/meta and then calls LoadDataAsync.
 * LoadDataAsync checks the date range against the limits locally before querying /dashboard/data,
 * and hands the result to RenderPlanLimits, RenderKpis and BuildChartsHtml. Picking another
 * business or pressing Apply repeats these steps, and _suppressBizChange stops combo changes made
 * in code from starting a reload.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

/// <summary>
/// Layout is fixed top to bottom: top bar, error bar, then a scrolling stack of plan limits, KPI
/// cards, list cards and the chart area. Every data-driven control is thrown away and rebuilt on
/// each load rather than updated in place.
/// </summary>
public sealed class DashboardForm : Form
{
    /// <summary>
    /// Combo entry for one business. ToString returns Name so the ComboBox shows names, while Id is
    /// what selection checks and queries use.
    /// </summary>
    private sealed class BizItem
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Shared API client. The bearer token is reset from SessionContext before every request, so a
    /// token refreshed elsewhere is picked up.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private TableLayoutPanel? _stack;
    /// <summary>
    /// Set by BootstrapAsync from meta. When true, LoadDataAsync skips every date-range check.
    /// </summary>
    private bool _unlimitedRange;
    /// <summary>
    /// Inclusive day cap. It is 0 when the range is unlimited, and stays at 7 if meta never loads
    /// or omits the value.
    /// </summary>
    private int _maxRangeDays = 7;
    /// <summary>
    /// Decided once in the constructor. It drives the business combo, the taller top bar, forced
    /// unlimited range and whether businessId is sent.
    /// </summary>
    private bool _isPowerUser;
    private readonly ComboBox _cmbBusiness = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Both pickers start at today; BootstrapAsync may replace them with the server's
    /// defaultFrom/defaultTo.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly Label _lblBiz = new() { Text = "Business", AutoSize = true, Padding = new Padding(0, 10, 6, 0) };
    private readonly Label _lblMax = new() { AutoSize = true, Padding = new Padding(8, 10, 0, 0) };
    private readonly Label _lblError = new() { AutoSize = true, ForeColor = Color.Firebrick, Padding = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// Row 0 of the stack, holding at most one plan-limits card, cleared on every render.
    /// </summary>
    private readonly FlowLayoutPanel _limitsHost = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        FlowDirection = FlowDirection.TopDown,
        Padding = new Padding(4, 0, 4, 8)
    };
    /// <summary>
    /// Row 1 of the stack: KPI and compare cards, wrapping across lines as width allows.
    /// </summary>
    private readonly FlowLayoutPanel _kpiHost = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true,
        Padding = new Padding(4, 4, 4, 8)
    };
    /// <summary>
    /// Row 2 of the stack: list cards whose widths RelayoutTableCards recomputes whenever the stack
    /// width changes.
    /// </summary>
    private readonly FlowLayoutPanel _tableHost = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true,
        Padding = new Padding(4, 0, 4, 8)
    };
    private readonly WebView2 _chartView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// True only when WebView2 setup produced a CoreWebView2; SetChartHtml does nothing while it is
    /// false.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raised while code fills or selects combo items so the SelectedIndexChanged handler returns
    /// at once instead of re-running BootstrapAsync.
    /// </summary>
    private bool _suppressBizChange;
    /// <summary>
    /// Business whose data is shown; 0 means none chosen. It goes into the data query only for
    /// power users and only when above 0.
    /// </summary>
    private long _selectedBusinessId;
    /// <summary>
    /// Fallback counter for PickPalette, reset at the start of each RenderKpis so unmatched labels
    /// get the same colours on every reload.
    /// </summary>
    private int _kpiPaletteIndex;

    /// <summary>
    /// Builds the layout only; all network work waits for the Shown event, after the window and its
    /// handles exist.
    /// </summary>
    public DashboardForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Dashboard";
        Width = 1100;
        Height = 760;
        MinimumSize = new Size(800, 560);
        StartPosition = FormStartPosition.CenterParent;

        // Must come before the top bar is built, because the bar's height and the business
        // controls depend on it.
        _isPowerUser = CurrentUserIsPowerUser();

        // Power users get 128 pixels instead of 88 to make room for the business label and combo
        // when the row wraps.
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = _isPowerUser ? 128 : 88, WrapContents = true, Padding = new Padding(8, 6, 8, 4) };
        if (_isPowerUser)
        {
            top.Controls.Add(_lblBiz);
            top.Controls.Add(_cmbBusiness);
            _cmbBusiness.SelectedIndexChanged += async (_, _) =>
            {
                // Three guards let only a real user choice of a different business through: combo
                // changes made in code, entries that are not BizItem, and reselecting the current
                // id all return early.
                if (_suppressBizChange) return;
                if (_cmbBusiness.SelectedItem is not BizItem b) return;
                if (b.Id == _selectedBusinessId) return;
                // Recorded before the await so another event for the same id during the reload
                // hits the equality guard and is ignored.
                _selectedBusinessId = b.Id;
                // Passing the id re-fetches meta for that business, since range limits and
                // defaults can differ per business, and then reloads data.
                await BootstrapAsync(b.Id).ConfigureAwait(true);
            };
        }
        top.Controls.Add(new Label { Text = "From", AutoSize = true, Padding = new Padding(0, 10, 6, 0) });
        top.Controls.Add(_from);
        top.Controls.Add(new Label { Text = "To", AutoSize = true, Padding = new Padding(10, 10, 6, 0) });
        top.Controls.Add(_to);
        var apply = new Button { Text = "Apply", AutoSize = true, Tag = "Primary" };
        // Apply reuses the limits already loaded and does not re-read meta.
        apply.Click += async (_, _) => await LoadDataAsync().ConfigureAwait(true);
        top.Controls.Add(new ReportBranchPicker());
        top.Controls.Add(apply);
        top.Controls.Add(_lblMax);

        // The error bar has a fixed height, so the content below stays in place when an error
        // message appears or clears.
        var errorBar = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 0, 8, 0) };
        errorBar.Controls.Add(_lblError);

        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(12, 8, 12, 8)
        };

        // Inside an AutoScroll panel, width must be explicit (not 100%) or sections collapse to a tiny strip.
        _stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = 1040,
            BackColor = Color.Transparent
        };
        // One full-width column. Three auto-size rows for limits, KPIs and list cards are followed
        // by a fixed 460-pixel row for the chart area.
        _stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 460));
        _stack.Controls.Add(_limitsHost, 0, 0);
        _stack.Controls.Add(_kpiHost, 0, 1);
        _stack.Controls.Add(_tableHost, 0, 2);

        // Fills the fixed chart row; MinimumSize keeps the web view at least 400 by 400 even if
        // the row is squeezed.
        var chartWrap = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 440,
            MinimumSize = new Size(400, 400),
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        chartWrap.Controls.Add(_chartView);
        _stack.Controls.Add(chartWrap, 0, 3);

        scroll.Controls.Add(_stack);

        // Makes the stack as wide as the scroll panel's client area minus 8, but never below 760,
        // then re-fits the list cards. For example, a 1060 client width gives 1052, while 600
        // gives 760 and the panel scrolls sideways.
        void SyncStackWidth()
        {
            if (_stack == null) return;
            var w = Math.Max(760, scroll.ClientSize.Width - 8);
            if (_stack.Width != w) _stack.Width = w;
            RelayoutTableCards();
        }

        // WinForms docks the last-added control first. So top becomes the outermost strip, the
        // error bar sits under it, and the Fill-docked scroll panel takes whatever space is left.
        Controls.Add(scroll);
        Controls.Add(errorBar);
        Controls.Add(top);

        // Both the panel and the form resize events are hooked so the stack follows either one.
        scroll.Resize += (_, _) => SyncStackWidth();
        Resize += (_, _) => SyncStackWidth();

        // After theming, the KPI and list hosts take the form's themed background so cards sit on
        // the same colour as the window.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        _kpiHost.BackColor = BackColor;
        _tableHost.BackColor = BackColor;

        // Sizes the stack to the real client area before anything renders. Any WebView2 failure
        // only leaves _ready false, so charts are skipped while cards and tables still load.
        Shown += async (_, _) =>
        {
            SyncStackWidth();
            try { await WebView2Host.EnsureAsync(_chartView).ConfigureAwait(true); _ready = _chartView.CoreWebView2 != null; }
            catch { _ready = false; }
            await BootstrapAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Loads meta (range cap, business list, default dates) and then always calls LoadDataAsync,
    /// even if meta failed. On failure the limits keep their previous values.
    /// </summary>
    private async Task BootstrapAsync(long? preferredBusinessId = null)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        Dictionary<string, string>? query = null;
        // A null, zero or negative preferred id sends no businessId, leaving the choice to the
        // server.
        if (preferredBusinessId is > 0)
            query = new Dictionary<string, string> { ["businessId"] = preferredBusinessId.Value.ToString() };
        var meta = await _api.GetAsync("/dashboard/meta", query: query).ConfigureAwait(true);
        if (meta.Success && meta.Data is { } m)
        {
            // Power users are always unlimited, whatever the server reports.
            _unlimitedRange = ReadBool(m, "unlimitedRange") || _isPowerUser;
            // Falls back to 7 when maxRangeDays is missing or unparseable.
            _maxRangeDays = _unlimitedRange ? 0 : ReadInt(m, "maxRangeDays", 7);
            // Three wordings: a cap of 1 reads "today only", a cap of 30 reads "Max range: 30
            // day(s)", and unlimited names the power-user case.
            _lblMax.Text = _unlimitedRange ? "Date range: unlimited (power user)"
                : _maxRangeDays == 1 ? "Max range: today only (1 day)"
                : $"Max range: {_maxRangeDays} day(s)";
            // Only power users whose meta has a businesses array get the combo rebuilt; everyone
            // else just adopts meta's businessId if present.
            if (_isPowerUser && m.TryGetProperty("businesses", out var biz) && biz.ValueKind == JsonValueKind.Array)
            {
                // Guards the clear, add and select below so the change handler cannot start a
                // nested BootstrapAsync.
                _suppressBizChange = true;
                try
                {
                    _cmbBusiness.Items.Clear();
                    BizItem? firstMatch = null;
                    // The target is the preferred id when one was given, otherwise meta's
                    // businessId, otherwise 0 (no match, so the first item is used).
                    var selectId = preferredBusinessId ?? (m.TryGetProperty("businessId", out var selEl) && selEl.TryGetInt64(out var selId) ? selId : 0);
                    foreach (var el in biz.EnumerateArray())
                    {
                        // Entries without a positive numeric businessId are dropped. A missing or
                        // non-string name becomes "Business #id".
                        var id = el.TryGetProperty("businessId", out var v) && v.TryGetInt64(out var lid) ? lid : 0L;
                        var name = el.TryGetProperty("businessName", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : $"Business #{id}";
                        if (id <= 0) continue;
                        var item = new BizItem { Id = id, Name = name };
                        _cmbBusiness.Items.Add(item);
                        // If the same id appears more than once, the later entry replaces the
                        // earlier match.
                        if (selectId > 0 && id == selectId) firstMatch = item;
                    }
                    // With no match, the first listed business is selected so the data query
                    // always targets a concrete business.
                    if (firstMatch == null && _cmbBusiness.Items.Count > 0)
                        firstMatch = (BizItem)_cmbBusiness.Items[0]!;
                    if (firstMatch != null)
                    {
                        // Set before selecting, so even an unsuppressed change event would meet
                        // the equality guard and skip reloading.
                        _selectedBusinessId = firstMatch.Id;
                        SelectBusinessItem(firstMatch);
                    }
                }
                finally { _suppressBizChange = false; }
            }
            else if (m.TryGetProperty("businessId", out var bid) && bid.TryGetInt64(out var selectedBid))
            {
                _selectedBusinessId = selectedBid;
            }
            // Default dates are parsed with the current culture and reduced to the date part; a
            // missing or unparseable value leaves the picker unchanged.
            if (m.TryGetProperty("defaultFrom", out var df) && df.ValueKind == JsonValueKind.String
                && DateTime.TryParse(df.GetString(), out var fromDt))
                _from.Value = fromDt.Date;
            if (m.TryGetProperty("defaultTo", out var dt) && dt.ValueKind == JsonValueKind.String
                && DateTime.TryParse(dt.GetString(), out var toDt))
                _to.Value = toDt.Date;
        }
        await LoadDataAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Finds the item by Id, not by reference, and selects it once straight away. When the handle
    /// exists it queues a second run on the UI message loop, so the selection is set again after
    /// pending messages are processed.
    /// </summary>
    private void SelectBusinessItem(BizItem select)
    {
        void Apply()
        {
            // The queued run can arrive after the form has closed, so a disposed combo is left
            // alone.
            if (_cmbBusiness.IsDisposed) return;
            // Apply raises the flag itself because the queued run happens outside BootstrapAsync's
            // own guard.
            _suppressBizChange = true;
            try
            {
                for (var i = 0; i < _cmbBusiness.Items.Count; i++)
                {
                    if (_cmbBusiness.Items[i] is BizItem b && b.Id == select.Id)
                    {
                        _cmbBusiness.SelectedIndex = i;
                        return;
                    }
                }
            }
            finally { _suppressBizChange = false; }
        }

        Apply();
        if (IsHandleCreated)
            BeginInvoke(new Action(Apply));
    }

    /// <summary>
    /// Validates the picked range against the current limits, then fetches and renders data.
    /// Validation errors only set _lblError and return without clearing what is already shown.
    /// </summary>
    private async Task LoadDataAsync()
    {
        _lblError.Text = "";
        // The API date strings are also parsed back here, so one pair of values is used for both
        // the range check and the query.
        var fromApi = DatePickerHelper.ToApiDate(_from);
        var toApi = DatePickerHelper.ToApiDate(_to);
        if (!DateTime.TryParse(fromApi, out var fd) || !DateTime.TryParse(toApi, out var td))
        {
            _lblError.Text = "Invalid dates.";
            return;
        }

        if (!_unlimitedRange)
        {
            // A 1-day cap needs both From and To to equal today's date from IstTimeHelper; any
            // other single day is refused.
            if (_maxRangeDays == 1)
            {
                var today = IstTimeHelper.Today.Date;
                if (fd.Date != today || td.Date != today)
                {
                    _lblError.Text = $"This business is limited to 1 day — From and To must be today ({today:yyyy-MM-dd}).";
                    return;
                }
            }
            else
            {
                // Counts both ends. With a cap of 7, From the 1st to the 7th gives 7 and passes,
                // while To the 8th gives 8 and is refused.
                var days = (td.Date - fd.Date).Days + 1;
                if (_maxRangeDays > 0 && days > _maxRangeDays)
                {
                    _lblError.Text = $"Date range cannot exceed {_maxRangeDays} day(s).";
                    return;
                }
            }
        }

        // The busy overlay and wait cursor are always undone in the finally block, even if the
        // request throws.
        UseWaitCursor = true;
        FormBusy.Enter(this, "Loading…", withProgressBar: true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var query = new Dictionary<string, string> { ["from"] = fromApi, ["to"] = toApi };
            // businessId is sent only for power users; other users get whatever business the
            // server ties to their session.
            if (_isPowerUser && _selectedBusinessId > 0)
                query["businessId"] = _selectedBusinessId.ToString();
            var res = await _api.GetAsync("/dashboard/data", query: query).ConfigureAwait(true);
            // On failure, all three hosts are cleared and the chart shows "No data", so no earlier
            // results are left on screen.
            if (!res.Success || res.Data is not { } root)
            {
                _lblError.Text = res.Message;
                _limitsHost.Controls.Clear();
                _kpiHost.Controls.Clear();
                _tableHost.Controls.Clear();
                await SetChartHtml("<p style='font-family:Segoe UI;padding:16px;color:#666'>No data</p>").ConfigureAwait(true);
                return;
            }

            // A missing or non-object widgets value becomes a default (Undefined) element, which
            // RenderKpis and BuildChartsHtml both treat as empty.
            var widgets = root.TryGetProperty("widgets", out var w) && w.ValueKind == JsonValueKind.Object
                ? w
                : default;

            RenderPlanLimits(root);
            RenderKpis(widgets);
            await SetChartHtml(BuildChartsHtml(widgets)).ConfigureAwait(true);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Clears first, so no card remains when planLimits is absent, not an object, or has no rows.
    /// </summary>
    private void RenderPlanLimits(JsonElement data)
    {
        _limitsHost.Controls.Clear();
        if (!(data.TryGetProperty("planLimits", out var plan) && plan.ValueKind == JsonValueKind.Object)) return;
        if (!(plan.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array) || rows.GetArrayLength() == 0) return;

        var card = new Panel
        {
            AutoSize = true,
            Width = 980,
            Padding = new Padding(12),
            Margin = new Padding(4, 0, 4, 8),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        var wrap = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Width = 940
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Width = 940
        };

        // Adds one label at a column and row. Column 0 is regular black text up to 360 wide, other
        // columns are bold blue up to 180, and header cells are bold gray. It also adds an
        // AutoSize row style the first time a row index is used.
        void AddCell(int col, int row, string text, bool header)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(col == 0 ? 360 : 180, 0),
                Font = header || col > 0 ? new Font(Font, FontStyle.Bold) : new Font(Font, FontStyle.Regular),
                ForeColor = header ? Color.DimGray : (col == 0 ? Color.Black : Color.FromArgb(20, 70, 140)),
                Margin = new Padding(0, 4, 8, 4)
            };
            table.Controls.Add(l, col, row);
            if (table.RowStyles.Count <= row) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        // Item takes 40% of the width and each numeric column 20%.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));

        var from = plan.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
        var to = plan.TryGetProperty("to", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        // The date span shows in the title only when both from and to are non-blank strings.
        var span = !string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to)
            ? $"Plan limits ({from} → {to})"
            : "Plan limits";
        var title = new Label
        {
            Text = span,
            Font = new Font(Font, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        };
        var note = new Label
        {
            Text = plan.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 0, 0, 8),
            MaximumSize = new Size(920, 0)
        };

        // One header row plus one row per limit entry.
        table.RowCount = 1 + rows.GetArrayLength();
        AddCell(0, 0, "Item", true);
        AddCell(1, 0, "Limit", true);
        AddCell(2, 0, "Used", true);
        AddCell(3, 0, "Available", true);
        var r = 1;
        foreach (var row in rows.EnumerateArray())
        {
            var label = ReadLimitText(row, "label");
            var detail = ReadLimitText(row, "detail");
            // A non-blank detail goes on a second line under the label in the same cell.
            AddCell(0, r, string.IsNullOrWhiteSpace(detail) ? label : $"{label}{Environment.NewLine}{detail}", false);
            AddCell(1, r, ReadLimitText(row, "limitText"), false);
            AddCell(2, r, ReadLimitText(row, "used"), false);
            AddCell(3, r, ReadLimitText(row, "availableText"), false);
            r++;
        }

        wrap.Controls.Add(title);
        // The note label is added only when it has text, so no empty gap appears between title and
        // table.
        if (!string.IsNullOrWhiteSpace(note.Text)) wrap.Controls.Add(note);
        wrap.Controls.Add(table);
        card.Controls.Add(wrap);
        _limitsHost.Controls.Add(card);
    }

    /// <summary>
    /// Turns a limit cell into text: strings as they are, numbers as their raw JSON text, booleans
    /// as Yes/No, and missing, null, object or array values as empty.
    /// </summary>
    private static string ReadLimitText(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var el)) return "";
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.ToString(),
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            _ => ""
        };
    }

    /// <summary>
    /// Walks widgets in JSON order and maps each type to cards. kpi, kpi_table and table give one
    /// card, plus a list card when kpi_table or table has rows. kpi_pair gives two cards, compare
    /// gives a compare card, kpi_row gives a summary card plus one per item, and kpi_line gives one
    /// card. Other types (line, donut, bar) appear only in the chart HTML.
    /// </summary>
    private void RenderKpis(JsonElement widgets)
    {
        _kpiHost.Controls.Clear();
        _tableHost.Controls.Clear();
        _kpiPaletteIndex = 0;
        if (widgets.ValueKind != JsonValueKind.Object) return;

        foreach (var prop in widgets.EnumerateObject())
        {
            var el = prop.Value;
            var type = ReadStr(el, "type");
            if (type is "kpi" or "kpi_table" or "table")
            {
                // The card title falls back to the widget's property name when label is empty.
                var label = ReadStr(el, "label").Length > 0 ? ReadStr(el, "label") : prop.Name;
                // The optional sub-line comes from detail.status, and only when detail is an
                // object.
                AddKpiCard(label, FormatWidgetValue(el), el.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.Object ? ReadStr(d, "status") : "");
                if ((type is "kpi_table" or "table") && el.TryGetProperty("rows", out var kpiRows) && kpiRows.ValueKind == JsonValueKind.Array && kpiRows.GetArrayLength() > 0)
                    _tableHost.Controls.Add(BuildTableCard(label, kpiRows));
            }
            else if (type == "kpi_pair")
            {
                var pairLabel = ReadStr(el, "label");
                if (pairLabel.Length == 0) pairLabel = prop.Name;
                if (el.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.Object)
                    AddKpiCard(pairLabel + ": " + ReadStr(left, "label"), FormatAny(left));
                if (el.TryGetProperty("right", out var right) && right.ValueKind == JsonValueKind.Object)
                    AddKpiCard(pairLabel + ": " + ReadStr(right, "label"), FormatAny(right));
            }
            else if (type == "compare")
            {
                AddCompareCard(el);
            }
            else if (type == "kpi_row")
            {
                var rowLabel = ReadStr(el, "label");
                if (rowLabel.Length == 0) rowLabel = prop.Name;
                AddKpiCard(rowLabel, FormatWidgetValue(el));
                if (el.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                        AddKpiCard(ReadStr(item, "label"), FormatAny(item));
            }
            else if (type == "kpi_line")
            {
                var lineLabel = ReadStr(el, "label");
                AddKpiCard(lineLabel.Length > 0 ? lineLabel : prop.Name, FormatWidgetValue(el));
            }
        }

        // List cards are sized only after all of them exist, because their width depends on how
        // many there are.
        RelayoutTableCards();
    }

    /// <summary>
    /// Splits the stack width evenly among list cards with 12-pixel gaps and a 420 minimum. For
    /// example, width 1052 with 2 cards gives usable 1028 and (1028-24)/2 = 502 each, while 3 cards
    /// would give 330, raised to 420.
    /// </summary>
    private void RelayoutTableCards()
    {
        if (_tableHost.Controls.Count == 0) return;
        // Before the stack exists, it falls back to the form's client width minus 40, floored at
        // 760.
        var containerWidth = _stack?.Width > 0 ? _stack.Width : Math.Max(760, ClientSize.Width - 40);
        const int gap = 12;
        const int pad = 12;
        var usable = containerWidth - pad * 2;
        var n = Math.Max(1, _tableHost.Controls.Count);
        var cardW = Math.Max(420, (usable - gap * n) / n);
        if (n <= 3) cardW = Math.Max(420, Math.Min(cardW, (usable - gap * n) / n));
        foreach (Control ctl in _tableHost.Controls)
        {
            if (ctl is not Panel card) continue;
            card.Width = cardW;
            // Pinning MinimumSize to the new width keeps the flow panel from shrinking the card
            // below it.
            card.MinimumSize = new Size(cardW, card.Height);
            foreach (Control inner in card.Controls)
            {
                if (inner is not ListView lv || lv.Columns.Count < 2) continue;
                // The Detail column is a third of the card clamped to 120–160, and Item gets the
                // rest minus 28, at least 180. A 502-wide card gives 160 and 314.
                var detailCol = Math.Min(160, Math.Max(120, cardW / 3));
                var itemCol = Math.Max(180, cardW - detailCol - 28);
                lv.Columns[0].Width = itemCol;
                lv.Columns[1].Width = detailCol;
            }
        }
    }

    /// <summary>
    /// Builds a list card of at most 12 rows under a coloured header. Item text is the name, else
    /// itemCode. Detail is mobile, else a qty/limit line when qty exists, else status, detail or
    /// note.
    /// </summary>
    private Control BuildTableCard(string title, JsonElement rows)
    {
        var palette = PickPalette(title);
        var card = new Panel
        {
            Width = 460,
            Height = 230,
            MinimumSize = new Size(420, 230),
            Margin = new Padding(6),
            BackColor = Color.White,
            BorderStyle = BorderStyle.None,
            Padding = new Padding(0),
            Tag = "DashboardTableCard"
        };

        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Text = "  " + title,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            ForeColor = palette.Accent,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = palette.HeaderFill,
            Padding = new Padding(8, 0, 0, 0)
        };
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9f),
            BackColor = Color.White,
            OwnerDraw = false
        };
        list.Columns.Add("Item", 280);
        list.Columns.Add("Detail", 140);
        foreach (var row in rows.EnumerateArray().Take(12))
        {
            var item = FirstStr(row, "name", "itemCode");
            var detail = FirstStr(row, "mobile");
            if (detail.Length == 0 && row.TryGetProperty("qty", out _))
                detail = $"Qty {ReadDec(row, "qty")} / Limit {ReadDec(row, "limit")}";
            if (detail.Length == 0) detail = FirstStr(row, "status", "detail", "note");
            list.Items.Add(new ListViewItem([item, detail]));
        }

        // The Fill-docked list is added before the Top-docked header so the header takes the top
        // strip and the list fills what remains.
        card.Controls.Add(list);
        card.Controls.Add(header);
        // Draws a 4-pixel accent strip on the left and a partly transparent accent border, since
        // the panel itself has no border.
        card.Paint += (_, e) =>
        {
            using var accentBrush = new SolidBrush(palette.Accent);
            e.Graphics.FillRectangle(accentBrush, 0, 0, 4, card.Height);
            using var pen = new Pen(Color.FromArgb(200, palette.Accent), 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        return card;
    }

    /// <summary>
    /// Adds a 218-wide KPI card to _kpiHost: title at the top, a large value below it, and an
    /// optional sub-line. The card is 118 tall with a sub-line and 108 without, and its colours
    /// come from PickPalette on the label.
    /// </summary>
    private void AddKpiCard(string label, string value, string sub = "")
    {
        var hasSub = !string.IsNullOrEmpty(sub);
        var cardHeight = hasSub ? 118 : 108;
        var palette = PickPalette(label);
        var card = new Panel
        {
            Width = 218,
            Height = cardHeight,
            MinimumSize = new Size(218, cardHeight),
            Margin = new Padding(6),
            Padding = new Padding(0),
            BackColor = palette.Fill,
            BorderStyle = BorderStyle.None
        };

        var lblTitle = new Label
        {
            AutoSize = false,
            Location = new Point(16, 12),
            Size = new Size(190, 34),
            Text = label,
            ForeColor = Color.FromArgb(70, 85, 105),
            Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
            AutoEllipsis = true,
            Tag = "DashboardKpiTitle",
            BackColor = palette.Fill
        };

        var lblValue = new Label
        {
            AutoSize = false,
            Location = new Point(16, hasSub ? 50 : 52),
            Size = new Size(190, 32),
            Text = value,
            ForeColor = palette.Accent,
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            AutoEllipsis = true,
            Tag = "DashboardKpiValue",
            BackColor = palette.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };

        card.Controls.Add(lblTitle);
        card.Controls.Add(lblValue);

        if (hasSub)
        {
            var lblSub = new Label
            {
                AutoSize = false,
                Location = new Point(16, 86),
                Size = new Size(190, 22),
                Text = sub,
                ForeColor = Color.FromArgb(100, 115, 135),
                Font = new Font("Segoe UI", 8f),
                AutoEllipsis = true,
                Tag = "DashboardKpiSub",
                BackColor = palette.Fill
            };
            card.Controls.Add(lblSub);
        }

        // Same accent strip and border as list cards, but 5 pixels wide and with alpha 180.
        card.Paint += (_, e) =>
        {
            using var accentBrush = new SolidBrush(palette.Accent);
            e.Graphics.FillRectangle(accentBrush, 0, 0, 5, card.Height);
            using var pen = new Pen(Color.FromArgb(180, palette.Accent), 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        _kpiHost.Controls.Add(card);
    }

    /// <summary>
    /// Builds a double-width card showing left and right totals. Both default to "Received" and
    /// "Open credits" with "—" values when the widget lacks them. Clicking anywhere opens a dialog
    /// listing every row.
    /// </summary>
    private void AddCompareCard(JsonElement widget)
    {
        var title = ReadStr(widget, "label");
        if (title.Length == 0) title = "Credit received vs open credits";
        var leftLabel = "Received";
        var rightLabel = "Open credits";
        var leftValue = "—";
        var rightValue = "—";
        if (widget.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.Object)
        {
            var ll = ReadStr(left, "label");
            if (ll.Length > 0) leftLabel = ll;
            leftValue = FormatAny(left);
        }
        if (widget.TryGetProperty("right", out var right) && right.ValueKind == JsonValueKind.Object)
        {
            var rl = ReadStr(right, "label");
            if (rl.Length > 0) rightLabel = rl;
            rightValue = FormatAny(right);
        }

        // Rows are copied into a list here and captured by the click handlers, so the dialog shows
        // this load's snapshot even after a later reload.
        var lines = new List<CreditCompareLine>();
        if (widget.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                lines.Add(new CreditCompareLine(
                    ReadStr(row, "section"),
                    ReadStr(row, "party"),
                    ReadStr(row, "kind"),
                    ReadStr(row, "date"),
                    ReadStr(row, "ref"),
                    ReadDec(row, "amount")));
            }
        }

        var palette = PickPalette(title);
        var card = new Panel
        {
            Width = 448,
            Height = 118,
            MinimumSize = new Size(448, 118),
            Margin = new Padding(6),
            Padding = new Padding(0),
            BackColor = palette.Fill,
            BorderStyle = BorderStyle.None,
            Cursor = Cursors.Hand
        };

        // Each label gets its own click handler because a click on a child label does not reach
        // the card's Click event.
        void BindClick(Label label)
        {
            label.Cursor = Cursors.Hand;
            label.Click += (_, _) => ShowCreditCompareDetails(title, lines);
            card.Controls.Add(label);
        }

        var lblHeader = new Label
        {
            AutoSize = false,
            Location = new Point(16, 10),
            Size = new Size(420, 20),
            Text = title + "  ·  click for details",
            ForeColor = Color.FromArgb(70, 85, 105),
            Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
            AutoEllipsis = true,
            BackColor = palette.Fill
        };
        var lblLeft = new Label
        {
            AutoSize = false,
            Location = new Point(16, 36),
            Size = new Size(204, 18),
            Text = leftLabel,
            ForeColor = Color.FromArgb(100, 115, 135),
            Font = new Font("Segoe UI", 8f),
            BackColor = palette.Fill
        };
        var lblRight = new Label
        {
            AutoSize = false,
            Location = new Point(224, 36),
            Size = new Size(204, 18),
            Text = rightLabel,
            ForeColor = Color.FromArgb(100, 115, 135),
            Font = new Font("Segoe UI", 8f),
            BackColor = palette.Fill
        };
        var lblLeftVal = new Label
        {
            AutoSize = false,
            Location = new Point(16, 56),
            Size = new Size(204, 36),
            Text = leftValue,
            ForeColor = palette.Accent,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            AutoEllipsis = true,
            BackColor = palette.Fill
        };
        var lblRightVal = new Label
        {
            AutoSize = false,
            Location = new Point(224, 56),
            Size = new Size(204, 36),
            Text = rightValue,
            ForeColor = palette.Accent,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            AutoEllipsis = true,
            BackColor = palette.Fill
        };
        BindClick(lblHeader);
        BindClick(lblLeft);
        BindClick(lblRight);
        BindClick(lblLeftVal);
        BindClick(lblRightVal);

        card.Click += (_, _) => ShowCreditCompareDetails(title, lines);
        card.Paint += (_, e) =>
        {
            using var accentBrush = new SolidBrush(palette.Accent);
            e.Graphics.FillRectangle(accentBrush, 0, 0, 5, card.Height);
            using var pen = new Pen(Color.FromArgb(180, palette.Accent), 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        _kpiHost.Controls.Add(card);
    }

    /// <summary>
    /// Opens a modal table of credit lines that is disposed when it closes. An empty list shows one
    /// placeholder row instead of a blank grid.
    /// </summary>
    private void ShowCreditCompareDetails(string title, IReadOnlyList<CreditCompareLine> lines)
    {
        using var dlg = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = true,
            ShowInTaskbar = false,
            ClientSize = new Size(860, 520),
            Font = new Font("Segoe UI", 9f)
        };

        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(10, 8, 10, 0),
            Text = "Received is money collected on credits in this date range. Open credits are still unpaid as of the To date."
        };
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Font = new Font("Segoe UI", 9f)
        };
        list.Columns.Add("Section", 110);
        list.Columns.Add("Party", 220);
        list.Columns.Add("Kind", 90);
        list.Columns.Add("Date", 110);
        list.Columns.Add("Reference", 160);
        list.Columns.Add("Amount", 120);

        if (lines.Count == 0)
        {
            list.Items.Add(new ListViewItem(new[] { "—", "No credit receipts or open credits in this view.", "", "", "", "" }));
        }
        else
        {
            foreach (var line in lines)
            {
                // Only a section equal to "received", ignoring case, is labelled Received; every
                // other value, including blank, is shown as Open credit.
                var sectionLabel = string.Equals(line.Section, "received", StringComparison.OrdinalIgnoreCase)
                    ? "Received"
                    : "Open credit";
                list.Items.Add(new ListViewItem(new[]
                {
                    sectionLabel,
                    line.Party.Length > 0 ? line.Party : "Party",
                    line.Kind,
                    line.Date,
                    line.Ref,
                    NumberDisplayHelper.FormatDecimal(line.Amount)
                }));
            }
        }

        // The Fill list is added before the Top note so the note docks first and keeps its
        // 36-pixel strip.
        dlg.Controls.Add(list);
        dlg.Controls.Add(note);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Eight colour triples of accent, card fill and list-header fill. PickPalette chooses fixed
    /// indices 0–6 by keyword and cycles through all eight for other labels.
    /// </summary>
    private static readonly (Color Accent, Color Fill, Color HeaderFill)[] KpiPalettes =
    [
        (Color.FromArgb(47, 100, 179), Color.FromArgb(236, 244, 255), Color.FromArgb(214, 230, 252)),
        (Color.FromArgb(20, 140, 120), Color.FromArgb(232, 247, 242), Color.FromArgb(205, 236, 226)),
        (Color.FromArgb(180, 110, 20), Color.FromArgb(255, 244, 230), Color.FromArgb(252, 228, 196)),
        (Color.FromArgb(120, 70, 180), Color.FromArgb(243, 236, 252), Color.FromArgb(228, 214, 245)),
        (Color.FromArgb(40, 130, 80), Color.FromArgb(232, 246, 236), Color.FromArgb(205, 232, 214)),
        (Color.FromArgb(180, 55, 70), Color.FromArgb(252, 236, 238), Color.FromArgb(245, 214, 218)),
        (Color.FromArgb(50, 90, 160), Color.FromArgb(235, 240, 250), Color.FromArgb(214, 224, 242)),
        (Color.FromArgb(0, 130, 160), Color.FromArgb(230, 246, 250), Color.FromArgb(200, 232, 240))
    ];

    /// <summary>
    /// Picks colours by keyword groups checked in order, so the first match wins. "Net profit on
    /// credit" gets 4 because profit is checked before credit, "Low stock" gets 1 and "Avg bill"
    /// gets 0. A label with no keyword takes the next counter value modulo 8.
    /// </summary>
    private (Color Accent, Color Fill, Color HeaderFill) PickPalette(string label)
    {
        var lower = (label ?? "").ToLowerInvariant();
        int index;
        if (ContainsAny(lower, "profit", "break-even", "income")) index = 4;
        else if (ContainsAny(lower, "credit", "due", "outstanding", "collect")) index = 2;
        else if (ContainsAny(lower, "stock", "rm", "fp", "low stock", "movement", "production", "issue")) index = 1;
        else if (ContainsAny(lower, "gst", "cgst", "sgst", "igst", "tax")) index = 3;
        else if (ContainsAny(lower, "expense", "discount", "round")) index = 5;
        else if (ContainsAny(lower, "customer", "new customer")) index = 6;
        else if (ContainsAny(lower, "bill", "sale", "avg", "order")) index = 0;
        else index = _kpiPaletteIndex++ % KpiPalettes.Length;
        return KpiPalettes[index % KpiPalettes.Length];
    }

    /// <summary>
    /// Plain substring test ignoring case, so a needle also matches inside longer words.
    /// </summary>
    private static bool ContainsAny(string hay, params string[] needles)
    {
        foreach (var n in needles)
            if (hay.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Builds a complete HTML page with a fixed stylesheet and one bar-list card per chart widget.
    /// line and kpi_line read points (date, amount), donut and kpi_row read slices, and bar and
    /// kpi_pair read bars; other types are skipped. All server text passes through Html before it
    /// goes into the markup.
    /// </summary>
    private static string BuildChartsHtml(JsonElement widgets)
    {
        var sb = new StringBuilder();
        sb.Append("""
<!DOCTYPE html><html><head><meta charset="utf-8"/>
<style>
body{font-family:Segoe UI,Arial,sans-serif;margin:12px;color:#1E2330;background:#F4F6FA}
.card{background:#fff;border:1px solid #D8DEE8;border-radius:10px;padding:14px 16px;margin-bottom:12px;box-sizing:border-box}
h3{margin:0 0 12px;font-size:14px;font-weight:600;color:#0D1E4D}
.row{display:grid;grid-template-columns:120px 1fr 96px;align-items:center;gap:10px;margin:8px 0}
.lbl{font-size:11px;color:#646E82;overflow:hidden;white-space:nowrap;text-overflow:ellipsis}
.track{height:10px;background:#E8EEF7;border-radius:5px;overflow:hidden;min-width:0}
.fill{height:100%;background:#2F64B3;border-radius:5px}
.val{text-align:right;font-size:11px;font-weight:600;font-variant-numeric:tabular-nums}
.empty{color:#888;font-size:13px}
</style></head><body>
""");
        // With no widgets object the page still renders, showing only a message.
        if (widgets.ValueKind != JsonValueKind.Object)
        {
            sb.Append("<p class='empty'>No chart widgets enabled.</p></body></html>");
            return sb.ToString();
        }

        foreach (var prop in widgets.EnumerateObject())
        {
            var el = prop.Value;
            var type = ReadStr(el, "type");
            var title = ReadStr(el, "label");
            if (title.Length == 0) title = prop.Name;

            if (type == "line" || type == "kpi_line")
            {
                sb.Append("<div class='card'><h3>").Append(Html(title)).Append("</h3>");
                // Each card checks that its array exists and is non-empty before calling
                // AppendBars, which needs at least one item.
                if (!el.TryGetProperty("points", out var pts) || pts.ValueKind != JsonValueKind.Array || pts.GetArrayLength() == 0)
                {
                    sb.Append("<div class='empty'>No data in range</div>");
                }
                else
                {
                    AppendBars(sb, pts.EnumerateArray().Select(p => (ReadStr(p, "date"), ReadDec(p, "amount"))));
                }
                sb.Append("</div>");
            }
            else if (type == "donut" || type == "kpi_row")
            {
                sb.Append("<div class='card'><h3>").Append(Html(title)).Append("</h3>");
                if (!el.TryGetProperty("slices", out var slices) || slices.ValueKind != JsonValueKind.Array || slices.GetArrayLength() == 0)
                {
                    sb.Append("<div class='empty'>No data</div>");
                }
                else
                {
                    AppendBars(sb, slices.EnumerateArray().Select(p => (ReadStr(p, "label"), ReadDec(p, "amount"))));
                }
                sb.Append("</div>");
            }
            else if (type == "bar" || type == "kpi_pair")
            {
                sb.Append("<div class='card'><h3>").Append(Html(title)).Append("</h3>");
                if (!el.TryGetProperty("bars", out var bars) || bars.ValueKind != JsonValueKind.Array || bars.GetArrayLength() == 0)
                {
                    sb.Append("<div class='empty'>No data</div>");
                }
                else
                {
                    AppendBars(sb, bars.EnumerateArray().Select(p => (ReadStr(p, "label"), ReadDec(p, "amount"))));
                }
                sb.Append("</div>");
            }
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Renders each item as a label, a bar scaled against the largest amount, and the amount in N2
    /// invariant format. Amounts 250 and 1000 give 25% and 100%, and 1234.5 prints as "1,234.50".
    /// </summary>
    private static void AppendBars(StringBuilder sb, IEnumerable<(string Label, decimal Amount)> items)
    {
        var list = items.ToList();
        // The divisor is at least 1, so all-zero or all-negative sets do not divide by zero.
        var max = Math.Max(1m, list.Max(x => x.Amount));
        foreach (var (label, amount) in list)
        {
            // Bars never drop below 4%, so a tiny or non-positive amount still shows a visible
            // sliver; for example, 10 against 1000 rounds to 1 and is raised to 4.
            var pct = (int)Math.Max(4, Math.Round(amount / max * 100));
            sb.Append("<div class='row'><div class='lbl'>").Append(Html(label))
                .Append("</div><div class='track'><div class='fill' style='width:").Append(pct)
                .Append("%'></div></div><div class='val'>").Append(Html(amount.ToString("N2", CultureInfo.InvariantCulture)))
                .Append("</div></div>");
        }
    }

    /// <summary>
    /// Swaps the whole page with NavigateToString and does nothing while the web view is not ready.
    /// The returned task is already complete.
    /// </summary>
    private async Task SetChartHtml(string html)
    {
        if (!_ready || _chartView.CoreWebView2 == null) return;
        _chartView.NavigateToString(html);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reads the session's bootstrap user and accepts either IsPowerUser or isPowerUser. True, any
    /// non-zero integer, "1" or "true" in any case counts; a missing user or property means false.
    /// </summary>
    private static bool CurrentUserIsPowerUser()
    {
        if (SessionContext.Bootstrap?.User is not { } user) return false;
        if (!user.TryGetProperty("IsPowerUser", out var p) && !user.TryGetProperty("isPowerUser", out p)) return false;
        return p.ValueKind == JsonValueKind.True
            || (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) && n != 0)
            || (p.ValueKind == JsonValueKind.String && (p.GetString() == "1" || string.Equals(p.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Widget values use the same rules as left, right and item values.
    /// </summary>
    private static string FormatWidgetValue(JsonElement widget) => FormatAny(widget);

    /// <summary>
    /// Returns "—" when there is no value. Money numbers go through NumberDisplayHelper. number and
    /// int drop trailing zeros, so 42.0 gives "42" and 3.14159 gives "3.1416". Any other format or
    /// kind of value goes through JsonDisplayHelper.
    /// </summary>
    private static string FormatAny(JsonElement el)
    {
        var fmt = ReadStr(el, "format");
        if (!el.TryGetProperty("value", out var v)) return "—";
        if (fmt == "money")
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var m))
                return NumberDisplayHelper.FormatDecimal(m);
            return JsonDisplayHelper.ScalarToDisplayString(v);
        }
        if (fmt == "number" || fmt == "int")
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n))
                return n.ToString(n == Math.Truncate(n) ? "0" : "0.####", CultureInfo.InvariantCulture);
            return JsonDisplayHelper.ScalarToDisplayString(v);
        }
        return JsonDisplayHelper.ScalarToDisplayString(v);
    }

    /// <summary>
    /// Returns the first named property whose text is non-empty, or an empty string if none is.
    /// </summary>
    private static string FirstStr(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            var s = ReadStr(el, n);
            if (s.Length > 0) return s;
        }
        return "";
    }

    /// <summary>
    /// Strings come back unquoted. Other kinds come back as the element's ToString text, so a
    /// numeric 12 reads as "12" rather than empty.
    /// </summary>
    private static string ReadStr(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }

    /// <summary>
    /// Takes a JSON number that fits an int, else tries to parse the element's text (so "14" as a
    /// string works), else returns the fallback.
    /// </summary>
    private static int ReadInt(JsonElement el, string name, int fallback)
    {
        if (!el.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        return int.TryParse(v.ToString(), out var p) ? p : fallback;
    }

    /// <summary>
    /// Same truthy rules as CurrentUserIsPowerUser; a missing property is false.
    /// </summary>
    private static bool ReadBool(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return false;
        return v.ValueKind == JsonValueKind.True
            || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n != 0)
            || (v.ValueKind == JsonValueKind.String && (v.GetString() == "1" || string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Takes a JSON number directly, else parses the text with any number style under invariant
    /// culture, so "1,250.50" gives 1250.50. Anything unparseable or missing gives 0.
    /// </summary>
    private static decimal ReadDec(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return 0m;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        return decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0m;
    }

    /// <summary>
    /// One row of the credit-compare dialog, read from a compare widget's rows array.
    /// </summary>
    private sealed record CreditCompareLine(string Section, string Party, string Kind, string Date, string Ref, decimal Amount);

    /// <summary>
    /// Null becomes empty, and markup characters are escaped so server text cannot change the page
    /// structure.
    /// </summary>
    private static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");
}
