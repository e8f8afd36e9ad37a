/*
 * A WinForms admin screen that lists, edits, imports and exports shipping charges keyed by pincode
 * and weight slab, all through one REST API client. ReloadAsync fetches one page using _page,
 * _pageSize and the search box, binds it to the grid, and updates the pager. Selecting a grid row
 * copies its cells into the editor and sets _editingId, which SaveAsync and DeleteAsync read to
 * choose between update, create and delete. Each API call first copies the session bearer token
 * into the client. Excel import maps loose header names onto canonical fields and posts every row
 * in one request.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using ClosedXML.Excel;

namespace PelleVo.UI.Forms;

public sealed class EcommPincodeChargesForm : Form
{
    /// <summary>
    /// Canonical column names for row 1 of the template. Each one, once lowercased with its
    /// punctuation removed, is also accepted by MapHeader, so a downloaded template imports without
    /// renaming anything.
    /// </summary>
    private static readonly string[] TemplateHeaders =
    [
        "Pincode", "WeightKg", "AreaName", "State", "Rate", "RatePerKgAbove5Kg", "EstimatedDeliveryDays", "IsActive",
    ];

    /// <summary>
    /// The only weights the editor can save, in ascending order. Combo index 2 is the 1 kg slab,
    /// which is the default in the constructor, ClearEditor and SelectWeight.
    /// </summary>
    private static readonly (decimal Kg, string Label)[] WeightSlabs =
    [
        (0.25m, "250 g"),
        (0.5m, "500 g"),
        (1m, "1 kg"),
        (1.5m, "1.5 kg"),
        (2m, "2 kg"),
        (2.5m, "2.5 kg"),
        (3m, "3 kg"),
        (3.5m, "3.5 kg"),
        (4m, "4 kg"),
        (4.5m, "4.5 kg"),
        (5m, "5 kg"),
    ];

    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch;
    private readonly TextBox _txtPincode;
    private readonly ComboBox _cmbWeight;
    private readonly TextBox _txtArea;
    private readonly TextBox _txtState;
    private readonly NumericUpDown _numRate;
    private readonly NumericUpDown _numAbove5;
    private readonly NumericUpDown _numDays;
    private readonly CheckBox _chkActive;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    private readonly Label _status;
    /// <summary>
    /// One-based page number sent to the server. After each successful reload it is replaced by the
    /// page the server reports.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Refreshed from the pager at the start of every reload, so the starting value is only a
    /// placeholder.
    /// </summary>
    private int _pageSize = 50;
    /// <summary>
    /// Id of the row loaded into the editor. Zero means Save creates a new row instead of updating
    /// one.
    /// </summary>
    private int _editingId;

    public EcommPincodeChargesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Pincode Shipping";
        Width = 1280;
        Height = 780;
        StartPosition = FormStartPosition.CenterScreen;

        _txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 220, Height = 30 };
        _txtPincode = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 100, Height = 28, MaxLength = 6 };
        _cmbWeight = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        foreach (var (kg, label) in WeightSlabs)
            _cmbWeight.Items.Add(new WeightSlabItem(kg, label));
        // Index 2 is the 1 kg slab.
        _cmbWeight.SelectedIndex = 2;
        _txtArea = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 140, Height = 28 };
        _txtState = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 120, Height = 28 };
        _numRate = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 999999, Increment = 10, Width = 100, ThousandsSeparator = true };
        _numAbove5 = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 999999, Increment = 10, Width = 100, ThousandsSeparator = true };
        _numDays = new NumericUpDown { Minimum = 0, Maximum = 365, Value = 3, Width = 72 };
        _chkActive = new CheckBox { Text = "Active", AutoSize = true, Checked = true };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        // Every reload replaces DataSource, so header text and the hidden id column are reapplied
        // after each bind.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "PincodeChargeId");
        };
        // Any change of selection copies the current row into the editor and overwrites unsaved
        // edits there.
        _grid.SelectionChanged += (_, _) => LoadSelected();
        // A double-click reloads a row that is already selected, which raises no SelectionChanged.
        // RowIndex -1 is the header row.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) LoadSelected(); };

        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        _status = new Label { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 4),
        };
        top.Controls.Add(Lbl("Search"));
        top.Controls.Add(_txtSearch);
        var btnLoad = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnNew = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnSave = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnDelete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnTemplate = new Button { Text = "Excel template", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnImport = new Button { Text = "Import Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnExport = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        top.Controls.Add(btnLoad);
        top.Controls.Add(btnNew);
        top.Controls.Add(btnSave);
        top.Controls.Add(btnDelete);
        top.Controls.Add(btnTemplate);
        top.Controls.Add(btnImport);
        top.Controls.Add(btnExport);
        top.Controls.Add(_status);

        var editor = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 2, 0, 2),
        };
        editor.Controls.Add(Lbl("Pincode"));
        editor.Controls.Add(_txtPincode);
        editor.Controls.Add(Lbl("Weight"));
        editor.Controls.Add(_cmbWeight);
        editor.Controls.Add(Lbl("Area"));
        editor.Controls.Add(_txtArea);
        editor.Controls.Add(Lbl("State"));
        editor.Controls.Add(_txtState);
        editor.Controls.Add(Lbl("Rate (₹)"));
        editor.Controls.Add(_numRate);
        editor.Controls.Add(Lbl("Above 5 kg / kg (₹)"));
        editor.Controls.Add(_numAbove5);
        editor.Controls.Add(Lbl("Est. days"));
        editor.Controls.Add(_numDays);
        editor.Controls.Add(_chkActive);

        // The form only stores the slab rate and the above-5 rate. The formula in this note is not
        // computed anywhere in this class.
        var note = new Label
        {
            Text = "Courier formula: up to 5 kg use the slab rate (e.g. 1 kg ₹10, 5 kg ₹50). " +
                   "Above 5 kg: rate(5 kg) + (weight − 5) × above-5 rate (e.g. 6 kg = 50 + 40 = ₹90). " +
                   "Add one row per pincode + weight slab.",
            AutoSize = true,
            MaximumSize = new Size(1200, 0),
            Padding = new Padding(4, 0, 0, 4),
            ForeColor = SystemColors.GrayText,
        };

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(8),
        };
        // Row heights, top to bottom: toolbar, editor, note, grid (which takes all remaining
        // space), pager.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));

        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);

        main.Controls.Add(top, 0, 0);
        main.Controls.Add(editor, 0, 1);
        main.Controls.Add(note, 0, 2);
        main.Controls.Add(gridFrame, 0, 3);
        main.Controls.Add(_pager, 0, 4);
        Controls.Add(main);

        // The pager reports the page the user wants. It is stored first because ReloadAsync reads
        // _page.
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync().ConfigureAwait(true);
        };
        // A new page size invalidates the current page number, so the view restarts at page 1.
        _pager.PageSizeChanged += async (_, _) =>
        {
            _pageSize = _pager.PageSize;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        // Enter runs the search from page 1, because the filtered result can have fewer pages.
        // SuppressKeyPress keeps the Enter key out of the text box.
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnNew.Click += (_, _) => ClearEditor();
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnDelete.Click += async (_, _) => await DeleteAsync().ConfigureAwait(true);
        btnTemplate.Click += (_, _) => DownloadTemplate();
        btnImport.Click += async (_, _) => await ImportExcelAsync().ConfigureAwait(true);
        btnExport.Click += async (_, _) => await ExportExcelAsync().ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, main.Padding, top, _pager);
        // The first fetch runs on Load rather than in the constructor, so any warning box has a
        // created form to own it.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private static Label Lbl(string t)
        => new()
        {
            Text = t,
            AutoSize = true,
            Padding = new Padding(4, 8, 4, 0),
        };

    /// <summary>
    /// Builds page, pageSize and the optional q query, then expects a JSON object with an items
    /// array plus optional page, totalPages and totalCount. Missing metadata falls back to local
    /// values. Any failure empties the grid and resets the pager.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Read again on every call so reloads triggered by Save, Delete or Import use the pager's
        // current size.
        _pageSize = _pager.PageSize;
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture),
        };
        // An empty search sends no q parameter at all, not an empty one.
        var q = _txtSearch.Text.Trim();
        if (q.Length > 0)
            query["q"] = q;

        var resp = await _api.GetAsync("/ecomm/admin/pincode-charges", query: query).ConfigureAwait(true);
        if (resp.Success && resp.Data is { } d &&
            d.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(arr);
            // The page the server reports wins over the one requested. Without totalCount, the
            // count becomes the number of items on this page: 20 items and no totalCount gives "20
            // row(s)".
            var resultPage = d.TryGetProperty("page", out var pEl) && pEl.TryGetInt32(out var pv) ? pv : _page;
            var totalPages = d.TryGetProperty("totalPages", out var tpEl) && tpEl.TryGetInt32(out var tpv) ? tpv : 1;
            var totalCount = d.TryGetProperty("totalCount", out var tcEl) && tcEl.TryGetInt32(out var tcv)
                ? tcv
                : arr.GetArrayLength();

            // Clamped so a server page of 0 becomes page 1 and a negative count shows as 0.
            _page = Math.Max(1, resultPage);
            _pager.SetPageInfo(_page, Math.Max(1, totalPages), Math.Max(0, totalCount));
            _status.Text = totalCount + " row(s)";
        }
        else
        {
            // On failure the grid, status and pager are reset before the warning appears, so no
            // stale rows remain on screen.
            _grid.DataSource = null;
            _status.Text = resp.Message ?? "Failed to load.";
            _pager.SetPageInfo(1, 1, 0);
            MessageBox.Show(this, resp.Message ?? "Failed to load pincode charges.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Restores the same defaults the constructor sets. Zeroing _editingId makes the next save a
    /// POST.
    /// </summary>
    private void ClearEditor()
    {
        _editingId = 0;
        _txtPincode.Text = "";
        _cmbWeight.SelectedIndex = 2;
        _txtArea.Text = "";
        _txtState.Text = "";
        _numRate.Value = 0;
        _numAbove5.Value = 0;
        _numDays.Value = 3;
        _chkActive.Checked = true;
        _status.Text = "New pincode row";
        _txtPincode.Focus();
    }

    /// <summary>
    /// Each field is looked up under a PascalCase and a camelCase column name, and the first that
    /// exists is used. A field that fails to parse leaves its control's previous value unchanged.
    /// </summary>
    private void LoadSelected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;

        _editingId = ToInt(Cell(drv, "PincodeChargeId", "pincodeChargeId"));
        _txtPincode.Text = CellStr(drv, "Pincode", "pincode");
        _txtArea.Text = CellStr(drv, "AreaName", "areaName");
        _txtState.Text = CellStr(drv, "State", "state");
        SelectWeight(CellStr(drv, "WeightKg", "weightKg"));
        // A blank Rate falls back to a DeliveryCharge column if the table has one.
        var rate = CellStr(drv, "Rate", "rate");
        if (string.IsNullOrWhiteSpace(rate))
            rate = CellStr(drv, "DeliveryCharge", "deliveryCharge");
        // NumericUpDown throws if given a value outside Minimum..Maximum, so parsed values are
        // clamped first. For example, 1500000 becomes 999999.
        if (decimal.TryParse(rate, NumberStyles.Any, CultureInfo.InvariantCulture, out var rateV))
            _numRate.Value = Math.Clamp(rateV, _numRate.Minimum, _numRate.Maximum);
        if (decimal.TryParse(CellStr(drv, "RatePerKgAbove5Kg", "ratePerKgAbove5Kg"), NumberStyles.Any, CultureInfo.InvariantCulture, out var above5V))
            _numAbove5.Value = Math.Clamp(above5V, _numAbove5.Minimum, _numAbove5.Maximum);
        // Days are parsed as decimal and clamped to 0..365, so a value of 400 shows as 365.
        if (decimal.TryParse(CellStr(drv, "EstimatedDeliveryDays", "estimatedDeliveryDays"), NumberStyles.Any, CultureInfo.InvariantCulture, out var dayV))
            _numDays.Value = Math.Clamp(dayV, _numDays.Minimum, _numDays.Maximum);
        // A missing or null IsActive cell unticks the box.
        _chkActive.Checked = ToBool(Cell(drv, "IsActive", "isActive"));
        _status.Text = _editingId > 0 ? "Editing #" + _editingId : "New pincode row";
    }

    /// <summary>
    /// Matches the parsed weight to a slab within 0.0001 kg. Unparseable or unlisted weights select
    /// the 1 kg slab. A stored 0.75 therefore displays as 1 kg, and saving that row sends 1 kg.
    /// </summary>
    private void SelectWeight(string raw)
    {
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var kg))
        {
            _cmbWeight.SelectedIndex = 2;
            return;
        }

        for (var i = 0; i < _cmbWeight.Items.Count; i++)
        {
            if (_cmbWeight.Items[i] is WeightSlabItem slab && Math.Abs(slab.Kg - kg) < 0.0001m)
            {
                _cmbWeight.SelectedIndex = i;
                return;
            }
        }

        _cmbWeight.SelectedIndex = 2;
    }

    private async Task SaveAsync()
    {
        // Non-digits are removed before the length check. "60 001" becomes "60001", which has five
        // digits and is rejected.
        var pincode = new string(_txtPincode.Text.Where(char.IsDigit).ToArray());
        if (pincode.Length != 6)
        {
            MessageBox.Show(this, "Pincode must be 6 digits.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_cmbWeight.SelectedItem is not WeightSlabItem slab)
        {
            MessageBox.Show(this, "Select a weight slab.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Keys are the camelCase field names the API accepts. Decimal control values are sent as
        // double, and days as int.
        var dto = new Dictionary<string, object?>
        {
            ["pincode"] = pincode,
            ["weightKg"] = (double)slab.Kg,
            ["areaName"] = _txtArea.Text.Trim(),
            ["state"] = _txtState.Text.Trim(),
            ["rate"] = (double)_numRate.Value,
            ["ratePerKgAbove5Kg"] = (double)_numAbove5.Value,
            ["estimatedDeliveryDays"] = (int)_numDays.Value,
            ["isActive"] = _chkActive.Checked,
            ["source"] = "ERPWindows",
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        // A positive _editingId means update that row; zero means create a new one. ClearEditor
        // resets it to zero after a successful save, once the reload has stopped selecting rows
        // into the editor.
        var resp = _editingId > 0
            ? await _api.PutJsonAsync($"/ecomm/admin/pincode-charges/{_editingId}", dto).ConfigureAwait(true)
            : await _api.PostJsonAsync("/ecomm/admin/pincode-charges", dto).ConfigureAwait(true);
        // On failure the editor keeps its values, so the user can correct them and save again.
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    private async Task DeleteAsync()
    {
        // Uses the row loaded into the editor, or else the grid's current row. With neither, it
        // returns without asking anything.
        var id = _editingId > 0 ? _editingId : SelectedId();
        if (id <= 0)
            return;

        // The confirmation names the pincode from the editor. It falls back to "#id" when the
        // pincode box is empty.
        var pin = _txtPincode.Text.Trim();
        if (MessageBox.Show(this, $"Delete pincode row {(pin.Length > 0 ? pin : "#" + id)}?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.DeleteAsync($"/ecomm/admin/pincode-charges/{id}").ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    /// <summary>
    /// Writes a one-sheet workbook: headers in row 1, then sample rows. A cancelled dialog writes
    /// nothing, and write errors are shown rather than thrown.
    /// </summary>
    private void DownloadTemplate()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = "ecomm-pincode-shipping-template.xlsx",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("PincodeShipping");
            for (var c = 0; c < TemplateHeaders.Length; c++)
                ws.Cell(1, c + 1).Value = TemplateHeaders[c];

            // The three samples share one pincode across three slabs, showing one row per pincode
            // and weight. The 5 kg rate of 50 is the base for heavier parcels.
            object[][] samples =
            [
                ["600001", 0.25, "Chennai Central", "Tamil Nadu", 10, 40, 3, 1],
                ["600001", 1, "Chennai Central", "Tamil Nadu", 10, 40, 3, 1],
                ["600001", 5, "Chennai Central", "Tamil Nadu", 50, 40, 3, 1],
            ];
            // Each sample is written as its ToString text, so the cells hold text, not numbers,
            // and the pincode keeps its digits exactly.
            for (var r = 0; r < samples.Length; r++)
            for (var c = 0; c < samples[r].Length; c++)
                ws.Cell(r + 2, c + 1).Value = samples[r][c]?.ToString() ?? "";

            ws.Row(1).Style.Font.Bold = true;
            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            MessageBox.Show(this, "Template saved. Add one row per pincode + weight slab. Above 5 kg uses RatePerKgAbove5Kg at checkout.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Reads the file locally before any request is made. A read error or a file with no usable
    /// rows stops the import without contacting the server.
    /// </summary>
    private async Task ImportExcelAsync()
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Excel|*.xlsx;*.xlsm",
            Title = "Import pincode shipping",
        };
        if (ofd.ShowDialog(this) != DialogResult.OK)
            return;

        List<Dictionary<string, object?>> rows;
        try
        {
            rows = ReadExcelRows(ofd.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not read Excel: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (rows.Count == 0)
        {
            MessageBox.Show(this, "No data rows found. Use the Excel template headers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // All rows go in one request. Each row's keys are the canonical names produced by
        // MapHeader.
        var payload = new Dictionary<string, object?>
        {
            ["items"] = rows,
            ["source"] = "ERPWindows",
        };
        var resp = await _api.PostJsonAsync("/ecomm/admin/pincode-charges/import", payload).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Import failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Each count reads 0 when the response lacks it or it is not an Int32.
        var inserted = ReadInt(resp.Data, "inserted");
        var updated = ReadInt(resp.Data, "updated");
        var skipped = ReadInt(resp.Data, "skipped");
        var errors = ReadErrorLines(resp.Data);
        var msg = $"Inserted {inserted}, updated {updated}, skipped {skipped}.";
        if (errors.Count > 0)
            msg += Environment.NewLine + string.Join(Environment.NewLine, errors);

        MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // Returns to page 1 because the import can change the row count and therefore the number
        // of pages.
        _page = 1;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Sends the same search filter as the grid but no page or pageSize, then writes whatever items
    /// come back.
    /// </summary>
    private async Task ExportExcelAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>();
        var q = _txtSearch.Text.Trim();
        if (q.Length > 0)
            query["q"] = q;

        var resp = await _api.GetAsync("/ecomm/admin/pincode-charges/export", query: query).ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } d ||
            !d.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, resp.Message ?? "Export failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var dt = JsonGridHelper.JsonArrayToDataTable(arr);
        // An empty result returns before the save dialog, so no empty file is created.
        if (dt.Rows.Count == 0)
        {
            MessageBox.Show(this, "Nothing to export.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = "ecomm-pincode-shipping.xlsx",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            ExcelExportHelper.ExportDataTable(dt, "PincodeShipping", dlg.FileName);
            MessageBox.Show(this, "Exported.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only the first worksheet is read. The first row of its used range is the header row, even if
    /// it is not row 1, and each later row in that range becomes a dictionary keyed by mapped
    /// header name.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadExcelRows(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        var result = new List<Dictionary<string, object?>>();
        if (used == null)
            return result;

        var headers = new Dictionary<int, string>();
        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var firstCol = used.FirstColumn().ColumnNumber();
        var lastCol = used.LastColumn().ColumnNumber();

        // Columns whose header MapHeader does not recognise are left out. If two columns map to
        // the same name, only one of their values survives in each row.
        for (var c = firstCol; c <= lastCol; c++)
        {
            var header = MapHeader(ws.Cell(firstRow, c).GetString());
            if (header.Length > 0)
                headers[c] = header;
        }

        for (var r = firstRow + 1; r <= lastRow; r++)
        {
            // The case-insensitive comparer makes the "Pincode" and "pincode" lookups below hit
            // the same key.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in headers)
            {
                var cell = ws.Cell(r, kvp.Key);
                row[kvp.Value] = CellValue(cell);
            }

            // Rows with a blank pincode are dropped. With no recognised pincode column, every row
            // is dropped, and the import reports "No data rows found".
            if (!string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("Pincode") ?? row.GetValueOrDefault("pincode"), CultureInfo.InvariantCulture)))
                result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Keeps only letters and digits, then lowercases. "Rate (₹)" becomes "rate", which maps to
    /// Rate, and "Above 5 kg" becomes "above5kg", which maps to RatePerKgAbove5Kg. Unknown headers
    /// return an empty string, which ReadExcelRows skips.
    /// </summary>
    private static string MapHeader(string raw)
    {
        var key = new string((raw ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return key switch
        {
            "pincode" or "pin" or "pincode6" => "Pincode",
            "weightkg" or "weight" or "wt" or "slab" => "WeightKg",
            "shipping" or "charge" or "rate" or "deliverycharge" or "shippingcharge" => "Rate",
            "above5kg" or "above5" or "rateperkgabove5kg" or "perkgabove5" or "extraperkg" => "RatePerKgAbove5Kg",
            "etadays" or "days" or "estimateddeliverydays" or "deliverydays" => "EstimatedDeliveryDays",
            "areaname" or "area" or "city" => "AreaName",
            "state" or "statename" => "State",
            "isactive" or "active" => "IsActive",
            _ => "",
        };
    }

    /// <summary>
    /// Empty cells become "", so a blank pincode is caught by the filter in ReadExcelRows.
    /// </summary>
    private static object? CellValue(IXLCell cell)
    {
        if (cell.IsEmpty())
            return "";

        if (cell.DataType == XLDataType.Number)
        {
            var d = cell.GetDouble();
            // Whole numbers become long, so a numeric pincode 600001 is sent as 600001, not
            // 600001.0. A weight of 0.25 stays a double, and 5 becomes a long 5.
            return Math.Abs(d - Math.Round(d)) < 0.0000001 ? (long)Math.Round(d) : d;
        }

        if (cell.DataType == XLDataType.Boolean)
            return cell.GetBoolean();

        // Dates and all other non-numeric, non-boolean cells are sent as their trimmed text.
        return cell.GetString().Trim();
    }

    /// <summary>
    /// Returns 0 when no row is current or the row is not bound to a DataRowView.
    /// </summary>
    private int SelectedId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv) return 0;
        return ToInt(Cell(drv, "PincodeChargeId", "pincodeChargeId"));
    }

    private static int ReadInt(JsonElement? data, string name)
        => data.HasValue && data.Value.TryGetProperty(name, out var el) && el.TryGetInt32(out var v) ? v : 0;

    /// <summary>
    /// Collects only the string entries of an errors array. Other entries, or a missing array,
    /// yield no lines.
    /// </summary>
    private static List<string> ReadErrorLines(JsonElement? data)
    {
        var lines = new List<string>();
        if (!data.HasValue || !data.Value.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Array)
            return lines;
        foreach (var item in errors.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
                lines.Add(item.GetString() ?? "");
        }
        return lines;
    }

    /// <summary>
    /// Returns the value of the first key that exists as a column, which can be DBNull for an empty
    /// cell. Returns null only when no key matches.
    /// </summary>
    private static object? Cell(DataRowView drv, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (drv.Row.Table.Columns.Contains(k))
                return drv[k];
        }
        return null;
    }

    /// <summary>
    /// A missing column or a DBNull value becomes an empty string.
    /// </summary>
    private static string CellStr(DataRowView drv, params string[] keys)
        => (Convert.ToString(Cell(drv, keys), CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>
    /// Values other than int or long are parsed from invariant text. A string such as "12.0" does
    /// not parse as int and yields 0.
    /// </summary>
    private static int ToInt(object? o)
    {
        if (o is null or DBNull) return 0;
        if (o is int i) return i;
        if (o is long l) return (int)l;
        return int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), out var v) ? v : 0;
    }

    /// <summary>
    /// Non-zero numbers are true. Text goes through bool.TryParse first, which ignores case.
    /// Otherwise only "1" or "yes" count, so "Y" or "Yes" give false.
    /// </summary>
    private static bool ToBool(object? o)
    {
        if (o is null or DBNull) return false;
        if (o is bool b) return b;
        if (o is int i) return i != 0;
        if (o is long l) return l != 0;
        var s = Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(s)) return false;
        return bool.TryParse(s, out var pv)
            ? pv
            : s == "1" || s == "yes" || s == "true" || s == "True";
    }

    /// <summary>
    /// The combo box displays the label through ToString, and SaveAsync sends Kg.
    /// </summary>
    private sealed class WeightSlabItem(decimal kg, string label)
    {
        public decimal Kg { get; } = kg;
        public string Label { get; } = label;
        public override string ToString() => Label;
    }
}
