/*
 * Lets a user pick a business and choose which sticker templates it may use, by reading and
 * writing the "/sticker-templates/access" endpoint. LoadAsync gets the business list, the current
 * business, a saved-state flag and the templates in one response, then rebuilds the combo box,
 * hint and checked list. Changing the business or pressing Refresh reloads; SaveAsync sends the
 * checked template ids for the current business and then reloads. _selectedBusinessId is set by
 * each load and read by Save and Refresh. _suppressBiz mutes the combo's change handler while a
 * load refills it, so refilling does not start a nested load.
 */
using System.Globalization;
using System.Text.Json;

using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class StickerTemplateAccessForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Set only by LoadAsync; 0 means no business is known, and SaveAsync refuses to send in that
    /// case.
    /// </summary>
    private long _selectedBusinessId;
    /// <summary>
    /// True only while LoadAsync clears and reselects combo items, which would otherwise raise
    /// SelectedIndexChanged and start another load.
    /// </summary>
    private bool _suppressBiz;
    private readonly ComboBox _cmbBusiness = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 360,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems,
    };
    private readonly CheckedListBox _list = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly Label _hint = new()
    {
        AutoSize = true,
        MaximumSize = new Size(760, 0),
        ForeColor = Color.DimGray,
    };

    /// <summary>
    /// Both lists are replaced wholesale on each load; SaveAsync reads check state from _list, not
    /// from TemplateItem.Enabled.
    /// </summary>
    private List<BizItem> _businesses = [];
    private List<TemplateItem> _templates = [];

    public StickerTemplateAccessForm(DorreViaApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        Text = "Sticker template access";
        Width = 780;
        Height = 640;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 460);

        var headerPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 10, 10, 4),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        headerPanel.Controls.Add(_hint);
        var bizRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        bizRow.Controls.Add(new Label { Text = "Business", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        bizRow.Controls.Add(_cmbBusiness);
        headerPanel.Controls.Add(bizRow);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Padding = new Padding(10, 8, 10, 8),
            FlowDirection = FlowDirection.LeftToRight,
        };
        var btnAll = new Button { Text = "Allow all", AutoSize = true, MinimumSize = new Size(100, 32) };
        var btnNone = new Button { Text = "Allow none", AutoSize = true, MinimumSize = new Size(100, 32) };
        var btnSave = new Button { Text = "Save", AutoSize = true, MinimumSize = new Size(100, 32), Tag = "Primary" };
        var btnRefresh = new Button { Text = "Refresh", AutoSize = true, MinimumSize = new Size(90, 32) };
        btnAll.Click += (_, _) => SetAll(true);
        btnNone.Click += (_, _) => SetAll(false);
        // ConfigureAwait(true) resumes on the UI thread, which every path here needs because
        // controls and message boxes are used after the await.
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        // With no known business this passes null, so the request carries no businessId and the
        // server's own choice comes back.
        btnRefresh.Click += async (_, _) => await LoadAsync(_selectedBusinessId > 0 ? _selectedBusinessId : null).ConfigureAwait(true);
        actions.Controls.Add(btnSave);
        actions.Controls.Add(btnRefresh);
        actions.Controls.Add(btnAll);
        actions.Controls.Add(btnNone);

        _cmbBusiness.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressBiz)
            {
                return;
            }

            // Picking the business already loaded does nothing, which also stops a reload when
            // LoadAsync reselects the same id.
            if (_cmbBusiness.SelectedItem is not BizItem b || b.Id == _selectedBusinessId)
            {
                return;
            }

            await LoadAsync(b.Id).ConfigureAwait(true);
        };

        // The fill list is added before the top and bottom panels so it docks last and takes only
        // the space they leave.
        Controls.Add(_list);
        Controls.Add(actions);
        Controls.Add(headerPanel);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first load runs once the form is loading, with no business, so the response decides
        // which business is shown.
        Load += async (_, _) => await LoadAsync(null).ConfigureAwait(true);
    }

    /// <summary>
    /// Updates both the visible checks and the TemplateItem flags so they agree until the next
    /// load.
    /// </summary>
    private void SetAll(bool enabled)
    {
        for (var i = 0; i < _list.Items.Count; i++)
        {
            _list.SetItemChecked(i, enabled);
        }

        foreach (var t in _templates)
        {
            t.Enabled = enabled;
        }
    }

    private async Task LoadAsync(long? businessId)
    {
        try
        {
            // The token is copied from the session before each call rather than once in the
            // constructor.
            _api.SetBearerToken(SessionContext.BearerToken);
            // Null and non-positive ids both give a null query, e.g. 0 sends no businessId at all.
            var q = businessId is > 0
                ? new Dictionary<string, string>
                {
                    ["businessId"] = businessId.Value.ToString(CultureInfo.InvariantCulture),
                }
                : null;
            var resp = await _api.GetAsync("/sticker-templates/access", query: q).ConfigureAwait(true);
            // On failure it returns before touching either list, so the previous business and
            // checks stay on screen.
            if (!resp.Success || resp.Data is not { } root)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(resp.Message) ? "Load failed." : resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _businesses = [];
            if (root.TryGetProperty("businesses", out var bizArr) && bizArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var b in bizArr.EnumerateArray())
                {
                    var id = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadLong(b, "businessId");
                    // Entries without a positive id are dropped; a blank name becomes a
                    // placeholder, e.g. id 7 shows as "Business #7".
                    if (id <= 0)
                    {
                        continue;
                    }

                    var name = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadStr(b, "businessName", "");
                    _businesses.Add(new BizItem { Id = id, Name = string.IsNullOrWhiteSpace(name) ? $"Business #{id}" : name });
                }
            }

            // A numeric businessId in the response wins; otherwise the first listed business is
            // used, and an empty list gives 0.
            _selectedBusinessId = root.TryGetProperty("businessId", out var bid) && bid.ValueKind == JsonValueKind.Number
                ? bid.GetInt64()
                : (_businesses.FirstOrDefault()?.Id ?? 0);

            // Only JSON true or the number 1 counts as configured; a missing property, false or
            // any other value does not.
            var configured = root.TryGetProperty("configured", out var cfgEl) &&
                             (cfgEl.ValueKind == JsonValueKind.True || (cfgEl.ValueKind == JsonValueKind.Number && cfgEl.GetInt32() == 1));
            _hint.Text = configured
                ? "This business has a saved list. QR Code Generator shows only the checked sticker templates."
                : "This business is not saved yet. QR Code Generator still shows templates that belong to it. Check the templates to allow, then save.";

            _templates = [];
            if (root.TryGetProperty("templates", out var tArr) && tArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in tArr.EnumerateArray())
                {
                    var tid = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadLong(t, "stickerTemplateId");
                    var name = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadStr(t, "templateName", "");
                    // Templates lacking a positive id or a name are skipped and cannot be checked
                    // or saved.
                    if (tid <= 0 || string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var kind = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadStr(t, "kind", "");
                    var owner = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadStr(t, "ownerBusinessName", "");
                    var wMm = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadDecimal(t, "widthMm", 0m);
                    var hMm = PelleVo.UI.Helpers.StickerTemplateUiHelper.ReadDecimal(t, "heightMm", 0m);
                    var enabled = t.TryGetProperty("enabled", out var e) &&
                                  (e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetInt32() == 1));
                    // Size appears only when both sides are positive; "0.##" trims trailing zeros,
                    // so 50 and 25.5 give " · 50 × 25.5 mm".
                    var size = wMm > 0 && hMm > 0
                        ? $" · {wMm.ToString("0.##", CultureInfo.InvariantCulture)} × {hMm.ToString("0.##", CultureInfo.InvariantCulture)} mm"
                        : "";
                    var ownerPart = string.IsNullOrWhiteSpace(owner) ? "" : $" · {owner}";
                    // The label combines the parts, e.g. "Box (label · 50 × 25.5 mm · Shop)"; an
                    // empty kind still leaves the parentheses.
                    _templates.Add(new TemplateItem
                    {
                        Id = tid,
                        Label = $"{name} ({kind}{size}{ownerPart})",
                        Enabled = enabled,
                    });
                }
            }

            // BeginUpdate and EndUpdate only batch redrawing; the flag is what stops the change
            // handler while items are cleared and reselected.
            _suppressBiz = true;
            _cmbBusiness.BeginUpdate();
            _cmbBusiness.Items.Clear();
            foreach (var b in _businesses)
            {
                _cmbBusiness.Items.Add(b);
            }

            // If no item matches _selectedBusinessId the combo is left with no selection, yet Save
            // still uses that id.
            for (var i = 0; i < _cmbBusiness.Items.Count; i++)
            {
                if (_cmbBusiness.Items[i] is BizItem it && it.Id == _selectedBusinessId)
                {
                    _cmbBusiness.SelectedIndex = i;
                    break;
                }
            }

            _cmbBusiness.EndUpdate();
            _suppressBiz = false;

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var t in _templates)
            {
                // The second argument sets the initial check from the server's enabled flag.
                _list.Items.Add(t, t.Enabled);
            }

            _list.EndUpdate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task SaveAsync()
    {
        // Without a business there is nothing to attach the list to, so nothing is sent.
        if (_selectedBusinessId <= 0)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Ids are gathered in list order from checked rows only, so the request carries the whole
        // allowed set and none checked sends an empty list.
        var ids = new List<long>();
        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (!_list.GetItemChecked(i))
            {
                continue;
            }

            if (_list.Items[i] is TemplateItem t && t.Id > 0)
            {
                ids.Add(t.Id);
            }
        }

        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // The body always names the business and the full id list; unchecked templates are
            // simply absent from it.
            var body = new { businessId = _selectedBusinessId, stickerTemplateIds = ids };
            var resp = await _api.PutJsonAsync("/sticker-templates/access", body).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(resp.Message) ? "Save failed." : resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(this, string.IsNullOrWhiteSpace(resp.Message) ? "Saved." : resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading after a successful save picks up the server's new configured state for the
            // hint and the stored checks.
            await LoadAsync(_selectedBusinessId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// ToString supplies the text the combo box shows and autocompletes against.
    /// </summary>
    private sealed class BizItem
    {
        public long Id { get; set; }

        public string Name { get; set; } = "";

        public override string ToString() => Name;
    }

    /// <summary>
    /// ToString supplies the checked-list text; Enabled holds the state from the last load or
    /// SetAll.
    /// </summary>
    private sealed class TemplateItem
    {
        public long Id { get; set; }

        public string Label { get; set; } = "";

        public bool Enabled { get; set; }

        public override string ToString() => Label;
    }
}
