/*
 * Lists billing card layout templates in a grid and previews the selected one as HTML in an
 * embedded WebView2 beside it. The grid is bound to a freshly built list of RowItem on every
 * reload. Add, edit, duplicate, delete and assign each go through a dialog or an API call and then
 * reload, and all but assign also re-render the preview. A preview fetches the selected template's
 * BodyJson, parses it into a JsonObject and turns it into HTML, while a sequence counter drops
 * results that a newer preview has overtaken. The WebView2 is initialised when the form is first
 * shown, before the first reload, and _previewReady records whether that worked.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

public sealed class BillingCardLayoutsForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Gates the selection-change preview: a preview starts on a selection change only when this is
    /// true and a core exists.
    /// </summary>
    private bool _previewReady;
    /// <summary>
    /// Incremented at the start of each preview; a preview that finds it changed after an await
    /// stops. For example, selecting A then B quickly gives A seq 1 and B seq 2; when A's fetch
    /// returns, _previewSeq is 2, so A exits without navigating.
    /// </summary>
    private int _previewSeq;
    private readonly DataGridView _grid = new();
    private readonly WebView2 _preview = new() { Dock = DockStyle.Fill };

    public BillingCardLayoutsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Billing Card Layouts (Mobile / Tablet)";
        Width = 1280;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 560 };

        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Design product cards for mobile and tablet Billing / Sales Order. Set Device target on each layout. Assign to any business (Billing / Order / Both). Only Power / Super Users can design or assign.",
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        // Creates an auto-sized button, wires its click handler and adds it to the flow panel, so
        // the call order below is the left-to-right button order.
        void Btn(string text, EventHandler h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (primary)
                b.Tag = "Primary";
            b.Click += h;
            top.Controls.Add(b);
        }

        Btn("Add", async (_, _) => await AddAsync().ConfigureAwait(true), primary: true);
        Btn("Edit", async (_, _) => await EditAsync().ConfigureAwait(true));
        Btn("Duplicate", async (_, _) => await DuplicateAsync().ConfigureAwait(true));
        Btn("Delete", async (_, _) => await DeleteAsync().ConfigureAwait(true));
        Btn("Assign to business…", async (_, _) => await AssignAsync().ConfigureAwait(true));
        Btn("Preview", async (_, _) => await PreviewSelectedAsync().ConfigureAwait(true));
        Btn("Refresh", async (_, _) => await ReloadAsync().ConfigureAwait(true));

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // With auto-generation off, only the four columns below appear; RowItem.Id stays out of
        // the grid and is read through DataBoundItem.
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DeviceTarget", HeaderText = "Device", Width = 80 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Active", Width = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", HeaderText = "Description", Width = 240 });
        // The preview task is not awaited; the sequence counter in PreviewSelectedAsync discards
        // stale results when the selection changes quickly.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_previewReady && _preview.CoreWebView2 != null)
                _ = PreviewSelectedAsync();
        };
        _grid.CellDoubleClick += async (_, _) => await EditAsync().ConfigureAwait(true);

        left.Controls.Add(title, 0, 0);
        left.Controls.Add(top, 0, 1);
        left.Controls.Add(_grid, 0, 2);

        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        right.Controls.Add(_preview);

        split.Panel1.Controls.Add(left);
        split.Panel2.Controls.Add(right);
        Controls.Add(split);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Runs when the form is first displayed; an initialisation failure or exception leaves
        // _previewReady false, and the list still loads.
        Shown += async (_, _) =>
        {
            try
            {
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
                _previewReady = _preview.CoreWebView2 != null;
            }
            catch
            {
                _previewReady = false;
            }

            await ReloadAsync().ConfigureAwait(true);
            // Renders whichever row the reload left current.
            if (_previewReady)
                await PreviewSelectedAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Returns the RowItem bound to the current row, or null when there is no current row.
    /// </summary>
    private RowItem? Selected() => _grid.CurrentRow?.DataBoundItem as RowItem;

    /// <summary>
    /// Bound view of one template; the property names match the DataPropertyName values of the grid
    /// columns, and Id is used only for API calls.
    /// </summary>
    private sealed class RowItem
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public string DeviceTarget { get; init; } = "Mobile";
        public bool Active { get; init; }
        public string Description { get; init; } = "";
    }

    /// <summary>
    /// If the request fails or the items array is missing, the grid is bound to an empty list, so
    /// the old rows disappear without a message. Missing fields use the fallbacks passed to the
    /// readers, "Mobile" for DeviceTarget and true for IsActive.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/billing-card-layouts").ConfigureAwait(true);
        var rows = new List<RowItem>();
        if (res.Success && res.Data is JsonElement p && p.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                rows.Add(new RowItem
                {
                    Id = BillingCardLayoutUiHelper.ReadLong(it, "BillingCardLayoutTemplateId"),
                    Name = BillingCardLayoutUiHelper.ReadStr(it, "TemplateName"),
                    DeviceTarget = BillingCardLayoutUiHelper.ReadStr(it, "DeviceTarget", "Mobile"),
                    Active = BillingCardLayoutUiHelper.ReadBool(it, "IsActive", true),
                    Description = BillingCardLayoutUiHelper.ReadStr(it, "Description"),
                });
            }
        }

        // Assigning a new list replaces the whole binding; the first row is then marked selected
        // when any exist.
        _grid.DataSource = rows;
        if (rows.Count > 0)
            _grid.Rows[0].Selected = true;
    }

    private async Task AddAsync()
    {
        // Reload and preview run only when the dialog returns true.
        if (BillingCardLayoutEditDialog.ShowAdd(this, _api))
        {
            await ReloadAsync().ConfigureAwait(true);
            await PreviewSelectedAsync().ConfigureAwait(true);
        }
    }

    private async Task EditAsync()
    {
        var row = Selected();
        // Rows without a positive id are ignored without a message, as in duplicate and delete;
        // only assign tells the user to select a template.
        if (row == null || row.Id <= 0)
            return;
        if (BillingCardLayoutEditDialog.ShowEdit(this, _api, row.Id))
        {
            await ReloadAsync().ConfigureAwait(true);
            await PreviewSelectedAsync().ConfigureAwait(true);
        }
    }

    private async Task DuplicateAsync()
    {
        var row = Selected();
        if (row == null || row.Id <= 0)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        // The body is an empty JSON object; the copy shows up through the reload that follows.
        var res = await _api.PostJsonAsync($"/billing-card-layouts/{row.Id}/duplicate", new { }).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
        await PreviewSelectedAsync().ConfigureAwait(true);
    }

    private async Task DeleteAsync()
    {
        var row = Selected();
        if (row == null || row.Id <= 0)
            return;
        // Confirmation comes before any request, and any answer but Yes cancels.
        if (MessageBox.Show(this, $"Delete layout \"{row.Name}\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.DeleteAsync($"/billing-card-layouts/{row.Id}").ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
        await PreviewSelectedAsync().ConfigureAwait(true);
    }

    private async Task AssignAsync()
    {
        var row = Selected();
        if (row == null || row.Id <= 0)
        {
            MessageBox.Show(this, "Select a template first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Unlike the other actions, a successful assignment reloads the list but does not
        // re-render the preview.
        var ok = BillingCardLayoutAssignDialog.Show(this, _api, row.Id, row.Name, row.DeviceTarget);
        if (!ok)
            return;
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task PreviewSelectedAsync()
    {
        var sel = Selected();
        // The sequence number is taken before any await, so each later call gets a higher number.
        var seq = ++_previewSeq;
        try
        {
            // Initialisation is retried here when the attempt on Shown failed or hasn't finished,
            // and _previewReady is updated to match.
            if (_preview.CoreWebView2 == null)
            {
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
                _previewReady = _preview.CoreWebView2 != null;
            }

            if (_preview.CoreWebView2 == null)
                return;

            if (sel == null || sel.Id <= 0)
            {
                await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, "<p style='padding:16px;font-family:Segoe UI'>Select a template to preview.</p>").ConfigureAwait(true);
                return;
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.GetAsync($"/billing-card-layouts/{sel.Id}").ConfigureAwait(true);
            // Checked after the fetch and again after building the HTML; if a newer preview
            // started in the meantime, this one stops without navigating.
            if (seq != _previewSeq)
                return;
            JsonObject? doc = null;
            if (r.Success && r.Data is JsonElement p && p.TryGetProperty("item", out var item) && item.TryGetProperty("BodyJson", out var bj))
            {
                // BodyJson may be a JSON string holding serialised JSON or an inline value; both
                // are parsed, and a null string becomes "{}". A body that parses to a non-object
                // leaves doc null, while malformed JSON throws into the catch below.
                doc = bj.ValueKind == JsonValueKind.String
                    ? JsonNode.Parse(bj.GetString() ?? "{}") as JsonObject
                    : JsonNode.Parse(bj.GetRawText()) as JsonObject;
            }

            // doc is still null here when the fetch failed or the item had no BodyJson, and it is
            // passed on as is.
            var html = BillingCardLayoutUiHelper.ToPreviewHtml(doc);
            if (seq != _previewSeq)
                return;
            await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, html).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The message is HTML-encoded and shown only if this is still the newest preview; any
            // failure while showing it is swallowed, so it doesn't propagate to the unawaited
            // caller.
            try
            {
                if (_preview.CoreWebView2 != null && seq == _previewSeq)
                    await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, $"<p>{System.Net.WebUtility.HtmlEncode(ex.Message)}</p>").ConfigureAwait(true);
            }
            catch
            {
            }
        }
    }
}
