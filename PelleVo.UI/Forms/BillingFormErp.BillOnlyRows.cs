/*
 * Adds bill-only (manual) product rows to the billing grid, manages user-defined extra grid
 * columns, restores held bills from JSON and edits a party's master record. Bill-only rows are
 * recognised only by their Tag being the shared BillOnlyRowTag object; marking a row sets that
 * tag, unlocks its editable cells and sets its price option, and the grid edit handlers then
 * decide what may be edited based on that tag. Custom columns come from BillingCustomColumns. A
 * right-click menu, wired recursively onto the form's controls, adds or hides them, and
 * ApplyCustomColumnsToGrid rebuilds the grid columns to match after each change.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.UI.Helpers;
using PelleVo.Services;
using DrawingFont = System.Drawing.Font;
using DrawingColor = System.Drawing.Color;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Rebuilds a held bill's tab state from its saved JSON payload, falling back to fixed defaults
    /// (for example "Customer", "Cash", "%", "Inclusive", zero amounts) for every missing or null
    /// field.
    /// </summary>
    private BillTabState ParseHoldBillState(JsonElement payload)
    {
        var state = new BillTabState
        {
            SaleType = payload.TryGetPropertyInsensitive("saleType", out var st) ? st.GetString() ?? "Customer" : "Customer",
            PayMode = payload.TryGetPropertyInsensitive("payMode", out var pm) ? pm.GetString() ?? "Cash" : "Cash",
            ModeOfDelivery = payload.TryGetPropertyInsensitive("modeOfDelivery", out var mod) ? mod.GetString() ?? "" : "",
            DiscountMode = payload.TryGetPropertyInsensitive("discountMode", out var dm) ? dm.GetString() ?? "%" : "%",
            Discount = payload.TryGetPropertyInsensitive("discount", out var d) ? ScalarNumber(d) : 0,
            Paid = payload.TryGetPropertyInsensitive("paid", out var paid) ? ScalarNumber(paid) : 0,
            GstCalculationMode = payload.TryGetPropertyInsensitive("gstCalculationMode", out var gm) ? gm.GetString() ?? "Inclusive" : "Inclusive",
            UseIgstOnBill = payload.TryGetPropertyInsensitive("useIgstOnBill", out var igst)
                ? JsonBool(igst, _enableIgstSetting)
                : (_enableIgstSetting),
            InvoiceDate = payload.TryGetProperty("invoiceDate", out var inv) && DateTime.TryParse(inv.GetString(), CultureInfo.InvariantCulture,
                          DateTimeStyles.None, out var invDate)
                              ? invDate.Date : PelleVo.UI.Helpers.IstTimeHelper.Today,
            Remarks = payload.TryGetPropertyInsensitive("remarks", out var rem) ? rem.GetString() ?? "" : ""
        };
        // Ids are resolved against the currently loaded master lists, so an id of 0, a missing id
        // or an id not in the list all leave the party null.
        var customerId = payload.TryGetProperty("customerId", out var cid) ? JsonInt(cid) : 0;
        var dealerId = payload.TryGetProperty("dealerId", out var did) ? JsonInt(did) : 0;
        state.Customer = customerId > 0
            ? _customerAll.FirstOrDefault(x => x.Id == customerId) : null;
        state.Dealer = dealerId > 0
            ? _dealerAll.FirstOrDefault(x => x.Id == dealerId) : null;
        if (payload.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in lines.EnumerateArray())
            {
                // Numeric line fields are kept as text via JsonElement.ToString, so a JSON number
                // 2.5 becomes "2.5" and a JSON string keeps its value; a missing qty becomes "1"
                // and missing tax or rate fields become "0".
                state.Lines.Add(new BillLineState
                {
                    FinishedProductId = l.TryGetProperty("finishedProductId", out var fp) ? JsonInt(fp) : 0,
                    ProductId = l.TryGetProperty("productId", out var pid) ? JsonInt(pid) : 0,
                    ItemCode = l.TryGetProperty("itemCode", out var code) ? code.GetString() ?? "" : "",
                    ProductName = l.TryGetProperty("productName", out var pn) ? pn.GetString() ?? "" : "",
                    HsnCode = l.TryGetProperty("hsnCode", out var h) ? h.GetString() ?? "" : "",
                    Sgst = l.TryGetProperty("sgst", out var s) ? s.ToString() ?? "0" : "0",
                    Cgst = l.TryGetProperty("cgst", out var c) ? c.ToString() ?? "0" : "0",
                    Qty = l.TryGetProperty("qty", out var q) ? q.ToString() ?? "1" : "1",
                    Rate = l.TryGetProperty("rate", out var r) ? r.ToString() ?? "0" : "0"
                });
            }
        }
        return state;
    }

    /// <summary>
    /// Lets the user edit the selected dealer or customer master record in a dialog and saves it
    /// back. Returns true only after the load, the edit and the save all succeed, and false on any
    /// failure or cancel.
    /// </summary>
    private async Task<bool> UpdateSelectedPartyWhatsappNumberAsync()
    {
        var dealerMode = IsDealerMode();
        var party = dealerMode ? _cmbDealer.SelectedItem as PartyItem : _cmbCustomer.SelectedItem as PartyItem;
        if (party == null || party.Id <= 0)
        {
            MessageBox.Show(this, "Please select a valid party first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var entity = dealerMode ? "dealers" : "customers";
        var load = await _api.GetAsync($"/masters/{entity}/{party.Id}").ConfigureAwait(true);
        JsonElement item;
        // The response must contain an "item" object; anything else shows the API message and
        // aborts before the dialog opens.
        if (!load.Success || load.Data is not { } data || !data.TryGetProperty("item", out item) || item.ValueKind != JsonValueKind.Object)
        {
            MessageBox.Show(this, load.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var title = dealerMode ? "Update dealer WhatsApp number" : "Update customer WhatsApp number";
        // The dialog receives the record's raw JSON and returns the edited body that is PUT back
        // as-is; cancelling returns false without calling the API.
        if (!PelleVo.UI.Dialogs.MasterEntityEditDialog.ShowEdit(this, entity, title, item.GetRawText(), out var body))
            return false;

        var save = await _api.PutJsonRawAsync($"/masters/{entity}/{party.Id}", body).ConfigureAwait(true);
        if (!save.Success)
        {
            MessageBox.Show(this, save.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Master lists are reloaded, so the selection is looked up again by Id in the refreshed
        // list instead of reusing the old PartyItem.
        await LoadMasterDataAsync().ConfigureAwait(true);
        if (dealerMode)
            _cmbDealer.SelectedItem = _dealerAll.FirstOrDefault(x => x.Id == party.Id);
        else
            _cmbCustomer.SelectedItem = _customerAll.FirstOrDefault(x => x.Id == party.Id);
        return true;
    }

    /// <summary>
    /// The change event can be raised from a non-UI thread, so the grid update is marshalled with
    /// BeginInvoke; a disposed form is skipped because invoking on it would throw.
    /// </summary>
    private void OnBillingCustomColumnsChanged(object? sender, EventArgs e)
    {
        void Apply()
        {
            ApplyCustomColumnsToGrid();
        }

        if (IsDisposed)
            return;
        if (InvokeRequired)
            BeginInvoke(Apply);
        else
            Apply();
    }

    /// <summary>
    /// Makes the grid's custom columns match the shown set. It removes hidden custom columns,
    /// refreshes the headers of kept ones and inserts missing ones just before the line total
    /// column, in BillingCustomColumns.All order.
    /// </summary>
    private void ApplyCustomColumnsToGrid()
    {
        if (_grid.IsDisposed)
            return;

        EnsureBillingGridColumns();

        var keep = new HashSet<string>(
            BillingCustomColumns.All
                .Where(c => BillingCustomColumns.IsShown(c.Id))
                .Select(c => c.Id),
            StringComparer.Ordinal);

        // Names are copied with ToList before removal because removing columns while enumerating
        // the collection would throw.
        foreach (var name in _grid.Columns.Cast<DataGridViewColumn>()
                     .Where(c => BillingCustomColumns.IsCustom(c.Name) && !keep.Contains(c.Name))
                     .Select(c => c.Name)
                     .ToList())
        {
            _grid.Columns.Remove(name);
        }

        // Example: line total at index 8 and two new columns gives inserts at 8 and 9, pushing
        // line total to 10. Without a line total column they are appended at the end.
        var insertAt = _grid.Columns.Contains(ColLineTotal)
            ? _grid.Columns[ColLineTotal].Index
            : _grid.Columns.Count;

        foreach (var col in BillingCustomColumns.All.Where(c => keep.Contains(c.Id)))
        {
            if (_grid.Columns.Contains(col.Id))
            {
                _grid.Columns[col.Id].HeaderText = col.Label;
                continue;
            }

            _grid.Columns.Insert(insertAt++, new DataGridViewTextBoxColumn
            {
                Name = col.Id,
                HeaderText = col.Label,
                Width = 90,
                MinimumWidth = 48,
                ReadOnly = false
            });
        }
    }

    // ── Add Item & manual line (bill-only rows) ──
    private static bool ShouldSkipBillingColumnContextMenu(Control c) =>
        c is TextBoxBase or ComboBox or NumericUpDown or DateTimePicker or ToolStrip or WebBrowser;

    /// <summary>
    /// The placeholder new row is never treated as bill-only, even if its Tag were set.
    /// </summary>
    private static bool IsBillOnlyRow(DataGridViewRow? row) =>
        row != null && !row.IsNewRow && ReferenceEquals(row.Tag, BillOnlyRowTag);

    /// <summary>
    /// Turns the text typed in the item search box into a manual line with no catalog product.
    /// Partial return mode refuses it with a message; order mode or a disabled setting returns
    /// silently.
    /// </summary>
    private void BeginBillOnlyProduct()
    {
        if (IsPartialReturnMode)
        {
            MessageBox.Show(this, "Partial return only allows lines from the original bill.", "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_allowBillOnlyProducts || _orderMode)
            return;
        var typed = _txtItemSearch.Text.Trim();
        _lstSuggestions.Visible = false;
        SetSuggestionsVisible(false);
        var row = EnsureEditableRow();
        // Zero ids and empty combo fields ensure nothing from a previously selected catalog
        // product remains on a reused row.
        row.Cells[ColFinishedProductId].Value = 0;
        row.Cells[ColProductId].Value = 0;
        row.Cells[ColComboPackId].Value = 0;
        row.Cells[ColComboName].Value = "";
        row.Cells[ColComboBaseQty].Value = "";
        row.Cells[ColItemCode].Value = "";
        row.Cells[ColProductName].Value = typed;
        row.Cells[ColHsn].Value = "";
        row.Cells[ColSgst].Value = "0";
        row.Cells[ColCgst].Value = "0";
        // IGST is only written when that column exists, as the grid may not have it.
        if (_grid.Columns.Contains(ColIgst))
            row.Cells[ColIgst].Value = "0";
        row.Cells[ColQty].Value = "1";
        row.Cells[ColRate].Value = "0";
        // Rate must already hold "0" here because ApplyBillOnlyPriceOptions reads it to build the
        // customer amount option.
        MarkRowAsBillOnly(row, blink: true);
        ApplyBillOnlyPriceOptions(row);
        EnsureOneBlankRow();
        RecalculateSummary();
        _txtItemSearch.Clear();
        _grid.Focus();
        // With a typed name the cursor goes straight to price or qty; with none, the user is put
        // into editing the product name first.
        if (!string.IsNullOrEmpty(typed))
            BeginEditBillOnlyRateOrQty(row);
        else
        {
            _grid.CurrentCell = row.Cells[ColProductName];
            _grid.BeginEdit(true);
        }
    }

    /// <summary>
    /// Prefers the rate cell when the rate column exists and is visible, otherwise edits qty.
    /// </summary>
    private void BeginEditBillOnlyRateOrQty(DataGridViewRow row)
    {
        if (_grid.Columns.Contains(ColRate) && _grid.Columns[ColRate].Visible)
            _grid.CurrentCell = row.Cells[ColRate];
        else
            _grid.CurrentCell = row.Cells[ColQty];
        _grid.BeginEdit(true);
    }

    /// <summary>
    /// Tags the row as bill-only, clears its product ids, recolours it and unlocks its name, qty,
    /// rate, HSN, item code, tax and custom cells. Each fixed column is checked for existence
    /// first.
    /// </summary>
    private void MarkRowAsBillOnly(DataGridViewRow row, bool blink = false)
    {
        row.Tag = BillOnlyRowTag;
        row.Cells[ColFinishedProductId].Value = 0;
        row.Cells[ColProductId].Value = 0;
        row.DefaultCellStyle.BackColor = BillOnlyRowBack;
        row.DefaultCellStyle.SelectionBackColor = BillOnlyRowSel;
        row.DefaultCellStyle.ForeColor = BillOnlyRowFore;
        row.DefaultCellStyle.SelectionForeColor = BillOnlyRowFore;
        if (_grid.Columns.Contains(ColProductName))
            row.Cells[ColProductName].ReadOnly = false;
        if (_grid.Columns.Contains(ColQty))
            row.Cells[ColQty].ReadOnly = false;
        if (_grid.Columns.Contains(ColRate))
            row.Cells[ColRate].ReadOnly = false;
        if (_grid.Columns.Contains(ColHsn))
            row.Cells[ColHsn].ReadOnly = false;
        if (_grid.Columns.Contains(ColItemCode))
            row.Cells[ColItemCode].ReadOnly = false;
        if (_grid.Columns.Contains(ColSgst))
            row.Cells[ColSgst].ReadOnly = false;
        if (_grid.Columns.Contains(ColCgst))
            row.Cells[ColCgst].ReadOnly = false;
        foreach (DataGridViewColumn col in _grid.Columns)
        {
            if (BillingCustomColumns.IsCustom(col.Name))
                row.Cells[col.Index].ReadOnly = false;
        }
        // The blink is started without awaiting so marking returns at once.
        if (blink)
            _ = BlinkBillOnlyRowAsync(row);
    }

    /// <summary>
    /// Flashes the row twice, with 140 ms per colour and about 560 ms in total, ending on the
    /// normal bill-only background. ConfigureAwait(true) keeps each style change on the UI thread.
    /// </summary>
    private async Task BlinkBillOnlyRowAsync(DataGridViewRow row)
    {
        try
        {
            for (var i = 0; i < 2; i++)
            {
                row.DefaultCellStyle.BackColor = BillOnlyRowBlink;
                await Task.Delay(140).ConfigureAwait(true);
                row.DefaultCellStyle.BackColor = BillOnlyRowBack;
                await Task.Delay(140).ConfigureAwait(true);
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Gives a bill-only row a single price option whose amount is the row's current rate, selects
    /// it in the special price combo cell and makes sure the rate column is visible and editable.
    /// </summary>
    private void ApplyBillOnlyPriceOptions(DataGridViewRow row)
    {
        var customerAmt = DecimalCell(row.Cells[ColRate].Value);
        var options = new List<PriceOption>
        {
            // Bill-only product has no pricelist - SP is always the customer/bill amount.
            new(CustomerAmountKey, "Customer amount", customerAmt)
        };
        // The SP cell is only bound when it is a combo cell; other cell types are left untouched.
        if (row.Cells[ColSp] is DataGridViewComboBoxCell cb)
        {
            cb.DisplayMember = nameof(PriceOption.DisplayText);
            cb.ValueMember = nameof(PriceOption.Key);
            cb.DataSource = options;
            row.Cells[ColSp].Value = CustomerAmountKey;
        }
        if (!_grid.Columns.Contains(ColRate))
            return;
        _grid.Columns[ColRate].Visible = true;
        // A rate column narrower than 72 pixels is widened to 80 so the manual price can be typed.
        if (_grid.Columns[ColRate].Width < 72)
            _grid.Columns[ColRate].Width = 80;
        EnsureRateColumnNextToSpecialPrice();
        // Rate must always be editable for bill-only (manual) items even when we
        // re-open the editor after typing the name.
        row.Cells[ColRate].ReadOnly = false;
        SyncRowRateEditable(row);
    }

    /// <summary>
    /// Custom columns are always editable. Bill-only rows allow only their manual fields. Catalog
    /// rows lock the name, and lock the rate unless the selected special price is the customer
    /// amount option.
    /// </summary>
    private void BillingGrid_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        var row = _grid.Rows[e.RowIndex];
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (BillingCustomColumns.IsCustom(column))
            return;
        if (IsBillOnlyRow(row))
        {
            var editableCols = column is ColProductName or ColSgst or ColCgst or ColQty or ColRate or ColItemCode or ColHsn;
            if (!editableCols)
                e.Cancel = true;
            return;
        }
        if (column == ColProductName)
            e.Cancel = true;
        if (column == ColRate && !IsCustomerAmountKey(Convert.ToString(row.Cells[ColSp].Value)))
            e.Cancel = true;
    }

    /// <summary>
    /// After a bill-only cell is edited, a change to rate, qty or a tax field recalculates the
    /// totals, and a finished product name edit moves the editor on.
    /// </summary>
    private void BillingGrid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        var row = _grid.Rows[e.RowIndex];
        if (!IsBillOnlyRow(row))
            return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column is ColRate or ColQty or ColSgst or ColCgst)
            RecalculateSummary();
        if (!string.Equals(column, ColProductName, StringComparison.Ordinal))
            return;
        // Name typed - open editor on the next available column (Price, else Qty).
        BeginInvoke(() =>
        {
            // The row may have been removed before the queued call runs; in that case nothing is
            // done.
            if (row.DataGridView == null || row.Index < 0)
                return;
            ApplyBillOnlyPriceOptions(row);
            BeginEditBillOnlyRateOrQty(row);
        });
    }

    /// <summary>
    /// Walks the whole control tree so right-clicks anywhere on the form surface open the column
    /// menu. Children of skipped controls are still visited.
    /// </summary>
    private void WireBillingColumnContextMenu(Control root)
    {
        if (!ShouldSkipBillingColumnContextMenu(root))
        {
            // Unsubscribing first keeps the handler attached once even if wiring runs again on the
            // same controls.
            root.MouseDown -= BillingSurface_MouseDown;
            root.MouseDown += BillingSurface_MouseDown;
        }
        foreach (Control child in root.Controls)
            WireBillingColumnContextMenu(child);
    }

    /// <summary>
    /// Only right clicks open the menu. On a grid, a hit test supplies the clicked column and
    /// whether it was a header; other controls pass no column.
    /// </summary>
    private void BillingSurface_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;
        if (sender is not Control c)
            return;
        DataGridViewColumn? col = null;
        var onHeader = false;
        if (c is DataGridView dg)
        {
            var hit = dg.HitTest(e.X, e.Y);
            if (hit.ColumnIndex >= 0 && hit.ColumnIndex < dg.Columns.Count)
                col = dg.Columns[hit.ColumnIndex];
            onHeader = hit.Type == DataGridViewHitTestType.ColumnHeader;
        }
        ShowBillingColumnContextMenu(c, e.Location, col, onHeader);
    }

    /// <summary>
    /// Builds a new menu on each right-click. It always offers adding a column, offers removing the
    /// clicked custom column when its header was hit, and lists the other shown custom columns for
    /// removal.
    /// </summary>
    private void ShowBillingColumnContextMenu(Control source, Point clientLocation, DataGridViewColumn? column, bool onHeader)
    {
        var menu = new ContextMenuStrip();
        var addItem = new ToolStripMenuItem("Add column\tCtrl+Shift+C");
        addItem.Click += async (_, _) => await PromptAddCustomColumnAsync().ConfigureAwait(true);
        menu.Items.Add(addItem);

        var customCols = BillingCustomColumns.All
            .Where(c => BillingCustomColumns.IsShown(c.Id))
            .ToList();
        if (onHeader && column != null && BillingCustomColumns.IsCustom(column.Name))
        {
            var colName = column.Name;
            var header = column.HeaderText;
            var removeCustomItem = new ToolStripMenuItem($"Remove \"{header}\" from grid");
            removeCustomItem.Click += async (_, _) =>
            {
                if (MessageBox.Show(this, $"Remove \"{header}\" from the billing grid?", "Billing",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                await BillingCustomColumns.HideFromGridAsync(_api, colName).ConfigureAwait(true);
                ApplyCustomColumnsToGrid();
            };
            menu.Items.Add(removeCustomItem);
        }

        // The clicked custom column already has its own remove entry, so it is left out of the
        // general remove list.
        var clickedCustomId = onHeader && column != null && BillingCustomColumns.IsCustom(column.Name)
            ? column.Name
            : null;
        var otherCustomCols = customCols.Where(c => !string.Equals(c.Id, clickedCustomId, StringComparison.Ordinal)).ToList();
        if (otherCustomCols.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            // One other column gets a direct entry; two or more are grouped under a submenu.
            if (otherCustomCols.Count == 1)
            {
                var only = otherCustomCols[0];
                var removeItem = new ToolStripMenuItem($"Remove column: {only.Label}");
                removeItem.Click += async (_, _) => await RemoveCustomColumnFromGridAsync(only).ConfigureAwait(true);
                menu.Items.Add(removeItem);
            }
            else
            {
                var removeRoot = new ToolStripMenuItem("Remove column");
                foreach (var col in otherCustomCols)
                {
                    var sub = new ToolStripMenuItem(col.Label);
                    // Each submenu handler captures its own loop column, since foreach declares a
                    // fresh variable per iteration.
                    sub.Click += async (_, _) => await RemoveCustomColumnFromGridAsync(col).ConfigureAwait(true);
                    removeRoot.DropDownItems.Add(sub);
                }
                menu.Items.Add(removeRoot);
            }
        }

        menu.Show(source, clientLocation);
    }

    /// <summary>
    /// Asks for confirmation, hides the column through the API, then rebuilds the grid columns; a
    /// null column or blank id does nothing.
    /// </summary>
    private async Task RemoveCustomColumnFromGridAsync(BillingCustomColumn col)
    {
        if (col == null || string.IsNullOrWhiteSpace(col.Id))
            return;
        if (MessageBox.Show(this, $"Remove \"{col.Label}\" from the billing grid?", "Billing",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        await BillingCustomColumns.HideFromGridAsync(_api, col.Id).ConfigureAwait(true);
        ApplyCustomColumnsToGrid();
    }
}
