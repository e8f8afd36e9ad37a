/*
 * Handles three parts of the billing form: quick-adding a dealer or customer from the billing
 * screen, the product search suggestion list with its owner-drawn rows and background thumbnail
 * loading, and combo-pack rows in the billing grid. A combo header row keeps its part lines in
 * row.Tag as a List<ComboLineItem>, and its qty cell counts sets. Set price, GST, stock checks and
 * the hover popup are all worked out from that list and the set count. The combo popup and its
 * hide timer are built once on first use and disposed with the form. The timer delays hiding by
 * 220 ms so the cursor can move from a row onto the popup.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using System.Net.NetworkInformation;
using PelleVo.Models.Api;
using PelleVo.UI.Controls;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : System.Windows.Forms.Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Opens the master edit dialog seeded from the typed text, posts the result, then puts the
    /// returned party first in both party lists and selects it. It returns quietly when the dialog
    /// is cancelled or the returned id is not positive, and shows the server message when the post
    /// fails.
    /// </summary>
    private async Task AddPartyFromBillingAsync(bool isDealer, string enteredText)
    {
        // Text is seeded as a mobile number only if it is all digits and at least 6 long. "987654"
        // becomes the mobile; "98765 43" has 7 digits but 8 characters, so it becomes the name.
        // Null or blank input seeds an empty name.
        var trimmed = enteredText?.Trim() ?? string.Empty;
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        var seedIsMobile = digits.Length >= 6 && digits.Length == trimmed.Length;
        var seedMobile = seedIsMobile ? digits : string.Empty;
        var seedName = seedIsMobile ? string.Empty : trimmed;

        var entity = isDealer ? "dealers" : "customers";
        var title = isDealer ? "Add dealer" : "Add customer";
        // The previewed code only prefills the dialog. ConfigureAwait(true) keeps the continuation
        // on the UI thread, which the modal dialog and the combo updates below need.
        var code = await GetPreviewPartyCodeAsync(entity).ConfigureAwait(true);
        // The property names must match the fields the dialog edits for this entity. Only dealers
        // get a PaymentMode, which defaults to "Cash".
        var initialJson = isDealer
            ? JsonSerializer.Serialize(new { DealerCode = code, DealerName = seedName, Mobile = seedMobile, Email = "", PaymentMode = "Cash", CreditDays = 0, IsActive = true })
            : JsonSerializer.Serialize(new { CustomerCode = code, CustomerName = seedName, Mobile = seedMobile, Email = "", CreditDays = 0, IsActive = true });

        var ok = MasterEntityEditDialog.ShowEdit(
            this,
            entity,
            title,
            initialJson,
            out var postJson,
            dialogOptions: new MasterEntityEditDialog.DialogOptions(
                CustomerCodeReadOnly: _customerCodeReadOnly,
                DealerCodeReadOnly: _dealerCodeReadOnly,
                HideBillHiddenByItemCategory: false,
                DealerPaymentModesEditable: false,
                ActiveDealerPaymentModes: _activeDealerPaymentModes));
        if (!ok)
        {
            return;
        }

        // Puts the current session token on the client before posting.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.PostJsonRawAsync($"/masters/{entity}", postJson).ConfigureAwait(true);
        // Anything other than a successful response whose Data carries an "item" object counts as
        // failure, and res.Message is shown.
        if (!res.Success || !res.Data.HasValue || !res.Data.Value.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (isDealer)
        {
            // A missing property falls back to 0 or "". A row whose id is still not positive is
            // dropped without a message.
            var row = new PartyItem(
                item.TryGetProperty("DealerId", out var id) ? JsonInt(id, 0) : 0,
                item.TryGetProperty("DealerCode", out var dc) ? dc.GetString() ?? "" : "",
                item.TryGetProperty("DealerName", out var dn) ? dn.GetString() ?? "" : "",
                item.TryGetProperty("Mobile", out var m) ? m.GetString() ?? "" : "",
                _dealerPartyDisplayOrder);
            if (row.Id <= 0)
            {
                return;
            }

            // Adding the row to both the full list and the selectable list makes it appear first.
            // The combo is rebound and the sale type is set before the new row is selected.
            _dealerAll.Insert(0, row);
            _dealerSelectable.Insert(0, row);
            ResetPartyCombo(_cmbDealer, _dealerSelectable);
            _cmbSaleType.SelectedItem = "Dealer";
            _cmbDealer.SelectedItem = row;
        }
        else
        {
            var row = new PartyItem(
                item.TryGetProperty("CustomerId", out var id) ? JsonInt(id, 0) : 0,
                item.TryGetProperty("CustomerCode", out var cc) ? cc.GetString() ?? "" : "",
                item.TryGetProperty("CustomerName", out var cn) ? cn.GetString() ?? "" : "",
                item.TryGetProperty("Mobile", out var m) ? m.GetString() ?? "" : "",
                _customerPartyDisplayOrder);
            if (row.Id <= 0)
            {
                return;
            }

            _customerAll.Insert(0, row);
            _customerSelectable.Insert(0, row);
            ResetPartyCombo(_cmbCustomer, _customerSelectable);
            _cmbSaleType.SelectedItem = "Customer";
            _cmbCustomer.SelectedItem = row;
        }

        // Reloads special prices in the grid after the selected party has changed.
        await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the suggestion list from _productAll for the current search text and shows it only
    /// when something matched.
    /// </summary>
    private void RefreshSuggestions()
    {
        // With the category panel or product images shown, the text filters the catalog instead,
        // and the dropdown list stays hidden.
        if (_displayCategoryLeft || _showProductImages)
        {
            _categoryCatalog.SetFilterQuery(_txtItemSearch.Text);
            _lstSuggestions.Visible = false;
            SetSuggestionsVisible(false);
            return;
        }

        var q = _txtItemSearch.Text.Trim();
        _lstSuggestions.Items.Clear();
        if (q.Length == 0)
        {
            _lstSuggestions.Visible = false;
            SetSuggestionsVisible(false);
            return;
        }

        // Also tries a Tamil transliteration of the query, checked only against ProductName, so
        // romanised typing can find Tamil names.
        var qTamil = PelleVo.UI.Helpers.Tanglish.OfflineTamilTransliterator.Transliterate(q);
        // A product matches if any listed field contains the query, case-insensitively. Only the
        // first 40 matches, in _productAll order, are kept.
        var matches = _productAll
        .Where(x =>
        x.ItemCode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        x.ProductName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(x.Thanglish) && x.Thanglish.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrWhiteSpace(qTamil) && x.ProductName.Contains(qTamil, StringComparison.OrdinalIgnoreCase)) ||
        x.CategoryName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        x.HsnCode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(x.Barcode) && x.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)))
        .Take(40)
        .ToList();

        foreach (var item in matches)
        {
            _lstSuggestions.Items.Add(item);
        }

        // Starts loading thumbnails for the listed matches so Suggestion_DrawItem can find them in
        // the cache.
        PrefetchSuggestionImages(matches);

        var suggestionsVisible = _lstSuggestions.Items.Count > 0;
        // Items are already filled at this point. Both branches then apply the same visibility
        // update; off the UI thread it is posted with BeginInvoke.
        if (InvokeRequired)
        {
            BeginInvoke(() =>
            {
                SetSuggestionsVisible(suggestionsVisible);
                _lstSuggestions.Visible = suggestionsVisible;
                if (suggestionsVisible)
                {
                    // Brings the host panel to the front so the list draws over the neighbouring
                    // controls.
                    _pnlSuggestionsHost.BringToFront();
                }
                if (suggestionsVisible && _lstSuggestions.SelectedIndex < 0)
                {
                    // Preselects the first match so SelectSuggestionAsync has a SelectedItem to
                    // use.
                    _lstSuggestions.SelectedIndex = 0;
                }
            });
            return;
        }

        SetSuggestionsVisible(suggestionsVisible);
        _lstSuggestions.Visible = suggestionsVisible;
        if (suggestionsVisible)
        {
            _pnlSuggestionsHost.BringToFront();
        }
        if (suggestionsVisible && _lstSuggestions.SelectedIndex < 0)
        {
            _lstSuggestions.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Owner-draws one suggestion row. The fonts and brush are created and disposed for each item
    /// drawn.
    /// </summary>
    private void Suggestion_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _lstSuggestions.Items.Count)
        {
            return;
        }

        e.DrawBackground();
        var item = (ProductItem)_lstSuggestions.Items[e.Index];
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        var textColor = selected ? SystemColors.HighlightText : SystemColors.ControlText;

        using var codeFont = PelleVo.UI.Helpers.UnicodeUiFonts.CreateFont(10.5f, FontStyle.Bold);
        using var detailFont = PelleVo.UI.Helpers.UnicodeUiFonts.CreateFont(10f);
        using var brush = new SolidBrush(textColor);
        var textLeft = e.Bounds.Left + 6;

        // Thumbnails come only from the cache and are never fetched here. Until one is cached, a
        // translucent box is drawn in its place.
        if (_showProductImages && item.HasImage && _productImageCache != null)
        {
            var thumbBounds = new Rectangle(e.Bounds.Left + 4, e.Bounds.Top + 4, 44, 44);
            if (_productImageCache.TryGetCached(item.ProductId, item.FinishedProductId, out var cachedThumb, item.ComboPackId)
                && cachedThumb != null)
            {
                e.Graphics.DrawImage(cachedThumb, thumbBounds);
            }
            else
            {
                using var ph = new SolidBrush(selected
                    ? Color.FromArgb(80, 255, 255, 255)
                    : Color.FromArgb(24, 0, 0, 0));
                e.Graphics.FillRectangle(ph, thumbBounds);
            }

            // The text starts right of the 44 px thumbnail: Left + 4 + 44 + 8, which is Left + 56.
            textLeft = thumbBounds.Right + 8;
        }

        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Combo rows show the name with a "Combo pack" label. Other rows show a dot when ProductId
        // is positive, then the item code, then the name and HSN 144 px further right.
        if (item.ComboPackId > 0)
        {
            e.Graphics.DrawString(item.ProductName + "    Combo pack", codeFont, brush, textLeft, e.Bounds.Top + 6);
        }
        else
        {
            var mappedMark = item.ProductId > 0 ? "● " : "";
            e.Graphics.DrawString(mappedMark + item.ItemCode + "  ", codeFont, brush, textLeft, e.Bounds.Top + 4);
            e.Graphics.DrawString(
            item.ProductName + "  [" + item.HsnCode + "]",
            detailFont,
            brush,
            textLeft + 144,
            e.Bounds.Top + 5);
        }

        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Fetches thumbnails for items with HasImage on a thread pool task that is not awaited. Images
    /// load one after another, and results go only to the cache.
    /// </summary>
    private void PrefetchSuggestionImages(IReadOnlyList<ProductItem> items)
    {
        if (!_showProductImages || _productImageCache == null || items.Count == 0)
        {
            return;
        }

        var payload = items
            .Where(x => x.HasImage)
            .Select(x => (x.ProductId, x.FinishedProductId, x.HasImage, x.ComboPackId))
            .ToList();
        if (payload.Count == 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            foreach (var (productId, finishedProductId, hasImage, comboPackId) in payload)
            {
                await _productImageCache!.GetAsync(productId, finishedProductId, hasImage, comboPackId).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Loads one grid row's image in the background, then posts it to the UI thread.
    /// </summary>
    private void LoadRowProductImage(DataGridViewRow row, ProductItem product)
    {
        if (!_showProductImages || !product.HasImage || _productImageCache == null
        || !_grid.Columns.Contains(ColProductImage))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            var img = await _productImageCache.GetAsync(product.ProductId, product.FinishedProductId, true, product.ComboPackId)
            .ConfigureAwait(false);
            // Skips the post if nothing came back, or if the form is disposed or has no handle,
            // since BeginInvoke needs a live handle.
            if (img is null || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() =>
            {
                // The row may have been removed while the image was loading, so it must still
                // belong to a grid and have a valid index.
                if (row.DataGridView is null || row.Index < 0)
                {
                    return;
                }

                row.Cells[ColProductImage].Value = img;
            });
        });
    }

    /// <summary>
    /// The search box is cleared and the list hidden only after the product has been added, then
    /// focus goes back to the search box.
    /// </summary>
    private async Task SelectSuggestionAsync()
    {
        if (_lstSuggestions.SelectedItem is not ProductItem item)
        {
            return;
        }

        await AddProductToGridAsync(item, false).ConfigureAwait(true);
        _txtItemSearch.Clear();
        _lstSuggestions.Visible = false;
        SetSuggestionsVisible(false);
        FocusProductSearch();
    }

    /// <summary>
    /// A header row needs a positive combo id, both product id cells zero or not numbers, and a
    /// non-empty parts list in Tag. A row with ComboPackId 5 and ProductId 12 is not a header.
    /// </summary>
    private bool IsComboHeaderRow(DataGridViewRow row)
    {
        if (row.IsNewRow)
        {
            return false;
        }

        var comboId = RowComboPackId(row);
        if (comboId <= 0)
        {
            return false;
        }

        var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var f) ? f : 0;
        var rp = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var r) ? r : 0;
        if (fp > 0 || rp > 0)
        {
            return false;
        }

        return ((row.Tag as List<ComboLineItem>)?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Returns the same list stored in Tag, so changes to it change the row, or a new empty list
    /// when Tag holds none.
    /// </summary>
    private static List<ComboLineItem> ComboParts(DataGridViewRow row)
    {
        return (row.Tag as List<ComboLineItem>) ?? new List<ComboLineItem>();
    }

    /// <summary>
    /// Builds new part objects and drops parts without a positive ProductId. Qty defaults to 1,
    /// ActualPrice to UnitPrice, and IGST is derived when it is not positive.
    /// </summary>
    private static List<ComboLineItem> CopyComboParts(IEnumerable<ComboLineItem> parts)
    {
        var result = new List<ComboLineItem>();
        foreach (var line in parts)
        {
            if (line.ProductId <= 0)
            {
                continue;
            }

            result.Add(new ComboLineItem
            {
                ProductKind = line.ProductKind,
                ProductId = line.ProductId,
                ItemCode = line.ItemCode,
                ProductName = line.ProductName,
                Qty = line.Qty > 0 ? line.Qty : 1,
                UnitPrice = line.UnitPrice,
                ActualPrice = line.ActualPrice > 0 ? line.ActualPrice : line.UnitPrice,
                SgstPercent = line.SgstPercent,
                CgstPercent = line.CgstPercent,
                IgstPercent = line.IgstPercent > 0
                ? line.IgstPercent
                : GstPercentHelper.DeriveIgstPercent(line.SgstPercent, line.CgstPercent)
            });
        }

        return result;
    }

    /// <summary>
    /// Adds the raw percentages across parts, with no weighting by qty or price: two parts at 9/9
    /// give SGST 18 and CGST 18. If the IGST total is still not positive, it is derived from those
    /// totals.
    /// </summary>
    private static (decimal Sgst, decimal Cgst, decimal Igst) SumPartGst(IReadOnlyList<ComboLineItem> parts)
    {
        decimal sgst = 0;
        decimal cgst = 0;
        decimal igst = 0;
        foreach (var p in parts)
        {
            sgst += p.SgstPercent;
            cgst += p.CgstPercent;
            igst += p.IgstPercent > 0 ? p.IgstPercent : GstPercentHelper.DeriveIgstPercent(p.SgstPercent, p.CgstPercent);
        }

        if (igst <= 0)
        {
            igst = GstPercentHelper.DeriveIgstPercent(sgst, cgst);
        }

        return (sgst, cgst, igst);
    }

    /// <summary>
    /// Price of one set, with Qty 0 or less counted as 1. Parts 2×50 and 0×30 give 100 + 30 = 130.
    /// </summary>
    private static decimal ComboSetPrice(IReadOnlyList<ComboLineItem> parts)
    {
        decimal total = 0;
        foreach (var p in parts)
        {
            total += (p.Qty > 0 ? p.Qty : 1) * p.UnitPrice;
        }

        return total;
    }

    /// <summary>
    /// Returns true at once when stock is not enforced or sets is 0 or less. For each part, the
    /// need starts at part qty × sets. It then adds the same product's quantity already on the
    /// bill, from other combo headers (part qty × their sets) and from plain rows. skipRow is left
    /// out so the row being edited is not counted twice.
    /// </summary>
    private bool TryValidateComboPartsStock(IReadOnlyList<ComboLineItem> parts, decimal sets, DataGridViewRow? skipRow, out string message)
    {
        message = "";
        if (!_enforceStockOnBill || sets <= 0)
        {
            return true;
        }

        foreach (var part in parts)
        {
            if (part.ProductId <= 0)
            {
                continue;
            }

            var finished = string.Equals(part.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
            // For example, a part qty of 2 with 3 sets needs 6. Another header with that part at
            // qty 2 × 1 set adds 2, and a plain row of 4 adds 4, for 12 in all.
            var need = (part.Qty > 0 ? part.Qty : 1) * sets;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow || ReferenceEquals(row, skipRow))
                {
                    continue;
                }

                if (IsComboHeaderRow(row))
                {
                    var rowSets = DecimalCell(row.Cells[ColQty].Value);
                    foreach (var existing in ComboParts(row))
                    {
                        if (SameComboPart(existing, part))
                        {
                            need += (existing.Qty > 0 ? existing.Qty : 1) * rowSets;
                        }
                    }
                    continue;
                }

                var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var f) ? f : 0;
                var rp = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var r) ? r : 0;
                // A Finished part matches a row whose finished id equals it and whose product id
                // is 0. Any other part matches on the product id cell.
                var matches = finished ? fp == part.ProductId && rp == 0 : rp == part.ProductId;
                if (matches)
                {
                    need += DecimalCell(row.Cells[ColQty].Value);
                }
            }

            // Checks against the plain, non-combo product entry. If none is found, that part is
            // not checked. The first failing part stops the loop with its message.
            var stockProduct = _productAll.FirstOrDefault(x =>
                x.ComboPackId == 0 && (finished ? x.FinishedProductId == part.ProductId && x.ProductId == 0 : x.ProductId == part.ProductId));
            if (stockProduct is not null && !TryValidateProductStock(stockProduct, need, out message))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Parts are the same when the ids are equal and both or neither are of kind Finished.
    /// </summary>
    private static bool SameComboPart(ComboLineItem a, ComboLineItem b)
    {
        if (a.ProductId != b.ProductId)
        {
            return false;
        }

        var aFinished = string.Equals(a.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
        var bFinished = string.Equals(b.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
        return aFinished == bFinished;
    }

    /// <summary>
    /// Writes a combo header. Both product id cells are set to 0, which IsComboHeaderRow relies on.
    /// Tag is set to the caller's list itself, not a copy.
    /// </summary>
    private void FillComboHeaderRow(DataGridViewRow row, int comboId, string comboName, List<ComboLineItem> parts, decimal sets)
    {
        var setPrice = ComboSetPrice(parts);
        var (sgst, cgst, igst) = SumPartGst(parts);

        row.Tag = parts;
        row.Cells[ColFinishedProductId].Value = 0;
        row.Cells[ColProductId].Value = 0;
        row.Cells[ColComboPackId].Value = comboId;
        row.Cells[ColComboName].Value = comboName;
        row.Cells[ColComboBaseQty].Value = "1";
        row.Cells[ColItemCode].Value = "COMBO-" + comboId.ToString(CultureInfo.InvariantCulture);
        row.Cells[ColProductName].Value = comboName;
        row.Cells[ColHsn].Value = "";
        row.Cells[ColSgst].Value = sgst.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColCgst].Value = cgst.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColIgst].Value = igst.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColQty].Value = sets.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells[ColQty].ReadOnly = false;

        // The price cell gets a single "combo" option priced at one set, and the rate shows the
        // same value with up to four decimals.
        var comboPriceList = new List<PriceOption>
        {
            new("combo", "Combo pack price", setPrice)
        };
        if (row.Cells[ColSp] is DataGridViewComboBoxCell spCell)
        {
            spCell.DisplayMember = "DisplayText";
            spCell.ValueMember = "Key";
            spCell.DataSource = comboPriceList;
            row.Cells[ColSp].Value = "combo";
        }

        row.Cells[ColRate].Value = setPrice.ToString("0.####", CultureInfo.InvariantCulture);
        SyncRowRateEditable(row);
        ClearComboCellTooltips(row);
        // Refreshes the popup if it is open for this row, so it shows the new sets and parts.
        if (_comboPartsPopup is { Visible: true } && _comboPartsRowIndex == row.Index)
        {
            FillComboPartsPopup(row);
        }
    }

    /// <summary>
    /// Blanks every cell tooltip so they do not compete with the parts popup.
    /// </summary>
    private static void ClearComboCellTooltips(DataGridViewRow row)
    {
        foreach (DataGridViewCell cell in row.Cells)
        {
            cell.ToolTipText = "";
        }
    }

    /// <summary>
    /// Indexes outside the grid, such as -1 for the header, are ignored. A plain row starts the
    /// delayed hide; a combo header cancels any pending hide and shows its parts.
    /// </summary>
    private void OnBillingGridCellMouseEnter(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count)
        {
            return;
        }

        var row = _grid.Rows[rowIndex];
        if (!IsComboHeaderRow(row))
        {
            if (_comboPartsPopup is { Visible: true })
            {
                ScheduleHideComboPartsPopup();
            }
            return;
        }

        _comboPartsHideTimer?.Stop();
        ShowComboPartsPopup(row);
    }

    /// <summary>
    /// Compares the cursor position with the popup's Bounds, and only while the popup is visible.
    /// </summary>
    private bool CursorOverComboPartsPopup()
    {
        return _comboPartsPopup is { Visible: true }
               && _comboPartsPopup.Bounds.Contains(Cursor.Position);
    }

    /// <summary>
    /// Makes sure the timer exists, then stops and starts it so the 220 ms countdown restarts from
    /// now.
    /// </summary>
    private void ScheduleHideComboPartsPopup()
    {
        EnsureComboPartsPopup();
        _comboPartsHideTimer?.Stop();
        _comboPartsHideTimer?.Start();
    }

    /// <summary>
    /// Resetting the row index to -1 means the timer tick no longer treats any grid row as the
    /// popup's row.
    /// </summary>
    private void HideComboPartsPopup()
    {
        _comboPartsHideTimer?.Stop();
        _comboPartsRowIndex = -1;
        if (_comboPartsPopup is { Visible: true })
        {
            _comboPartsPopup.Hide();
        }
    }

    /// <summary>
    /// Creates the popup and timer once. Entering the popup cancels a pending hide, and leaving it
    /// schedules one.
    /// </summary>
    private void EnsureComboPartsPopup()
    {
        if (_comboPartsPopup != null)
        {
            return;
        }

        _comboPartsPopup = new ComboPartsPopup();
        _comboPartsPopup.MouseEnteredPopup += (_, _) => _comboPartsHideTimer?.Stop();
        _comboPartsPopup.MouseLeftPopup += (_, _) => ScheduleHideComboPartsPopup();
        Disposed += (_, _) =>
        {
            _comboPartsHideTimer?.Dispose();
            _comboPartsPopup?.Dispose();
        };

        _comboPartsHideTimer = new System.Windows.Forms.Timer { Interval = 220 };
        // The tick fires once. The popup stays open while the cursor is over it or over the same
        // grid row; anywhere else it is hidden.
        _comboPartsHideTimer.Tick += (_, _) =>
        {
            _comboPartsHideTimer.Stop();
            if (_comboPartsPopup is { Visible: true } && _comboPartsPopup.Bounds.Contains(Cursor.Position))
            {
                return;
            }

            var gridScreen = _grid.RectangleToScreen(_grid.ClientRectangle);
            if (gridScreen.Contains(Cursor.Position) && _comboPartsRowIndex >= 0
                                                      && _comboPartsRowIndex < _grid.Rows.Count)
            {
                var hit = _grid.HitTest(_grid.PointToClient(Cursor.Position).X, _grid.PointToClient(Cursor.Position).Y);
                if (hit.RowIndex == _comboPartsRowIndex)
                {
                    return;
                }
            }

            HideComboPartsPopup();
        };
    }

    /// <summary>
    /// Does nothing while order amounts are hidden. Otherwise it places the popup under the row's
    /// first displayed cell, clamped to the screen's working area.
    /// </summary>
    private void ShowComboPartsPopup(DataGridViewRow row)
    {
        if (_hideOrderAmounts)
        {
            return;
        }

        EnsureComboPartsPopup();
        if (_comboPartsPopup == null)
        {
            return;
        }

        _comboPartsRowIndex = row.Index;
        FillComboPartsPopup(row);

        var rowRect = _grid.GetCellDisplayRectangle(Math.Max(0, _grid.FirstDisplayedScrollingColumnIndex), row.Index, true);
        var anchor = _grid.PointToScreen(new Point(Math.Max(0, rowRect.Left), rowRect.Bottom));
        var work = Screen.FromControl(this).WorkingArea;
        // Width is the working width minus 16, kept between 720 and 1200: 1366 gives 1200, and 800
        // gives 784.
        var width = Math.Min(1200, Math.Max(720, work.Width - 16));
        // PartCount is read after FillComboPartsPopup, so the height uses the new parts. The
        // height is 62 + 26 per part + 8, capped at 300: 3 parts give 148, and 9 parts would give
        // 304, so 300.
        var partCount = Math.Max(1, _comboPartsPopup.PartCount);
        var height = Math.Min(300, 62 + partCount * 26 + 8);
        // If the popup would pass the right edge it shifts left; if it would pass the bottom it
        // moves above the row.
        if (anchor.X + width > work.Right)
        {
            anchor.X = Math.Max(work.Left, work.Right - width - 8);
        }

        if (anchor.Y + height > work.Bottom)
        {
            anchor.Y = Math.Max(work.Top, _grid.PointToScreen(new Point(0, Math.Max(0, rowRect.Top))).Y - height - 4);
        }

        _comboPartsPopup.Bounds = new Rectangle(anchor.X, anchor.Y, width, height);
        if (!_comboPartsPopup.Visible)
        {
            _comboPartsPopup.Show(this);
        }
    }

    /// <summary>
    /// Each line's quantity is part qty (at least 1) × sets, so qty 2 with 1.5 sets shows 3. The
    /// name falls back to the item code, and IGST is derived when it is not positive.
    /// </summary>
    private void FillComboPartsPopup(DataGridViewRow row)
    {
        if (_comboPartsPopup == null)
        {
            return;
        }

        var sets = DecimalCell(row.Cells[ColQty].Value);
        var rows = new List<ComboPartsPopup.PartRow>();
        foreach (var p in ComboParts(row))
        {
            var lineIgst = p.IgstPercent > 0 ? p.IgstPercent : GstPercentHelper.DeriveIgstPercent(p.SgstPercent, p.CgstPercent);
            rows.Add(new ComboPartsPopup.PartRow(
            p.ItemCode,
            string.IsNullOrWhiteSpace(p.ProductName) ? p.ItemCode : p.ProductName,
            (p.Qty > 0 ? p.Qty : 1)* sets,
            p.ActualPrice,
            p.UnitPrice,
            p.SgstPercent,
            p.CgstPercent,
            lineIgst));
        }

        _comboPartsPopup.SetParts(rows);
    }
}
