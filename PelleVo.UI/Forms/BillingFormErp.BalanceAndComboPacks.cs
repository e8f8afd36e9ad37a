/*
 * Fetches the selected party's previous and advance balances, rebuilds the combo-pack entries in
 * the product catalog from the server's active billing combos, and sets a catalog item's quantity
 * on the billing grid. Each path ends in RecalculateSummary so the totals match the new state.
 * Combo packs sit in _productAll as ProductItems with a positive ComboPackId and zero ProductId
 * and FinishedProductId. SetProductQtyFromCatalogAsync uses that shape to add or remove whole sets
 * instead of editing one row. The balance load and the combo reload both catch every exception:
 * the first falls back to zero balances, the second keeps the base products.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PelleVo.UI.Controls;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using Jint;
using ZXing;
using ZXing.Common;
using Application = System.Windows.Forms.Application;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;
using DataGridViewAutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using DataGridViewClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode;
using DataGridViewEditMode = System.Windows.Forms.DataGridViewEditMode;
using DataGridViewHeaderBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle;
using DialogResult = System.Windows.Forms.DialogResult;
using Screen = System.Windows.Forms.Screen;
using SystemFonts = System.Drawing.SystemFonts;
using WebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    private async Task LoadPartyPreviousBalanceAsync()
    {
        // Order mode ignores party balances. Both balances and the advance flag are zeroed before
        // the summary is refreshed.
        if (_orderMode)
        {
            _previousBalance = 0m;
            _advanceBalance = 0m;
            _overpayAsAdvanceEnabled = false;
            RecalculateSummary();
            return;
        }

        // A missing selection, or one that is not a PartyItem, gives id 0 and takes the
        // zero-balance path below.
        var dealerMode = IsDealerMode();
        var party = dealerMode
            ? _cmbDealer.SelectedItem as PartyItem
            : _cmbCustomer.SelectedItem as PartyItem;
        var partyId = party == null ? 0 : party.Id;
        if (partyId <= 0)
        {
            _previousBalance = 0m;
            _advanceBalance = 0m;
            RecalculateSummary();
            return;
        }

        try
        {
            // The session token is applied before the request so the call carries the current
            // login.
            _api.SetBearerToken(SessionContext.BearerToken);
            // The query carries the sale type plus exactly one of dealerId or customerId. Ids are
            // formatted with the invariant culture so they never pick up locale-specific
            // characters.
            var query = new Dictionary<string, string> { ["saleType"] = dealerMode ? "DEALER" : "CUSTOMER" };
            if (dealerMode)
            {
                query["dealerId"] = partyId.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                query["customerId"] = partyId.ToString(CultureInfo.InvariantCulture);
            }

            // While an existing invoice is being edited, its id is sent as excludeInvoiceId.
            if (_editingParentInvoiceId > 0)
            {
                query["excludeInvoiceId"] = _editingParentInvoiceId.ToString(CultureInfo.InvariantCulture);
            }

            // ConfigureAwait(true) resumes on the UI thread, which is needed because the code
            // after the await sets _chkUseAdvance.Checked.
            var res = await _api.GetAsync("/sales/party-previous-balance", CancellationToken.None, query)
                .ConfigureAwait(true);
            if (res.Success && res.Data.HasValue)
            {
                var data = res.Data.Value;
                // The previous balance counts only when _includePreviousBalance is on and the
                // server sent the property. JsonDecimal falls back to 0.
                _previousBalance = _includePreviousBalance && data.TryGetProperty("previousBalance", out var prevEl)
                    ? JsonDecimal(prevEl, 0m)
                    : 0m;
                // An absent overpayAsAdvanceEnabled is treated as allowed. Advance applies only if
                // both the server and the local setting allow it. Example: server false and
                // setting true gives disabled, so _advanceBalance becomes 0 even if the server
                // sent one.
                var serverAllowsAdvance = !data.TryGetProperty("overpayAsAdvanceEnabled", out var advEnabledEl)
                    || JsonBool(advEnabledEl, true);
                _overpayAsAdvanceEnabled = serverAllowsAdvance && _overpayAsAdvanceSetting;
                _advanceBalance = _overpayAsAdvanceEnabled && data.TryGetProperty("advanceBalance", out var advEl)
                    ? JsonDecimal(advEl, 0m)
                    : 0m;
                // The use-advance box is ticked again after every successful load.
                _chkUseAdvance.Checked = true;
            }
            else
            {
                _previousBalance = 0m;
                _advanceBalance = 0m;
            }
        }
        catch
        {
            // Any failure, network errors included, zeroes both balances and still reaches
            // RecalculateSummary.
            _previousBalance = 0m;
            _advanceBalance = 0m;
        }

        RecalculateSummary();
    }

    private async Task ReloadBillingCombosAsync()
    {
        const string BillingChannel = "billing";

        // Re-entrancy guard: a reload already in progress, or a disposed form, returns at once.
        // The flag is cleared in finally on every exit.
        if (_reloadingCombos || IsDisposed)
        {
            return;
        }

        _reloadingCombos = true;
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await GetStartupAsync(
                    "/combos/active",
                    new Dictionary<string, string> { ["channel"] = BillingChannel })
                .ConfigureAwait(true);
            // The form may have closed while the request was pending, so nothing is touched after
            // disposal.
            if (IsDisposed)
            {
                return;
            }

            // Old combo entries are removed before the response is checked. A failed or empty
            // response therefore leaves only base products and skips the follow-up steps at the
            // end.
            _productAll.RemoveAll(x => x.ComboPackId > 0);
            JsonElement items;
            if (!res.Success || !res.Data.HasValue || !res.Data.Value.TryGetProperty("items", out items) || items.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var row in items.EnumerateArray())
            {
                // Rows without a positive comboPackId are skipped entirely.
                var id = row.TryGetProperty("comboPackId", out var idEl) ? JsonInt(idEl, 0) : 0;
                if (id <= 0)
                {
                    continue;
                }

                var lines = new List<ComboLineItem>();
                if (row.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in linesEl.EnumerateArray())
                    {
                        // A productKind that is absent or not a string becomes an empty string.
                        var productKind = line.TryGetProperty("productKind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                            ? kindEl.GetString() ?? ""
                            : "";
                        var productId = line.TryGetProperty("productId", out var productEl)
                            ? JsonInt(productEl, 0)
                            : 0;
                        // Lines without a positive productId are dropped from the pack.
                        if (productId <= 0)
                        {
                            continue;
                        }

                            // Absent values fall back to defaults: qty to 1, and unit price and
                            // tax percents to 0. ActualPrice is taken from ComboActualPrice on the
                            // raw line.
                            lines.Add(new ComboLineItem
                            {
                                ProductKind = productKind,
                                ProductId = productId,
                                ItemCode = line.TryGetProperty("itemCode", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() ?? "" : "",
                                ProductName = line.TryGetProperty("productName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "",
                                Qty = line.TryGetProperty("qty", out var lineQty) ? ScalarNumber(lineQty) : 1,
                                UnitPrice = line.TryGetProperty("unitPrice", out var u) ? ScalarNumber(u) : 0,
                                ActualPrice = ComboActualPrice(line),
                                SgstPercent = line.TryGetProperty("sgstPercent", out var sgst) ? ScalarNumber(sgst) : 0,
                                CgstPercent = line.TryGetProperty("cgstPercent", out var cgst) ? ScalarNumber(cgst) : 0,
                                IgstPercent = line.TryGetProperty("igstPercent", out var igst) ? ScalarNumber(igst) : 0
                            });
                    }
                }

                var nm = row.TryGetProperty("comboName", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                // Zero ids mark the item as a whole pack. The item code is built from the id, so
                // pack 12 becomes COMBO-12. The header carries no tax, while per-line taxes stay
                // in ComboLines. StockQty is null.
                _productAll.Add(new ProductItem
                {
                    ComboPackId = id,
                    FinishedProductId = 0,
                    ProductId = 0,
                    CategoryId = 0,
                    CategoryName = "Combo packs",
                    ItemCode = "COMBO-" + id.ToString(CultureInfo.InvariantCulture),
                    ProductName = nm.Length > 0 ? nm : "Combo pack",
                    HsnCode = "",
                    Barcode = "",
                    HasImage = ComboHasImage(row),
                    SgstPercent = 0m,
                    CgstPercent = 0m,
                    Mrp = row.TryGetProperty("sellingPrice", out var sp) ? ScalarNumber(sp) : 0m,
                    StockQty = null,
                    ComboLines = lines
                });
            }

            // These steps run once, after every pack has been added.
            FillMissingComboNames();
            FillComboBaseQtys();
            CollapseExpandedComboRows();
            RecalculateSummary();
        }
        catch
        {
            // Keep base product list if combo loading fails.
        }
        finally
        {
            _reloadingCombos = false;
        }
    }

    private async Task SetProductQtyFromCatalogAsync(ProductItem p, decimal qty)
    {
        // A negative quantity is clamped to 0, which removes the item below.
        if (qty < 0)
        {
            qty = 0;
        }

        // A whole-pack item is handled as a count of sets. Example: qty 2.5 rounds away from zero
        // to 3, so with 1 current set AddProductToGridAsync runs twice. Qty 0 removes every set
        // one at a time.
        if (p.ComboPackId > 0
            && p.ProductId <= 0
            && p.FinishedProductId <= 0)
        {
            var currentSets = ComboSetCount(p.ComboPackId);
            var targetSets = (int)Math.Round(qty, MidpointRounding.AwayFromZero);
            while (currentSets < targetSets)
            {
                await AddProductToGridAsync(p, true).ConfigureAwait(true);
                currentSets++;
            }

            while (currentSets > targetSets)
            {
                RemoveOneComboSet(p.ComboPackId);
                currentSets--;
            }

            return;
        }

        DataGridViewRow? match = null;
        foreach (DataGridViewRow gridRow in _grid.Rows)
        {
            if (gridRow.IsNewRow)
            {
                continue;
            }

            // Cell values that are missing or not numeric parse as 0.
            int gridFinishedId = int.TryParse(Convert.ToString(gridRow.Cells[ColFinishedProductId].Value), out var f) ? f : 0;
            int gridProductId = int.TryParse(Convert.ToString(gridRow.Cells[ColProductId].Value), out var pr) ? pr : 0;
            int gridComboPack = int.TryParse(Convert.ToString(gridRow.Cells[ColComboPackId].Value), out var co) ? co : 0;
            // Rows must share the item's ComboPackId, which is 0 for plain products, so a plain
            // product never matches a row belonging to a pack.
            if (gridComboPack != p.ComboPackId)
            {
                continue;
            }

            // A product item matches on ProductId. A finished-product item matches on
            // FinishedProductId and only on rows whose ProductId is 0.
            bool comboDynamicRow = p.ProductId > 0 && gridProductId == p.ProductId;
            bool simpleFpRow = p.ProductId <= 0 && gridFinishedId == p.FinishedProductId && gridProductId == 0;
            if (comboDynamicRow || simpleFpRow)
            {
                match = gridRow;
                break;
            }
        }

        if (qty <= 0)
        {
            if (match == null)
            {
                return;
            }

            // Combo rows go through TryDeleteGridRow. Other rows are removed directly, and a blank
            // entry row is kept.
            if (int.TryParse(Convert.ToString(match.Cells[ColComboPackId].Value), out var deleteComboPackId) && deleteComboPackId > 0)
            {
                TryDeleteGridRow(match);
            }
            else
            {
                _grid.Rows.Remove(match);
                EnsureOneBlankRow();
                RecalculateSummary();
            }

            return;
        }

        if (match == null)
        {
            // With no existing row, the item goes through the normal add path with this quantity.
            // The override is cleared in finally so later adds use their default quantity.
            _catalogAddQtyOverride = qty;
            try
            {
                await AddProductToGridAsync(p, true).ConfigureAwait(true);
            }
            finally
            {
                _catalogAddQtyOverride = null;
            }

            return;
        }

        // The stock check covers only updates to an existing row. On failure the row keeps its old
        // quantity.
        if (!TryValidateProductStockIfEnforced(p, qty, out var stockErr))
        {
            await ShowInsufficientStockAsync(p, stockErr).ConfigureAwait(true);
            return;
        }

        // The quantity is written with at most two decimals, so 2.50 becomes "2.5" and 3 becomes
        // "3".
        match.Cells[ColQty].Value = qty.ToString("0.##", CultureInfo.InvariantCulture);
        RecalculateSummary();
    }
}
