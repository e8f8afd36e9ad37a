/*
 * Lists the saved bill designs from the server, opens the edit dialog or the print layout editor
 * for the selected row, and shows a server-rendered HTML preview of that row in a WebView2 pane.
 * When the form is first shown, it loads the grid and then previews. A save in the edit dialog
 * does the same reload and preview again. Every preview call takes a number from a shared counter.
 * Only the newest call may write to the pane, so a slow reply for an earlier selection is dropped.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

/// <summary>
/// Saved bill designs (Sales Invoice): the list, the design editor, the print layout editor and a
/// server-rendered preview of the selected design.
/// </summary>
public sealed class InvoiceTemplatesForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Count of preview requests started so far. Each PreviewSelectedAsync takes the next value,
    /// and later compares it with this field to learn whether a newer preview began while it was
    /// waiting.
    /// </summary>
    private int _previewSeq;
    private readonly DataGridView _grid = new();
    private readonly WebView2 _preview = new() { Dock = DockStyle.Fill };

    public InvoiceTemplatesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Bill designs (Sales Invoice)";
        Width = 1280;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 560 };
        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        // Adds buttons to the top row in call order, so the calls below set their left-to-right
        // order. Each handler is attached once, here.
        void Btn(string text, EventHandler h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (primary)
                b.Tag = "Primary";
            b.Click += h;
            top.Controls.Add(b);
        }

        // A null row opens the dialog with no id, which is how a new design is started.
        Btn("Add", async (_, _) => await EditAsync(null).ConfigureAwait(true), primary: true);
        Btn("Edit", async (_, _) => await EditAsync(Selected()).ConfigureAwait(true));
        Btn("Print layout…", (_, _) => OpenPrintLayout());
        Btn("Preview", async (_, _) => await PreviewSelectedAsync().ConfigureAwait(true));
        Btn("Refresh", async (_, _) => await ReloadAsync().ConfigureAwait(true));

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // Only the four columns declared below are shown. Each DataPropertyName must match a
        // RowItem property, and Id has no column, so it stays hidden while remaining on the bound
        // item.
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Design", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "PaperSize", HeaderText = "Paper", Width = 70 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Active", Width = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", HeaderText = "Description", Width = 220 });
        // Which cell was clicked is ignored, including the header row; the current row is what
        // gets edited.
        _grid.CellDoubleClick += async (_, _) => await EditAsync(Selected()).ConfigureAwait(true);

        left.Controls.Add(top, 0, 0);
        left.Controls.Add(_grid, 0, 1);
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        right.Controls.Add(_preview);
        split.Panel1.Controls.Add(left);
        split.Panel2.Controls.Add(right);
        Controls.Add(split);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The preview runs only after the reload has bound the rows, so it reads the freshly
        // selected current row rather than an empty grid.
        Shown += async (_, _) =>
        {
            await ReloadAsync().ConfigureAwait(true);
            await PreviewSelectedAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Null when there is no current row, or when the bound item is not a RowItem.
    /// </summary>
    private RowItem? Selected() => _grid.CurrentRow?.DataBoundItem as RowItem;

    /// <summary>
    /// Grid row model; the property names are the DataPropertyName keys of the grid columns.
    /// </summary>
    private sealed class RowItem
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public string PaperSize { get; init; } = "";
        public bool Active { get; init; }
        public string Description { get; init; } = "";
    }

    private async Task ReloadAsync()
    {
        // The token is read from the session at each call rather than held by the form.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/invoice-templates").ConfigureAwait(true);
        var rows = new List<RowItem>();
        // A failed call, or a reply without an "items" array, binds an empty list: the grid is
        // cleared and no message is shown.
        if (res.Success && res.Data is JsonElement p && p.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                rows.Add(new RowItem
                {
                    Id = BillingCardLayoutUiHelper.ReadLong(it, "InvoiceTemplateId"),
                    Name = BillingCardLayoutUiHelper.ReadStr(it, "TemplateName"),
                    PaperSize = BillingCardLayoutUiHelper.ReadStr(it, "PaperSize"),
                    Active = BillingCardLayoutUiHelper.ReadBool(it, "IsActive", true),
                    Description = BillingCardLayoutUiHelper.ReadStr(it, "Description"),
                });
            }
        }

        // A new list is bound on every reload, replacing the previous rows and selection.
        _grid.DataSource = rows;
    }

    private async Task EditAsync(RowItem? row)
    {
        // Add passes null; Edit with no saved row selected does nothing.
        if (row is { Id: <= 0 })
            return;
        using var dlg = new InvoiceTemplateEditDialog(_api, row?.Id);
        // Only an OK result reloads and re-previews; a cancelled dialog leaves the grid as it was.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        await ReloadAsync().ConfigureAwait(true);
        await PreviewSelectedAsync().ConfigureAwait(true);
    }

    private void OpenPrintLayout()
    {
        var row = Selected();
        // Rows with an id of zero or less are treated as unsaved and cannot have a layout.
        if (row == null || row.Id <= 0)
        {
            MessageBox.Show(this, "Select a bill design first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var f = new ThermalPrintLayoutEditorForm(_api, row.Id, row.Name);
        // Modal; the list and preview are not refreshed after it closes.
        f.ShowDialog(this);
    }

    /// <summary>The server renders the saved design; the page is shown in the right pane.</summary>
    private async Task PreviewSelectedAsync()
    {
        var sel = Selected();
        // The number is claimed before the first await, so calls started in quick succession get
        // distinct, increasing values.
        var seq = ++_previewSeq;
        try
        {
            // The browser core is created on the first preview. If it is still missing afterwards,
            // the preview is skipped without a message.
            if (_preview.CoreWebView2 == null)
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
            if (_preview.CoreWebView2 == null)
                return;
            if (sel == null || sel.Id <= 0)
            {
                await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, "<p style='padding:16px;font-family:Segoe UI'>Select a bill design to preview.</p>").ConfigureAwait(true);
                return;
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            var tr = await _api.GetAsync("/invoice-templates/" + sel.Id).ConfigureAwait(true);
            object? body = null;
            // BodyJson is accepted either as a string holding JSON text or as an embedded JSON
            // value. Both {"BodyJson":"{\"a\":1}"} and {"BodyJson":{"a":1}} give the same object,
            // and a null string becomes "{}".
            if (tr.Success && tr.Data is { } d && d.TryGetProperty("item", out var item) && item.TryGetProperty("BodyJson", out var bj))
                body = JsonSerializer.Deserialize<object>(bj.ValueKind == JsonValueKind.String ? bj.GetString() ?? "{}" : bj.GetRawText());
            // The paper size comes from the grid row, not from the fetched item. When the fetch
            // failed or had no BodyJson, an empty object is posted in place of the body.
            var pr = await _api.PostJsonAsync("/invoice-templates/preview", new { paperSize = sel.PaperSize, bodyJson = body ?? new { } }).ConfigureAwait(true);
            // Checked after both requests: if another preview started meanwhile, this result is
            // discarded so it cannot replace the newer one.
            if (seq != _previewSeq)
                return;
            // Uses the reply's "html" string when present. Otherwise it shows the server's message
            // when the call failed with one, else a generic line, and HTML-encodes that text so it
            // shows as text rather than markup.
            var html = pr.Success && pr.Data is { } pd && pd.TryGetProperty("html", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() ?? ""
                : $"<p>{System.Net.WebUtility.HtmlEncode(pr.Success || string.IsNullOrWhiteSpace(pr.Message) ? "Could not render the bill preview." : pr.Message)}</p>";
            await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, html).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An error is shown only when the pane is ready and this call is still the newest one.
            if (_preview.CoreWebView2 != null && seq == _previewSeq)
                await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, $"<p>{System.Net.WebUtility.HtmlEncode(ex.Message)}</p>").ConfigureAwait(true);
        }
    }
}
