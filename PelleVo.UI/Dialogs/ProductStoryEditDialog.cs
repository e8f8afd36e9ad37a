/*
 * Edits a product's storefront story as five fixed sections, each on its own tab with a WebView2
 * rich-text editor, an image list and a checklist of related products. When the form is shown, it
 * loads the story and the active organic and finished product lists from the API and binds them
 * into per-section state. Each editor starts only the first time its tab is selected. Save reads
 * every started editor back, folds the checkbox state into each section's key set and PUTs all
 * sections in sort order, while images and captions go to their own endpoints at once. A shared
 * _busy flag keeps loading, saving and image calls from overlapping, and Preview composes a
 * standalone HTML page from the same state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Dialogs;

/// <summary>Storefront product story content (how it's made, ingredients, benefits, etc.).</summary>
public sealed class ProductStoryEditDialog : Form
{
    /// <summary>
    /// Empty styled paragraph that every section's BodyHtml starts with. After loading, a non-blank
    /// defaultBodyHtml from the server replaces it in _defaultBodyHtml, which then fills missing
    /// bodies on load and null bodies on save; SectionUi.BodyHtml itself still starts from this
    /// constant.
    /// </summary>
    const string DefaultBodyHtml = "<p style=\"font-family: Georgia, 'Times New Roman', serif; font-size: 16px; line-height: 1.75; color: #3d4a3c; margin: 0 0 0.6em 0;\"></p>";

    /// <summary>
    /// Fixed list of story sections, with one tab built per entry. A server section whose
    /// sectionKey matches none of these keys (compared case-insensitively) is skipped on load. The
    /// array position sets each section's starting SortOrder of 10, 20, 30, 40 or 50.
    /// </summary>
    static readonly (string Key, string Title)[] Catalog =
    {
        ("manufacture", "How it is made"),
        ("sourcing", "Where we source"),
        ("ingredients", "Ingredients"),
        ("health", "Health benefits"),
        ("how_to_cook", "How to cook")
    };

    readonly DorreViaApiClient _api;
    /// <summary>
    /// Always "finished" or "organic" after normalizing. It goes into every route and, with
    /// _productId, keeps the product itself out of the related-products lists.
    /// </summary>
    readonly string _kind;
    readonly int _productId;
    readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One entry per Catalog row, kept in Catalog order; tab order and save order follow each
    /// entry's SortOrder instead.
    /// </summary>
    readonly List<SectionUi> _sections = new();
    /// <summary>
    /// Shared by every section's checklist and by the preview, which looks up labels here by
    /// "kind:id" key.
    /// </summary>
    readonly List<RelatedPick> _relatedCatalog = new();
    string _defaultBodyHtml = DefaultBodyHtml;
    /// <summary>
    /// Set while a load, save or image call runs; those methods return at once while it is true, so
    /// two of them never overlap. Preview and the editor toolbar do not check it.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Becomes true only after the story GET succeeds. Save refuses to run until then, so the
    /// default sections are never sent after a failed load.
    /// </summary>
    bool _loaded;

    public ProductStoryEditDialog(DorreViaApiClient api, string kind, int productId)
    {
        _api = api;
        _kind = NormalizeRouteKind(kind);
        _productId = productId;
        Text = "Product story";
        // The size fits the screen under the cursor. For a 1366×728 working area, Width =
        // min(1040, max(920, 1286)) = 1040 and Height = min(max(820, 640), 680) = 680, so the cap
        // of working height minus 48 wins over the 820 floor.
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        Width = Math.Min(1040, Math.Max(920, wa.Width - 80));
        Height = Math.Min(Math.Max(820, (int)(wa.Height * 0.88)), wa.Height - 48);
        MinimumSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = false;

        // Each loop iteration has its own ui variable, so every handler acts on its own section.
        // The page's Tag points back to the section, which lets tab events and ApplyTabOrder find
        // it.
        foreach (var (key, title) in Catalog)
        {
            var ui = new SectionUi(key, title);
            _sections.Add(ui);
            var page = new TabPage(title) { Padding = new Padding(8), Tag = ui };
            page.Controls.Add(ui.Root);
            ui.Page = page;
            _tabs.TabPages.Add(page);
            ui.BtnAddImage.Click += async (_, _) => await AddImageAsync(ui).ConfigureAwait(true);
            ui.BtnRemoveImage.Click += async (_, _) => await RemoveImageAsync(ui).ConfigureAwait(true);
            ui.BtnApplyCaption.Click += async (_, _) => await ApplyCaptionAsync(ui).ConfigureAwait(true);
            ui.ListImages.SelectedIndexChanged += (_, _) => SyncCaptionBox(ui);
            ui.BtnToolbarBold.Click += async (_, _) => await ExecEditorAsync(ui, "bold").ConfigureAwait(true);
            ui.BtnToolbarItalic.Click += async (_, _) => await ExecEditorAsync(ui, "italic").ConfigureAwait(true);
            ui.BtnToolbarUnderline.Click += async (_, _) => await ExecEditorAsync(ui, "underline").ConfigureAwait(true);
            ui.BtnToolbarUl.Click += async (_, _) => await ExecEditorAsync(ui, "insertUnorderedList").ConfigureAwait(true);
            ui.BtnToolbarOl.Click += async (_, _) => await ExecEditorAsync(ui, "insertOrderedList").ConfigureAwait(true);
            ui.BtnMoveEarlier.Click += (_, _) => MoveSection(ui, -1);
            ui.BtnMoveLater.Click += (_, _) => MoveSection(ui, 1);
        }

        // A section's WebView2 is only set up when its tab is first selected. A tab that is never
        // opened keeps its loaded BodyHtml unchanged when saving.
        _tabs.SelectedIndexChanged += async (_, _) =>
        {
            UpdateMoveButtonState();
            if (_tabs.SelectedTab?.Tag is SectionUi ui)
                await EnsureEditorReadyAsync(ui).ConfigureAwait(true);
        };

        var btnCancel = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
        // DialogResult None keeps the dialog open after Save, so editing can go on; only Close
        // ends it.
        var btnSave = new Button { Text = "Save", DialogResult = DialogResult.None };
        var btnPreview = new Button { Text = "Preview" };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnPreview.Click += async (_, _) => await PreviewAsync().ConfigureAwait(true);

        var footer = DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel, btnPreview);

        Controls.Add(_tabs);
        Controls.Add(footer);
        CancelButton = btnCancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        UpdateMoveButtonState();

        // Loading waits until the form is first shown rather than running in the constructor.
        Shown += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    public static bool IsFeatureEnabled() =>
        UiProductImageSettings.ProductStoryFeatureEnabled();

    /// <summary>
    /// Opens the editor modally and disposes it afterwards. A productId of zero or less means the
    /// product has no stored record yet, so nothing opens; the feature check comes second.
    /// </summary>
    public static void ShowEditor(IWin32Window owner, DorreViaApiClient api, string kind, int productId)
    {
        if (productId <= 0)
        {
            MessageBox.Show(owner, "Save the product first, then edit the product story.", "Product story", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!IsFeatureEnabled())
        {
            MessageBox.Show(owner, "Product story is not enabled for this business.", "Product story", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new ProductStoryEditDialog(api, kind, productId);
        dlg.ShowDialog(owner);
    }

    /// <summary>
    /// Fills every section from GET /product-story/{kind}/{id}. Missing fields keep the section's
    /// defaults, and a failed response or an exception leaves _loaded false.
    /// </summary>
    async Task LoadAsync()
    {
        if (_busy)
            return;
        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", blockInput: true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // The related-product lists start loading before the story request and are awaited
            // after it. Both requests are therefore in flight together, and the catalog is
            // complete before BindRelatedLists runs.
            var relatedTask = LoadRelatedCatalogAsync();
            var response = await _api.GetAsync($"/product-story/{_kind}/{_productId}").ConfigureAwait(true);
            await relatedTask.ConfigureAwait(true);
            // On failure _loaded stays false, so Save does nothing for the rest of this dialog's
            // life.
            if (!response.Success || response.Data is null)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Failed to load product story." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _loaded = true;
            var data = response.Data.Value;
            // The server may override the default body, but only with a non-blank string; anything
            // else keeps the built-in paragraph.
            if (data.TryGetProperty("defaultBodyHtml", out var defEl) && defEl.ValueKind == JsonValueKind.String)
            {
                var d = defEl.GetString();
                if (!string.IsNullOrWhiteSpace(d))
                    _defaultBodyHtml = d;
            }
            // Lists are bound before sections are read so that ApplyRelatedChecks below finds its
            // rows. Without a sections array the method stops here: every section keeps its
            // defaults, the tab order is unchanged and the editors start on a later tab switch.
            BindRelatedLists();
            if (!data.TryGetProperty("sections", out var secs) || secs.ValueKind != JsonValueKind.Array)
                return;

            foreach (var el in secs.EnumerateArray())
            {
                // Each server section overwrites the matching local one field by field. For
                // example, a null bodyHtml yields _defaultBodyHtml, and a missing sortOrder keeps
                // the Catalog-based value of 10 to 50.
                var key = ReadStr(el, "sectionKey");
                var ui = _sections.FirstOrDefault(s => string.Equals(s.SectionKey, key, StringComparison.OrdinalIgnoreCase));
                if (ui is null) continue;
                ui.TitleBox.Text = ReadStr(el, "title", ui.DefaultTitle);
                ui.VisibleCheck.Checked = ReadBool(el, "isVisible", true);
                ui.BodyHtml = ReadStr(el, "bodyHtml", _defaultBodyHtml);
                ui.SortOrder = ReadInt(el, "sortOrder", ui.SortOrder);

                // Loaded images have no LocalThumb, so RefreshImageList first shows placeholders
                // and then fetches each image in the background.
                ui.Images.Clear();
                if (el.TryGetProperty("images", out var imgs) && imgs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var img in imgs.EnumerateArray())
                        ui.Images.Add(new StoryImage { ImageId = ReadInt(img, "imageId", 0), Caption = ReadStr(img, "caption"), SortOrder = ReadInt(img, "sortOrder", 0) });
                }

                ui.SelectedRelated.Clear();
                if (el.TryGetProperty("relatedProducts", out var rp) && rp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in rp.EnumerateArray())
                    {
                        // Related entries become "kind:id" keys such as "finished:12". The kind is
                        // normalized so the keys match the catalog's keys, and entries without a
                        // positive productId are dropped.
                        var pk = NormalizeStoredKind(ReadStr(x, "productKind"));
                        var pid = ReadInt(x, "productId", 0);
                        if (pid > 0)
                            ui.SelectedRelated.Add($"{pk}:{pid}");
                    }
                }

                RefreshImageList(ui);
                ApplyRelatedChecks(ui);
            }

            // Renumbers the loaded sort orders and lays out the tabs in that order, then starts
            // the editor of whichever tab is now selected.
            ApplyTabOrder();
            if (_tabs.SelectedTab?.Tag is SectionUi active)
                await EnsureEditorReadyAsync(active).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
            _busy = false;
        }
    }

    /// <summary>
    /// Builds the related-product choices: active organic products first, then active finished
    /// products. A label reads "[Organic] CODE - Name", or "[Organic] Name" when the item code is
    /// blank. Any exception stops loading and keeps the rows added so far, for example all organic
    /// rows when the finished list fails.
    /// </summary>
    async Task LoadRelatedCatalogAsync()
    {
        _relatedCatalog.Clear();
        try
        {
            foreach (var o in await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true))
            {
                _relatedCatalog.Add(new RelatedPick
                {
                    ProductKind = "organic",
                    ProductId = o.ProductId,
                    Label = "[Organic] " + (string.IsNullOrWhiteSpace(o.ItemCode) ? o.ProductName : $"{o.ItemCode} - {o.ProductName}")
                });
            }

            foreach (var f in await FinishedProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true))
            {
                _relatedCatalog.Add(new RelatedPick
                {
                    ProductKind = "finished",
                    ProductId = f.FinishedProductId,
                    Label = "[Finished] " + (string.IsNullOrWhiteSpace(f.ItemCode) ? f.ProductName : $"{f.ItemCode} - {f.ProductName}")
                });
            }
        }
        catch
        {
            // Related pickers are optional.
        }
    }

    /// <summary>
    /// Gives every section the same unchecked rows from the catalog, skipping the product being
    /// edited. For finished product 7, the row "finished:7" is left out while "organic:7" stays.
    /// </summary>
    void BindRelatedLists()
    {
        foreach (var ui in _sections)
        {
            ui.RelatedList.BeginUpdate();
            ui.RelatedList.Items.Clear();
            foreach (var pick in _relatedCatalog)
            {
                bool sameSelf = string.Equals(pick.ProductKind, _kind, StringComparison.OrdinalIgnoreCase)
                    && pick.ProductId == _productId;
                if (!sameSelf)
                    ui.RelatedList.Items.Add(pick, false);
            }

            ui.RelatedList.EndUpdate();
        }
    }

    /// <summary>
    /// Checks each row whose "kind:id" key is in the section's SelectedRelated. Stored keys with no
    /// row stay in the set without being shown.
    /// </summary>
    void ApplyRelatedChecks(SectionUi ui)
    {
        for (var i = 0; i < ui.RelatedList.Items.Count; i++)
        {
            if (ui.RelatedList.Items[i] is not RelatedPick p) continue;
            var key = $"{p.ProductKind}:{p.ProductId}";
            ui.RelatedList.SetItemChecked(i, ui.SelectedRelated.Contains(key));
        }
    }

    /// <summary>
    /// Starts a section's editor only once: it initializes WebView2, loads a small page whose body
    /// is the editable area, and pushes BodyHtml into it. If WebView2 yields no CoreWebView2 or
    /// anything throws, EditorReady stays false. The next tab selection then tries again, and reads
    /// fall back to BodyHtml.
    /// </summary>
    async Task EnsureEditorReadyAsync(SectionUi ui)
    {
        if (ui.EditorReady)
            return;
        try
        {
            await WebView2Host.EnsureAsync(ui.Editor).ConfigureAwait(true);
            if (ui.Editor.CoreWebView2 is null)
                return;
            // The host page uses the same font and colour as DefaultBodyHtml. The element with id
            // 'ed' is the contenteditable body that every script in this class reads or writes.
            const string host =
                "<!DOCTYPE html><html><head><meta charset='utf-8'/>"
                + "<style>body{font-family:Georgia,'Times New Roman',serif;font-size:16px;line-height:1.75;color:#3d4a3c;margin:10px;}ol,ul{margin:6px 0 6px 22px;}p{margin:0 0 8px 0;}</style></head>"
                + "<body contenteditable='true' id='ed' spellcheck='false'></body></html>";
            await WebView2HtmlNavigation.NavigateHtmlAsync(ui.Editor, host).ConfigureAwait(true);
            // Wait until the editable element exists in the DOM.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                // ExecuteScriptAsync returns its result as JSON, so '1' arrives wrapped in quotes
                // and is tested with Contains. Up to 20 tries 40 ms apart wait about 0.8 s, and
                // the method continues either way.
                var ready = await ui.Editor.CoreWebView2.ExecuteScriptAsync("document.getElementById('ed') ? '1' : '0'").ConfigureAwait(true);
                if (ready.Contains('1'))
                    break;
                await Task.Delay(40).ConfigureAwait(true);
            }
            // Must be set before SetEditorHtmlAsync, which does nothing while EditorReady is
            // false.
            ui.EditorReady = true;
            await SetEditorHtmlAsync(ui, ui.BodyHtml).ConfigureAwait(true);
        }
        catch
        {
            ui.EditorReady = false;
        }
    }

    /// <summary>
    /// Replaces the editor's content with html. JsonSerializer turns the HTML into a quoted JSON
    /// string, which is also a valid JavaScript string literal, so quotes or line breaks in the
    /// body stay inside the assigned value. It makes up to 8 tries 40 ms apart; if the element
    /// never appears, the content is left as it was.
    /// </summary>
    static async Task SetEditorHtmlAsync(SectionUi ui, string html)
    {
        if (!ui.EditorReady || ui.Editor.CoreWebView2 is null)
            return;
        var payload = JsonSerializer.Serialize(html ?? "");
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var done = await ui.Editor.CoreWebView2.ExecuteScriptAsync(
                "(()=>{var el=document.getElementById('ed');if(!el)return '0';el.innerHTML=" + payload + ";return '1';})();").ConfigureAwait(true);
            if (done.Contains('1'))
                return;
            await Task.Delay(40).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns the live editor HTML, or the stored BodyHtml when the editor never started. The
    /// script's result comes back JSON-encoded and is deserialized to recover the plain string; an
    /// absent element yields an empty string.
    /// </summary>
    static async Task<string> ReadEditorHtmlAsync(SectionUi ui)
    {
        if (!ui.EditorReady || ui.Editor.CoreWebView2 is null)
            return ui.BodyHtml ?? "";
        var raw = await ui.Editor.CoreWebView2.ExecuteScriptAsync("document.getElementById('ed') ? document.getElementById('ed').innerHTML : ''").ConfigureAwait(true);
        return JsonSerializer.Deserialize<string>(raw) ?? "";
    }

    /// <summary>
    /// Runs a document.execCommand formatting command on the editor's current selection. cmd only
    /// ever comes from the fixed names wired in the constructor. Focus returns to the editor so
    /// typing continues at the selection.
    /// </summary>
    static async Task ExecEditorAsync(SectionUi ui, string cmd)
    {
        if (!ui.EditorReady || ui.Editor.CoreWebView2 is null)
            return;
        await ui.Editor.CoreWebView2.ExecuteScriptAsync($"document.execCommand('{cmd}', false, null);").ConfigureAwait(true);
        ui.Editor.Focus();
    }

    /// <summary>
    /// Copies each started editor's HTML into BodyHtml; sections whose editor never started keep
    /// the HTML they were loaded with. Save and Preview call this first so both use the current
    /// text.
    /// </summary>
    async Task FlushEditorsAsync()
    {
        foreach (var ui in _sections)
        {
            if (ui.EditorReady)
                ui.BodyHtml = await ReadEditorHtmlAsync(ui).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Folds the checklist state into each section's SelectedRelated set. The set is
    /// case-insensitive, so "Finished:3" and "finished:3" count as one key.
    /// </summary>
    void CaptureRelatedSelections()
    {
        foreach (var ui in _sections)
        {
            // The checked boxes decide only for the products that have a row. Stored keys with no
            // row in the list, as when a product list failed to load, stay as loaded.
            for (var i = 0; i < ui.RelatedList.Items.Count; i++)
            {
                if (ui.RelatedList.Items[i] is not RelatedPick p) continue;
                if (ui.RelatedList.GetItemChecked(i))
                    ui.SelectedRelated.Add($"{p.ProductKind}:{p.ProductId}");
                else
                    ui.SelectedRelated.Remove($"{p.ProductKind}:{p.ProductId}");
            }
        }
    }

    /// <summary>
    /// Sends every section in one PUT. The order of steps matters: editors are flushed and checkbox
    /// state is captured before the payload is built from BodyHtml and SelectedRelated. Images are
    /// not part of this payload, and the dialog stays open afterwards.
    /// </summary>
    async Task SaveAsync()
    {
        if (_busy || !_loaded)
            return;
        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", blockInput: true);
        try
        {
            await FlushEditorsAsync().ConfigureAwait(true);
            CaptureRelatedSelections();
            var sections = new List<object>();
            // Sections are sent sorted by SortOrder with ties broken by key, and each one also
            // carries its own sort_order.
            foreach (var ui in _sections.OrderBy(s => s.SortOrder).ThenBy(s => s.SectionKey, StringComparer.OrdinalIgnoreCase))
            {
                var rel = new List<object>();
                foreach (var key in ui.SelectedRelated)
                {
                    // The split is limited to two parts, so "finished:12" gives kind "finished"
                    // and id 12. A key whose id is not a positive integer is left out.
                    var split = key.Split(':', 2);
                    if (split.Length == 2 && int.TryParse(split[1], out var rid) && rid > 0)
                        rel.Add(new { product_kind = split[0], product_id = rid });
                }

                // A blank title falls back to the Catalog title, and other titles are trimmed. A
                // null BodyHtml falls back to the loaded default.
                sections.Add(new
                {
                    section_key = ui.SectionKey,
                    title = string.IsNullOrWhiteSpace(ui.TitleBox.Text) ? ui.DefaultTitle : ui.TitleBox.Text.Trim(),
                    body_html = ui.BodyHtml ?? _defaultBodyHtml,
                    is_visible = ui.VisibleCheck.Checked,
                    sort_order = ui.SortOrder,
                    related_products = rel
                });
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            // The whole section set goes in one request. A failure message comes from the response
            // when it has one, otherwise a generic text is shown.
            var response = await _api.PutJsonAsync($"/product-story/{_kind}/{_productId}", new { sections }).ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Save failed." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Product story saved." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
            _busy = false;
        }
    }

    /// <summary>
    /// Builds a standalone HTML page from the current, unsaved state and shows it in a modal
    /// preview. Only visible sections appear, in save order. Titles, captions and related labels
    /// are HTML-encoded, while BodyHtml is inserted as it is because it is already HTML.
    /// </summary>
    async Task PreviewAsync()
    {
        try
        {
            await FlushEditorsAsync().ConfigureAwait(true);
            CaptureRelatedSelections();
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'/><style>");
            sb.Append("body{font-family:Georgia,'Times New Roman',serif;color:#3d4a3c;margin:24px;line-height:1.7;background:#f7f5f0;}");
            sb.Append("h1{font-size:22px;margin:0 0 8px 0;}h2{font-size:18px;margin:28px 0 8px 0;border-bottom:1px solid #d5d0c6;padding-bottom:6px;}");
            sb.Append(".muted{color:#6b7280;font-size:13px;} .img{margin:12px 0;} .img img{max-width:100%;height:auto;border-radius:6px;}");
            sb.Append(".cap{font-size:13px;color:#5b6858;margin-top:4px;} .rel{margin:8px 0 0 18px;}");
            sb.Append("</style></head><body>");
            sb.Append("<h1>Product story preview</h1>");
            sb.Append("<p class='muted'>").Append(WebUtility.HtmlEncode(_kind)).Append(" #").Append(_productId).Append("</p>");

            foreach (var ui in _sections.OrderBy(s => s.SortOrder).ThenBy(s => s.SectionKey, StringComparer.OrdinalIgnoreCase))
            {
                if (!ui.VisibleCheck.Checked)
                    continue;
                var title = string.IsNullOrWhiteSpace(ui.TitleBox.Text) ? ui.DefaultTitle : ui.TitleBox.Text.Trim();
                sb.Append("<h2>").Append(WebUtility.HtmlEncode(title)).Append("</h2>");
                sb.Append(ui.BodyHtml ?? "");
                // Every image is downloaded again on each preview and embedded as a base64 data
                // URI, so the page carries its images inline. Images that return no bytes are
                // skipped.
                foreach (var img in ui.Images.Where(x => x.ImageId > 0))
                {
                    var bytes = await LoadStoryImageBytesAsync(img.ImageId).ConfigureAwait(true);
                    if (bytes is not { Length: > 0 })
                        continue;
                    var b64 = Convert.ToBase64String(bytes);
                    sb.Append("<div class='img'><img src='data:image/jpeg;base64,").Append(b64).Append("' alt=''/>");
                    if (!string.IsNullOrWhiteSpace(img.Caption))
                        sb.Append("<div class='cap'>").Append(WebUtility.HtmlEncode(img.Caption)).Append("</div>");
                    sb.Append("</div>");
                }
                if (ui.SelectedRelated.Count > 0)
                {
                    sb.Append("<ul class='rel'>");
                    foreach (var key in ui.SelectedRelated)
                    {
                        // A related key not found in the catalog, for example when a product list
                        // failed to load, is shown as its raw "kind:id" text.
                        var pick = _relatedCatalog.FirstOrDefault(p => $"{p.ProductKind}:{p.ProductId}" == key);
                        var label = pick?.Label ?? key;
                        sb.Append("<li>").Append(WebUtility.HtmlEncode(label)).Append("</li>");
                    }

                    sb.Append("</ul>");
                }
            }

            sb.Append("</body></html>");
            using var preview = new ProductStoryPreviewDialog(sb.ToString());
            preview.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Renumbers the sections 10, 20, 30… in SortOrder-then-key order, so ties or gaps from the
    /// server become even steps: loaded orders 5, 5 and 40 become 10, 20 and 30. It then rebuilds
    /// the tab strip in that order and titles each tab from its title box. Because the pages are
    /// removed and re-added, it reselects the previously selected section by key.
    /// </summary>
    void ApplyTabOrder()
    {
        var ordered = _sections.OrderBy(s => s.SortOrder).ThenBy(s => s.SectionKey, StringComparer.OrdinalIgnoreCase).ToList();
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].SortOrder = (i + 1) * 10;
        var selectedKey = (_tabs.SelectedTab?.Tag as SectionUi)?.SectionKey;
        _tabs.SuspendLayout();
        _tabs.TabPages.Clear();
        foreach (var ui in ordered)
        {
            if (ui.Page is null)
                continue;
            var title = string.IsNullOrWhiteSpace(ui.TitleBox.Text) ? ui.DefaultTitle : ui.TitleBox.Text.Trim();
            ui.Page.Text = title;
            _tabs.TabPages.Add(ui.Page);
        }
        if (!string.IsNullOrWhiteSpace(selectedKey))
        {
            var selected = ordered.FirstOrDefault(s => string.Equals(s.SectionKey, selectedKey, StringComparison.OrdinalIgnoreCase));
            if (selected?.Page is not null)
                _tabs.SelectedTab = selected.Page;
        }

        _tabs.ResumeLayout();
        UpdateMoveButtonState();
    }

    /// <summary>
    /// Moves a section one step earlier (-1) or later (+1) by swapping it with its neighbour in the
    /// current order, then renumbering. With manufacture 10, sourcing 20 and ingredients 30, moving
    /// ingredients earlier swaps index 2 with index 1, leaving ingredients at 20 and sourcing at
    /// 30. A move past either end does nothing.
    /// </summary>
    void MoveSection(SectionUi ui, int direction)
    {
        var ordered = _sections.OrderBy(s => s.SortOrder).ThenBy(s => s.SectionKey, StringComparer.OrdinalIgnoreCase).ToList();
        var index = ordered.IndexOf(ui);
        if (index < 0)
            return;
        var target = index + direction;
        if (target < 0 || target >= ordered.Count)
            return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].SortOrder = (i + 1) * 10;
        ApplyTabOrder();
        // Selects the moved section's tab explicitly, whichever tab ApplyTabOrder restored.
        if (ui.Page is not null)
            _tabs.SelectedTab = ui.Page;
        UpdateMoveButtonState();
    }

    /// <summary>
    /// Each section shows its 1-based position as "Order #n". The first section cannot move earlier
    /// and the last cannot move later.
    /// </summary>
    void UpdateMoveButtonState()
    {
        var ordered = _sections.OrderBy(s => s.SortOrder).ThenBy(s => s.SectionKey, StringComparer.OrdinalIgnoreCase).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var ui = ordered[i];
            ui.BtnMoveEarlier.Enabled = i > 0;
            ui.BtnMoveLater.Enabled = i < ordered.Count - 1;
            ui.OrderLabel.Text = $"Order #{i + 1}";
        }
    }

    /// <summary>
    /// Uploads one picked image to a section at once, outside Save. The file dialog runs before
    /// _busy is set, so cancelling it leaves nothing to undo. The caption box text goes with the
    /// upload. The new entry is added locally only when the response holds a positive imageId;
    /// otherwise the method returns without a message.
    /// </summary>
    async Task AddImageAsync(SectionUi ui)
    {
        if (_busy)
            return;

        using var ofd = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp"
        };

        if (ofd.ShowDialog(this) != DialogResult.OK)
            return;

        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", blockInput: true);
        try
        {
            // The file is compressed before upload, and the same compressed bytes become the local
            // thumbnail, so no download is needed afterwards.
            // CompressImageFile always encodes JPEG; its second value is a file name, not a type.
            var (bytes, _) = ImageCompressionHelper.CompressImageFile(ofd.FileName);
            var caption = ui.CaptionBox.Text.Trim();
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.PostJsonAsync(
                $"/product-story/{_kind}/{_productId}/images",
                new { section_key = ui.SectionKey, image = Convert.ToBase64String(bytes), mime = "image/jpeg", caption }).ConfigureAwait(true);

            if (!response.Success || response.Data is null)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Image upload failed." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var data = response.Data.Value;
            var payload = data;
            // The response may hold the image record directly or wrapped in an "image" property;
            // both are read the same way.
            if (data.TryGetProperty("image", out var inner))
                payload = inner;

            // The server's caption wins, and the typed caption is used only when the response has
            // none or a null one.
            var entry = new StoryImage
            {
                ImageId = ReadInt(payload, "imageId", 0),
                Caption = ReadStr(payload, "caption", caption),
                SortOrder = ReadInt(payload, "sortOrder", 0),
                LocalThumb = bytes
            };

            if (entry.ImageId <= 0)
                return;

            ui.Images.Add(entry);
            RefreshImageList(ui);
            // Selects the last row in display order, which also fills the caption box through
            // SelectedIndexChanged.
            if (ui.ListImages.Items.Count > 0)
                ui.ListImages.Items[ui.ListImages.Items.Count - 1].Selected = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
            _busy = false;
        }
    }

    /// <summary>
    /// Deletes the selected image on the server after a Yes/No confirmation. It then drops every
    /// local entry with that id and clears the caption box. Rows without a positive id are ignored.
    /// </summary>
    async Task RemoveImageAsync(SectionUi ui)
    {
        if (_busy)
            return;

        var img = SelectedStoryImage(ui);
        if (img is null || img.ImageId <= 0)
            return;

        if (MessageBox.Show(this, "Remove this image?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", blockInput: true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.DeleteAsync($"/product-story/{_kind}/{_productId}/images/{img.ImageId}").ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Failed to remove image." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ui.Images.RemoveAll(x => x.ImageId == img.ImageId);
            RefreshImageList(ui);
            ui.CaptionBox.Text = "";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
            _busy = false;
        }
    }

    /// <summary>
    /// Saves the caption box text for the selected image at once. The local caption changes only
    /// after the server accepts it. The selected row index is noted before RefreshImageList clears
    /// the list, so the same row can be selected again.
    /// </summary>
    async Task ApplyCaptionAsync(SectionUi ui)
    {
        if (_busy)
            return;

        var img = SelectedStoryImage(ui);
        if (img is null || img.ImageId <= 0)
            return;

        var caption = ui.CaptionBox.Text.Trim();
        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", blockInput: true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.PutJsonAsync(
                $"/product-story/{_kind}/{_productId}/images/{img.ImageId}",
                new { caption }).ConfigureAwait(true);

            if (!response.Success)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(response.Message) ? "Failed to save caption." : response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            img.Caption = caption;
            var index = ui.ListImages.SelectedIndices.Count > 0 ? ui.ListImages.SelectedIndices[0] : -1;
            RefreshImageList(ui);
            if (index >= 0 && index < ui.ListImages.Items.Count)
                ui.ListImages.Items[index].Selected = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
            _busy = false;
        }
    }

    /// <summary>
    /// Keeps the caption box in step with the selected image, and empties it when nothing is
    /// selected.
    /// </summary>
    void SyncCaptionBox(SectionUi ui)
    {
        var img = SelectedStoryImage(ui);
        ui.CaptionBox.Text = img?.Caption ?? "";
    }

    /// <summary>
    /// MultiSelect is off, so the first selected item is the only one. Its Tag holds the StoryImage
    /// that RefreshImageList attached.
    /// </summary>
    static StoryImage? SelectedStoryImage(SectionUi ui)
    {
        if (ui.ListImages.SelectedItems.Count == 0)
            return null;
        return ui.ListImages.SelectedItems[0].Tag as StoryImage;
    }

    /// <summary>
    /// Rebuilds a section's image list from scratch, sorted by SortOrder then ImageId. Each row's
    /// image index equals its position in ImageList because both are cleared and filled together.
    /// </summary>
    void RefreshImageList(SectionUi ui)
    {
        ui.ListImages.BeginUpdate();
        ui.ListImages.Items.Clear();
        ui.ImageList.Images.Clear();
        var i = 0;
        foreach (var img in ui.Images.OrderBy(x => x.SortOrder).ThenBy(x => x.ImageId))
        {
            Image? thumb = null;
            try
            {
                var bytes = img.LocalThumb;
                if (bytes is { Length: > 0 })
                {
                    // The bytes are drawn into a new 64×64 bitmap, stretched without keeping the
                    // aspect ratio. Bytes that do not decode fall through to the placeholder.
                    using var ms = new MemoryStream(img.LocalThumb!);
                    using var original = Image.FromStream(ms);
                    thumb = new Bitmap(original, new Size(64, 64));
                }
            }
            catch
            {
            }

            if (thumb is null)
            {
                // The placeholder is a grey square showing the image id, such as "#42".
                thumb = new Bitmap(64, 64);
                using var placeholder = Graphics.FromImage(thumb);
                placeholder.Clear(Color.Gainsboro);
                placeholder.DrawString("#" + img.ImageId, Font, Brushes.DimGray, 4, 22);
            }

            ui.ImageList.Images.Add(thumb);
            var label = string.IsNullOrWhiteSpace(img.Caption) ? $"Image #{img.ImageId}" : img.Caption;
            var item = new ListViewItem(label, i) { Tag = img };
            ui.ListImages.Items.Add(item);
            i++;
            // Started without awaiting. Images that already hold bytes return at once; others
            // download and trigger another rebuild when their bytes arrive.
            _ = EnsureRemoteThumbAsync(ui, img);
        }
        ui.ListImages.EndUpdate();
    }

    /// <summary>
    /// Downloads an image whose bytes are not yet known and keeps them on the StoryImage, so later
    /// rebuilds draw it from memory. The rebuild is queued with BeginInvoke and skipped if the
    /// dialog has been disposed meanwhile. Any failure leaves the placeholder in place.
    /// </summary>
    async Task EnsureRemoteThumbAsync(SectionUi ui, StoryImage img)
    {
        if (img.LocalThumb is { Length: > 0 } || img.ImageId <= 0)
            return;
        try
        {
            var bytes = await LoadStoryImageBytesAsync(img.ImageId).ConfigureAwait(true);
            if (bytes is not { Length: > 0 })
                return;
            img.LocalThumb = bytes;
            if (IsDisposed)
                return;
            BeginInvoke(() =>
            {
                if (!IsDisposed)
                    RefreshImageList(ui);
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fetches an image's raw bytes from the route the upload helper builds for story images,
    /// setting the session token first.
    /// </summary>
    async Task<byte[]?> LoadStoryImageBytesAsync(int imageId)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        return await _api.GetBinaryAsync(ProductImageUploadHelper.ProductStoryImageRoute(imageId)).ConfigureAwait(true);
    }

    /// <summary>
    /// Maps the caller's kind to a route segment. "finished", "finished-products" and "fp", in any
    /// case and with surrounding spaces, give "finished"; everything else, including null or empty,
    /// gives "organic". For example, " FP " becomes "finished".
    /// </summary>
    static string NormalizeRouteKind(string kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k is "finished" or "finished-products" or "fp" ? "finished" : "organic";
    }

    /// <summary>
    /// Applies the same mapping to productKind values in stored related products, so their keys
    /// match the catalog's "organic" and "finished" keys.
    /// </summary>
    static string NormalizeStoredKind(string kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k is "finished" or "finished-products" or "fp" ? "finished" : "organic";
    }

    /// <summary>
    /// Reads a property as text. A missing or null property gives fallback, a string gives its
    /// value, and any other kind gives its raw JSON text, so a number 42 becomes "42".
    /// </summary>
    static string ReadStr(JsonElement el, string name, string fallback = "")
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
            return fallback;
        if (v.ValueKind != JsonValueKind.String)
            return v.ToString() ?? fallback;
        return v.GetString() ?? fallback;
    }

    /// <summary>
    /// Reads a property as an int. A JSON number that fits Int32 is returned directly. Otherwise
    /// the text is parsed with the invariant culture, so the string "1,200" gives 1200, while 3.5
    /// or unparseable text gives fallback.
    /// </summary>
    static int ReadInt(JsonElement el, string name, int fallback)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
            return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;
        return int.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? n : fallback;
    }

    /// <summary>
    /// Reads a property as a bool. JSON true/false is used as is, and a number is true when
    /// nonzero, so 2 gives true. The strings "1"/"true" and "0"/"false" are accepted in any case;
    /// anything else gives fallback.
    /// </summary>
    static bool ReadBool(JsonElement el, string name, bool fallback)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
            return fallback;
        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return v.GetBoolean();
        if (v.ValueKind == JsonValueKind.Number)
            return v.GetInt32() != 0;
        var s = v.ToString()?.Trim();
        if (string.Equals(s, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(s, "0", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }

    /// <summary>
    /// One story image as the dialog holds it. LocalThumb holds whole image bytes, either the
    /// compressed upload or a download, and they are scaled only when drawn. ToString gives the
    /// same label as the list rows.
    /// </summary>
    sealed class StoryImage
    {
        public int ImageId { get; set; }
        public string Caption { get; set; } = "";
        public int SortOrder { get; set; }
        public byte[]? LocalThumb { get; set; }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Caption) ? "Image #" + ImageId : Caption;
        }
    }

    /// <summary>
    /// One related-product choice, whose ToString supplies the text the checklist shows. Elsewhere
    /// it is identified by its "kind:id" string, not by reference.
    /// </summary>
    sealed class RelatedPick
    {
        public string ProductKind { get; init; } = "organic";
        public int ProductId { get; init; }
        public string Label { get; init; } = "";

        public override string ToString() => Label;
    }

    /// <summary>
    /// Holds the controls and editable state of one section tab; the dialog wires its events and
    /// moves data in and out of it.
    /// </summary>
    sealed class SectionUi
    {
        public SectionUi(string key, string title)
        {
            SectionKey = key;
            DefaultTitle = title;
            // The starting order comes from the Catalog position as index × 10 + 10, so
            // "ingredients" at index 2 gets 30. A key not in Catalog gives index -1, hence 0,
            // which is raised to 10.
            SortOrder = Catalog.ToList().FindIndex(x => x.Key == key) * 10 + 10;
            if (SortOrder < 10) SortOrder = 10;

            // Property initializers run before this constructor body, so ImageList already exists
            // when it is assigned here.
            ListImages = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.LargeIcon,
                LargeImageList = ImageList,
                MultiSelect = false,
                HideSelection = false
            };

            // A grid of two columns at 62% and 38%. Row 0 holds the title bar across both columns,
            // and the editor fills the left column over rows 1 to 3. Images sit on the right in
            // row 1, and related products on the right over rows 2 and 3.
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(0)
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 22));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 23));

            var orderRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2
            };
            orderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            orderRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            orderRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(new Label { Text = "Title", AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 8, 8, 0) }, 0, 0);
            header.Controls.Add(TitleBox, 1, 0);
            header.Controls.Add(VisibleCheck, 2, 0);

            var orderButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 2)
            };
            orderButtons.Controls.Add(OrderLabel);
            orderButtons.Controls.Add(BtnMoveEarlier);
            orderButtons.Controls.Add(BtnMoveLater);
            orderRow.Controls.Add(header, 0, 0);
            orderRow.Controls.Add(orderButtons, 0, 1);
            stack.Controls.Add(orderRow, 0, 0);
            stack.SetColumnSpan(orderRow, 2);

            var editorHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 8, 4) };
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 0, 0, 2)
            };
            toolbar.Controls.Add(BtnToolbarBold);
            toolbar.Controls.Add(BtnToolbarItalic);
            toolbar.Controls.Add(BtnToolbarUnderline);
            toolbar.Controls.Add(BtnToolbarUl);
            toolbar.Controls.Add(BtnToolbarOl);
            // The Fill editor is added before the Top toolbar. When docking, the toolbar therefore
            // takes its strip first and the editor fills the rest.
            editorHost.Controls.Add(Editor);
            editorHost.Controls.Add(toolbar);
            stack.Controls.Add(editorHost, 0, 1);
            stack.SetRowSpan(editorHost, 3);

            var imagesHost = new GroupBox
            {
                Text = "Images",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            var imgStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1
            };
            imgStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            imgStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            imgStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            imgStack.Controls.Add(ListImages, 0, 0);
            var imgBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            imgBtns.Controls.Add(BtnAddImage);
            imgBtns.Controls.Add(BtnRemoveImage);
            imgStack.Controls.Add(imgBtns, 0, 1);
            var captionRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            captionRow.Controls.Add(new Label { Text = "Caption", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
            captionRow.Controls.Add(CaptionBox);
            captionRow.Controls.Add(BtnApplyCaption);
            imgStack.Controls.Add(captionRow, 0, 2);
            imagesHost.Controls.Add(imgStack);
            stack.Controls.Add(imagesHost, 1, 1);

            var relatedHost = new GroupBox
            {
                Text = "Related products",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            relatedHost.Controls.Add(RelatedList);
            stack.Controls.Add(relatedHost, 1, 2);
            stack.SetRowSpan(relatedHost, 2);

            Root = stack;
        }

        public string SectionKey { get; }
        public string DefaultTitle { get; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Starts as the built-in empty paragraph, not the server default; LoadAsync overwrites it
        /// for each section the server returns.
        /// </summary>
        public string BodyHtml { get; set; } = DefaultBodyHtml;
        public List<StoryImage> Images { get; } = new();
        /// <summary>
        /// Holds keys in "kind:id" form, compared case-insensitively. Save and Preview read this
        /// set, not the checklist.
        /// </summary>
        public HashSet<string> SelectedRelated { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by the dialog after construction; ApplyTabOrder skips a section whose page is null.
        /// </summary>
        public TabPage? Page { get; set; }

        public TextBox TitleBox { get; } = new() { Dock = DockStyle.Fill };
        public CheckBox VisibleCheck { get; } = new() { Text = "Visible on storefront", AutoSize = true, Checked = true };
        public Label OrderLabel { get; } = new() { Text = "Order #1", AutoSize = true, Padding = new Padding(8, 8, 0, 0) };
        public Button BtnMoveEarlier { get; } = new() { Text = "Move earlier", AutoSize = true, MinimumSize = new Size(100, 28) };
        public Button BtnMoveLater { get; } = new() { Text = "Move later", AutoSize = true, MinimumSize = new Size(100, 28) };
        public WebView2 Editor { get; } = new() { Dock = DockStyle.Fill };
        public ListView ListImages { get; }
        public ImageList ImageList { get; } = new() { ImageSize = new Size(64, 64), ColorDepth = ColorDepth.Depth32Bit };
        public TextBox CaptionBox { get; } = new() { Width = 280, Height = 28 };
        public Control Root { get; }
        public CheckedListBox RelatedList { get; } = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        public Button BtnAddImage { get; } = new() { Text = "Add", AutoSize = true, MinimumSize = new Size(72, 28) };
        public Button BtnRemoveImage { get; } = new() { Text = "Remove", AutoSize = true, MinimumSize = new Size(72, 28) };
        public Button BtnApplyCaption { get; } = new() { Text = "Save caption", AutoSize = true, MinimumSize = new Size(100, 28) };
        public Button BtnToolbarBold { get; } = new() { Text = "B", AutoSize = true, MinimumSize = new Size(36, 28) };
        public Button BtnToolbarItalic { get; } = new() { Text = "I", AutoSize = true, MinimumSize = new Size(36, 28) };
        public Button BtnToolbarUnderline { get; } = new() { Text = "U", AutoSize = true, MinimumSize = new Size(36, 28) };
        public Button BtnToolbarUl { get; } = new() { Text = "• List", AutoSize = true, MinimumSize = new Size(56, 28) };
        public Button BtnToolbarOl { get; } = new() { Text = "1. List", AutoSize = true, MinimumSize = new Size(56, 28) };
        /// <summary>
        /// True once the WebView2 host page has loaded; it gates every script call on Editor.
        /// </summary>
        public bool EditorReady { get; set; }
    }

    /// <summary>Shows composed story HTML in a WebView2 sized for comfortable reading.</summary>
    sealed class ProductStoryPreviewDialog : Form
    {
        readonly string _html;
        readonly WebView2 _web = new() { Dock = DockStyle.Fill };

        /// <summary>
        /// Shows the composed page in its own WebView2 once the form is shown. A failure to start
        /// WebView2 or to navigate is reported as a warning. Close and Cancel both just end the
        /// dialog, and the caller does not read the result.
        /// </summary>
        public ProductStoryPreviewDialog(string html)
        {
            _html = html ?? "";
            Text = "Product story preview";
            Width = 860;
            Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var footer = DialogChromeHelper.BuildStandardFooter(btnClose, btnCancel);
            Controls.Add(_web);
            Controls.Add(footer);
            AcceptButton = btnClose;
            CancelButton = btnCancel;
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

            Shown += async (_, _) =>
            {
                try
                {
                    await WebView2Host.EnsureAsync(_web).ConfigureAwait(true);
                    if (_web.CoreWebView2 is not null)
                        await WebView2HtmlNavigation.NavigateHtmlAsync(_web, _html).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
        }
    }
}
