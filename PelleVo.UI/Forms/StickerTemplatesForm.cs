/*
 * Lists sticker/label templates from the API in a grid and shows an HTML preview of the selected
 * one in an embedded WebView2 below it. Toolbar buttons run async handlers that call the template
 * endpoints (add and edit through a dialog, duplicate, delete, copy to a business ID) and then
 * reload the grid. Each request first sets the bearer token from SessionContext. Previewing
 * fetches the selected template's BodyJson, posts it to a preview endpoint and loads the returned
 * HTML into the browser. Automatic previews on selection change wait until the browser has been
 * initialised, which is tracked by _previewReady.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class StickerTemplatesForm : Form
{
    /// <summary>
    /// Shared client. Every call site resets its bearer token from SessionContext right before the
    /// request, so the current session token is sent.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new();
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _preview = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Becomes true only after WebView2 initialisation yields a CoreWebView2. It gates the
    /// automatic preview in SelectionChanged.
    /// </summary>
    private bool _previewReady;

    /// <summary>
    /// Binding row for the grid. Property names must match the columns' DataPropertyName strings.
    /// Size holds preformatted display text, not numbers.
    /// </summary>
    private sealed class RowItem
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Size { get; init; } = "";
        public bool Active { get; init; }
        public string Description { get; init; } = "";
    }

    public StickerTemplatesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Sticker / Label Templates";
        Width = 1400;
        Height = 780;
        StartPosition = FormStartPosition.CenterParent;

        // Horizontal orientation stacks the panels vertically: title, toolbar and grid on top,
        // preview below, with the splitter 520 px from the top.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 520 };
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        // Row heights are a fixed 40 px for the title and 52 px for the toolbar; the grid takes
        // all remaining height.
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Text = "Design barcode / QR sticker layouts with drag-and-drop. Pick a template on Barcode / QR Generator when printing."
        };

        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the handlers need
        // because they touch controls and show message boxes.
        AddButton("Add", async (_, _) => await AddAsync().ConfigureAwait(true), primary: true);
        AddButton("Edit", async (_, _) => await EditAsync().ConfigureAwait(true));
        AddButton("Duplicate", async (_, _) => await DuplicateAsync().ConfigureAwait(true));
        AddButton("Delete", async (_, _) => await DeleteAsync().ConfigureAwait(true));
        AddButton("Copy to business", async (_, _) => await CopyToBusinessAsync().ConfigureAwait(true));
        AddButton("Preview", async (_, _) => await PreviewSelectedAsync().ConfigureAwait(true));
        AddButton("Refresh", async (_, _) => await ReloadAsync().ConfigureAwait(true));

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // With auto-generation off, only the five columns below are shown. Id stays on the bound
        // RowItem but has no column.
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Kind", HeaderText = "Kind", Width = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Size", HeaderText = "Size (mm)", Width = 100 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Active", Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", HeaderText = "Description", Width = 180 });
        // This also fires when ReloadAsync replaces the DataSource. The preview task is discarded,
        // and PreviewSelectedAsync catches failures from its fetch and navigation itself.
        _grid.SelectionChanged += (_, _) =>
        {
            if (_previewReady && _preview.CoreWebView2 is not null)
            {
                _ = PreviewSelectedAsync();
            }
        };

        top.Controls.Add(title, 0, 0);
        top.Controls.Add(commands, 0, 1);
        top.Controls.Add(_grid, 0, 2);

        var previewPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        previewPanel.Controls.Add(_preview);

        split.Panel1.Controls.Add(top);
        split.Panel2.Controls.Add(previewPanel);
        Controls.Add(split);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // The browser is initialised before the first load. If initialisation throws, previews
        // stay disabled but the grid still loads. The explicit preview after the reload covers the
        // first selected row.
        Shown += async (_, _) =>
        {
            try
            {
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
                _previewReady = _preview.CoreWebView2 is not null;
            }
            catch
            {
                _previewReady = false;
            }

            await ReloadAsync().ConfigureAwait(true);
            if (_previewReady)
            {
                await PreviewSelectedAsync().ConfigureAwait(true);
            }
        };

        // Buttons are appended in call order, so the toolbar reads left to right as the calls
        // above. The primary flag only sets the Tag string "Primary".
        void AddButton(string text, EventHandler h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (primary)
            {
                b.Tag = "Primary";
            }

            b.Click += h;
            commands.Controls.Add(b);
        }
    }

    /// <summary>
    /// Returns null when the grid has no current row, for example after a reload that returned no
    /// items.
    /// </summary>
    private RowItem? Selected() => _grid.CurrentRow?.DataBoundItem as RowItem;

    /// <summary>
    /// On a failed response, or a response without an "items" array, the grid is bound to an empty
    /// list and no message is shown.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/sticker-templates").ConfigureAwait(true);
        var rows = new List<RowItem>();
        if (resp.Success)
        {
            if (resp.Data is { } data && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    // Missing sizes default to 50 × 80. For example, WidthMm 62.5 and HeightMm 40
                    // display as "62.5 × 40". The "0.##" format drops trailing zeros, and the
                    // invariant culture keeps the dot as the decimal separator.
                    var w = StickerTemplateUiHelper.ReadDecimal(it, "WidthMm", 50m);
                    var h = StickerTemplateUiHelper.ReadDecimal(it, "HeightMm", 80m);
                    rows.Add(new RowItem
                    {
                        Id = StickerTemplateUiHelper.ReadLong(it, "StickerTemplateId"),
                        Name = StickerTemplateUiHelper.ReadStr(it, "TemplateName", ""),
                        Kind = StickerTemplateUiHelper.ReadStr(it, "Kind", ""),
                        Size = w.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " × " + h.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                        Active = StickerTemplateUiHelper.ReadBool(it, "IsActive", true),
                        Description = StickerTemplateUiHelper.ReadStr(it, "Description", "")
                    });
                }
            }
        }

        // Binding a new list replaces the old rows. Selection is then reset to the first row, if
        // there is one.
        _grid.DataSource = rows;
        if (rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
        }
    }

    private async Task AddAsync()
    {
        // The grid is reloaded only when the dialog returns true.
        if (StickerTemplateEditDialog.ShowAdd(this, _api))
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    private async Task EditAsync()
    {
        var sel = Selected();
        // The Id goes into the URL path, so rows without a positive Id are ignored.
        if (sel is null || sel.Id <= 0)
        {
            return;
        }

        if (StickerTemplateEditDialog.ShowEdit(this, _api, sel.Id))
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    private async Task DuplicateAsync()
    {
        var sel = Selected();
        if (sel is null || sel.Id <= 0)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The endpoint takes no parameters, so an empty JSON object is posted.
        var resp = await _api.PostJsonAsync($"/sticker-templates/{sel.Id}/duplicate", new { }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteAsync()
    {
        var sel = Selected();
        if (sel is null || sel.Id <= 0)
        {
            return;
        }

        // Deletion needs explicit confirmation. Any answer other than Yes aborts before a request
        // is sent.
        if (MessageBox.Show(this, $"Delete template \"{sel.Name}\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.DeleteAsync($"/sticker-templates/{sel.Id}").ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task CopyToBusinessAsync()
    {
        var sel = Selected();
        if (sel is null || sel.Id <= 0)
        {
            return;
        }

        // False covers both a cancelled prompt and an invalid entry; the prompt itself already
        // warned about an invalid entry.
        if (!TryPromptBusinessId(out var targetId))
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.PostJsonAsync($"/sticker-templates/{sel.Id}/copy-to-business", new { TargetBusinessId = targetId }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The grid is not reloaded after a copy; only a confirmation naming the target ID is
        // shown.
        MessageBox.Show(this, $"Copied to business {targetId}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Shows a small modal input dialog. The out value is meaningful only when the method returns
    /// true.
    /// </summary>
    private bool TryPromptBusinessId(out long businessId)
    {
        businessId = 0;
        // The using declaration disposes the dialog and its controls when the method returns.
        // tb.Text is read before that happens.
        using var dlg = new Form
        {
            Text = "Copy to business",
            Width = 360,
            Height = 160,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var lbl = new Label { Text = "Target business ID:", Left = 16, Top = 20, AutoSize = true };
        var tb = new TextBox { Left = 16, Top = 48, Width = 300 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 140, Top = 84, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 236, Top = 84, Width = 80 };
        dlg.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        // The input is trimmed and parsed as an invariant integer. For example, " 42 " gives 42.
        // Inputs such as "0", "-3" or "abc" are rejected with a warning, and because the dialog
        // has already closed, the user has to start again.
        if (!long.TryParse(tb.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out businessId)
            || businessId <= 0)
        {
            MessageBox.Show(this, "Enter a valid numeric business ID.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the preview by fetching the template body and posting it to the preview endpoint,
    /// then renders the returned HTML. It returns silently when nothing is selected or the browser
    /// cannot be initialised.
    /// </summary>
    private async Task PreviewSelectedAsync()
    {
        var sel = Selected();
        if (sel is null)
        {
            return;
        }

        try
        {
            // Initialises the browser lazily if that did not succeed at Shown. Setting
            // _previewReady here turns on automatic previews for later selection changes.
            if (_preview.CoreWebView2 is null)
            {
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
                _previewReady = _preview.CoreWebView2 is not null;
            }

            if (_preview.CoreWebView2 is null)
            {
                return;
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            // Stays null when the Id is not positive, the fetch fails, or BodyJson is missing or
            // of another kind. The preview request is still sent with a null body.
            object? bodyJson = null;
            if (sel.Id > 0)
            {
                var getResp = await _api.GetAsync($"/sticker-templates/{sel.Id}").ConfigureAwait(true);
                if (getResp.Success && getResp.Data is { } gd && gd.TryGetProperty("item", out var item)
                    && item.TryGetProperty("BodyJson", out var bj))
                {
                    // BodyJson may arrive as embedded JSON or as a string that contains JSON. Both
                    // forms become an object that serialises back to the same JSON.
                    if (bj.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    {
                        bodyJson = JsonSerializer.Deserialize<object>(bj.GetRawText());
                    }
                    else if (bj.ValueKind == JsonValueKind.String)
                    {
                        try
                        {
                            // A null string falls back to "{}". Unparsable text sets the body to
                            // null instead of aborting the preview.
                            bodyJson = JsonSerializer.Deserialize<object>(bj.GetString() ?? "{}");
                        }
                        catch
                        {
                            bodyJson = null;
                        }
                    }
                }
            }

            var resp = await _api.PostJsonAsync("/sticker-templates/preview", new { BodyJson = bodyJson }).ConfigureAwait(true);
            // The fallback message is shown when the response fails or has no string "html"
            // property.
            var html = "<p>Preview unavailable.</p>";
            if (resp.Success && resp.Data is { } pd && pd.TryGetProperty("html", out var htmlEl) && htmlEl.ValueKind == JsonValueKind.String)
            {
                html = htmlEl.GetString() ?? html;
            }

            // Checked again because the awaits above give the browser a chance to change state
            // before navigation.
            if (_preview.CoreWebView2 is not null)
            {
                await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, html).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // The HTML-encoded error message is shown in the browser. The inner catch swallows any
            // failure of this second navigation, so no exception leaves the method.
            try
            {
                if (_preview.CoreWebView2 is not null)
                {
                    await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, $"<p>{System.Net.WebUtility.HtmlEncode(ex.Message)}</p>").ConfigureAwait(true);
                }
            }
            catch
            {
            }
        }
    }
}
