/*
 * Runs a modal form that adds or edits one product stock entry through the inventory API. The
 * private constructor lays out a two-column table of labelled fields, and the Load event then runs
 * OnLoadAsync, which fetches HSN rates, the ordered active product list and the UoM codes, binds
 * them, and in edit mode copies the stored item's JSON into the fields. Picking or typing a
 * product fills the UoM and, for new entries, the GST percents and barcode; _suppressProductUom
 * mutes the combo handler whenever code changes the selection. Save checks the inputs, then sends
 * PUT or POST, and closes with OK only when the server reports success. Invoice rows keep just the
 * path text that upload returns.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelleVo.UI.Dialogs
{
    /// <summary>
    /// The constructor is private, so instances come only from ShowAdd and ShowEdit, and each call
    /// disposes its own dialog after ShowDialog returns.
    /// </summary>
    public sealed class ProductStockEditDialog : Form
    {
        /// <summary>
        /// Shared client; the bearer token is copied from SessionContext onto it before loading and
        /// before saving.
        /// </summary>
        private readonly DorreViaApiClient _api;
        /// <summary>
        /// Id given to ShowEdit, null for add; it sets the title and decides whether OnLoadAsync
        /// fetches a stored item, but it does not choose the save verb.
        /// </summary>
        private readonly int? _editingEntryId;
        /// <summary>
        /// Id read from the fetched item's ProductStockEntryId, and null for new entries or when
        /// that property is missing; it picks PUT over POST and stops ApplyProductSelection from
        /// overwriting GST and barcode.
        /// </summary>
        private int? _resolvedEditingId;
        private readonly ComboBox _cmbProduct;
        private readonly TextBox _tPrice;
        private readonly TextBox _tQty;
        private readonly ComboBox _cmbUom;
        private readonly PasteableDateField _dtpEntry;
        private readonly PasteableDateField _dtpExp;
        private readonly TextBox _tSg;
        private readonly TextBox _tCg;
        private readonly TextBox _tIg;
        private readonly TextBox _tInv1;
        private readonly TextBox _tInv2;
        private readonly TextBox _tInv3;
        private readonly TextBox _tBarcode;
        /// <summary>
        /// While true, the product combo's SelectedIndexChanged handler returns at once, so
        /// selections made by code do not reapply product defaults.
        /// </summary>
        private bool _suppressProductUom;
        /// <summary>
        /// Empty until OnLoadAsync; its order is the custom order applied after loading, and
        /// ResolveProductFromText relies on that order because the first match wins.
        /// </summary>
        private IReadOnlyList<ProductListHelper.Entry> _productList = Array.Empty<ProductListHelper.Entry>();
        /// <summary>
        /// Keyed by HSN code ignoring case, so "ab12" and "AB12" find the same rates; replaced by
        /// the map loaded in OnLoadAsync.
        /// </summary>
        private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
            new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);
        private readonly Button _btnSave;
        private readonly Button _btnCancel;

        /// <summary>
        /// Returns true only when the dialog closed with OK, and only a successful save in
        /// TrySaveAsync sets that.
        /// </summary>
        public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
        {
            using var dlg = new ProductStockEditDialog(api, null);
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// The entryId is placed in the GET URL that OnLoadAsync uses to fetch the stored entry.
        /// </summary>
        public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, int entryId)
        {
            using var dlg = new ProductStockEditDialog(api, entryId);
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        private ProductStockEditDialog(DorreViaApiClient api, int? editingEntryId)
        {
            _api = api;
            _editingEntryId = editingEntryId;
            Text = editingEntryId.HasValue ? "Edit — Product stock entry" : "Add — Product stock entry";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            MinimumSize = new Size(760, 620);
            Width = 980;
            Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // DropDown style lets the user type; the typed text is turned into a product when
            // focus leaves the combo and again at save.
            _cmbProduct = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
            _cmbProduct.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _cmbProduct.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // The pattern match skips a null selection, such as index -1 after BindProducts or
            // ClearForNew.
            _cmbProduct.SelectedIndexChanged += (_, _) =>
            {
                if (_suppressProductUom)
                    return;
                if (_cmbProduct.SelectedItem is ProductListHelper.Entry prod)
                    ApplyProductSelection(prod);
            };
            // Focus leaving the combo is the moment typed text such as an item code becomes a real
            // selection.
            _cmbProduct.Leave += (_, _) => EnsureProductSelectedFromText();
            _tPrice = new TextBox { Dock = DockStyle.Fill };
            _tQty = new TextBox { Dock = DockStyle.Fill };
            // DropDownList limits the UoM to loaded codes; it stays empty until OnLoadAsync fills
            // it.
            _cmbUom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _dtpEntry = DatePickerHelper.CreatePasteableDateField(IstTimeHelper.Today);
            // The expiry field has a Checked state; TrySaveAsync validates it and ToApiDateOrNull
            // reads it only when it is checked.
            _dtpExp = DatePickerHelper.CreateOptionalPasteableDateField();
            _tSg = new TextBox { Dock = DockStyle.Fill };
            _tCg = new TextBox { Dock = DockStyle.Fill };
            _tIg = new TextBox { Dock = DockStyle.Fill };
            // Invoice paths are read-only, so they change only through upload, delete,
            // ApplyItemToForm or ClearForNew.
            _tInv1 = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            _tInv2 = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            _tInv3 = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            _tBarcode = new TextBox { Dock = DockStyle.Fill };

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Padding = new Padding(12),
                AutoScroll = false,
                Margin = new Padding(0)
            };
            // The label column sizes to the widest label and the field column takes the remaining
            // width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // Captured by the local AddRow, which places a label in column 0 and the control in
            // column 1, then advances; after the calls below it points at the first free row.
            int row = 0;
            AddRow("Product", _cmbProduct);
            AddRow("Barcode (optional)", _tBarcode);
            // When this setting hides the row, _tPrice still exists but stays blank, and
            // TrySaveAsync then sends a price of 0.
            if (UiProductStockSettings.ShowPurchasePriceField())
            {
                AddRow(
                    UiProductStockSettings.PurchasePriceOptional()
                        ? "Purchase price (optional)"
                        : "Purchase price",
                    _tPrice);
            }

            AddRow("Quantity", _tQty);
            AddRow("UoM", _cmbUom);
            AddRow("Stock entry date", _dtpEntry);
            AddRow("Expiry date", _dtpExp);
            AddRow("SGST %", _tSg);
            AddRow("CGST %", _tCg);
            AddRow("IGST %", _tIg);
            // Hands all three GST boxes to the helper; ApplyProductSelection and ApplyItemToForm
            // still write each box's text directly.
            GstPercentHelper.WireDerivedIgstReadOnly(_tSg, _tCg, _tIg);
            AddRow("Invoice 1", InvoiceRow(_tInv1));
            AddRow("Invoice 2", InvoiceRow(_tInv2));
            AddRow("Invoice 3", InvoiceRow(_tInv3));

            // Adds a 20-pixel spacer spanning both columns below the last field row.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            var pad = new Panel { Height = 20, Dock = DockStyle.Fill };
            table.Controls.Add(pad, 0, row);
            table.SetColumnSpan(pad, 2);

            // Cancel closes the dialog directly through its DialogResult.
            _btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Save has DialogResult None, so a click does not close the form; TrySaveAsync sets OK
            // and closes only after the server accepts the data.
            _btnSave = new Button { Text = "Save", DialogResult = DialogResult.None };
            // ConfigureAwait(true) resumes on the UI thread, which the save needs because it reads
            // and writes controls after awaiting.
            _btnSave.Click += async (_, _) => await TrySaveAsync().ConfigureAwait(true);

            var footer = DialogChromeHelper.BuildStandardFooter(_btnSave, _btnCancel);
            var scrollHost = DialogChromeHelper.CreateScrollHost(table, 72);
            Controls.Add(scrollHost);
            Controls.Add(footer);

            // Enter triggers Save and Esc triggers Cancel.
            AcceptButton = _btnSave;
            CancelButton = _btnCancel;
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            // Loading waits for the Load event, so the form exists as owner for any message box
            // shown during the fetch.
            Load += async (_, _) => await OnLoadAsync().ConfigureAwait(true);

            void AddRow(string label, Control c)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, AutoSize = false, Margin = new Padding(0, 4, 12, 4), TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
                c.Margin = new Padding(0, 4, 0, 4);
                c.Dock = DockStyle.Fill;
                table.Controls.Add(c, 1, row);
                row++;
            }
        }

        /// <summary>
        /// Rebuilds the product items and the autocomplete list while the handler is muted. Each
        /// product adds its display text, plus its code, name and barcode when they are not blank,
        /// so typing any of them brings suggestions. It ends with nothing selected and empty text.
        /// </summary>
        private void BindProducts()
        {
            _suppressProductUom = true;
            try
            {
                _cmbProduct.Items.Clear();
                var ac = new AutoCompleteStringCollection();
                foreach (var entry in _productList)
                {
                    _cmbProduct.Items.Add(entry);
                    ac.Add(entry.ToString());
                    if (!string.IsNullOrWhiteSpace(entry.ItemCode))
                        ac.Add(entry.ItemCode);
                    if (!string.IsNullOrWhiteSpace(entry.ProductName))
                        ac.Add(entry.ProductName);
                    if (!string.IsNullOrWhiteSpace(entry.Barcode))
                        ac.Add(entry.Barcode);
                }

                // Suggestions are plain strings, and accepting one only sets Text;
                // ResolveProductFromText later maps that text back to a product.
                _cmbProduct.AutoCompleteCustomSource = ac;
                _cmbProduct.SelectedIndex = -1;
                _cmbProduct.Text = "";
            }
            finally
            {
                _suppressProductUom = false;
            }
        }

        /// <summary>
        /// A selected item wins outright; otherwise the trimmed text is matched, and blank text
        /// gives null. Barcodes only match in full, while prefix matching covers just code and
        /// name. For example, text " 12 " trimmed to "12" picks a product coded "12" even if one
        /// coded "120" comes earlier.
        /// </summary>
        private ProductListHelper.Entry? ResolveProductFromText()
        {
            if (_cmbProduct.SelectedItem is ProductListHelper.Entry sel)
                return sel;
            var t = _cmbProduct.Text.Trim();
            if (t.Length == 0)
                return null;
            // Exact matches are tried first, then prefix matches; within each, the first match in
            // list order wins, and the list follows the server's custom order. So typing "ab"
            // picks the first product whose code or name starts with "ab" when none equals it.
            return _productList.FirstOrDefault(e =>
                string.Equals(e.ItemCode, t, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.ProductName, t, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(e.Barcode) && string.Equals(e.Barcode, t, StringComparison.OrdinalIgnoreCase))
                || string.Equals(e.ToString(), t, StringComparison.OrdinalIgnoreCase))
                ?? _productList.FirstOrDefault(e =>
                (!string.IsNullOrEmpty(e.ItemCode) && e.ItemCode.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(e.ProductName) && e.ProductName.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Turns typed text into a selection. It runs on Leave and at the start of TrySaveAsync, so
        /// a product named only by typed text still gets its UoM and defaults applied before
        /// saving.
        /// </summary>
        private void EnsureProductSelectedFromText()
        {
            var resolved = ResolveProductFromText();
            // A product already chosen in the list keeps the unit and fields shown (an edited
            // entry keeps its stored unit); only typed text that names a product applies it.
            if (resolved == null || ReferenceEquals(resolved, _cmbProduct.SelectedItem))
                return;
            // The index is set with the handler muted, and the selection is then applied once
            // explicitly below.
            _suppressProductUom = true;
            try
            {
                // The index is found by ProductId; if no item matches, the index is left
                // unchanged, but the selection is still applied below.
                for (var i = 0; i < _cmbProduct.Items.Count; i++)
                {
                    if (_cmbProduct.Items[i] is ProductListHelper.Entry e && e.ProductId == resolved.ProductId)
                    {
                        _cmbProduct.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                _suppressProductUom = false;
            }

            ApplyProductSelection(resolved);
        }

        /// <summary>
        /// Always sets the UoM to the product's default. GST percents and barcode are filled only
        /// when no stored entry is loaded, so an edit keeps its saved values. TryResolve receives
        /// the HSN map and the product's own percents, and its three outputs are written straight
        /// into the boxes. The barcode is copied only when UiBarcodeSettings.ShowRmStockEntryField
        /// is true.
        /// </summary>
        private void ApplyProductSelection(ProductListHelper.Entry e)
        {
            UomListHelper.SelectCodeInCombo(_cmbUom, e.DefaultUom);
            if (!_resolvedEditingId.HasValue)
            {
                HsnGstRateListHelper.TryResolve(
                    _hsnRates,
                    e.HsnCode,
                    e.SgstPercent,
                    e.CgstPercent,
                    e.IgstPercent,
                    out var sg,
                    out var cg,
                    out var ig);
                _tSg.Text = sg;
                _tCg.Text = cg;
                _tIg.Text = ig;
                if (UiBarcodeSettings.ShowRmStockEntryField())
                    _tBarcode.Text = e.Barcode;
            }
        }

        /// <summary>
        /// Ids of 0 or less are ignored, as ApplyItemToForm passes 0 when ProductId is missing, so
        /// the combo keeps no selection. Text is set explicitly to the entry's display string, and
        /// the handler stays muted so the stored UoM and GST are not replaced.
        /// </summary>
        private void SelectProductById(int productId)
        {
            if (productId <= 0)
                return;
            _suppressProductUom = true;
            try
            {
                for (var i = 0; i < _cmbProduct.Items.Count; i++)
                {
                    if (_cmbProduct.Items[i] is ProductListHelper.Entry e && e.ProductId == productId)
                    {
                        _cmbProduct.SelectedIndex = i;
                        _cmbProduct.Text = e.ToString();
                        return;
                    }
                }
            }
            finally
            {
                _suppressProductUom = false;
            }
        }

        /// <summary>
        /// Builds one invoice strip: the path box fills a stretching column and five buttons sit in
        /// fixed 52-pixel columns. Every button acts on the pathBox passed in, so the three rows
        /// work independently.
        /// </summary>
        private Control InvoiceRow(TextBox pathBox)
        {
            Button iconBtn(string tooltip, Image icon)
            {
                var b = DialogChromeHelper.CreateInvoiceActionButton(tooltip, icon);
                b.Margin = new Padding(0, 2, 4, 2);
                b.Anchor = AnchorStyles.None;
                return b;
            }

            var p = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Margin = new Padding(0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 46)
            };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (var col = 0; col < 5; col++)
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));

            pathBox.Margin = new Padding(0, 2, 8, 2);
            pathBox.Dock = DockStyle.Fill;
            p.Controls.Add(pathBox, 0, 0);

            var up = iconBtn("Upload", DialogChromeHelper.CreateUploadIcon());
            var view = iconBtn("View", DialogChromeHelper.CreateViewIcon());
            var expand = iconBtn("Large preview", DialogChromeHelper.CreateZoomIcon());
            var dl = iconBtn("Download", DialogChromeHelper.CreateDownloadIcon());
            var del = iconBtn("Delete", DialogChromeHelper.CreateDeleteIcon());
            del.Margin = new Padding(0, 2, 0, 2);
            del.BackColor = Color.FromArgb(255, 235, 238);

            up.Click += async (_, _) => await UploadInvoiceImageAsync(pathBox).ConfigureAwait(true);
            // The three media buttons differ only in the two flags: View passes false,false, Large
            // preview passes true,false and Download passes false,true. Each reads the trimmed
            // path at click time.
            view.Click += async (_, _) => await StockInvoiceMediaHelper
                .ShowOrSaveAsync(this, _api, pathBox.Text.Trim(), false, false, Text)
                .ConfigureAwait(true);
            expand.Click += async (_, _) => await StockInvoiceMediaHelper
                .ShowOrSaveAsync(this, _api, pathBox.Text.Trim(), true, false, Text)
                .ConfigureAwait(true);
            dl.Click += async (_, _) => await StockInvoiceMediaHelper
                .ShowOrSaveAsync(this, _api, pathBox.Text.Trim(), false, true, Text)
                .ConfigureAwait(true);
            del.Click += async (_, _) => await DeleteInvoiceImageAsync(pathBox).ConfigureAwait(true);
            p.Controls.Add(up, 1, 0);
            p.Controls.Add(view, 2, 0);
            p.Controls.Add(expand, 3, 0);
            p.Controls.Add(dl, 4, 0);
            p.Controls.Add(del, 5, 0);
            return p;
        }

        /// <summary>
        /// Lets the user pick a file, uploads it, and on success puts the returned path in the
        /// target box; the entry records it only when the dialog is saved.
        /// </summary>
        private async System.Threading.Tasks.Task UploadInvoiceImageAsync(TextBox target)
        {
            using var ofd = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
                Title = "Select invoice image"
            };
            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;

            // FormBusy.Enter is paired with Exit in the finally block, which also restores the
            // cursor on every exit path, including the early return.
            FormBusy.Enter(this, "Saving…");
            try
            {
                UseWaitCursor = true;
                var (ok, path, error) =
                    await StockInvoiceMediaHelper.UploadFileAsync(_api, ofd.FileName).ConfigureAwait(true);
                // On a failure reported by the helper, or on an exception, a warning is shown and
                // the box keeps its previous path.
                if (!ok)
                {
                    MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                target.Text = path;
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
        /// A blank path returns without prompting, and nothing happens unless the user answers Yes.
        /// Clearing the box changes only the form; the stored entry loses the path when the dialog
        /// is saved.
        /// </summary>
        private async System.Threading.Tasks.Task DeleteInvoiceImageAsync(TextBox target)
        {
            var path = target.Text.Trim();
            if (path.Length == 0)
                return;
            if (MessageBox.Show(this, "Remove this invoice image?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return;
            FormBusy.Enter(this, "Deleting…");
            try
            {
                UseWaitCursor = true;
                await StockInvoiceMediaHelper.DeleteAsync(_api, path).ConfigureAwait(true);
            }
            catch
            {
                /* still clear local reference */
            }
            finally
            {
                UseWaitCursor = false;
                FormBusy.Exit(this);
            }

            target.Clear();
        }

        /// <summary>
        /// Runs in this order: token, HSN map, active products reordered by the custom-order key,
        /// binding, UoM codes, then the stored item or a reset. The HSN map is loaded before any
        /// product can be applied, because ApplyProductSelection reads it.
        /// </summary>
        private async System.Threading.Tasks.Task OnLoadAsync()
        {
            // Save stays disabled until the lists and any stored item have loaded. It is
            // re-enabled in the finally block, unless a stored item was requested and not loaded.
            _btnSave.Enabled = false;
            var canSave = !_editingEntryId.HasValue;
            FormBusy.Enter(this, "Loading…");
            try
            {
                _api.SetBearerToken(SessionContext.BearerToken);
                _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
                _productList = await ProductListHelper
                    .ApplyCustomOrderFromApiAsync(
                        _api,
                        await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true),
                        "UiProductStockEntryCustomOrderMobile")
                    .ConfigureAwait(true);

                BindProducts();
                var uoms = await UomListHelper.LoadUomCodesAsync(_api).ConfigureAwait(true);
                _cmbUom.Items.Clear();
                foreach (var c in uoms)
                    _cmbUom.Items.Add(c);
                // Just after BindProducts nothing is selected, so in practice the first UoM code
                // is chosen until a product or stored item changes it.
                if (_cmbProduct.SelectedItem is ProductListHelper.Entry prodLoaded)
                    UomListHelper.SelectCodeInCombo(_cmbUom, prodLoaded.DefaultUom);
                else if (_cmbUom.Items.Count > 0)
                    _cmbUom.SelectedIndex = 0;

                if (_editingEntryId is int id)
                {
                    // The response must succeed and carry an object property "item"; otherwise the
                    // message is shown and the return skips canSave, so Save stays disabled and
                    // only Cancel closes the form.
                    var resp = await _api.GetAsync($"/inventory/product-stock/{id}").ConfigureAwait(true);
                    if (!resp.Success || resp.Data is not { } d || !d.TryGetProperty("item", out var item)
                        || item.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    ApplyItemToForm(item);
                    canSave = true;
                }
                else
                    ClearForNew();

                // Runs after the fields are filled or cleared, in both edit and add mode.
                DialogChromeHelper.RefreshScrollExtent(_cmbProduct);
            }
            finally
            {
                _btnSave.Enabled = canSave;
                FormBusy.Exit(this);
            }
        }

        /// <summary>
        /// Restores add-mode defaults: no resolved id, so a save posts a new entry; blank fields;
        /// entry date today; expiry unchecked; and no product.
        /// </summary>
        private void ClearForNew()
        {
            _resolvedEditingId = null;
            _tQty.Clear();
            _tPrice.Clear();
            _tSg.Clear();
            _tCg.Clear();
            _tIg.Clear();
            _tInv1.Clear();
            _tInv2.Clear();
            _tInv3.Clear();
            _tBarcode.Clear();
            _dtpEntry.Value = IstTimeHelper.Today;
            _dtpExp.Checked = false;
            _cmbProduct.SelectedIndex = -1;
            _cmbProduct.Text = "";
        }

        /// <summary>
        /// Copies a stored item into the form with the product handler muted. Missing or wrong-kind
        /// properties become empty text, "PCS" for the UoM, or today's date. _resolvedEditingId is
        /// set first, and later steps depend on it.
        /// </summary>
        private void ApplyItemToForm(System.Text.Json.JsonElement item)
        {
            _suppressProductUom = true;
            try
            {
                _resolvedEditingId = item.TryGetProperty("ProductStockEntryId", out var idEl) && idEl.TryGetInt32(out var a)
                    ? a
                    : null;

                // A missing or non-integer ProductId becomes 0, which SelectProductById ignores,
                // leaving the product unselected.
                var productId = item.TryGetProperty("ProductId", out var pid) && pid.TryGetInt32(out var b) ? b : 0;
                SelectProductById(productId);

                _tQty.Text = GetDecString(item, "Quantity");
                _tPrice.Text = GetDecString(item, "Price");
                var uom = item.TryGetProperty("Uom", out var uo) && uo.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (uo.GetString() ?? "PCS")
                    : "PCS";
                UomListHelper.SelectCodeInCombo(_cmbUom, uom);

                _tSg.Text = GetDecString(item, "SgstPercent");
                _tCg.Text = GetDecString(item, "CgstPercent");
                _tIg.Text = GetDecString(item, "IgstPercent");
                _tInv1.Text = item.TryGetProperty("InvoiceImagePath1", out var i1)
                    && i1.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (i1.GetString() ?? "")
                    : "";
                _tInv2.Text = item.TryGetProperty("InvoiceImagePath2", out var i2)
                    && i2.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (i2.GetString() ?? "")
                    : "";
                _tInv3.Text = item.TryGetProperty("InvoiceImagePath3", out var i3)
                    && i3.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (i3.GetString() ?? "")
                    : "";
                _tBarcode.Text = item.TryGetProperty("Barcode", out var bc) && bc.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (bc.GetString()?.Trim() ?? "")
                    : "";

                // A string StockEntryDate is parsed with invariant culture and falls back to today
                // if blank or unparsable. EntryUtc is consulted only when StockEntryDate is absent
                // or not a string; its parsed value keeps its kind, and only its date part is
                // used.
                if (item.TryGetProperty("StockEntryDate", out var ed) && ed.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var s = ed.GetString();
                    if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dIso))
                        _dtpEntry.Value = dIso.Date;
                    else
                        _dtpEntry.Value = IstTimeHelper.Today;
                }
                else if (item.TryGetProperty("EntryUtc", out var entryUtcEl) && entryUtcEl.ValueKind == System.Text.Json.JsonValueKind.String
                         && DateTime.TryParse(entryUtcEl.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                    _dtpEntry.Value = dt.Date;
                else
                    _dtpEntry.Value = IstTimeHelper.Today;

                // The expiry checkbox is ticked only for a parsable string date; a missing,
                // non-string, blank or bad value leaves it unchecked.
                if (item.TryGetProperty("ExpiryDate", out var expEl) && expEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var s = expEl.GetString();
                    if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    {
                        _dtpExp.Checked = true;
                        _dtpExp.Value = d.Date;
                    }
                    else
                        _dtpExp.Checked = false;
                }
                else
                    _dtpExp.Checked = false;
            }
            finally
            {
                _suppressProductUom = false;
            }
        }

        /// <summary>
        /// Strings are returned unquoted; other kinds return their raw JSON text, so the number
        /// 12.50 becomes "12.50" with no reformatting; a missing property gives "".
        /// </summary>
        private static string GetDecString(System.Text.Json.JsonElement item, string name)
        {
            if (!item.TryGetProperty(name, out var el))
                return "";
            return el.ValueKind != System.Text.Json.JsonValueKind.String ? el.GetRawText() : (el.GetString() ?? "");
        }

        /// <summary>
        /// Checks the inputs in order: product, price, quantity, entry date, then expiry. The first
        /// failure shows a warning and stops without contacting the server.
        /// </summary>
        private async System.Threading.Tasks.Task TrySaveAsync()
        {
            // Applies typed text first, so a product typed but never left still sets the UoM
            // before the DTO reads it.
            EnsureProductSelectedFromText();
            var prod = ResolveProductFromText();
            if (prod == null || prod.ProductId <= 0)
            {
                MessageBox.Show(this, "Select a product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var showPurchasePrice = UiProductStockSettings.ShowPurchasePriceField();
            var priceOptional = UiProductStockSettings.PurchasePriceOptional();
            // A comma becomes a dot before the invariant parse, so "12,5" is read as 12.5.
            var priceRaw = _tPrice.Text.Trim().Replace(',', '.');
            decimal price;
            // A blank price becomes 0 when the field is hidden or optional; otherwise it is an
            // error. A negative or unparsable price is always rejected.
            if (string.IsNullOrWhiteSpace(priceRaw))
            {
                if (!showPurchasePrice || priceOptional)
                    price = 0;
                else
                {
                    MessageBox.Show(this, "Enter a valid purchase price (0 or greater).", Text, MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }
            else if (!decimal.TryParse(priceRaw, System.Globalization.NumberStyles.Any,
                         System.Globalization.CultureInfo.InvariantCulture, out price) || price < 0)
            {
                MessageBox.Show(this, "Enter a valid purchase price (0 or greater).", Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Quantity uses the same comma handling and must be strictly greater than zero, so "0"
            // and "-1" are rejected.
            if (!decimal.TryParse(_tQty.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var qty)
                || qty <= 0)
            {
                MessageBox.Show(this, "Enter a valid quantity greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!_dtpEntry.TryGetDate(out var entryDate))
            {
                MessageBox.Show(this, "Enter a valid stock entry date (dd-MM-yyyy).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Expiry is validated only while its checkbox is ticked; an unticked expiry is sent as
            // null.
            if (_dtpExp.Checked && !_dtpExp.TryGetDate(out _))
            {
                MessageBox.Show(this, "Enter a valid expiry date (dd-MM-yyyy), paste one, or clear the expiry checkbox.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Numbers are sent as invariant strings such as "12.5", blank texts become null, and
            // the UoM falls back to "PCS" when nothing is selected.
            var dto = new
            {
                ProductId = prod.ProductId,
                Price = price.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quantity = qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Uom = _cmbUom.SelectedItem?.ToString() ?? "PCS",
                Barcode = string.IsNullOrWhiteSpace(_tBarcode.Text) ? null : _tBarcode.Text.Trim(),
                StockEntryDate = DatePickerHelper.ToApiDate(_dtpEntry),
                ExpiryDate = DatePickerHelper.ToApiDateOrNull(_dtpExp),
                SgstPercent = string.IsNullOrWhiteSpace(_tSg.Text) ? null : _tSg.Text.Trim(),
                CgstPercent = string.IsNullOrWhiteSpace(_tCg.Text) ? null : _tCg.Text.Trim(),
                IgstPercent = string.IsNullOrWhiteSpace(_tIg.Text) ? null : _tIg.Text.Trim(),
                InvoiceImagePath1 = string.IsNullOrWhiteSpace(_tInv1.Text) ? null : _tInv1.Text.Trim(),
                InvoiceImagePath2 = string.IsNullOrWhiteSpace(_tInv2.Text) ? null : _tInv2.Text.Trim(),
                InvoiceImagePath3 = string.IsNullOrWhiteSpace(_tInv3.Text) ? null : _tInv3.Text.Trim()
            };

            FormBusy.Enter(this, "Saving…");
            try
            {
                _api.SetBearerToken(SessionContext.BearerToken);
                // The verb follows _resolvedEditingId: with a stored id the entry is replaced by
                // PUT, otherwise a new one is created by POST.
                var resp = _resolvedEditingId is { } id
                    ? await _api.PutJsonAsync($"/inventory/product-stock/{id}", dto).ConfigureAwait(true)
                    : await _api.PostJsonAsync("/inventory/product-stock", dto).ConfigureAwait(true);
                // On failure the dialog stays open with the entered values, so the user can
                // correct them and save again.
                if (!resp.Success)
                {
                    MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                FormBusy.Exit(this);
            }
        }
    }
}
