/*
 * Lists the store's home-page banners from the admin banners endpoint in a read-only grid and
 * edits them through a private modal dialog. Add, Edit, a row double-click, Delete and Reload each
 * set the bearer token from SessionContext before their request. Every successful save or delete
 * ends in ReloadAsync, so the grid is refetched from the server. Saving has two steps: the text
 * fields go out as JSON, by PUT for an existing id or POST for a new one, and then each image
 * picked in the dialog is posted as its own multipart file against the resulting banner id. The
 * dialog only collects and checks input; the form does all the network work.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Home-page hero banners of the online store: list, add, edit and delete, each with a website,
/// phone-browser and app image, as <see cref="EcommOffersForm"/> does for offer popups. The
/// banner's fields are saved first; each newly picked image is then uploaded as a file.
/// </summary>
public sealed class EcommBannersForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Read-only with a single full-row selection, so Edit and Delete always act on the bound
    /// DataRowView of CurrentRow.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };

    public EcommBannersForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Banners";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(4) };
        var addBtn = new Button { Text = "Add", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var edtBtn = new Button { Text = "Edit", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var delBtn = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var reload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // The status label sits in the toolbar after the buttons and shows either the banner count
        // or the last load error.
        tools.Controls.AddRange(new Control[] { addBtn, edtBtn, delBtn, reload, _status });

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        // A fixed 48-pixel toolbar row sits above a grid row that takes all the remaining height.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        main.Controls.Add(tools, 0, 0);
        main.Controls.Add(gridFrame, 0, 1);
        Controls.Add(main);

        // Headers are renamed after every binding, because each reload binds a new table to the
        // grid.
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        _grid.CellDoubleClick += async (_, e) =>
        {
            // RowIndex is -1 for the header row, so double-clicking a column header does not open
            // the editor.
            if (e.RowIndex >= 0)
                await EditSelectedAsync().ConfigureAwait(true);
        };
        // Add passes no row, so the dialog starts blank with BannerId 0 and the save becomes a
        // POST.
        addBtn.Click += async (_, _) => await EditAsync(null).ConfigureAwait(true);
        edtBtn.Click += async (_, _) => await EditSelectedAsync().ConfigureAwait(true);
        delBtn.Click += async (_, _) => await DeleteSelectedAsync().ConfigureAwait(true);
        reload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first fetch waits for Load, so the grid is filled when the window is first shown.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        // The token is read from SessionContext at each request rather than once in the
        // constructor, and every request in this form repeats this step.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/ecomm/admin/banners").ConfigureAwait(true);
        // Only a successful response whose data has an items array counts as loaded. Otherwise the
        // grid is emptied so no stale rows stay editable, and the message, or a default, goes to
        // both the status label and a warning box.
        if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = res.Message ?? "Failed to load.";
            MessageBox.Show(this, res.Message ?? "Failed to load banners.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = $"{items.GetArrayLength()} banner(s)";
    }

    private async Task EditSelectedAsync()
    {
        // Nothing happens when no row is current or the grid is unbound.
        if (_grid.CurrentRow?.DataBoundItem is DataRowView drv)
            await EditAsync(drv).ConfigureAwait(true);
    }

    private async Task EditAsync(DataRowView? drv)
    {
        // The dialog is disposed when this method returns, so its fields and Images are read here,
        // right after ShowDialog.
        using var dlg = new BannerEditDialog(drv);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // Sort is converted from decimal to int, and every save also sends source set to
        // ERPWindows.
        var payload = new Dictionary<string, object?>
        {
            ["title"] = dlg.Title.Text.Trim(),
            ["linkUrl"] = dlg.LinkUrl.Text.Trim(),
            ["sortOrder"] = (int)dlg.Sort.Value,
            ["isActive"] = dlg.Active.Checked,
            ["source"] = "ERPWindows"
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        // A positive BannerId, taken from the row the dialog was opened with, selects a PUT to
        // that id; zero selects a POST.
        ApiResponseDto res = dlg.BannerId > 0
            ? await _api.PutJsonAsync($"/ecomm/admin/banners/{dlg.BannerId}", payload).ConfigureAwait(true)
            : await _api.PostJsonAsync("/ecomm/admin/banners", payload).ConfigureAwait(true);
        // For an edit the id is already known; for an add it is read from the response data as
        // bannerId or BannerId, and it stays 0 when the response has no data.
        var bannerId = dlg.BannerId > 0 ? dlg.BannerId : res.Data is { } saved ? B2bUi.GetInt(saved, "bannerId", "BannerId") : 0;
        // A POST that succeeds but yields no positive id is handled like a failed save: there is
        // no banner to attach images to, so none are uploaded, and the response message or "Save
        // failed." is shown.
        if (!res.Success || bannerId <= 0)
        {
            MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Images holds only the files picked in this dialog, so an edit that picks none uploads
        // nothing. Each kind (web, mobile, app) is sent as a separate request.
        foreach (var (kind, image) in dlg.Images)
        {
            // The kind travels as a form field next to the file part, and every upload is sent
            // with the content type image/jpeg.
            var up = await _api.PostMultipartFileAsync($"/ecomm/admin/banners/{bannerId}/image",
                new Dictionary<string, string> { ["kind"] = kind }, "file", image.FileName, "image/jpeg", image.Bytes).ConfigureAwait(true);
            // A failed upload shows a warning and the loop carries on with the next kind, so one
            // bad image neither stops the others nor undoes the saved fields.
            if (!up.Success)
                MessageBox.Show(this, up.Message ?? "Image upload failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The grid reloads after a save even when some uploads failed.
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteSelectedAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        // The id comes from the row's bannerId or BannerId cell. A row without a positive id
        // returns silently, before any confirmation is asked.
        var id = B2bUi.ToInt(B2bUi.Cell(drv, "bannerId", "BannerId"));
        if (id <= 0 || MessageBox.Show(this, "Delete this banner?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.DeleteAsync($"/ecomm/admin/banners/{id}").ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A modal editor that only collects input. EditAsync reads its public controls and Images
    /// after ShowDialog returns OK, and OnFormClosing keeps an OK result from closing it while
    /// required input is missing.
    /// </summary>
    private sealed class BannerEditDialog : Form
    {
        /// <summary>
        /// It is 0 for a new banner and otherwise the id of the row it was opened with. It decides
        /// both the window title and whether the save is a PUT or a POST.
        /// </summary>
        public int BannerId { get; }
        public TextBox Title { get; } = new() { BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 28 };
        public TextBox LinkUrl { get; } = new() { BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 28 };
        /// <summary>
        /// Range 0 to 9999. The constructor clamps a stored sort order into this range because
        /// setting Value outside Minimum and Maximum throws.
        /// </summary>
        public NumericUpDown Sort { get; } = new() { Minimum = 0, Maximum = 9999, Width = 90 };
        /// <summary>
        /// New banners start active; an edited banner takes the row's isActive value.
        /// </summary>
        public CheckBox Active { get; } = new() { Text = "Active", AutoSize = true, Checked = true };

        /// <summary>The images picked in this dialog, by kind (web, mobile, app).</summary>
        public Dictionary<string, (byte[] Bytes, string FileName)> Images { get; } = new();

        public BannerEditDialog(DataRowView? drv)
        {
            BannerId = drv == null ? 0 : B2bUi.ToInt(B2bUi.Cell(drv, "bannerId", "BannerId"));
            Text = BannerId > 0 ? "Edit banner" : "Add banner";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Fields are filled in only when editing, and each cell is looked up under its
            // camel-case or Pascal-case name.
            if (drv != null)
            {
                Title.Text = B2bUi.CellStr(drv, "title", "Title");
                LinkUrl.Text = B2bUi.CellStr(drv, "linkUrl", "LinkUrl");
                Sort.Value = Math.Clamp(B2bUi.ToInt(B2bUi.Cell(drv, "sortOrder", "SortOrder")), 0, 9999);
                Active.Checked = B2bUi.ToBool(B2bUi.Cell(drv, "isActive", "IsActive"));
            }

            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(16, 12, 16, 20) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Appends one label and field pair. The row index is the number of row styles before
            // this call adds one, so the first call lands in row 0 and the fifth (Website) in row
            // 4.
            void Row(string label, Control field)
            {
                var row = table.RowStyles.Count;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 10, 4) }, 0, row);
                field.Margin = new Padding(0, 4, 0, 8);
                table.Controls.Add(field, 1, row);
            }
            Row("Title", Title);
            Row("Link URL", LinkUrl);
            Row("Sort", Sort);
            Row("Flags", Active);
            // Each image kind gets its own picker and its own compression function, and the hint
            // text states the width given for that kind.
            Row("Website", ImageRow("web", "Website hero: up to 1920 px wide, JPG/PNG/WebP.", ImageCompressionHelper.CompressHeroBannerWebFile));
            Row("Phone browser", ImageRow("mobile", "Phone browser hero: up to 1080 px wide.", ImageCompressionHelper.CompressHeroBannerMobileFile));
            Row("App", ImageRow("app", "App hero: up to 1080 px wide.", ImageCompressionHelper.CompressHeroBannerAppFile));

            var save = new Button { Text = "Save", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Controls.Add(DialogChromeHelper.CreateScrollHost(table, 100));
            Controls.Add(DialogChromeHelper.BuildStandardFooter(save, cancel));
            AcceptButton = save;
            CancelButton = cancel;
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            DialogChromeHelper.ApplyPopupWindowSize(this, 680, 640, 560, 520, true);
            DialogChromeHelper.StyleSaveCancelOnForm(this);
        }

        /// <summary>
        /// Builds the picker for one kind. Choosing a file runs compress on its path and stores the
        /// returned bytes and file name under that kind, replacing any earlier pick of the same
        /// kind; the state label then shows the returned name.
        /// </summary>
        private Control ImageRow(string kind, string hint, Func<string, (byte[] Bytes, string FileName)> compress)
        {
            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
            var btn = new Button { Text = "Choose image…", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = kind };
            var state = new Label { Text = "No new image selected", AutoSize = true };
            btn.Click += (_, _) =>
            {
                using var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
                if (ofd.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // If compress throws, Images is left untouched, so any earlier pick stays, and
                    // the error text is shown instead.
                    Images[kind] = compress(ofd.FileName);
                    state.Text = Images[kind].FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            stack.Controls.Add(btn);
            stack.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = SystemColors.GrayText });
            stack.Controls.Add(state);
            return stack;
        }

        /// <summary>
        /// Runs on every close, but the checks apply only to an OK result, so Cancel and the close
        /// box still close the dialog.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Setting e.Cancel keeps the dialog open with its input intact, so the user can
            // correct it and press Save again.
            if (DialogResult == DialogResult.OK && string.IsNullOrWhiteSpace(Title.Text))
            {
                MessageBox.Show(this, "Title is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
            else if (DialogResult == DialogResult.OK && BannerId <= 0 && !Images.ContainsKey("web"))
            {
                // A new banner must have a website image, while an edited one may keep the image
                // it already has. Mobile and app images are never required here.
                MessageBox.Show(this, "Choose the website image for a new banner.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }
}
