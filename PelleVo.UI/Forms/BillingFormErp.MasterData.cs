/*
 * Loads the billing form's master data and rebuilds its pickers. Settings, payment modes, delivery
 * modes and coupon options load first. Then active customers and dealers fill full lists, keeping
 * the current selection by id. RefreshPartyAvailabilityAsync narrows those full lists to
 * selectable ones by dropping outstanding parties and parties already billed on the chosen date,
 * and drops responses that a newer call has overtaken. Finished products and products are fetched
 * at the same time, and the method ends by reloading combos with the busy indicator held off and
 * reapplying the category UI.
 */
using System.Runtime.Versioning;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Controls;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// The five loaders run one after another, each awaited before the next starts, before any
    /// party or product request is made.
    /// </summary>
    private async Task LoadMasterDataCoreAsync()
    {
        await LoadBillingSettingsAsync();
        await LoadDealerPaymentModesForDialogAsync();
        await LoadPaymentModesAsync();
        await LoadDeliveryModesAsync();
        await LoadReferralCouponOptionsAsync();
            // A null result skips the rebuild, so the customer list and combo keep what they held
            // before.
            var customers = await GetAllMasterRowsAsync("/masters/customers");
            if (customers != null)
            {
                _customerAll.Clear();
                foreach (var row in customers)
                {
                    // A row is dropped only when IsActive is present and reads false; a missing
                    // field or the JsonBool default of true keeps it.
                    if (row.TryGetProperty("IsActive", out var active) && !JsonBool(active, true))
                        continue;
                    _customerAll.Add(new(
                        row.TryGetProperty("CustomerId", out var id) ? JsonInt(id, 0) : 0,
                        row.TryGetProperty("CustomerCode", out var code) ? code.GetString() ?? "" : "",
                        row.TryGetProperty("CustomerName", out var name) ? name.GetString() ?? "" : "",
                        row.TryGetProperty("Mobile", out var mob) ? mob.GetString() ?? "" : "",
                        _customerPartyDisplayOrder));
                }

                // The selected id is read before ResetPartyCombo replaces the items and is then
                // matched in the new list; if that customer is gone, FirstOrDefault yields null
                // and the selection clears.
                var prevCustomerId = (_cmbCustomer.SelectedItem as PartyItem)?.Id ?? 0;
                ResetPartyCombo(_cmbCustomer, _customerAll);
                if (prevCustomerId > 0)
                    _cmbCustomer.SelectedItem = _customerAll.FirstOrDefault(x => x.Id == prevCustomerId);
            }

            var dealers = await GetAllMasterRowsAsync("/masters/dealers");
            if (dealers != null)
            {
                _dealerAll.Clear();
                foreach (var row in dealers)
                {
                    if (row.TryGetProperty("IsActive", out var active) && !JsonBool(active, true))
                        continue;
                    _dealerAll.Add(new(
                        row.TryGetProperty("DealerId", out var id) ? JsonInt(id, 0) : 0,
                        row.TryGetProperty("DealerCode", out var code) ? code.GetString() ?? "" : "",
                        row.TryGetProperty("DealerName", out var name) ? name.GetString() ?? "" : "",
                        row.TryGetProperty("Mobile", out var mob) ? mob.GetString() ?? "" : "",
                        _dealerPartyDisplayOrder));
                }

                var prevDealerId = (_cmbDealer.SelectedItem as PartyItem)?.Id ?? 0;
                ResetPartyCombo(_cmbDealer, _dealerAll);
                if (prevDealerId > 0)
                    _cmbDealer.SelectedItem = _dealerAll.FirstOrDefault(x => x.Id == prevDealerId);
            }

            // Runs after both full lists are rebuilt, because it builds the selectable lists from
            // them and resets both combos again.
            await RefreshPartyAvailabilityAsync();

            // Cleared whether or not the fetches below succeed, so a failed load leaves no
            // products rather than stale ones.
            _productAll.Clear();
            // Both requests start before either is awaited, so the two fetches overlap.
            var fpProductsTask = GetAllMasterRowsAsync("/masters/finished-products");
            var productsTask = GetAllMasterRowsAsync("/masters/products");
            // A null result counts as an empty list, so no finished-product rows are added.
            var finishedProducts = await fpProductsTask ?? new List<JsonElement>();
            foreach (var row in finishedProducts)
            {
                var finishedProductId = row.TryGetProperty(ColFinishedProductId, out var fpid) ? JsonInt(fpid, 0) : 0;
                // Rows without a positive finished-product id are skipped.
                if (finishedProductId <= 0) continue;
                var barcode = row.TryGetProperty("Barcode", out var b) && b.ValueKind == JsonValueKind.String
                    ? (b.GetString() ?? "").Trim()
                    : "";
                var imagePath = row.TryGetProperty("ImagePath", out var imgp) && imgp.ValueKind == JsonValueKind.String
                    ? (imgp.GetString() ?? "").Trim()
                    : "";
                // ProductId is zero on these rows. HasImage is true only for a non-empty trimmed
                // path, and StockQty stays null when the quantity column is absent.
                _productAll.Add(new ProductItem
                {
                    FinishedProductId = finishedProductId,
                    ProductId = 0,
                    CategoryId = row.TryGetProperty("CategoryId", out var cidCat) ? JsonInt(cidCat, 0) : 0,
                    CategoryName = row.TryGetProperty("CategoryName", out var catNm) && catNm.ValueKind == JsonValueKind.String ? catNm.GetString() ?? "" : "",
                    ItemCode = row.TryGetProperty(ColItemCode, out var code) ? code.GetString() ?? "" : "",
                    ProductName = row.TryGetProperty(ColProductName, out var name) ? name.GetString() ?? "" : "",
                    Thanglish = row.TryGetProperty("Thanglish", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "",
                    HsnCode = row.TryGetProperty(ColHsn, out var hsn) ? hsn.GetString() ?? "" : "",
                    Barcode = barcode,
                    HasImage = imagePath.Length > 0,
                    SgstPercent = row.TryGetProperty(ColSgst, out var sg) ? ScalarNumber(sg) : 0m,
                    CgstPercent = row.TryGetProperty(ColCgst, out var cg) ? ScalarNumber(cg) : 0m,
                    Mrp = row.TryGetProperty("Mrp", out var mrpVal) ? ScalarNumber(mrpVal) : 0m,
                    StockQty = row.TryGetProperty(ColQty, out var qy) ? ScalarNumber(qy) : null,
                    StockMeasureMode = JsonString(row, ColStockMeasureMode, "COUNT"),
                    SellPriceUom = JsonString(row, ColSellPriceUom, ""),
                    DefaultUom = JsonString(row, "DefaultUom", "")
                });
            }

            // Awaited only after the finished-product rows are added, so they come before the rows
            // AddOrganicProductRows appends; the result may be null.
            var organicProducts = await productsTask;
            AddOrganicProductRows(organicProducts);

            // The using declaration keeps busy-indicator suppression in force until the method
            // returns, covering the combo reload and hold-button refresh.
            using var comboSync = PelleVo.ApiClient.DorreViaApiClient.SuppressUiBusy();
            await ReloadBillingCombosAsync();
            SyncPartyVisibility();
            await RefreshHoldButtonStateAsync();
            // LoadCombosAsync replaces _productAll every reload; reapply category UI so filters match this catalog.
            ApplyCategoryCatalogUi();
    }

    private async Task RefreshPartyAvailabilityAsync()
    {
        // Entity filter: customers/dealers already billed on the selected invoice date are hidden, unless "show billed in list".
        var version = ++_partyAvailabilityRequestVersion;
        var selectedCustomerId = (_cmbCustomer.SelectedItem as PartyItem)?.Id ?? 0;
        var selectedDealerId = (_cmbDealer.SelectedItem as PartyItem)?.Id ?? 0;
        // Filtering only applies to a new bill when same-day duplicates are not allowed and billed
        // parties are not shown. Otherwise both billed sets stay empty.
        var filterDuplicates = _editingParentInvoiceId <= 0
                               && !_allowDuplicateBillSameDayPerParty
                               && !_showBilledPartyWhenDuplicateNotAllowed;
        var billedCustomers = new HashSet<int>();
        var billedDealers = new HashSet<int>();
        if (filterDuplicates)
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var dateQuery = new Dictionary<string, string>
            {
                ["invoiceDate"] = DatePickerHelper.ToApiDate(_dtp),
            };
            // The stale-response check follows this await; the path without filtering never
            // awaits, so it needs no check.
            var billed = await _api.GetAsync("/sales/billed-parties", default, dateQuery);
            if (version != _partyAvailabilityRequestVersion)
            {
                return;
            }

            // A failed call or missing data leaves both sets empty, so no party is hidden for
            // having been billed.
            if (billed.Success && billed.Data is { } bd)
            {
                if (bd.TryGetProperty("customerIds", out var cIds) && cIds.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in cIds.EnumerateArray())
                    {
                        // Ids that do not read as positive integers are ignored.
                        var id = JsonInt(x, 0);
                        if (id > 0) billedCustomers.Add(id);
                    }
                }

                if (bd.TryGetProperty("dealerIds", out var dIds) && dIds.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in dIds.EnumerateArray())
                    {
                        var id = JsonInt(x, 0);
                        if (id > 0) billedDealers.Add(id);
                    }
                }
            }
        }

        _customerSelectable.Clear();
        // Parties with outstanding ids are excluded whether or not billed filtering is on.
        _customerSelectable.AddRange(_customerAll.Where(x => !_outstandingCustomerIds.Contains(x.Id) && !billedCustomers.Contains(x.Id)));
        _dealerSelectable.Clear();
        _dealerSelectable.AddRange(_dealerAll.Where(x => !_outstandingDealerIds.Contains(x.Id) && !billedDealers.Contains(x.Id)));
        // The billed sets are replaced on every call that gets this far, so they are empty when
        // filtering is off or the request failed.
        _billedCustomerIds.Clear();
        _billedCustomerIds.UnionWith(billedCustomers);
        _billedDealerIds.Clear();
        _billedDealerIds.UnionWith(billedDealers);

        ResetPartyCombo(_cmbCustomer, _customerSelectable);
        ResetPartyCombo(_cmbDealer, _dealerSelectable);
        // If the earlier choice is now filtered out, FirstOrDefault returns null and the combo
        // ends with no selection.
        if (selectedCustomerId > 0)
        {
            _cmbCustomer.SelectedItem = _customerSelectable.FirstOrDefault(x => x.Id == selectedCustomerId);
        }

        if (selectedDealerId > 0)
        {
            _cmbDealer.SelectedItem = _dealerSelectable.FirstOrDefault(x => x.Id == selectedDealerId);
        }
    }
}
