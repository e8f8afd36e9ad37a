/*
 * Keeps several bills open at once as tabs, adds products to the current bill from the search box,
 * and speeds up master-data loading. Each tab page is a key in _billStateByTab, whose BillTabState
 * holds that bill's header fields and grid lines. On a tab switch, the on-screen controls and grid
 * are saved into the old tab's state before the new tab's state is written back into them. At
 * startup a set of API requests is fired at once; GetStartupAsync hands each one out a single
 * time, and GetAllMasterRowsAsync reads the remaining pages of a paged master list. A new product
 * can also be created through the product dialog, pre-filled with a code previewed by the server.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using ZXing;
using ZXing.Common;
namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Refreshes the caption of whichever tab is active; does nothing before any tab has been made
    /// current.
    /// </summary>
    private void UpdateCurrentBillTabCaption()
    {
        if (_currentBillTab == null) return;
        UpdateBillTabCaption(_currentBillTab);
    }

    private void UpdateBillTabCaption(TabPage tab)
    {
        // Tabs with no saved state are left untouched. A tab is given a random six-digit fallback
        // title (100000–999999) the first time one is needed, and keeps it from then on.
        if (!_billStateByTab.TryGetValue(tab, out var state)) return;
        if (string.IsNullOrWhiteSpace(state.FallbackTabTitle))
            state.FallbackTabTitle = Random.Shared.Next(100000, 1000000).ToString();

        string text;
        // The active tab reads its party live from the combo boxes, because its stored state may
        // be stale until the next save. Other tabs use the party captured in their stored state.
        if (ReferenceEquals(tab, _currentBillTab))
        {
            var selectedParty = IsDealerMode()
                ? _cmbDealer.SelectedItem as PartyItem
                : _cmbCustomer.SelectedItem as PartyItem;
            // A party counts only when its Id is positive and its name is not blank. In order mode
            // the typed party name comes second, and the fallback title comes last.
            if (selectedParty is { Id: > 0 } && !string.IsNullOrWhiteSpace(selectedParty.Name))
                text = selectedParty.Name.Trim();
            else if (_orderMode && !string.IsNullOrWhiteSpace(_txtPartyName.Text))
                text = _txtPartyName.Text.Trim();
            else
                text = state.FallbackTabTitle;
        }
        else
        {
            // SaleType "Dealer", in any letter case, picks the stored dealer; any other value
            // picks the stored customer.
            var party = string.Equals(state.SaleType, "Dealer", StringComparison.OrdinalIgnoreCase)
                ? state.Dealer
                : state.Customer;
            if (party is { Id: > 0 } && !string.IsNullOrWhiteSpace(party.Name))
                text = party.Name.Trim();
            else
                text = state.FallbackTabTitle;
        }

        // Captions are capped at 28 characters. A 30-character name keeps its first 27 characters
        // and gains an ellipsis.
        if (text.Length > 28)
            text = text[..27] + "…";
        // Skips the assignment and repaint when the caption is already the same, so repeated calls
        // cost nothing.
        if (string.Equals(tab.Text, text, StringComparison.Ordinal))
            return;
        tab.Text = text;
        _tabsBills.Invalidate();
    }

    private void CloseCurrentBillTab()
    {
        var tab = _tabsBills.SelectedTab;
        if (tab == null) return;
        // The last remaining tab can never be closed, so some bill is always present to edit.
        if (_tabsBills.TabPages.Count <= 1)
        {
            MessageBox.Show(this, "At least one bill tab must stay open.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The state is saved first so that Lines reflects what is in the grid right now. Only a
        // bill with at least one line asks for confirmation before closing.
        SaveCurrentBillTabState();
        if (_billStateByTab.TryGetValue(tab, out var state) &&
            state.Lines.Count > 0 &&
            MessageBox.Show(this, "This bill has entered data. Close this tab?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _billStateByTab.Remove(tab);
        _tabsBills.TabPages.Remove(tab);
    }

    private void OnBillTabChanged()
    {
        // Re-entry guard: nested tab-change notifications raised while a switch is still saving or
        // restoring are ignored.
        if (_switchingTab) return;
        var newTab = _tabsBills.SelectedTab;
        if (newTab == null) return;

        _switchingTab = true;
        try
        {
            // The order matters here. The save must run while _currentBillTab still points at the
            // old tab; otherwise the new tab's state would be overwritten with the old bill's
            // on-screen values.
            SaveCurrentBillTabState();
            // A tab with no state yet, such as a newly added one, starts from a fresh
            // BillTabState.
            if (!_billStateByTab.TryGetValue(newTab, out var state))
            {
                state = new BillTabState();
                _billStateByTab[newTab] = state;
            }

            _currentBillTab = newTab;
            ApplyBillTabState(state, clearGridBeforeLoad: true);
        }
        finally
        {
            _switchingTab = false;
        }
    }

    /// <summary>
    /// Copies every header control and every grid row into the current tab's state, creating that
    /// state if it is missing. Null combo selections fall back to "Customer", "Cash" and "%".
    /// </summary>
    private void SaveCurrentBillTabState()
    {
        if (_currentBillTab == null) return;
        if (!_billStateByTab.TryGetValue(_currentBillTab, out var state))
        {
            state = new BillTabState();
            _billStateByTab[_currentBillTab] = state;
        }

        state.SaleType = _cmbSaleType.SelectedItem?.ToString() ?? "Customer";
        state.Customer = _cmbCustomer.SelectedItem as PartyItem;
        state.Dealer = _cmbDealer.SelectedItem as PartyItem;
        state.PayMode = _cmbPay.SelectedItem?.ToString() ?? "Cash";
        state.ModeOfDelivery = CurrentModeOfDelivery();
        state.ShippingChargeMode = CurrentShippingChargeMode();
        state.ShippingChargeAmount = _numShippingAmount.Value;
        state.Remarks = _txtRemarks.Text ?? "";
        state.DiscountMode = _cmbDiscountMode.SelectedItem?.ToString() ?? "%";
        state.Discount = _numDiscount.Value;
        state.Paid = _numPaid.Value;
        state.GstCalculationMode = PelleVo.UI.Helpers.GstCalculationHelper.ToApiValue(GetGstCalculationMode());
        state.UseIgstOnBill = _chkUseIgstOnBill.Checked;
        state.InvoiceDate = _dtp.Value.Date;
        state.PendingPreview = _pendingPreviewAction;
        state.PendingSms = _pendingSmsAction;
        state.PendingWhatsapp = _pendingWhatsappAction;
        // Lines are rebuilt from scratch each time, so removed grid rows never linger in the
        // state.
        state.Lines.Clear();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Id cells that are empty or not numeric become 0.
            var finId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fpId) ? fpId : 0;
            var proId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var pcol) ? pcol : 0;
            var comboPackId = int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var cpid) ? cpid : 0;

            // A combo header row is stored as one line per component part. Each line records which
            // combo it came from, with ComboBaseQty holding the per-pack quantity.
            if (IsComboHeaderRow(row))
            {
                var comboQty = DecimalCell(row.Cells[ColQty].Value);
                var name = Convert.ToString(row.Cells[ColComboName].Value) ?? "";
                foreach (var p in ComboParts(row))
                {
                    var isF = string.Equals(p.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
                    // A part quantity of zero or less counts as 1. A part qty of 2 under a combo
                    // qty of 3 is stored with Qty "6" and ComboBaseQty "2".
                    var each = p.Qty > 0 ? p.Qty : 1m;
                    state.Lines.Add(new BillLineState
                    {
                        FinishedProductId = isF ? p.ProductId : 0,
                        ProductId = isF ? 0 : p.ProductId,
                        ComboPackId = comboPackId,
                        ComboName = name,
                        ComboBaseQty = each.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                        ItemCode = p.ItemCode,
                        ProductName = p.ProductName,
                        HsnCode = ComboLineDataGridViewExportHelper.TryGetDisplayTextForComponentProductId(p.ProductId) ?? "",
                        Sgst = p.SgstPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                        Cgst = p.CgstPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                        Qty = (each * comboQty).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                        Rate = p.UnitPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                    });
                }

                continue;
            }

            var isBillOnly = IsBillOnlyRow(row);
            // Rows with neither product id are skipped unless they are bill-only rows. Bill-only
            // rows without a product name are skipped too, so blank entry rows are never stored.
            if (finId <= 0 && proId <= 0 && !isBillOnly) continue;
            if (isBillOnly && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[ColProductName].Value))) continue;

            state.Lines.Add(new BillLineState
            {
                FinishedProductId = finId,
                ProductId = proId,
                ComboPackId = comboPackId,
                ComboName = Convert.ToString(row.Cells[ColComboName].Value) ?? "",
                ComboBaseQty = _grid.Columns.Contains(ColComboBaseQty)
                    ? (Convert.ToString(row.Cells[ColComboBaseQty].Value) ?? "")
                    : "",
                ItemCode = Convert.ToString(row.Cells[ColItemCode].Value) ?? "",
                ProductName = Convert.ToString(row.Cells[ColProductName].Value) ?? "",
                HsnCode = Convert.ToString(row.Cells[ColHsn].Value) ?? "",
                Sgst = Convert.ToString(row.Cells[ColSgst].Value) ?? "0",
                Cgst = Convert.ToString(row.Cells[ColCgst].Value) ?? "0",
                Qty = Convert.ToString(row.Cells[ColQty].Value) ?? "1",
                Rate = Convert.ToString(row.Cells[ColRate].Value) ?? "0",
                IsBillOnly = isBillOnly,
                ExtraFieldsJson = JsonSerializer.Serialize(BillingCustomColumns.SerializeForPayload(BillingCustomColumns.ReadRow(row)))
            });
        }
    }

    /// <summary>
    /// Restores a saved bill into the form. The header controls are set first, then the grid is
    /// rebuilt, then totals, caption and special prices are refreshed.
    /// </summary>
    private void ApplyBillTabState(BillTabState state, bool clearGridBeforeLoad)
    {
        _cmbSaleType.SelectedItem = state.SaleType;
        if (state.Customer != null) _cmbCustomer.SelectedItem = state.Customer;
        if (state.Dealer != null) _cmbDealer.SelectedItem = state.Dealer;
        // Empty mode names keep the current selection. For delivery, an empty name falls back to
        // the first item when the list has any.
        if (state.PayMode.Length > 0) SelectPaymentModeByName(state.PayMode);
        if (state.ModeOfDelivery.Length > 0) SelectDeliveryModeByName(state.ModeOfDelivery);
        else if (_cmbDelivery.Items.Count > 0) _cmbDelivery.SelectedIndex = 0;
        SelectShippingMode(state.ShippingChargeMode);
        // The shipping maximum is raised when needed so a stored amount above it is not clipped.
        // Negative amounts are then clamped to 0.
        if (state.ShippingChargeAmount > _numShippingAmount.Maximum)
            _numShippingAmount.Maximum = Math.Max(_numShippingAmount.Maximum, state.ShippingChargeAmount);
        _numShippingAmount.Value = Math.Min(_numShippingAmount.Maximum, Math.Max(0m, state.ShippingChargeAmount));
        ApplyShippingModeUi();
        _txtRemarks.Text = state.Remarks ?? "";
        if (state.DiscountMode.Length > 0) _cmbDiscountMode.SelectedItem = state.DiscountMode;
        // Discount and Paid are clamped into their controls' ranges, since assigning an
        // out-of-range Value to a NumericUpDown throws.
        _numDiscount.Value = Math.Min(_numDiscount.Maximum, Math.Max(_numDiscount.Minimum, state.Discount));
        // _suppressPaidTouch is true only for the duration of this restore of Paid.
        _suppressPaidTouch = true;
        _numPaid.Value = Math.Min(_numPaid.Maximum, Math.Max(_numPaid.Minimum, state.Paid));
        _suppressPaidTouch = false;
        SetGstCalculationMode(state.GstCalculationMode);
        _chkUseIgstOnBill.Checked = state.UseIgstOnBill;
        _dtp.Value = state.InvoiceDate.Date;
        ApplyIgstVisibility();
        _pendingPreviewAction = state.PendingPreview;
        _pendingSmsAction = state.PendingSms;
        _pendingWhatsappAction = state.PendingWhatsapp;
        RefreshPendingActionVisuals();

        // Column setup runs before rows are added, because the loop below writes by column name.
        EnsureBillingGridColumns();
        if (clearGridBeforeLoad) _grid.Rows.Clear();
        foreach (var line in state.Lines)
        {
            var idx = _grid.Rows.Add();
            var row = _grid.Rows[idx];
            row.Cells[ColFinishedProductId].Value = line.FinishedProductId;
            row.Cells[ColProductId].Value = line.ProductId;
            row.Cells[ColComboPackId].Value = line.ComboPackId;
            row.Cells[ColComboName].Value = line.ComboName;
            row.Cells[ColComboBaseQty].Value = line.ComboBaseQty;
            row.Cells[ColItemCode].Value = line.ItemCode;
            row.Cells[ColProductName].Value = line.ProductName;
            row.Cells[ColHsn].Value = line.HsnCode;
            row.Cells[ColSgst].Value = line.Sgst;
            row.Cells[ColCgst].Value = line.Cgst;
            row.Cells[ColQty].Value = line.Qty;
            row.Cells[ColRate].Value = line.Rate;
            // Bill-only marking and custom extra fields are reapplied per row after the standard
            // cells are set.
            if (line.IsBillOnly) MarkRowAsBillOnly(row, false);
            if (!string.IsNullOrWhiteSpace(line.ExtraFieldsJson))
                BillingCustomColumns.WriteRow(row, line.ExtraFieldsJson!);
            SyncMeasureUnitOptionsFromProductMaster(row);
        }

        // Combo lines saved one per component are written back as separate rows first;
        // CollapseExpandedComboRows runs only after all of them have been added.
        CollapseExpandedComboRows();
        // The steps after loading run in this order: the blank entry row is ensured first, then
        // the summary is recalculated, and the caption is updated once the party controls hold the
        // restored values.
        EnsureOneBlankRow();
        RecalculateSummary();
        UpdateCurrentBillTabCaption();
        ReloadSpecialPricesInGridAsync();
    }

    private void FocusProductSearch()
    {
        // The method exits quietly when the form is disposed or has no handle yet, since
        // BeginInvoke needs a handle. Calls from other threads are re-posted to the UI thread.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(FocusProductSearch));
            return;
        }

        _txtItemSearch.Focus();
        _txtItemSearch.SelectAll();
    }

    private async Task OnAddToBillAsync()
    {
        // When the suggestion list is showing, Add selects its first entry if nothing is
        // highlighted, and commits that suggestion instead of searching.
        if (_lstSuggestions.Visible && _lstSuggestions.Items.Count > 0)
        {
            if (_lstSuggestions.SelectedIndex < 0) _lstSuggestions.SelectedIndex = 0;
            await SelectSuggestionAsync().ConfigureAwait(true);
            return;
        }

        var searchQ = _txtItemSearch.Text.Trim();
        // An exact match is added directly, after which the search box is cleared, suggestions are
        // hidden and focus returns for the next scan or entry.
        if (TryGetExactProductForSearchQuery(searchQ, out var exact) && exact != null)
        {
            await AddProductToGridAsync(exact).ConfigureAwait(true);
            _txtItemSearch.Clear();
            _lstSuggestions.Visible = false;
            SetSuggestionsVisible(false);
            FocusProductSearch();
            return;
        }

        await TryAddFromSearchTextAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Code/name/barcode/numeric id exact match for the "barcode-style" Add to Bill path.
    /// </summary>
    private bool TryGetExactProductForSearchQuery(string q, out ProductItem? product)
    {
        product = null;
        if (q.Length == 0) return false;

        var numericId = -1;
        // A query is treated as a numeric id only in canonical form. "42" matches id 42, but "042"
        // parses to 42 and fails the round-trip check. Negative numbers never match an id.
        if (int.TryParse(q, out var nId) && q == nId.ToString(System.Globalization.CultureInfo.InvariantCulture))
            numericId = nId;

        // The query is also transliterated so that text typed in Latin script can match a product
        // name stored in Tamil.
        var qTamil = Helpers.Tanglish.OfflineTamilTransliterator.Transliterate(q);
        // The first product in _productAll order that matches wins. All text comparisons ignore
        // case. A finished-product id only matches items whose ProductId is 0, and a product id
        // only matches items whose FinishedProductId is 0.
        product = _productAll.FirstOrDefault(x =>
                      string.Equals(x.ItemCode, q, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(x.ProductName, q, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(x.Thanglish, q, StringComparison.OrdinalIgnoreCase)
                      || (!string.IsNullOrWhiteSpace(qTamil) && string.Equals(x.ProductName, qTamil, StringComparison.OrdinalIgnoreCase))
                      || string.Equals(x.HsnCode, q, StringComparison.OrdinalIgnoreCase)
                      || (!string.IsNullOrWhiteSpace(x.Barcode) &&
                          string.Equals(x.Barcode, q, StringComparison.OrdinalIgnoreCase))
                      || (numericId >= 0 && x.FinishedProductId == numericId && x.ProductId == 0)
                      || (numericId >= 0 && x.ProductId == numericId && x.FinishedProductId == 0));
        return product != null;
    }

    private async Task TryAddFromSearchTextAsync()
    {
        // No new products can be added to a partial return, which may only change lines taken from
        // the original bill.
        if (IsPartialReturnMode)
        {
            MessageBox.Show(this,
                "Partial return only allows lines from the original bill. Change Qty or remove a line; do not add new products.",
                "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var q = _txtItemSearch.Text.Trim();
        if (q.Length == 0) return;

        // Nothing is added and no message is shown when there is no exact match.
        if (!TryGetExactProductForSearchQuery(q, out var product) || product == null)
            return;

        await AddProductToGridAsync(product).ConfigureAwait(true);
        _txtItemSearch.Clear();
        _lstSuggestions.Visible = false;
        SetSuggestionsVisible(false);
        FocusProductSearch();
    }

    /// <summary>
    /// Builds the lookup key for a prefetched request. Query pairs are sorted by key using ordinal
    /// comparison, so insertion order does not matter: route "/x" with pageSize=200 and page=1
    /// becomes "/x?page=1&amp;pageSize=200".
    /// </summary>
    private static string StartupPrefetchKey(string route, IReadOnlyDictionary<string, string>? query)
    {
        if (query == null || query.Count == 0) return route;
        return route + "?" + string.Join("&", query.OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Key + "=" + k.Value));
    }

    private Task<ApiResponseDto> GetStartupAsync(string route, IReadOnlyDictionary<string, string>? query = null)
    {
        // A prefetched task is removed as it is returned, so each one is used at most once. A
        // repeat request, or any request made outside the startup window, goes to the API.
        if (_startupPrefetch != null &&
            _startupPrefetch.Remove(StartupPrefetchKey(route, query), out var prefetched))
        {
            return prefetched;
        }

        return _api.GetAsync(route, query: query);
    }

    private static Dictionary<string, string> MasterPageQuery(int page) => new()
    {
        ["pageSize"] = MasterPageSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Returns true only when the response succeeded and its data holds an "items" array. Any other
    /// shape, including a null response, yields false.
    /// </summary>
    private static bool TryGetItems(ApiResponseDto? r, out JsonElement items)
    {
        items = default;
        if (r is not { Success: true, Data: { } data }) return false;
        return data.TryGetProperty("items", out items) && items.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Collects every row of a paged master list. It returns null only when the first page cannot
    /// be read; after that, partial results are still returned.
    /// </summary>
    private async Task<List<JsonElement>?> GetAllMasterRowsAsync(string route)
    {
        var first = await GetStartupAsync(route, MasterPageQuery(1)).ConfigureAwait(true);
        if (!TryGetItems(first, out var firstItems)) return null;

        var rows = firstItems.EnumerateArray().ToList();
        var totalPages = first.Data is { } d && d.TryGetProperty("totalPages", out var tp)
            ? JsonInt(tp, 0)
            : 0;

        // Without a usable totalPages, pages are fetched one by one. Each page holding a full
        // MasterPageSize rows leads to the next; the first shorter page, or a failed one, ends the
        // loop.
        if (totalPages <= 0)
        {
            var lastCount = rows.Count;
            for (var page = 2; lastCount >= MasterPageSize; page++)
            {
                var r = await _api.GetAsync(route, query: MasterPageQuery(page)).ConfigureAwait(true);
                if (!TryGetItems(r, out var items)) break;
                var pageRows = items.EnumerateArray().ToList();
                rows.AddRange(pageRows);
                lastCount = pageRows.Count;
            }
            return rows;
        }

        // With totalPages known, pages 2 to totalPages are fetched in parallel, with at most four
        // requests in flight. When totalPages is 1 the range is empty and no further request is
        // made.
        using var gate = new SemaphoreSlim(4);
        var pages = await Task.WhenAll(
            Enumerable.Range(2, Math.Max(0, totalPages - 1))
                .Select(async page =>
                {
                    await gate.WaitAsync().ConfigureAwait(true);
                    try
                    {
                        return await _api.GetAsync(route, query: MasterPageQuery(page)).ConfigureAwait(true);
                    }
                    finally
                    {
                        gate.Release();
                    }
                })
                .ToList()).ConfigureAwait(true);
        // Task.WhenAll keeps the results in page order. Appending stops at the first failed page,
        // so later pages are not added even if they succeeded.
        foreach (var r in pages)
        {
            if (!TryGetItems(r, out var items)) break;
            rows.AddRange(items.EnumerateArray());
        }

        return rows;
    }

    private void StartStartupPrefetch()
    {
        // The requests start immediately and are not awaited here. The dictionary is published to
        // _startupPrefetch only once every request has been started.
        var prefetch = new Dictionary<string, Task<ApiResponseDto>>(StringComparer.Ordinal);
        void Start(string route, IReadOnlyDictionary<string, string>? query)
        {
            prefetch[StartupPrefetchKey(route, query)] = _api.GetAsync(route, query: query);
        }

        Start("/settings", null);
        // Both page sizes are queued because they produce different keys, so each one serves only
        // a request whose query matches exactly.
        Start("/masters/payment-modes", new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" });
        Start("/masters/payment-modes", new Dictionary<string, string> { ["pageSize"] = "200", ["page"] = "1" });
        Start("/masters/delivery-modes", new Dictionary<string, string> { ["pageSize"] = "200", ["page"] = "1" });
        Start("/masters/customers", MasterPageQuery(1));
        Start("/masters/dealers", MasterPageQuery(1));
        Start("/masters/finished-products", MasterPageQuery(1));
        Start("/masters/products", MasterPageQuery(1));
        // The active-combos request is not prefetched while combos are being reloaded.
        if (!_reloadingCombos)
            Start("/combos/active", new Dictionary<string, string> { ["channel"] = "billing" });
        Start("/sales/holds", null);
        _startupPrefetch = prefetch;
    }

    private async Task LoadMasterDataAsync()
    {
        // The bearer token is set before the prefetch starts, because those requests are issued
        // right away.
        _api.SetBearerToken(SessionContext.BearerToken);
        StartStartupPrefetch();
        try
        {
            await LoadMasterDataCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // The prefetch dictionary is cleared even if loading fails. Any prefetched tasks not
            // yet used stop being served, and later calls go straight to the API.
            _startupPrefetch = null;
        }
    }

    private async Task AddOrganicProductAsync()
    {
        JsonElement settingsEl = default;
        if (IsPartialReturnMode)
        {
            MessageBox.Show(this, "Partial return only allows lines from the original bill.", "Partial return",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Both checks run before any network call. Without write access to the product master
        // screen, the method returns silently.
        if (!ScreenPermissionHelper.CanWriteScreen("PRODUCT_MASTER")) return;

        try
        {
            var uoms = await UomListHelper.LoadUomCodesAsync(_api).ConfigureAwait(true);
            // Blank template for a new product. The server-previewed code is merged into it below
            // when one is available.
            var initialJson = "{\"ItemCode\":\"\",\"ProductName\":\"\",\"Description\":\"\",\"HsnCode\":\"\",\"Mrp\":0,\"DefaultUom\":\"\",\"PackWeightValue\":null,\"PackWeightUnit\":null,\"LowStockAlertLimit\":null,\"SpecialPrice\":0,\"SgstPercent\":0,\"CgstPercent\":0,\"IgstPercent\":0,\"MonthNumber\":null,\"DurationType\":\"Days\",\"CategoryId\":null,\"EcommEnabled\":false,\"IsActive\":true}";
            initialJson = await WithOrganicPreviewCodeAsync(initialJson).ConfigureAwait(true);
            var codeReadOnly = true;

            _api.SetBearerToken(SessionContext.BearerToken);
            var sr = await _api.GetAsync("/settings");
            // Product codes default to read-only when the settings call fails or lacks a
            // "settings" object.
            if (sr.Success && sr.Data is { } sd && sd.TryGetProperty("settings", out var se) &&
                se.ValueKind == JsonValueKind.Object)
            {
                settingsEl = se;
                codeReadOnly = ReadBoolSetting(se, "ProductCodeReadOnly", fallback: true);
            }

            await UiProductImageSettings.RefreshFeatureFlagsAsync(_api).ConfigureAwait(true);

            // A cancelled dialog leaves everything unchanged. Only a save leads to reloading
            // products and refreshing the category UI and suggestions.
            if (!Dialogs.ProductEditDialog.ShowEdit(
                    this,
                    _api,
                    0,
                    "Add — products",
                    initialJson,
                    uoms,
                    out var jsonOut,
                    out _,
                    codeReadOnly))
            {
                return;
            }

            await ReloadOrganicProductsAsync().ConfigureAwait(true);
            ApplyCategoryCatalogUi();
            RefreshSuggestions();
        }
        catch (Exception ex)
        {
            // Any failure along the way, whether loading, settings or the dialog, is shown as an
            // error message instead of being thrown to the caller.
            MessageBox.Show(this, ex.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Asks the products endpoint for a preview code and writes it into the template under the
    /// property named by ColItemCode. A failed request, a missing or empty code, or JSON that is
    /// not an object all return the template unchanged.
    /// </summary>
    private async Task<string> WithOrganicPreviewCodeAsync(string initialJson)
    {
        JsonElement codeEl = default;
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var prev = await _api.GetAsync("/masters/products", query: new Dictionary<string, string>
            {
                ["previewCode"] = "1"
            });
            if (!prev.Success || prev.Data is not { } pr
                || !pr.TryGetProperty("code", out codeEl)
                || codeEl.ValueKind != JsonValueKind.String)
            {
                return initialJson;
            }

            var gen = codeEl.GetString() ?? "";
            if (gen.Length == 0) return initialJson;

            if (System.Text.Json.Nodes.JsonNode.Parse(initialJson) is not System.Text.Json.Nodes.JsonObject root)
                return initialJson;
            root[ColItemCode] = gen;

            return root.ToJsonString();
        }
        catch
        {
            return initialJson;
        }
    }
}
