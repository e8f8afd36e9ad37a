/*
 * Handles cell edits in the billing grid and keeps line totals, stock checks, GST modes and combo
 * packs consistent with them. Validation checks quantity against stock before a Qty edit is
 * accepted. Value-change and live-typing handlers then mirror GST percents, recalculate measure
 * rows and refresh the summary. Two flags, _updatingMeasureRow and _suppressBillOnlyGstMirror,
 * stop these handlers from re-entering while they write cells themselves. Combo pack rows share a
 * combo id and are removed or reduced together, never one member on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.Models;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.Services;

namespace PelleVo.UI.Forms
{
    public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
    {
        /// <summary>
        /// Runs before a cell edit is committed and only checks the Qty column. Setting e.Cancel
        /// keeps the user in the cell with the rejected value.
        /// </summary>
        private void OnGridCellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (!string.Equals(_grid.Columns[e.ColumnIndex].Name, ColQty, StringComparison.Ordinal))
                return;
            var row = _grid.Rows[e.RowIndex];
            if (row.IsNewRow)
                return;

            // Missing or non-numeric ids become 0, which means "no product" for the checks below.
            int fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fi) ? fi : 0;
            int pid = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var ri) ? ri : 0;
            // A combo header row has its whole set of parts checked against stock at the entered
            // combo quantity, instead of a single product.
            if (IsComboHeaderRow(row))
            {
                var comboQty = DecimalCell(e.FormattedValue);
                if (comboQty <= 0)
                    return;
                if (!TryValidateComboPartsStock(ComboParts(row), comboQty, row, out var comboMsg))
                {
                    MessageBox.Show(this, comboMsg, "Not enough stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
                return;
            }
            // Rows with neither id, such as free-text lines, are not stock-checked.
            if (fp <= 0 && pid <= 0)
                return;
            decimal qty = DecimalCell(e.FormattedValue);
            if (qty <= 0)
                return;
            // A positive ProductId takes precedence. Otherwise the match is a finished product
            // whose ProductId is 0, so a finished product is not confused with a row that also
            // carries a product id.
            var product = _productAll.FirstOrDefault(x =>
                pid > 0 ? x.ProductId == pid : x.FinishedProductId == fp && x.ProductId == 0);
            if (product == null)
                return;
            if (!TryValidateProductStockIfEnforced(product, qty, out var msg))
            {
                // The dialog is started without awaiting, so the cancel takes effect at once while
                // the message and any stock-receive flow run afterwards.
                _ = ShowInsufficientStockAsync(product, msg);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Reacts to a committed cell value and cascades the change to dependent cells, and then to
        /// the summary and the catalog cart counts.
        /// </summary>
        private void OnGridCellValueChanged(int rowIndex, int columnIndex)
        {
            // Measure-row recalculation writes Qty, rate and similar cells itself, so the handler
            // ignores those writes rather than recalculating from half-updated values.
            if (_updatingMeasureRow)
                return;
            if (rowIndex < 0 || columnIndex < 0 || rowIndex >= _grid.Rows.Count)
                return;
            var row = _grid.Rows[rowIndex];
            var colName = _grid.Columns[columnIndex].Name;
            // In partial return mode the cell Tag of the product column carries the original
            // invoice line id. That id looks up the most that line may still return. For example,
            // with 3 allowed, an entry of 3.5 is set back to "3" and -1 becomes "0". The 0.0001
            // margin stops rounding noise from triggering the clamp.
            if (colName == ColQty && IsPartialReturnMode)
            {
                var tag = row.Cells[ColProductId].Tag;
                if (tag is int invoiceLineId && _returnMaxQtyByInvoiceLineId.TryGetValue(invoiceLineId, out var maxAllowed))
                {
                    var enteredQty = DecimalCell(row.Cells[ColQty].Value);
                    if (enteredQty > maxAllowed + 0.0001m)
                        row.Cells[ColQty].Value = maxAllowed.ToString("0.####", CultureInfo.InvariantCulture);
                    else if (enteredQty < 0)
                        row.Cells[ColQty].Value = "0";
                }
            }

            // Choosing a price option copies its price into Rate, and into the per-sell-unit price
            // on measure rows. The customer-amount option is the exception: its price is not
            // copied, so the rate the user typed stays in place.
            if (colName == ColSp)
            {
                var selectedKey = Convert.ToString(row.Cells[ColSp].Value) ?? string.Empty;
                if (row.Cells[ColSp] is DataGridViewComboBoxCell cb &&
                    cb.DataSource is IEnumerable<PriceOption> options)
                {
                    var selected = options.FirstOrDefault(x =>
                        string.Equals(x.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
                    if (selected != null)
                    {
                        if (!IsCustomerAmountKey(selected.Key))
                        {
                            row.Cells[ColRate].Value = selected.Price.ToString("0.####", CultureInfo.InvariantCulture);
                            if (IsMeasureRow(row))
                                row.Cells[ColPricePerSellUom].Value = selected.Price.ToString("0.####", CultureInfo.InvariantCulture);
                        }
                    }
                }
                // Runs even when no option matched, so Rate's read-only state always follows the
                // current key.
                SyncRowRateEditable(row);
            }

            // Measure, unit and price changes recompute the row from the measure. A Qty change on
            // a measure row works backwards from the quantity instead.
            var recalc = colName is ColMeasure or ColMeasureUnit or ColSp;
            if (recalc)
                RecalculateMeasureRow(row);
            else if (colName == ColQty && IsMeasureRow(row))
                RecalculateMeasureRowFromQty(row);

            // The suppress flag is true while MirrorBillOnlyGstPercents writes the partner cell,
            // so that write does not mirror straight back.
            if (!_suppressBillOnlyGstMirror && IsBillOnlyRow(row) && colName is ColSgst or ColCgst)
                MirrorBillOnlyGstPercents(row, colName);

            if (colName is ColQty or ColMeasure or ColMeasureUnit or ColSgst or ColCgst or ColIgst or ColProductName or ColSp or ColRate)
            {
                RecalculateSummary();
                if (colName == ColQty && _categoryCatalog.Visible)
                    _categoryCatalog.RefreshCartQuantities();
            }
        }

        /// <summary>
        /// For bill-only rows SGST and CGST are kept equal and IGST is derived from them. Editing
        /// SGST to 9 sets CGST to "9" and then recomputes IGST from the pair.
        /// </summary>
        private void MirrorBillOnlyGstPercents(DataGridViewRow row, string changedColumn)
        {
            if (!IsBillOnlyRow(row))
                return;

            // Writing the partner cell raises another value change. The flag blocks the mirror
            // from re-entering, and finally clears it even if a write throws.
            _suppressBillOnlyGstMirror = true;
            try
            {
                var sgst = DecimalCell(row.Cells[changedColumn].Value);
                // Negative percents are stored as 0 in the partner cell.
                if (sgst < 0)
                    sgst = 0;
                var sgstText = sgst.ToString("0.####", CultureInfo.InvariantCulture);
                if (string.Equals(changedColumn, ColSgst, StringComparison.Ordinal) &&
                    _grid.Columns.Contains(ColCgst))
                    row.Cells[ColCgst].Value = sgstText;
                else if (string.Equals(changedColumn, ColCgst, StringComparison.Ordinal) &&
                         _grid.Columns.Contains(ColSgst))
                    row.Cells[ColSgst].Value = sgstText;

                // IGST is read back from both cells after the write, so it reflects the pair as
                // now stored.
                if (_grid.Columns.Contains(ColIgst))
                {
                    var s = DecimalCell(row.Cells[ColSgst].Value);
                    var c = DecimalCell(row.Cells[ColCgst].Value);
                    row.Cells[ColIgst].Value = GstPercentHelper.DeriveIgstPercent(s, c)
                        .ToString("0.##", CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _suppressBillOnlyGstMirror = false;
            }
        }

        /// <summary>
        /// The grid reuses the same TextBox editing control across cells. Unsubscribing before
        /// subscribing keeps exactly one TextChanged handler attached however often editing starts.
        /// </summary>
        private void BillingGrid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is not TextBox tb)
                return;
            tb.TextChanged -= BillingGridEditingTextChanged;
            tb.TextChanged += BillingGridEditingTextChanged;
        }

        /// <summary>
        /// Pushes each keystroke into the cell value so totals and measure rows update while the
        /// user is still typing, not only when the edit is committed.
        /// </summary>
        private void BillingGridEditingTextChanged(object? sender, EventArgs e)
        {
            if (_grid.CurrentCell == null || sender is not TextBox tb)
                return;
            var colName = _grid.Columns[_grid.CurrentCell.ColumnIndex].Name;
            // Only these columns, plus user-defined custom columns, are copied live. Other columns
            // wait for the normal commit.
            var editableHotFields = colName is ColRate or ColItemCode or ColQty or ColMeasure or ColHsn or ColSgst or ColCgst or ColProductName;
            if (!editableHotFields && !BillingCustomColumns.IsCustom(colName))
                return;
            var row = _grid.CurrentCell.OwningRow;
            if (row == null || row.IsNewRow)
                return;
            _grid.CurrentCell.Value = tb.Text;
            if (IsBillOnlyRow(row) && colName is ColSgst or ColCgst)
            {
                if (!_suppressBillOnlyGstMirror)
                    MirrorBillOnlyGstPercents(row, colName);
            }

            // Skipped while a measure recalculation is already writing cells, which would
            // otherwise recurse through this handler.
            if (!_updatingMeasureRow && IsMeasureRow(row))
            {
                if (string.Equals(colName, ColMeasure, StringComparison.Ordinal))
                    RecalculateMeasureRow(row);
                else if (string.Equals(colName, ColQty, StringComparison.Ordinal))
                    RecalculateMeasureRowFromQty(row);
            }

            if (colName is ColRate or ColQty or ColMeasure or ColSgst or ColCgst)
                RecalculateSummary();
        }

        /// <summary>
        /// A null StockQty means stock is not tracked for the product, so any quantity passes. The
        /// tiny epsilon lets a request equal to the available stock pass despite decimal noise.
        /// </summary>
        private static bool TryValidateProductStock(ProductItem product, decimal requestedQty, out string message)
        {
            message = "";
            if (product.StockQty == null)
                return true;
            var available = product.StockQty.GetValueOrDefault();
            const decimal eps = 0.000000001m;
            if (requestedQty <= available + eps)
                return true;
            message = BuildInsufficientStockMessage(
                product.ItemCode,
                product.ProductName,
                available,
                requestedQty);
            return false;
        }

        /// <summary>
        /// Stock is only enforced on the bill when _enforceStockOnBill is set. Otherwise every
        /// quantity is accepted and the message stays empty.
        /// </summary>
        private bool TryValidateProductStockIfEnforced(ProductItem product, decimal requestedQty, out string message)
        {
            message = "";
            if (!_enforceStockOnBill)
                return true;
            return TryValidateProductStock(product, requestedQty, out message);
        }

        private static string BuildInsufficientStockMessage(
            string? itemCode,
            string? productName,
            decimal available,
            decimal requested)
        {
            var code = (itemCode ?? "").Trim();
            var name = (productName ?? "").Trim();
            // The label falls back from "name (code)" to name alone, then code alone, then "this
            // product". For example, a blank name with code "A12" gives "A12".
            var productLabel = name.Length > 0 && code.Length > 0
                ? $"{name} ({code})"
                : name.Length > 0
                    ? name
                    : code.Length > 0
                        ? code
                        : "this product";
            return "Not enough stock for " + productLabel + "." + Environment.NewLine +
                   "Available stock: " + FormatStockQty(available) + Environment.NewLine +
                   "Quantity you entered: " + FormatStockQty(requested);
        }

        private static string FormatStockQty(decimal qty) =>
            qty.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Offers to receive stock only for plain products (ProductId &gt; 0, no finished-product
        /// id) when the user can write the stock entry screen. Everyone else gets a plain warning.
        /// </summary>
        private async Task ShowInsufficientStockAsync(ProductItem product, string message)
        {
            var canAddStock = product != null &&
                              product.ProductId > 0 &&
                              product.FinishedProductId <= 0 &&
                              ScreenPermissionHelper.CanWriteScreen("PRODUCT_STOCK_ENTRY");

            if (!canAddStock || product == null)
            {
                MessageBox.Show(this, message, "Not enough stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var answer = MessageBox.Show(
                this,
                message + Environment.NewLine + Environment.NewLine + "Add stock for this organic product?",
                "Not enough stock",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
                return;

            // A false result from the receive dialog ends the flow without reloading.
            if (!ProductStockReceiveDialog.ShowReceive(this, _api, product.ProductId))
                return;

            // After stock is received, products are reloaded on the UI context, then the catalog
            // and suggestions are refreshed so the new stock figures show.
            await ReloadOrganicProductsAsync().ConfigureAwait(true);
            ApplyCategoryCatalogUi();
            RefreshSuggestions();
        }

        /// <summary>
        /// Amounts below 0.00005 in size print as "0.00" with no sign. Otherwise the sign is always
        /// shown, for example 12.5 gives "+12.50" and -3 gives "-3.00".
        /// </summary>
        private static string FormatSignedAmount(decimal amount)
        {
            if (Math.Abs(amount) < 0.00005m)
                return "0.00";
            var s = Math.Abs(amount).ToString("0.00", CultureInfo.InvariantCulture);
            return amount > 0 ? "+" + s : "-" + s;
        }

        private void GstMode_CheckedChanged(object? sender, EventArgs e)
        {
            // Each change raises the event for the button turned off and the one turned on; only
            // the one turned on acts.
            if (sender is RadioButton { Checked: false })
                return;
            ApplyGstTaxVisibility();
            RecalculateSummary();
        }

        /// <summary>
        /// A disabled GST setting forces WithoutGst whatever the radios show. If neither Without
        /// nor Exclusive is checked, the result falls through to Inclusive.
        /// </summary>
        private GstCalculationMode GetGstCalculationMode()
        {
            if (!_enableGstSetting || _rbGstWithout.Checked)
                return GstCalculationMode.WithoutGst;
            if (_rbGstExclusive.Checked)
                return GstCalculationMode.Exclusive;
            return GstCalculationMode.Inclusive;
        }

        /// <summary>
        /// Unknown or empty text is resolved by GstCalculationHelper.Parse. With GST disabled, the
        /// result is overridden to WithoutGst, and exactly one radio ends up checked.
        /// </summary>
        private void SetGstCalculationMode(string? mode)
        {
            var parsed = GstCalculationHelper.Parse(mode);
            if (!_enableGstSetting)
                parsed = GstCalculationMode.WithoutGst;
            _rbGstInclusive.Checked = parsed == GstCalculationMode.Inclusive;
            _rbGstExclusive.Checked = parsed == GstCalculationMode.Exclusive;
            _rbGstWithout.Checked = parsed == GstCalculationMode.WithoutGst;
        }

        /// <summary>
        /// When GST is enabled but no radio is checked yet, the configured default mode is applied.
        /// With GST disabled, the radios are greyed out and set to WithoutGst.
        /// </summary>
        private void ApplyGstModeUiFromSettings()
        {
            var on = _enableGstSetting;
            _rbGstInclusive.Enabled = on;
            _rbGstExclusive.Enabled = on;
            _rbGstWithout.Enabled = on;
            if (!on)
                SetGstCalculationMode(GstCalculationHelper.ToApiValue(GstCalculationMode.WithoutGst));
            else if (!_rbGstInclusive.Checked && !_rbGstExclusive.Checked && !_rbGstWithout.Checked)
                SetGstCalculationMode(_defaultGstCalculationMode);
            ApplyGstTaxVisibility();
        }

        private static bool IsCustomerAmountKey(string? key) =>
            string.Equals(key, CustomerAmountKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any existing customer-amount entry is removed first, so repeated calls never add
        /// duplicates. When customer amounts are not allowed, the list is left without one.
        /// </summary>
        private void AppendCustomerAmountOption(List<PriceOption> options, decimal amount = 0m)
        {
            options.RemoveAll(x => IsCustomerAmountKey(x.Key));
            if (!_allowCustomerAmount)
                return;
            options.Add(new PriceOption(CustomerAmountKey, "Customer amount", amount));
        }

        /// <summary>
        /// Rate is shown when customer amounts are allowed or any bill-only row exists. A visible
        /// column narrower than 72 is widened to 80. Per-row read-only state is then resynced.
        /// </summary>
        private void ApplyRateColumnVisibility()
        {
            if (!_grid.Columns.Contains(ColRate))
                return;
            var col = _grid.Columns[ColRate];
            col.HeaderText = "Rate";
            col.Visible = _allowCustomerAmount || GridHasBillOnlyRow();
            col.ReadOnly = false;
            if (col.Visible && col.Width < 72)
                col.Width = 80;
            EnsureRateColumnNextToSpecialPrice();
            foreach (DataGridViewRow row in _grid.Rows)
                SyncRowRateEditable(row);
        }

        private bool GridHasBillOnlyRow()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (!row.IsNewRow && IsBillOnlyRow(row))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves Rate to the display slot right after the special-price column, clamped to the last
        /// index. Any exception from the reorder is ignored and the order stays as it was.
        /// </summary>
        private void EnsureRateColumnNextToSpecialPrice()
        {
            if (!_grid.Columns.Contains(ColRate) || !_grid.Columns.Contains(ColSp))
                return;
            var rateCol = _grid.Columns[ColRate];
            if (!rateCol.Visible)
                return;
            var spCol = _grid.Columns[ColSp];
            if (!spCol.Visible)
                return;
            try { rateCol.DisplayIndex = Math.Min(spCol.DisplayIndex + 1, _grid.Columns.Count - 1); }
            catch { }
        }

        /// <summary>
        /// Any open edit is ended first, so the typed value is committed before the row is removed.
        /// </summary>
        private void TryDeleteGridRow(DataGridViewRow row)
        {
            if (row.IsNewRow || row.DataGridView != _grid)
                return;
            if (_grid.IsCurrentCellInEditMode)
                _grid.EndEdit();

            int fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fi) ? fi : 0;
            int pid = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var ri) ? ri : 0;
            var comboId = RowComboPackId(row);
            // A product row inside a combo cannot be removed alone. Answering Yes removes every
            // row of that combo, and No leaves the bill unchanged.
            if (comboId > 0 && (fp > 0 || pid > 0))
            {
                var productName = Convert.ToString(row.Cells[ColProductName].Value)?.Trim() ?? "";
                if (productName.Length == 0)
                    productName = "This product";
                var comboName = RowComboName(row);
                var pick = MessageBox.Show(
                    this,
                    productName + " is part of combo (" + comboName + "). This product alone can't be deleted. If you want, you can remove the combo itself from the bill.",
                    "Part of a combo",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (pick != DialogResult.Yes)
                    return;
                RemoveComboRows(comboId);
            }
            else
            {
                _grid.Rows.Remove(row);
            }

            // Keeps a blank entry row after deletion, then refreshes totals and catalog cart
            // counts.
            EnsureOneBlankRow();
            RecalculateSummary();
            if (_categoryCatalog.Visible)
                _categoryCatalog.RefreshCartQuantities();
        }

        /// <summary>
        /// Walks backwards so removing a row does not shift the indexes still to be visited.
        /// </summary>
        private void RemoveComboRows(int comboId)
        {
            for (var i = _grid.Rows.Count - 1; i >= 0; i--)
            {
                var row = _grid.Rows[i];
                if (!row.IsNewRow && RowComboPackId(row) == comboId)
                    _grid.Rows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns 0 when the column is absent or the value is not an integer, which callers treat
        /// as "not in a combo".
        /// </summary>
        private int RowComboPackId(DataGridViewRow row)
        {
            if (!_grid.Columns.Contains(ColComboPackId))
                return 0;
            return int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var v) ? v : 0;
        }

        private string RowComboName(DataGridViewRow row)
        {
            if (_grid.Columns.Contains(ColComboName))
            {
                var stored = Convert.ToString(row.Cells[ColComboName].Value)?.Trim() ?? "";
                if (stored.Length > 0)
                    return stored;
            }
            return ComboDisplayName(RowComboPackId(row));
        }

        /// <summary>
        /// The combo header is the catalog item with the combo id and neither a finished-product id
        /// nor a product id. Its trimmed name is used, or "combo" when none is found.
        /// </summary>
        private string ComboDisplayName(int comboId)
        {
            if (comboId <= 0)
                return "combo";
            var header = _productAll.FirstOrDefault(x =>
                x.ComboPackId == comboId && x.FinishedProductId <= 0 && x.ProductId <= 0);
            var name = header?.ProductName?.Trim() ?? "";
            return name.Length > 0 ? name : "combo";
        }

        /// <summary>
        /// Finds how much of this product one combo set contains. A "Finished" line is matched on
        /// the finished-product id and any other kind on the product id. Without a match, the
        /// current line quantity is used, or 1 if that is not positive.
        /// </summary>
        private decimal ResolveComboBaseQty(int comboId, int productId, int finishedProductId, decimal lineQty)
        {
            if (comboId <= 0)
                return 0;
            var header = _productAll.FirstOrDefault(x =>
                x.ComboPackId == comboId && x.FinishedProductId <= 0 && x.ProductId <= 0);
            if (header?.ComboLines != null)
            {
                foreach (var line in header.ComboLines)
                {
                    var kindMatch = string.Equals(line.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase)
                        ? finishedProductId == line.ProductId
                        : productId == line.ProductId;
                    if (kindMatch && line.Qty > 0)
                        return line.Qty;
                }
            }
            return lineQty > 0 ? lineQty : 1m;
        }

        /// <summary>
        /// Prefers the stored per-set quantity. Otherwise the row's own Qty is used, then 1.
        /// </summary>
        private decimal RowComboBaseQty(DataGridViewRow row)
        {
            if (_grid.Columns.Contains(ColComboBaseQty))
            {
                var baseQty = DecimalCell(row.Cells[ColComboBaseQty].Value);
                if (baseQty > 0)
                    return baseQty;
            }
            var qty = _grid.Columns.Contains(ColQty) ? DecimalCell(row.Cells[ColQty].Value) : 0m;
            return qty > 0 ? qty : 1m;
        }

        /// <summary>
        /// Derives the set count from the first row of the combo only, as Qty divided by base
        /// quantity, rounded away from zero and floored at 1. For example, Qty 5 and base 2 give
        /// 2.5, which becomes 3 sets, and Qty 1 with base 2 gives 1. A non-positive Qty gives 0.
        /// </summary>
        private decimal ComboSetCount(int comboId)
        {
            if (comboId <= 0)
                return 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow || RowComboPackId(row) != comboId)
                    continue;
                var qty = DecimalCell(row.Cells[ColQty].Value);
                if (qty <= 0)
                    return 0;
                var baseQty = RowComboBaseQty(row);
                if (baseQty <= 0)
                    baseQty = 1m;
                var sets = Math.Round(qty / baseQty, 0, MidpointRounding.AwayFromZero);
                return sets < 1m ? 1m : sets;
            }
            return 0m;
        }

        private void RemoveOneComboSet(int comboId)
        {
            if (comboId <= 0)
                return;

            // With one set or fewer left, reducing means removing the whole combo, which needs
            // confirmation.
            if (ComboSetCount(comboId) <= 1m)
            {
                var comboName = ComboDisplayName(comboId);
                var confirm = MessageBox.Show(
                    this,
                    "Remove " + comboName + " from this bill?",
                    "Combo pack",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                    return;
                RemoveComboRows(comboId);
                EnsureOneBlankRow();
                RecalculateSummary();
                if (_categoryCatalog.Visible)
                    _categoryCatalog.RefreshCartQuantities();
                return;
            }

            // Each member row drops by its own per-set quantity but never below one set. For
            // example, Qty 6 with base 2 becomes 4.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow || RowComboPackId(row) != comboId)
                    continue;
                var baseQty = RowComboBaseQty(row);
                var newQty = DecimalCell(row.Cells[ColQty].Value) - baseQty;
                if (newQty < baseQty)
                    newQty = baseQty;
                row.Cells[ColQty].Value = newQty.ToString("0.##", CultureInfo.InvariantCulture);
            }
            RecalculateSummary();
            if (_categoryCatalog.Visible)
                _categoryCatalog.RefreshCartQuantities();
        }

        /// <summary>
        /// Stores each combo row's per-set quantity in its hidden column, so later set counts and
        /// reductions do not depend on the current Qty.
        /// </summary>
        private void FillComboBaseQtys()
        {
            if (!_grid.Columns.Contains(ColComboBaseQty))
                return;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow)
                    continue;
                var comboId = RowComboPackId(row);
                if (comboId <= 0)
                    continue;
                var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fi) ? fi : 0;
                var pid = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var ri) ? ri : 0;
                var lineQty = DecimalCell(row.Cells[ColQty].Value);
                var baseQty = ResolveComboBaseQty(comboId, pid, fp, lineQty);
                if (baseQty > 0)
                    row.Cells[ColComboBaseQty].Value = baseQty.ToString("0.####", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Clears the read-only flag on the Qty cell of every non-new row, combo rows included.
        /// </summary>
        private void ApplyComboQtyLocks()
        {
            if (!_grid.Columns.Contains(ColQty))
                return;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (!row.IsNewRow)
                    row.Cells[ColQty].ReadOnly = false;
            }
        }

        /// <summary>
        /// Only blank names or the generic "combo" placeholder are replaced with the catalog's
        /// combo name. Names that are already specific are kept.
        /// </summary>
        private void FillMissingComboNames()
        {
            if (!_grid.Columns.Contains(ColComboName))
                return;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow)
                    continue;
                var comboId = RowComboPackId(row);
                if (comboId <= 0)
                    continue;
                var name = Convert.ToString(row.Cells[ColComboName].Value)?.Trim() ?? "";
                if (name.Length > 0 && !string.Equals(name, "combo", StringComparison.OrdinalIgnoreCase))
                    continue;
                row.Cells[ColComboName].Value = ComboDisplayName(comboId);
            }
        }

        private void OnBillingGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
                return;
            var row = _grid.Rows[e.RowIndex];
            if (row.IsNewRow)
                return;
            if (e.CellStyle == null)
                return;
            // Bill-only styling wins over combo styling for rows that are both.
            if (IsBillOnlyRow(row))
            {
                e.CellStyle.BackColor = BillOnlyRowBack;
                e.CellStyle.SelectionBackColor = BillOnlyRowSel;
                e.CellStyle.ForeColor = BillOnlyRowFore;
                e.CellStyle.SelectionForeColor = BillOnlyRowFore;
                return;
            }
            if (RowComboPackId(row) <= 0)
                return;
            e.CellStyle.BackColor = ComboHeaderBackColor;
            e.CellStyle.SelectionBackColor = ControlPaint.Dark(ComboHeaderBackColor, 0.08f);
        }

        private void ApplyLineTotalColumnVisibility()
        {
            if (!_grid.Columns.Contains(ColLineTotal))
                return;
            var col = _grid.Columns[ColLineTotal];
            col.HeaderText = ColLineTotal;
            col.ReadOnly = true;
            col.Visible = _showLineTotal;
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Uses the same equal-value guard as SetCellTextIfChanged, so recalculating totals does
        /// not raise needless value changes.
        /// </summary>
        private void SetLineTotalCell(DataGridViewRow row, string text)
        {
            if (!_grid.Columns.Contains(ColLineTotal))
                return;
            if (string.Equals(Convert.ToString(row.Cells[ColLineTotal].Value) ?? "", text, StringComparison.Ordinal))
                return;
            row.Cells[ColLineTotal].Value = text;
        }

        /// <summary>
        /// Writes the text only when it differs. Mono's grid raises CellValueChanged even for an
        /// equal value, and that event runs RecalculateSummary, which writes these cells.
        /// </summary>
        private static void SetCellTextIfChanged(DataGridViewCell cell, string text)
        {
            if (!string.Equals(Convert.ToString(cell.Value) ?? "", text, StringComparison.Ordinal))
                cell.Value = text;
        }

        /// <summary>
        /// Rate can be typed only on bill-only rows or when the special-price key is the
        /// customer-amount option. Otherwise it stays read-only and follows the chosen price.
        /// </summary>
        private void SyncRowRateEditable(DataGridViewRow row)
        {
            var cell = row.Cells[ColRate];
            if (cell == null)
                return;
            var spKey = Convert.ToString(row.Cells[ColSp].Value) ?? string.Empty;
            cell.ReadOnly = !IsBillOnlyRow(row) && !IsCustomerAmountKey(spKey);
        }
    }
}
