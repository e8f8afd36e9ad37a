using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Add / edit dialog for raw_material_stock (WinForms).
/// </summary>
public sealed class RmStockEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    private readonly int?              _editingEntryId;
    /// <summary>
    /// Id read back from the fetched entry in ApplyItemToForm. TrySaveAsync sends a PUT when it is
    /// set and a POST otherwise. The raw-material change handler refills GST and barcode only while
    /// it is null. If the response has no readable integer "RmStockEntryId", saving falls back to a
    /// POST.
    /// </summary>
    private int?                       _resolvedEditingId;
    /// <summary>
    /// Set while ApplyItemToForm selects the stored raw material, so the combo's change handler
    /// does not overwrite the loaded UoM, GST percentages and barcode with that material's values.
    /// </summary>
    private bool                       _suppressRmUom;

    /// <summary>
    /// Holds RawMaterialListHelper.Entry objects loaded in OnLoadAsync. Its selection sets the
    /// default UoM and, for new entries, the GST and barcode fields.
    /// </summary>
    private readonly ComboBox _cmbRm      = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Total paid for the whole quantity, not a per-unit price; RefreshDerivedPrices divides it by
    /// the quantity.
    /// </summary>
    private readonly TextBox  _tPurchaseAmount = new() { Dock = DockStyle.Fill };
    private readonly TextBox  _tQty       = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// UoM codes for the entered quantity; items are plain codes read back through ToString.
    /// </summary>
    private readonly ComboBox _cmbUom     = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Shows amount ÷ quantity in the selected UoM, or "—" when the inputs cannot be used.
    /// </summary>
    private readonly Label    _lblUnitPrice          = new() { AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText, Text = "—" };
    /// <summary>
    /// Shows the same per-unit price when the selected UoM matches _defaultUom, otherwise a note
    /// that the UoM mapping applies after save.
    /// </summary>
    private readonly Label    _lblUnitPriceDefault   = new() { AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText, Text = "—" };
    private readonly Label    _lblHint               = new() { AutoSize = true, MaximumSize = new Size(900, 0), Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, Text = "Enter the total purchase amount for this quantity (e.g. 500 GM for ₹50 → amount 50). Unit price is calculated automatically." };
    /// <summary>
    /// Upper-cased default UoM of the selected raw material, or "PCS" when the material has none;
    /// RefreshDerivedPrices compares it with the selected UoM.
    /// </summary>
    private string            _defaultUom = "PCS";
    private readonly TextBox  _tBatch     = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The entry date starts as today from IstTimeHelper. Expiry is optional, and its Checked flag
    /// decides whether an expiry date is validated and sent.
    /// </summary>
    private readonly PasteableDateField _dtpEntry = DatePickerHelper.CreatePasteableDateField(IstTimeHelper.Today);
    private readonly PasteableDateField _dtpExp   = DatePickerHelper.CreateOptionalPasteableDateField();
    /// <summary>
    /// GST percentages are free text, sent as trimmed strings or as null when blank.
    /// </summary>
    private readonly TextBox  _tSg        = new() { Dock = DockStyle.Fill };
    private readonly TextBox  _tCg        = new() { Dock = DockStyle.Fill };
    private readonly TextBox  _tIg        = new() { Dock = DockStyle.Fill };

    private readonly TextBox _tInvNote1 = CreateInvoiceNoteBox();
    private readonly TextBox _tInvNote2 = CreateInvoiceNoteBox();
    private readonly TextBox _tInvNote3 = CreateInvoiceNoteBox();
    /// <summary>
    /// Server-side paths of the three invoice images, indexed 0–2 in step with the note boxes and
    /// _invFileLabels; an empty string means no image.
    /// </summary>
    private readonly string[] _invImagePaths = { "", "", "" };
    /// <summary>
    /// Filled by BuildInvoiceRow. An entry stays null until its row is built, which
    /// RefreshInvoiceFileLabel checks for.
    /// </summary>
    private readonly Label[] _invFileLabels = new Label[3];

    private readonly TextBox  _tBarcode = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// HSN-to-GST rate map replaced in OnLoadAsync. It starts as an empty case-insensitive map, so
    /// an early lookup finds nothing.
    /// </summary>
    private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
        new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);
    private readonly Button   _btnSave;
    private readonly Button   _btnCancel;

    /// <summary>
    /// Opens the dialog modally in add mode; returns true only when a save succeeded and set
    /// DialogResult.OK.
    /// </summary>
    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
    {
        using var dlg = new RmStockEditDialog(api, null);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Opens the dialog for an existing entry id; returns true only after a successful save.
    /// </summary>
    public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, int entryId)
    {
        using var dlg = new RmStockEditDialog(api, entryId);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private RmStockEditDialog(DorreViaApiClient api, int? editingEntryId)
    {
        _api       = api;
        _editingEntryId = editingEntryId;

        Text         = editingEntryId is null ? "Add — Raw material stock" : "Edit — Raw material stock";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Width         = 1120;
        Height        = 920;
        MinimumSize   = new Size(880, 700);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox   = true;
        MinimizeBox   = false;

        // Two-column layout: auto-sized labels in column 0 and controls filling the rest in column
        // 1, one row per field, placed by the local Row function.
        var table = new TableLayoutPanel
        {
            Dock       = DockStyle.Top,
            AutoSize   = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding    = new Padding(12),
            AutoScroll = false,
            Margin     = new Padding(0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Row index shared with the local Row function, which places a label and control here and
        // then increments it; the spacer panel below takes the next free row.
        int row = 0;
        Row("Raw material",                 _cmbRm);
        // The barcode row is added only when the setting allows it. Each write to _tBarcode checks
        // the same setting, while TrySaveAsync sends the box's contents either way.
        if (UiBarcodeSettings.ShowRmStockEntryField())
            Row("Barcode (optional)",           _tBarcode);
        Row("Purchase amount (₹)",          _tPurchaseAmount);
        Row("Quantity",                     _tQty);
        Row("UoM",                          _cmbUom);
        Row("Unit price (per UoM)",         _lblUnitPrice);
        Row("Unit price (Default UoM)",     _lblUnitPriceDefault);
        Row("",                             _lblHint);
        Row("Batch #",                      _tBatch);
        Row("Stock entry date",             _dtpEntry);
        Row("Expiry date",                  _dtpExp);
        Row("SGST %",                       _tSg);
        Row("CGST %",                       _tCg);
        Row("IGST %",                       _tIg);
        GstPercentHelper.WireDerivedIgstReadOnly(_tSg, _tCg, _tIg);
        // Invoice rows get taller rows and top-aligned labels because each holds a multiline note,
        // a file label and a button bar.
        Row("Invoice 1 note / image",       BuildInvoiceRow(0, _tInvNote1), alignLabelTop: true, rowHeight: 72);
        Row("Invoice 2 note / image",       BuildInvoiceRow(1, _tInvNote2), alignLabelTop: true, rowHeight: 72);
        Row("Invoice 3 note / image",       BuildInvoiceRow(2, _tInvNote3), alignLabelTop: true, rowHeight: 72);

        // 20-pixel spacer row after the last field, spanning both columns, so the last invoice row
        // is not flush with the bottom of the scroll area.
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        var pad = new Panel { Height = 20, Dock = DockStyle.Fill };
        table.Controls.Add(pad, 0, row);
        table.SetColumnSpan(pad, 2);

        Button btnCancel;
        Button btnSave;
        btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // Save keeps DialogResult.None so a click does not close the dialog. TrySaveAsync sets OK
        // and closes only after the API accepts the entry, while Cancel closes at once.
        btnSave = new Button { Text = "Save", DialogResult = DialogResult.None };

        var bar = DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel, Array.Empty<Button>());
        var contentScroll = DialogChromeHelper.CreateScrollHost(table, 72);

        Controls.Add(contentScroll);
        Controls.Add(bar);

        AcceptButton = btnSave;
        CancelButton = btnCancel;

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        _btnSave      = btnSave;
        _btnCancel    = btnCancel;

        // ConfigureAwait(true) keeps the continuations on the UI thread, which the MessageBox and
        // Close calls after each await need.
        _btnSave.Click += async (_, _) => await TrySaveAsync().ConfigureAwait(true);
        // A new raw material resets the default UoM and selects it in the UoM combo. GST
        // percentages and barcode are refilled only when no entry id was loaded, so an edited
        // entry keeps its stored values if the user switches material.
        _cmbRm.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressRmUom) return;
            if (_cmbRm.SelectedItem is not RawMaterialListHelper.Entry entry)
                return;
            _defaultUom = string.IsNullOrWhiteSpace(entry.DefaultUom)
                ? "PCS"
                : entry.DefaultUom.Trim().ToUpperInvariant();
            UomListHelper.SelectCodeInCombo(_cmbUom, entry.DefaultUom);
            if (_resolvedEditingId is null)
            {
                // Passes the loaded rate map, the material's HSN code and its own percentages to
                // TryResolve. The return value is ignored, and the three out strings are written
                // to the boxes as they come back.
                HsnGstRateListHelper.TryResolve(
                    _hsnRates,
                    entry.HsnCode,
                    entry.SgstPercent,
                    entry.CgstPercent,
                    entry.IgstPercent,
                    out var sg,
                    out var cg,
                    out var ig);
                _tSg.Text = sg;
                _tCg.Text = cg;
                _tIg.Text = ig;
                if (UiBarcodeSettings.ShowRmStockEntryField())
                    _tBarcode.Text = entry.Barcode;
            }
            // Runs last because _defaultUom and the selected UoM both changed above; the UoM
            // selection has already fired a refresh of its own.
            RefreshDerivedPrices();
        };
        // Any edit to amount, quantity or UoM recomputes the unit-price labels immediately.
        _tPurchaseAmount.TextChanged += (_, _) => RefreshDerivedPrices();
        _tQty.TextChanged += (_, _) => RefreshDerivedPrices();
        _cmbUom.SelectedIndexChanged += (_, _) => RefreshDerivedPrices();

        // Data loading waits for Load, so the form is shown before the async calls fill controls
        // or a failed edit load calls Close.
        Load += async (_, _) => await OnLoadAsync().ConfigureAwait(true);
        // Ends the constructor body; Row below is a local function used by the calls above,
        // capturing table and row.
        return;

        // Adds one field: a label in column 0 and the control in column 1 at the current row, with
        // a fixed row height (40 unless given), then advances the row. alignLabelTop pins the
        // label to the top with a larger top margin for tall controls. The control's Margin and
        // Dock are overwritten here, whatever they were at creation.
        void Row(string label, Control c, bool alignLabelTop = false, int rowHeight = 40)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Margin = new Padding(0, alignLabelTop ? 10 : 4, 12, 4),
                TextAlign = alignLabelTop
                    ? ContentAlignment.TopLeft
                    : ContentAlignment.MiddleLeft
            }, 0, row);
            c.Margin = new Padding(0, 4, 0, 6);
            c.Dock   = DockStyle.Fill;
            table.Controls.Add(c, 1, row);
            row++;
        }
    }

    /// <summary>
    /// Parses amount and quantity with commas turned into dots under the invariant culture, so
    /// "12,5" and "12.5" both read as 12.5 and "1,500" reads as 1.5. Example: amount 50 with
    /// quantity 500 in GM gives 0.1, shown as "₹ 0.1 / GM".
    /// </summary>
    private void RefreshDerivedPrices()
    {
        var okAmt = decimal.TryParse(
            _tPurchaseAmount.Text.Trim().Replace(',', '.'),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var amt);
        var okQty = decimal.TryParse(
            _tQty.Text.Trim().Replace(',', '.'),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var qOnce);
        // Falls back to "PCS" when no UoM is selected. The code is upper-cased to match the form
        // _defaultUom is kept in.
        var uomOnce = (_cmbUom.SelectedItem?.ToString() ?? "PCS").Trim().ToUpperInvariant();

        // A quantity of zero or less and a negative amount both reset the labels to "—", which
        // also avoids dividing by zero. An amount of 0 is allowed and gives a price of 0.
        if (!okAmt || !okQty || qOnce <= 0 || amt < 0)
        {
            _lblUnitPrice.Text = "—";
            _lblUnitPriceDefault.Text = "—";
            return;
        }

        var purePerEntryOnce = amt / qOnce;
        // The 0.#### format keeps up to four decimals and drops trailing zeros, e.g. 50 / 3 shows
        // as 16.6667.
        _lblUnitPrice.Text = $"₹ {purePerEntryOnce:0.####} / {uomOnce}";
        // Every assignment to _defaultUom in this class yields a non-blank, upper-cased code, so
        // the match with the selected UoM decides this branch. Example: default KG with GM
        // selected takes the else branch.
        if (string.Equals(uomOnce, _defaultUom, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_defaultUom))
        {
            _lblUnitPriceDefault.Text = $"₹ {purePerEntryOnce:0.####} / {_defaultUom}";
        }
        else
        {
            // No conversion happens here. The label only says the price per default UoM comes from
            // the UoM mapping once saved, and it repeats the price per entered UoM.
            _lblUnitPriceDefault.Text =
                $"Uses UOM mapping {_defaultUom} ↔ {uomOnce} after save (P&L / stock). Entry stores ₹ {purePerEntryOnce:0.####}/{uomOnce}.";
        }
    }

    /// <summary>
    /// Factory for the three note boxes; it is static because field initializers call it.
    /// </summary>
    private static TextBox CreateInvoiceNoteBox() => new()
    {
        Dock = DockStyle.Top,
        Multiline = true,
        Height = 64,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.FixedSingle,
        PlaceholderText = "Optional invoice note or reference"
    };

    /// <summary>
    /// Builds one invoice slot: the note box, a label naming the current image file, and five icon
    /// buttons that all act on _invImagePaths[index]. It registers the label in _invFileLabels, so
    /// RefreshInvoiceFileLabel shows nothing for that index until this has run.
    /// </summary>
    private Control BuildInvoiceRow(int index, TextBox noteBox)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 154),
            Margin = new Padding(0),
            Padding = new Padding(0, 0, 0, 4)
        };
        // Fixed heights for the note and file-label rows; the button bar row sizes to its content.
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        row.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        row.Controls.Add(noteBox, 0, 0);

        var file = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0),
            ForeColor = SystemColors.GrayText
        };
        _invFileLabels[index] = file;
        row.Controls.Add(file, 0, 1);
        // Called at once so a freshly built row shows "No image uploaded" before any data is
        // loaded.
        RefreshInvoiceFileLabel(index);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0, 4, 0, 8),
            MinimumSize = new Size(0, 48)
        };
        // Five fixed 52-pixel columns, one per action button.
        for (var c = 0; c < 5; c++)
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));

        // Local helper that creates an icon button with a tooltip and centres it in its cell
        // through Anchor None.
        Button AddBtn(string tooltip, Image icon)
        {
            var btn = DialogChromeHelper.CreateInvoiceActionButton(tooltip, icon, null);
            btn.Margin = new Padding(0, 2, 4, 2);
            btn.Anchor = AnchorStyles.None;
            return btn;
        }
        var btnUp = AddBtn("Upload", DialogChromeHelper.CreateUploadIcon(20));
        var btnView = AddBtn("View", DialogChromeHelper.CreateViewIcon(20));
        var btnZoom = AddBtn("Large preview", DialogChromeHelper.CreateZoomIcon(20));
        var btnDl = AddBtn("Download", DialogChromeHelper.CreateDownloadIcon(20));
        var btnDel = AddBtn("Delete", DialogChromeHelper.CreateDeleteIcon(20));
        // The delete button sits last, so it drops the right margin, and a light red background
        // sets it apart.
        btnDel.Margin = new Padding(0, 2, 0, 2);
        btnDel.BackColor = Color.FromArgb(255, 235, 238);

        btnUp.Click += async (_, _) => await UploadInvoiceImageAsync(index).ConfigureAwait(true);
        // View, large preview and download all call ShowOrSaveAsync with the slot's path and
        // differ only in the two flags: true,false for large preview and false,true for download.
        // The path is read at click time, so later uploads and deletions are seen.
        btnView.Click += async (_, _) =>
            await StockInvoiceMediaHelper.ShowOrSaveAsync(this, _api, _invImagePaths[index], false, false, Text).ConfigureAwait(true);
        btnZoom.Click += async (_, _) =>
            await StockInvoiceMediaHelper.ShowOrSaveAsync(this, _api, _invImagePaths[index], true, false, Text).ConfigureAwait(true);
        btnDl.Click += async (_, _) =>
            await StockInvoiceMediaHelper.ShowOrSaveAsync(this, _api, _invImagePaths[index], false, true, Text).ConfigureAwait(true);
        btnDel.Click += async (_, _) => await DeleteInvoiceImageAsync(index).ConfigureAwait(true);

        actions.Controls.Add(btnUp, 0, 0);
        actions.Controls.Add(btnView, 1, 0);
        actions.Controls.Add(btnZoom, 2, 0);
        actions.Controls.Add(btnDl, 3, 0);
        actions.Controls.Add(btnDel, 4, 0);

        row.Controls.Add(actions, 0, 2);
        return row;
    }

    /// <summary>
    /// Shows the file-name part of the stored path, turning forward slashes into the local
    /// separator first so Path.GetFileName can split it, e.g. "invoices/abc.jpg" shows "Image:
    /// abc.jpg". Out-of-range indexes and slots whose label is not built yet are ignored.
    /// </summary>
    private void RefreshInvoiceFileLabel(int index)
    {
        if (index < 0 || index >= _invFileLabels.Length || _invFileLabels[index] is null)
            return;
        var p = _invImagePaths[index].Trim();
        _invFileLabels[index]!.Text = p.Length == 0
            ? "No image uploaded"
            : "Image: " + Path.GetFileName(p.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Single place that changes an image path: it trims the value, stores "" for null and
    /// refreshes the matching label; indexes outside 0–2 are ignored.
    /// </summary>
    private void SetInvoiceImagePath(int index, string? path)
    {
        if (index < 0 || index >= _invImagePaths.Length)
            return;
        _invImagePaths[index] = path?.Trim() ?? "";
        RefreshInvoiceFileLabel(index);
    }

    /// <summary>
    /// Lets the user pick a file, uploads it through StockInvoiceMediaHelper and stores the
    /// returned canonical path in the slot. Cancelling the file dialog does nothing, and a failed
    /// upload shows the error and keeps the previous path. The path reaches the entry only when
    /// TrySaveAsync sends it.
    /// </summary>
    private async Task UploadInvoiceImageAsync(int index)
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
            Title = "Select invoice image"
        };
        if (ofd.ShowDialog(this) != DialogResult.OK)
            return;

        // Busy state is entered before the try so the finally always pairs it with Exit, including
        // on the early return after an upload error.
        FormBusy.Enter(this, "Saving…");
        try
        {
            UseWaitCursor = true;
            var (ok, canonical, error) = await StockInvoiceMediaHelper.UploadFileAsync(_api, ofd.FileName).ConfigureAwait(true);
            if (!ok)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetInvoiceImagePath(index, canonical);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Does nothing for an empty slot. After the user confirms, it asks the server to delete the
    /// file, then clears the slot whatever the outcome. The stored entry changes only when Save is
    /// pressed.
    /// </summary>
    private async Task DeleteInvoiceImageAsync(int index)
    {
        var p = _invImagePaths[index].Trim();
        if (p.Length == 0)
            return;
        if (MessageBox.Show(this, "Remove this invoice image?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        FormBusy.Enter(this, "Deleting…");
        try
        {
            UseWaitCursor = true;
            await StockInvoiceMediaHelper.DeleteAsync(_api, p).ConfigureAwait(true);
        }
        catch { /* still clear locally */ }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }

        SetInvoiceImagePath(index, null);
    }

    /// <summary>
    /// Loads the HSN rate map, the active raw materials and the UoM codes in that order. It then
    /// fills the form from the stored entry in edit mode, or from the first material in add mode.
    /// Save is disabled meanwhile so it cannot run against half-filled lists.
    /// </summary>
    private async Task OnLoadAsync()
    {
        _btnSave.Enabled = false;
        FormBusy.Enter(this, "Loading…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
            var items = await RawMaterialListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            // Filling the list and selecting index 0 fires the raw-material handler while the UoM
            // combo is still empty, so the UoM is selected again below once the codes are loaded.
            _cmbRm.Items.Clear();
            foreach (var it in items)
                _cmbRm.Items.Add(it);
            if (_cmbRm.Items.Count > 0)
                _cmbRm.SelectedIndex = 0;
            var uomCodes = await UomListHelper.LoadUomCodesAsync(_api).ConfigureAwait(true);
            _cmbUom.Items.Clear();
            foreach (var u in uomCodes)
                _cmbUom.Items.Add(u);
            // Re-applies the first material's default UoM now that the UoM combo has items; with
            // no materials, the first UoM code is selected instead.
            if (_cmbRm.SelectedItem is RawMaterialListHelper.Entry first0)
            {
                _defaultUom = string.IsNullOrWhiteSpace(first0.DefaultUom) ? "PCS" : first0.DefaultUom.Trim().ToUpperInvariant();
                UomListHelper.SelectCodeInCombo(_cmbUom, first0.DefaultUom);
            }
            else if (_cmbUom.Items.Count > 0)
                _cmbUom.SelectedIndex = 0;

            // In edit mode the stored entry is fetched and applied over the defaults set above;
            // otherwise the form is reset for a new entry.
            if (_editingEntryId is int editId)
            {
                var resp = await _api.GetAsync($"/inventory/rm-stock/{editId}").ConfigureAwait(true);
                // The edit response must carry an "item" object. Otherwise the message is shown
                // and the dialog closes without saving.
                if (!resp.Success || resp.Data is not { } el || !el.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
                {
                    MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Setting Cancel before Close makes ShowEdit return false.
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }
                ApplyItemToForm(item);
            }
            else
            {
                ClearForNew();
            }

            DialogChromeHelper.RefreshScrollExtent(_cmbRm);
        }
        finally
        {
            // Also runs after a failed edit load has closed the form, so the busy state always
            // ends.
            _btnSave.Enabled = true;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Resets every field for a new entry and pre-fills UoM, GST and barcode from the first raw
    /// material. Selecting index 0 when it is already selected raises no change event, so the
    /// handler's defaults are applied here by hand. Unlike that handler, this copies the material's
    /// own GST percentages without the HSN rate map.
    /// </summary>
    private void ClearForNew()
    {
        // Clearing the id makes TrySaveAsync POST and lets the change handler refill GST and
        // barcode.
        _resolvedEditingId = null;
        _tPurchaseAmount.Clear();
        _tQty.Clear();
        _lblUnitPrice.Text = "—";
        _lblUnitPriceDefault.Text = "—";
        _tBatch.Clear();
        _tSg.Clear();
        _tCg.Clear();
        _tIg.Clear();
        _tInvNote1.Clear();
        _tInvNote2.Clear();
        _tInvNote3.Clear();
        SetInvoiceImagePath(0, null);
        SetInvoiceImagePath(1, null);
        SetInvoiceImagePath(2, null);
        _tBarcode.Clear();
        _dtpEntry.Value = IstTimeHelper.Today;
        _dtpExp.Checked = false;
        if (_cmbRm.Items.Count > 0)
            _cmbRm.SelectedIndex = 0;
        if (_cmbRm.SelectedItem is RawMaterialListHelper.Entry first)
        {
            _defaultUom = string.IsNullOrWhiteSpace(first.DefaultUom) ? "PCS" : first.DefaultUom.Trim().ToUpperInvariant();
            UomListHelper.SelectCodeInCombo(_cmbUom, first.DefaultUom);
            _tSg.Text = first.SgstPercent;
            _tCg.Text = first.CgstPercent;
            _tIg.Text = first.IgstPercent;
            if (UiBarcodeSettings.ShowRmStockEntryField())
                _tBarcode.Text = first.Barcode;
        }
        RefreshDerivedPrices();
    }

    /// <summary>
    /// Copies a fetched entry into the form. _suppressRmUom stays set for the whole method and is
    /// cleared in the finally, so selecting the stored material keeps the stored UoM, GST and
    /// barcode. Missing or mistyped properties fall back to empty text, "PCS" or today's date.
    /// </summary>
    private void ApplyItemToForm(JsonElement item)
    {
        _suppressRmUom = true;
        try
        {
        _resolvedEditingId = item.TryGetProperty("RmStockEntryId", out var idEl) && idEl.TryGetInt32(out var id)
            ? id
            : null;

        // Finds the stored raw material among the loaded items by id. If it is not among them, the
        // combo keeps its current selection, the first material.
        var rawId = item.TryGetProperty("RawMaterialId", out var rmEl) && rmEl.TryGetInt32(out var rm) ? rm : 0;
        for (var i = 0; i < _cmbRm.Items.Count; i++)
        {
            if (_cmbRm.Items[i] is RawMaterialListHelper.Entry en && en.RawMaterialId == rawId)
            {
                _cmbRm.SelectedIndex = i;
                break;
            }
        }

        _tPurchaseAmount.Text = PreferPurchaseAmount(item);
        _tQty.Text   = GetDecString(item, "Quantity");
        var uom      = item.TryGetProperty("Uom", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? "PCS" : "PCS";
        UomListHelper.SelectCodeInCombo(_cmbUom, uom);
        // A default UoM sent with the entry takes priority; otherwise the selected material's
        // default is used.
        if (item.TryGetProperty("DefaultUom", out var duEl) && duEl.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(duEl.GetString()))
        {
            _defaultUom = duEl.GetString()!.Trim().ToUpperInvariant();
        }
        else if (_cmbRm.SelectedItem is RawMaterialListHelper.Entry rmSel)
        {
            _defaultUom = string.IsNullOrWhiteSpace(rmSel.DefaultUom) ? "PCS" : rmSel.DefaultUom.Trim().ToUpperInvariant();
        }

        if (item.TryGetProperty("UnitPriceInDefaultUom", out var udp) && udp.ValueKind != JsonValueKind.Null
            && item.TryGetProperty("CostUom", out var costunitEl))
        {
            _ = costunitEl.ValueKind;
        }

        // Called by hand because the amount, quantity and UoM change events above ran before
        // _defaultUom was set here.
        RefreshDerivedPrices();
        _tBatch.Text = item.TryGetProperty("BatchNumber", out var bn) && bn.ValueKind == JsonValueKind.String
            ? bn.GetString() ?? ""
            : "";
        _tSg.Text    = GetDecString(item, "SgstPercent");
        _tCg.Text    = GetDecString(item, "CgstPercent");
        _tIg.Text    = GetDecString(item, "IgstPercent");
        SetInvoiceImagePath(0,
            item.TryGetProperty("InvoiceImagePath1", out var ip1) && ip1.ValueKind == JsonValueKind.String
                ? ip1.GetString()
                : null);
        SetInvoiceImagePath(1,
            item.TryGetProperty("InvoiceImagePath2", out var ip2) && ip2.ValueKind == JsonValueKind.String
                ? ip2.GetString()
                : null);
        SetInvoiceImagePath(2,
            item.TryGetProperty("InvoiceImagePath3", out var ip3) && ip3.ValueKind == JsonValueKind.String
                ? ip3.GetString()
                : null);
        _tInvNote1.Text = item.TryGetProperty("InvoiceNote1", out var n1) && n1.ValueKind == JsonValueKind.String
            ? n1.GetString() ?? ""
            : "";
        _tInvNote2.Text = item.TryGetProperty("InvoiceNote2", out var n2) && n2.ValueKind == JsonValueKind.String
            ? n2.GetString() ?? ""
            : "";
        _tInvNote3.Text = item.TryGetProperty("InvoiceNote3", out var n3) && n3.ValueKind == JsonValueKind.String
            ? n3.GetString() ?? ""
            : "";
        _tBarcode.Text = item.TryGetProperty("Barcode", out var barEl) && barEl.ValueKind == JsonValueKind.String
            ? barEl.GetString()?.Trim() ?? ""
            : "";

        // The entry date comes from "StockEntryDate" parsed under the invariant culture.
        // "EntryUtc" is read only when that property is missing or not a string, and it is parsed
        // round-trip so its kind is kept. Otherwise today is used, and only the date part is kept
        // in every case.
        if (item.TryGetProperty("StockEntryDate", out var sed) && sed.ValueKind == JsonValueKind.String)
        {
            var s = sed.GetString();
            if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEntry))
                _dtpEntry.Value = parsedEntry.Date;
            else
                _dtpEntry.Value = IstTimeHelper.Today;
        }
        else if (item.TryGetProperty("EntryUtc", out var eu) && eu.ValueKind == JsonValueKind.String
                 && DateTime.TryParse(eu.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var edt))
        {
            _dtpEntry.Value = edt.Date;
        }
        else
            _dtpEntry.Value = IstTimeHelper.Today;

        // An expiry string that parses ticks the expiry box and sets the date. A missing, blank or
        // unparsable value leaves it unchecked, so no expiry is sent on save.
        if (item.TryGetProperty("ExpiryDate", out var ex) && ex.ValueKind == JsonValueKind.String)
        {
            var s = ex.GetString();
            if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ed))
            {
                _dtpExp.Checked = true;
                _dtpExp.Value = ed.Date;
            }
            else
                _dtpExp.Checked = false;
        }
        else
            _dtpExp.Checked = false;
        }
        finally
        {
            _suppressRmUom = false;
        }
    }

    /// <summary>
    /// Picks the text for the purchase-amount box. It tries "PurchaseAmount", then "LineValue",
    /// each accepted as a non-blank number or string. Next comes Price × Quantity when both parse
    /// and quantity is above zero, e.g. Price 0.1 and Quantity 500 give "50". The last resort is
    /// the raw Price text. Numbers keep their JSON text through GetRawText.
    /// </summary>
    private static string PreferPurchaseAmount(JsonElement item)
    {
        if (item.TryGetProperty("PurchaseAmount", out var paEl)
            && paEl.ValueKind is JsonValueKind.Number or JsonValueKind.String)
        {
            var s = paEl.ValueKind == JsonValueKind.String ? paEl.GetString() ?? "" : paEl.GetRawText();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }

        if (item.TryGetProperty("LineValue", out var lvEl)
            && lvEl.ValueKind is JsonValueKind.Number or JsonValueKind.String)
        {
            var s = lvEl.ValueKind == JsonValueKind.String ? lvEl.GetString() ?? "" : lvEl.GetRawText();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }

        if (decimal.TryParse(GetDecString(item, "Price").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var pu)
            && decimal.TryParse(GetDecString(item, "Quantity").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var qu)
            && qu > 0)
            return (pu * qu).ToString("0.####", CultureInfo.InvariantCulture);

        return GetDecString(item, "Price");
    }

    /// <summary>
    /// Returns a property as text: a string as its value, any other kind as its raw JSON, and ""
    /// when the property is missing. A JSON null therefore becomes the text "null".
    /// </summary>
    private static string GetDecString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
            return "";
        return el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText();
    }

    /// <summary>
    /// Validates in order: raw material, quantity above zero, purchase amount of 0 or more, a valid
    /// entry date, and an expiry date only when its box is checked. Each failure stops with a
    /// message and leaves the dialog open.
    /// </summary>
    private async Task TrySaveAsync()
    {
        if (_cmbRm.SelectedItem is not RawMaterialListHelper.Entry line || line.RawMaterialId <= 0)
        {
            MessageBox.Show(this, "Select a raw material.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!decimal.TryParse(_tQty.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            MessageBox.Show(this, "Enter a valid quantity greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!decimal.TryParse(_tPurchaseAmount.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var purchaseAmt) || purchaseAmt < 0)
        {
            MessageBox.Show(this, "Enter a valid purchase amount (₹) for this quantity (0 or greater).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!_dtpEntry.TryGetDate(out _))
        {
            MessageBox.Show(this, "Enter a valid stock entry date (dd-MM-yyyy).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_dtpExp.Checked && !_dtpExp.TryGetDate(out _))
        {
            MessageBox.Show(this, "Enter a valid expiry date (dd-MM-yyyy), paste one, or clear the expiry checkbox.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Decimals are sent as invariant-culture strings, and blank optional text fields as null.
        // Image paths come from _invImagePaths, not from the labels.
        var body = new
        {
            rawMaterialId = line.RawMaterialId,
            unitPriceInDefaultUom = purchaseAmt.ToString(CultureInfo.InvariantCulture),
            enteredQuantity = qty.ToString(CultureInfo.InvariantCulture),
            enteredUom = _cmbUom.SelectedItem?.ToString() ?? "PCS",
            batchNumber = string.IsNullOrWhiteSpace(_tBatch.Text) ? null : _tBatch.Text.Trim(),
            barcode = string.IsNullOrWhiteSpace(_tBarcode.Text) ? null : _tBarcode.Text.Trim(),
            stockEntryDate = DatePickerHelper.ToApiDate(_dtpEntry),
            expiryDate = DatePickerHelper.ToApiDateOrNull(_dtpExp),
            sgstPercent = string.IsNullOrWhiteSpace(_tSg.Text) ? null : _tSg.Text.Trim(),
            cgstPercent = string.IsNullOrWhiteSpace(_tCg.Text) ? null : _tCg.Text.Trim(),
            igstPercent = string.IsNullOrWhiteSpace(_tIg.Text) ? null : _tIg.Text.Trim(),
            invoiceImagePath1 = string.IsNullOrWhiteSpace(_invImagePaths[0]) ? null : _invImagePaths[0].Trim(),
            invoiceImagePath2 = string.IsNullOrWhiteSpace(_invImagePaths[1]) ? null : _invImagePaths[1].Trim(),
            invoiceImagePath3 = string.IsNullOrWhiteSpace(_invImagePaths[2]) ? null : _invImagePaths[2].Trim(),
            invoiceNote1 = string.IsNullOrWhiteSpace(_tInvNote1.Text) ? null : _tInvNote1.Text.Trim(),
            invoiceNote2 = string.IsNullOrWhiteSpace(_tInvNote2.Text) ? null : _tInvNote2.Text.Trim(),
            invoiceNote3 = string.IsNullOrWhiteSpace(_tInvNote3.Text) ? null : _tInvNote3.Text.Trim()
        };

        FormBusy.Enter(this, "Saving…");
        try
        {
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto resp;
        // PUT goes to the id read from the loaded entry; without one a new entry is POSTed, even
        // in edit mode.
        if (_resolvedEditingId is int eid)
            resp = await _api.PutJsonAsync($"/inventory/rm-stock/{eid}", body).ConfigureAwait(true);
        else
            resp = await _api.PostJsonAsync("/inventory/rm-stock", body).ConfigureAwait(true);

        // On failure the server message is shown and the dialog stays open with all input kept, so
        // the user can correct it and retry.
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // OK is set before Close so ShowAdd or ShowEdit returns true.
        DialogResult = DialogResult.OK;
        Close();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
