/*
 * Adds catalog products and combo packs to the billing grid, and rebuilds saved combo component
 * rows into single combo header rows. A product that already has a matching row, with the same
 * combo pack id and product id, gets its quantity increased instead of a second row. A new product
 * goes into the first blank row, and a fresh blank row is then kept available for the next entry.
 * Price choices for a row come from the pricing endpoint and are bound to the row's special-price
 * combo cell. The rate already on a row is preserved whenever it is positive. Every successful add
 * ends with a summary recalculation.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZXing;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    private async Task AddComboPackRowAsync(ProductItem p)
    {
        // A pack with no component lines is refused, because a header row needs at least one part
        // to describe and value.
        var parts = CopyComboParts(p.ComboLines ?? Array.Empty<ComboLineItem>());
        if (parts.Count == 0)
        {
            MessageBox.Show(this, "This combo pack has no products.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            FocusProductSearch();
            return;
        }

        // Only one header row per pack id is kept, so a repeated add increases that row's set
        // count instead of adding a second header.
        DataGridViewRow? existingRow = null;
        foreach (DataGridViewRow gridRow in _grid.Rows)
        {
            if (IsComboHeaderRow(gridRow) && RowComboPackId(gridRow) == p.ComboPackId)
            {
                existingRow = gridRow;
                break;
            }
        }

        // An existing header keeps the parts stored on it rather than the catalog's current list.
        // The header quantity is a count of sets, so each add raises it by exactly one: a header
        // at 2 is checked for 3 sets.
        var selectedParts = existingRow != null ? ComboParts(existingRow) : parts;
        var nextChildQty = (existingRow == null ? 0m : DecimalCell(existingRow.Cells[ColQty].Value)) + 1m;
        // The stock check runs for the whole new set count across every part, before any cell
        // changes, so a refused add leaves the grid untouched.
        if (!TryValidateComboPartsStock(selectedParts, nextChildQty, existingRow, out var stockMsg))
        {
            MessageBox.Show(this, stockMsg, "Not enough stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            FocusProductSearch();
            return;
        }

        if (existingRow != null)
        {
            // Only the set count changes here; the parts and prices stored on the header stay as
            // they were.
            existingRow.Cells[ColQty].Value = nextChildQty.ToString("0.##", CultureInfo.InvariantCulture);
            RecalculateSummary();
            if (_categoryCatalog.Visible)
                _categoryCatalog.RefreshCartQuantities();
            FocusProductSearch();
            return;
        }

        var row = EnsureEditableRow();
        var name = string.IsNullOrWhiteSpace(p.ProductName) ? "Combo pack" : p.ProductName;
        // A new header always starts at one set.
        FillComboHeaderRow(row, p.ComboPackId, name, parts, 1m);
        EnsureOneBlankRow();
        RecalculateSummary();
        if (_categoryCatalog.Visible)
            _categoryCatalog.RefreshCartQuantities();
        FocusProductSearch();
        // Everything above runs synchronously, so this await adds no delay.
        await Task.CompletedTask.ConfigureAwait(true);
    }

    private List<ComboLineItem> PartsFromSavedRows(IReadOnlyList<DataGridViewRow> rows)
    {
        // Rebuilds combo parts purely from component rows when no catalog definition is available,
        // taking prices and tax rates from what was billed.
        var parts = new List<ComboLineItem>();
        foreach (var row in rows)
        {
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid)
                ? fid
                : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid)
                ? rid
                : 0;
            var isFinished = finishedId > 0;
            // A finished-product id takes precedence over a resale id. Rows with neither id are
            // skipped.
            var pid = isFinished ? finishedId : resaleId;
            if (pid <= 0)
                continue;

            var qty = DecimalCell(row.Cells[ColQty].Value);
            // The per-set quantity comes from the stored base quantity. When that is missing it
            // falls back to the row's own quantity, then to 1. A row with quantity 6 and no base
            // therefore becomes a part of 6 per set, which makes the set count 1.
            var comboBaseQty = RowComboBaseQty(row);
            if (comboBaseQty <= 0)
                comboBaseQty = qty > 0 ? qty : 1m;

            var rate = DecimalCell(row.Cells[ColRate].Value);
            var sgst = DecimalCell(row.Cells[ColSgst].Value);
            var cgst = DecimalCell(row.Cells[ColCgst].Value);
            parts.Add(new ComboLineItem
            {
                ProductKind = isFinished ? "Finished" : "Organic",
                ProductId = pid,
                ItemCode = Convert.ToString(row.Cells[ColItemCode].Value) ?? "",
                ProductName = Convert.ToString(row.Cells[ColProductName].Value) ?? "",
                Qty = comboBaseQty,
                UnitPrice = rate,
                ActualPrice = rate,
                SgstPercent = sgst,
                CgstPercent = cgst,
                IgstPercent = GstPercentHelper.DeriveIgstPercent(sgst, cgst)
            });
        }

        return parts;
    }

    /// <summary>
    /// Derives how many sets a group of component rows represents from the first part, in part
    /// order, that has a positive quantity and a matching row. Later parts are not consulted.
    /// </summary>
    private decimal SetsFromComponentRows(IReadOnlyList<DataGridViewRow> rows, IReadOnlyList<ComboLineItem> parts)
    {
        foreach (var part in parts)
        {
            if (part.Qty <= 0) continue;
            var isFinished = string.Equals(part.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
                var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
                // A finished part matches only rows without a resale id, so a row carrying both
                // ids is treated as resale.
                var match = isFinished
                    ? finishedId == part.ProductId && resaleId == 0
                    : resaleId == part.ProductId;
                if (!match)
                    continue;
                var qty = DecimalCell(row.Cells[ColQty].Value);
                // The set count is the row quantity divided by the per-set quantity, rounded half
                // away from zero and at least 1. For example, 7 billed with 2 per set gives 3.5,
                // which becomes 4; 1 with 3 per set gives 0, which is raised to 1.
                return Math.Max(1m, Math.Round(qty / part.Qty, 0, MidpointRounding.AwayFromZero));
            }
        }

        // When no part matches any row, the group counts as one set.
        return 1m;
    }

    /// <summary>
    /// Merges the catalog's part list with what was actually billed. Rate and tax percentages come
    /// from the matching row; the catalog supplies the structure, names and actual price.
    /// </summary>
    private List<ComboLineItem> BilledComboParts(IReadOnlyList<DataGridViewRow> rows, IReadOnlyList<ComboLineItem> catalogParts)
    {
        var parts = new List<ComboLineItem>();
        foreach (var part in catalogParts)
        {
            var isFinished = string.Equals(part.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
            DataGridViewRow? match = null;
            foreach (var row in rows)
            {
                var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
                var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
                var isMatch = isFinished
                    ? finishedId == part.ProductId && resaleId == 0
                    : resaleId == part.ProductId;
                if (!isMatch)
                    continue;
                match = row;
                break;
            }

            // A catalog part with no matching row is still included, priced from the catalog. The
            // header therefore always lists every catalog part.
            var rate = match == null ? part.UnitPrice : DecimalCell(match.Cells[ColRate].Value);
            var sgst = match == null ? part.SgstPercent : DecimalCell(match.Cells[ColSgst].Value);
            var cgst = match == null ? part.CgstPercent : DecimalCell(match.Cells[ColCgst].Value);
            parts.Add(new ComboLineItem
            {
                ProductKind = part.ProductKind,
                ProductId = part.ProductId,
                ItemCode = part.ItemCode,
                ProductName = !string.IsNullOrWhiteSpace(part.ProductName)
                    ? part.ProductName
                    : Convert.ToString(match?.Cells[ColProductName].Value) ?? "",
                Qty = part.Qty > 0 ? part.Qty : 1m,
                UnitPrice = rate,
                ActualPrice = part.ActualPrice > 0 ? part.ActualPrice : rate,
                SgstPercent = sgst,
                CgstPercent = cgst,
                IgstPercent = GstPercentHelper.DeriveIgstPercent(sgst, cgst)
            });
        }

        return parts;
    }

    /// <summary>
    /// Replaces loose component rows that share a combo pack id with one header row per pack, at
    /// the position of the group's first row.
    /// </summary>
    private void CollapseExpandedComboRows()
    {
        if (!_grid.Columns.Contains(ColComboPackId))
            return;

        var groups = new Dictionary<int, List<DataGridViewRow>>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Existing headers and rows without a pack id or a product id are left alone. Rows of
            // the same pack are grouped together even when they are not adjacent.
            if (row.IsNewRow || IsComboHeaderRow(row))
                continue;
            var packId = RowComboPackId(row);
            if (packId <= 0)
                continue;
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fin) ? fin : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var res) ? res : 0;
            if (finishedId <= 0 && resaleId <= 0)
                continue;
            if (!groups.TryGetValue(packId, out var bucket))
            {
                bucket = new List<DataGridViewRow>();
                groups[packId] = bucket;
            }

            bucket.Add(row);
        }

        if (groups.Count == 0)
            return;

        foreach (var (comboId, groupRows) in groups)
        {
            // The catalog definition is preferred when one with lines exists; otherwise the parts
            // are rebuilt from the rows themselves.
            var proto = _productAll.FirstOrDefault(x =>
                x.ComboPackId == comboId &&
                x.ComboLines is { Count: > 0 });
            List<ComboLineItem> parts;
            decimal sets;
            string comboName;
            if (proto?.ComboLines is { Count: > 0 } lines)
            {
                var catalogParts = CopyComboParts(proto.ComboLines);
                if (catalogParts.Count == 0)
                    continue;
                parts = BilledComboParts(groupRows, catalogParts);
                sets = SetsFromComponentRows(groupRows, catalogParts);
                comboName = string.IsNullOrWhiteSpace(proto.ProductName)
                    ? ComboDisplayName(comboId)
                    : proto.ProductName;
            }
            else
            {
                parts = PartsFromSavedRows(groupRows);
                if (parts.Count == 0)
                    continue;
                sets = SetsFromComponentRows(groupRows, parts);
                comboName = RowComboName(groupRows[0]);
                // The name stored on the row is replaced when it is blank or the literal "combo".
                if (string.IsNullOrWhiteSpace(comboName) || comboName == "combo")
                    comboName = "Combo pack";
            }

            // The index is read fresh for each group, so it already reflects the rows removed and
            // inserted for earlier groups.
            var insertIndex = groupRows[0].Index;
            // The removal runs from the bottom up, so deleting a row never shifts the indices
            // still to be visited.
            for (var i = _grid.Rows.Count - 1; i >= 0; i--)
            {
                if (groupRows.Contains(_grid.Rows[i]))
                    _grid.Rows.RemoveAt(i);
            }

            // The clamp keeps the insert position inside the grid's row range after the removals.
            if (insertIndex > _grid.Rows.Count)
                insertIndex = _grid.Rows.Count;
            if (insertIndex < 0)
                insertIndex = 0;

            _grid.Rows.Insert(insertIndex, 1);
            FillComboHeaderRow(_grid.Rows[insertIndex], comboId, comboName, parts, sets);
        }
    }

    private async Task AddProductToGridAsync(ProductItem p, bool keepCatalogFocus = false)
    {
        if (IsPartialReturnMode)
        {
            MessageBox.Show(
                this,
                "Partial return only allows lines from the original bill. Change Qty or remove a line; do not add new products.",
                "Partial return",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // A pure combo pack, with no product id of its own but with component lines, is billed as
        // a header row. Any other item, including a combo component, is billed as an ordinary
        // line.
        if (p.ComboPackId > 0 && p.ProductId <= 0 && p.FinishedProductId <= 0 &&
            p.ComboLines is { Count: > 0 })
        {
            await AddComboPackRowAsync(p).ConfigureAwait(true);
            if (!keepCatalogFocus) FocusProductSearch();
            return;
        }

        // Measure-mode products start with no quantity because their amount is entered in the
        // measure cell. Other products use the catalog override, then the product's own add
        // quantity, then 1.
        var measureProduct = _enableMeasureStock && IsMeasureMode(p.StockMeasureMode);
        var addQty = measureProduct
            ? 0m
            : (_catalogAddQtyOverride ?? (p.AddQty > 0 ? p.AddQty : 1m));

        foreach (DataGridViewRow gridRow in _grid.Rows)
        {
            if (gridRow.IsNewRow) continue;
            var finishedId = int.TryParse(Convert.ToString(gridRow.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
            var rowResaleId = int.TryParse(Convert.ToString(gridRow.Cells[ColProductId].Value), out var rid) ? rid : 0;
            var rowComboId = int.TryParse(Convert.ToString(gridRow.Cells[ColComboPackId].Value), out var rcid) ? rcid : 0;
            // Rows must also agree on combo pack id, so a product sold alone never merges into a
            // row for the same product inside a combo, which carries that pack's id.
            if (rowComboId != p.ComboPackId) continue;
            var match = p.ProductId > 0
                ? rowResaleId == p.ProductId
                : (finishedId == p.FinishedProductId && rowResaleId == 0);
            if (!match) continue;
            // For measure products a matching row that already has a measurement is skipped, so a
            // second measured line is created. An unmeasured match is opened for editing instead.
            if (measureProduct)
            {
                var already = DecimalCell(gridRow.Cells[ColMeasure].Value);
                if (already > 0)
                    continue;
                _grid.CurrentCell = gridRow.Cells[ColMeasure];
                _grid.BeginEdit(true);
                return;
            }

            var curQty = DecimalCell(gridRow.Cells[ColQty].Value);
            var nextChildQty = curQty + addQty;
            // A missing base quantity on a combo component row is filled from this add. The write
            // happens before the stock check, so it stays even if the check fails.
            if (p.ComboPackId > 0 && _grid.Columns.Contains(ColComboBaseQty) && DecimalCell(gridRow.Cells[ColComboBaseQty].Value) <= 0)
            {
                gridRow.Cells[ColComboBaseQty].Value = addQty.ToString("0.####", CultureInfo.InvariantCulture);
            }
            // Stock is checked against the row's new total, not just the added amount: 3 on the
            // row plus 2 added is checked as 5.
            if (!TryValidateProductStockIfEnforced(p, nextChildQty, out var merr))
            {
                await ShowInsufficientStockAsync(p, merr).ConfigureAwait(true);
                if (!keepCatalogFocus) FocusProductSearch();
                return;
            }

            gridRow.Cells[ColQty].Value = nextChildQty.ToString("0.##", CultureInfo.InvariantCulture);
            RecalculateSummary();
            if (!keepCatalogFocus) FocusProductSearch();
            return;
        }

        string? stockErr = null;
        // A measure product has no quantity yet, so its stock check is left to the measure entry.
        if (!measureProduct && !TryValidateProductStockIfEnforced(p, addQty, out stockErr))
        {
            await ShowInsufficientStockAsync(p, stockErr ?? "Not enough stock.").ConfigureAwait(true);
            if (!keepCatalogFocus) FocusProductSearch();
            return;
        }

        var row = EnsureEditableRow();
        row.Cells[ColFinishedProductId].Value = p.FinishedProductId;
        row.Cells[ColProductId].Value = p.ProductId;
        row.Cells[ColComboPackId].Value = p.ComboPackId;
        row.Cells[ColComboName].Value = p.ComboPackId > 0 ? p.ComboName : "";
        // Combo component rows record how much of the product one set contains, falling back to
        // the quantity being added.
        row.Cells[ColComboBaseQty].Value = p.ComboPackId > 0 ? (p.ComboBaseQty > 0 ? p.ComboBaseQty : addQty).ToString("0.####", CultureInfo.InvariantCulture) : "";
        row.Cells[ColItemCode].Value = p.ItemCode;
        row.Cells[ColProductName].Value = p.ProductName;
        row.Cells[ColHsn].Value = p.HsnCode;
        row.Cells[ColSgst].Value = p.SgstPercent.ToString("0.##");
        row.Cells[ColCgst].Value = p.CgstPercent.ToString("0.##");
        // IGST is derived from the SGST and CGST percentages instead of being read from the
        // product.
        row.Cells[ColIgst].Value = GstPercentHelper.DeriveIgstPercent(p.SgstPercent, p.CgstPercent).ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColStockMeasureMode].Value = NormalizeMeasureMode(p.StockMeasureMode);
        row.Cells[ColSellPriceUom].Value = NormalizeSellUom(p.SellPriceUom, p.StockMeasureMode);
        row.Cells[ColMeasure].Value = "";
        ApplyMeasureUnitOptionsToRow(row, p.StockMeasureMode, p.SellPriceUom, p.DefaultUom);
        row.Cells[ColQty].Value = measureProduct ? "" : addQty.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColQty].ReadOnly = false;
        row.Cells[ColMeasure].ReadOnly = !measureProduct;
        row.Cells[ColMeasureUnit].ReadOnly = !measureProduct;
        // A forced rate replaces the server's price list with one fixed "combo" option, and that
        // rate is written directly.
        if (p.ForcedRate is { } forcedRate)
        {
            var forcedOptions = new List<PriceOption> { new("combo", "Combo price", forcedRate) };
            if (row.Cells[ColSp] is DataGridViewComboBoxCell comboPriceCell)
            {
                comboPriceCell.DisplayMember = nameof(PriceOption.DisplayText);
                comboPriceCell.ValueMember = nameof(PriceOption.Key);
                comboPriceCell.DataSource = forcedOptions;
                row.Cells[ColSp].Value = "combo";
            }

            row.Cells[ColRate].Value = forcedRate.ToString("0.####", CultureInfo.InvariantCulture);
            SyncRowRateEditable(row);
        }
        else
        {
            await LoadSpecialPriceOptionsIntoRowAsync(row).ConfigureAwait(true);
        }

        // A price key chosen earlier in the catalog for this product is applied after the options
        // are loaded, so it can be selected among them.
        var pendingKey = _catalogPendingPriceKey.TryGetValue(CatalogProductKey(p), out var pendingSpecial)
            ? pendingSpecial
            : null;
        if (!string.IsNullOrWhiteSpace(pendingKey) && row.Cells[ColSp] is DataGridViewComboBoxCell specialCell)
        {
            specialCell.Value = pendingKey;
            if (specialCell.DataSource is IEnumerable<PriceOption> specialOptions)
            {
                var pick = specialOptions.FirstOrDefault(x =>
                    string.Equals(x.Key, pendingKey, StringComparison.OrdinalIgnoreCase));
                // Only a fixed option overwrites the rate; the customer-amount option leaves the
                // typed rate as it is.
                if (pick != null && !IsCustomerAmountKey(pick.Key))
                {
                    row.Cells[ColRate].Value = pick.Price.ToString("0.####", CultureInfo.InvariantCulture);
                }
            }

            SyncRowRateEditable(row);
        }

        LoadRowProductImage(row, p);
        EnsureOneBlankRow();
        RecalculateSummary();
        // Measure rows open straight into the measure cell so the amount can be typed immediately.
        if (measureProduct)
        {
            _grid.CurrentCell = row.Cells[ColMeasure];
            _grid.BeginEdit(true);
        }

        // With catalog focus kept, neither the catalog quantities nor the search box are touched.
        if (!keepCatalogFocus)
        {
            if (_categoryCatalog.Visible)
                _categoryCatalog.RefreshCartQuantities();
            FocusProductSearch();
        }
    }

    /// <summary>
    /// Returns the first blank row, meaning one with no product ids, no combo pack and not
    /// bill-only, or appends a new one.
    /// </summary>
    private DataGridViewRow EnsureEditableRow()
    {
        EnsureBillingGridColumns();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
            if (finishedId <= 0 && resaleId <= 0 && RowComboPackId(row) <= 0 && !IsBillOnlyRow(row))
                return row;
        }

        // While the flag is set, EnsureOneBlankRow returns at once, so no extra blank row is added
        // during this Add. The finally block clears the flag even if Add throws.
        _isAddingRow = true;
        try
        {
            var i = _grid.Rows.Add();
            return _grid.Rows[i];
        }
        finally
        {
            _isAddingRow = false;
        }
    }

    /// <summary>
    /// Appends a blank row bound to a single "Standard" option with a zero rate, so the price combo
    /// holds a valid value before any product is chosen.
    /// </summary>
    private void AddBlankRow()
    {
        EnsureBillingGridColumns();
        _isAddingRow = true;
        try
        {
            var i = _grid.Rows.Add();
            var row = _grid.Rows[i];
            row.Cells[ColProductId].Value = "";
            if (row.Cells[ColSp] is DataGridViewComboBoxCell sp)
            {
                var options = new List<PriceOption> { new("none", "Standard", 0m) };
                sp.DisplayMember = nameof(PriceOption.DisplayText);
                sp.ValueMember = nameof(PriceOption.Key);
                sp.DataSource = options;
                row.Cells[ColSp].Value = "none";
                row.Cells[ColRate].Value = "0";
            }
        }
        finally
        {
            _isAddingRow = false;
        }
    }

    /// <summary>
    /// Keeps at least one blank row at hand for the next entry, using the same blank test as
    /// EnsureEditableRow.
    /// </summary>
    private void EnsureOneBlankRow()
    {
        if (_isAddingRow) return;
        var hasBlank = false;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
            if (finishedId <= 0 && resaleId <= 0 && RowComboPackId(row) <= 0 && !IsBillOnlyRow(row))
            {
                hasBlank = true;
                break;
            }
        }

        if (!hasBlank)
            AddBlankRow();
    }

    /// <summary>
    /// Clears the cached catalog price options and re-queries the options for every product row,
    /// one row at a time, for example after the customer changes.
    /// </summary>
    private async Task ReloadSpecialPricesInGridAsync()
    {
        _catalogPriceOptionsCache.Clear();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
            if (finishedId <= 0 && resaleId <= 0)
                continue;
            await LoadSpecialPriceOptionsIntoRowAsync(row).ConfigureAwait(true);
        }
    }

    private async Task LoadSpecialPriceOptionsIntoRowAsync(DataGridViewRow row)
    {
        var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
        var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
        // Measure rows are priced per selling unit, so their per-unit price is preferred when
        // positive; otherwise the line rate is used.
        var existingRate = IsMeasureRow(row) && DecimalCell(row.Cells[ColPricePerSellUom].Value) > 0
            ? DecimalCell(row.Cells[ColPricePerSellUom].Value)
            : DecimalCell(row.Cells[ColRate].Value);

        var query = new Dictionary<string, string>();
        // The resale id is sent when present; otherwise the finished id is sent, even when it is
        // zero.
        if (resaleId > 0)
            query["productId"] = resaleId.ToString(CultureInfo.InvariantCulture);
        else
            query["finishedProductId"] = finishedId.ToString(CultureInfo.InvariantCulture);
        // Customer-specific prices are requested only outside dealer mode and only when a saved
        // customer is selected.
        if (!IsDealerMode() && _cmbCustomer.SelectedItem is PartyItem party && party.Id > 0)
            query["customerId"] = party.Id.ToString();

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/pricing/options", default, query).ConfigureAwait(true);

        var options = new List<PriceOption>();
        if (res.Success && res.Data is { } data && data.TryGetProperty("options", out var arr) &&
            arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var label = item.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "";
                var price = item.TryGetProperty("price", out var pr) ? ScalarNumber(pr) : 0m;
                var key = item.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                // Entries without a label are dropped. A missing price reads as 0.
                if (label.Length > 0)
                    options.Add(new PriceOption(key, label, price));
            }
        }

        // The fallback keeps the list non-empty, so a failed or empty response still yields a
        // usable "Standard" choice.
        if (options.Count == 0)
            options.Add(new PriceOption("none", "Standard", 0m));

        AppendCustomerAmountOption(options, existingRate);

        var existingKey = Convert.ToString(row.Cells[ColSp].Value) ?? string.Empty;
        PriceOption chosen;
        // The choice runs in order. A row already set to customer amount keeps it. Otherwise a
        // positive rate is matched to a fixed option within 0.01. Otherwise the configured default
        // mode applies, and finally the row's previous key or the first fixed option is used.
        if (_allowCustomerAmount && IsCustomerAmountKey(existingKey))
        {
            chosen = options.First(x => IsCustomerAmountKey(x.Key));
        }
        else if (existingRate > 0.0001m)
        {
            var matchRate = options.FirstOrDefault(x => !IsCustomerAmountKey(x.Key) &&
                                                        Math.Abs(x.Price - existingRate) < 0.01m);
            if (matchRate != null)
                chosen = matchRate;
            else if (_allowCustomerAmount)
                chosen = options.First(x => IsCustomerAmountKey(x.Key));
            else
            {
                // When nothing matches an existing rate and customer amounts are off, that rate is
                // added as a "Bill rate" option at the top. For example, a row at 120 with only
                // "Standard 100" on offer keeps 120.
                chosen = new PriceOption("invoice", "Bill rate", existingRate);
                options.Insert(0, chosen);
            }
        }
        else if (_allowCustomerAmount &&
                 string.Equals(_defaultSpecialPriceMode, "CustomerAmount", StringComparison.OrdinalIgnoreCase))
        {
            chosen = options.First(x => IsCustomerAmountKey(x.Key));
        }
        else
        {
            chosen = options.FirstOrDefault(x => !IsCustomerAmountKey(x.Key) &&
                                                 string.Equals(x.Key, existingKey, StringComparison.OrdinalIgnoreCase))
                     ?? options.FirstOrDefault(x => !IsCustomerAmountKey(x.Key))
                     ?? options[0];
        }

        // A row without a combo price cell gets no options, and its rate stays as it was.
        if (row.Cells[ColSp] is not DataGridViewComboBoxCell cell)
            return;
        // The old list is detached before the display and value members are reassigned, and the
        // new list is then bound.
        cell.DataSource = null;
        cell.DisplayMember = nameof(PriceOption.DisplayText);
        cell.ValueMember = nameof(PriceOption.Key);
        cell.DataSource = options;
        row.Cells[ColSp].Value = chosen.Key;

        // A positive existing rate, or a customer amount, keeps the current rate, so loaded
        // options set the rate only on rows that had none.
        var keepRate = existingRate > 0.0001m || IsCustomerAmountKey(chosen.Key);
        row.Cells[ColRate].Value = keepRate
            ? existingRate.ToString("0.####", CultureInfo.InvariantCulture)
            : chosen.Price.ToString("0.####", CultureInfo.InvariantCulture);
        if (IsMeasureRow(row))
        {
            // Measure rows get the same value as their per-unit price, and their line amounts are
            // then recalculated from it.
            var perSell = keepRate ? existingRate : chosen.Price;
            row.Cells[ColPricePerSellUom].Value = perSell.ToString("0.####", CultureInfo.InvariantCulture);
            RecalculateMeasureRow(row);
        }

        SyncRowRateEditable(row);
    }
}
