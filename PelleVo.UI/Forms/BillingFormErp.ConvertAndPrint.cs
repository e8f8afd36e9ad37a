/*
 * Prefills the billing form from an existing sales order or B2B order so it can be converted to a
 * bill, and prints the last saved slip, invoice or sales order. Each Load…ForConvertAsync method
 * fetches the order from the API and checks whether it can be converted, showing a message and
 * stopping if not. It then calls the matching Populate… method, and only after that records the
 * source order id and retitles the window. Both Populate… methods reset the party combos and
 * header controls and rebuild the item grid row by row. They then collapse combo rows, keep one
 * blank row and recalculate the totals. Printing picks what to fetch from the last-saved ids and
 * passes the JSON to the shared template print helper.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI;
using ZXing;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Converts a sales order into a bill draft. It only proceeds when the order's Status is Open
    /// or PartiallyInvoiced, and it carries only the quantities not yet invoiced.
    /// </summary>
    private async Task LoadSalesOrderForConvertAsync(int salesOrderId)
    {
        // The bearer token is set again before every API call in this file, so each request uses
        // the current session token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var ar = await _api.GetAsync($"/sales/orders/{salesOrderId}").ConfigureAwait(true);
        if (!ar.Success || ar.Data is not { } data)
        {
            MessageBox.Show(this, ar.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A successful response without an "order" object returns silently, with no message and no
        // change to the form.
        if (!data.TryGetProperty("order", out var ord) || ord.ValueKind != JsonValueKind.Object)
            return;

        // A missing or non-string Status becomes an empty string, which fails both allowed checks
        // and is shown as "Unknown".
        var st = ord.TryGetProperty("Status", out var stEl) && stEl.ValueKind == JsonValueKind.String
            ? (stEl.GetString() ?? "").Trim()
            : "";
        if (!string.Equals(st, "Open", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(st, "PartiallyInvoiced", StringComparison.OrdinalIgnoreCase))
        {
            // This mapping is case-sensitive, unlike the check above. For example, "Invoiced" is
            // shown as "Billed", while any other text such as "Draft" is shown as it is.
            var label = st switch
            {
                "Invoiced" => "Billed",
                "Cancelled" => "Cancelled",
                _ => string.IsNullOrEmpty(st) ? "Unknown" : st
            };
            MessageBox.Show(this,
                $"This order cannot be converted to a bill (status: {label}).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // remainingQtyOnly is true, so each grid row gets ordered minus invoiced quantity, and
        // fully invoiced lines are dropped.
        await PopulateFromSalesOrderAsync(ord, data, remainingQtyOnly: true).ConfigureAwait(true);
        // The conversion id is recorded only after the grid has been filled, so an early return
        // above leaves it unchanged.
        _convertSalesOrderId = salesOrderId;
        var ordPayLabel = ord.TryGetProperty("SalesOrderNumber", out var ocn) ? ocn.GetString() ?? "" : "";
        Text = ordPayLabel.Length > 0 ? $"Billing (from order {ordPayLabel})" : "Billing (from sales order)";
        // PopulateFromSalesOrderAsync already copied CollectedAmount into _numCollected. Here a
        // positive amount is also used as the paid amount.
        if (ord.TryGetProperty("CollectedAmount", out var collEl))
        {
            var coll = ScalarNumber(collEl);
            if (coll > 0m)
            {
                // _suppressPaidTouch is true only while the value is assigned, and _paidTouched is
                // then set true explicitly. For example, a collected 1500 with a Maximum of 1000
                // sets paid to 1000.
                _suppressPaidTouch = true;
                _numPaid.Value = Math.Min(_numPaid.Maximum, coll);
                _suppressPaidTouch = false;
                _paidTouched = true;
            }
        }
    }

    /// <summary>
    /// Converts a B2B order into a bill draft. It refuses orders that already have an invoice or
    /// are cancelled. Each field is read under a camelCase name first and then under a PascalCase
    /// name.
    /// </summary>
    private async Task LoadB2bOrderForConvertAsync(int b2bOrderId)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var ar = await _api.GetAsync($"/b2b/orders/{b2bOrderId}").ConfigureAwait(true);
        if (!ar.Success || ar.Data is not { } data)
        {
            // A null API message is replaced by a fixed fallback text.
            MessageBox.Show(this, ar.Message ?? "Failed to load B2B order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!data.TryGetProperty("order", out var ord) || ord.ValueKind != JsonValueKind.Object)
            return;

        // JsonInt falls back to 0, so a missing or non-numeric invoiceId lets the InvoiceId
        // spelling be tried next. Any id above 0 counts as already billed.
        var invId = ord.TryGetProperty("invoiceId", out var invEl) ? JsonInt(invEl, 0) : 0;
        if (invId <= 0 && ord.TryGetProperty("InvoiceId", out var invEl2))
            invId = JsonInt(invEl2, 0);
        if (invId > 0)
        {
            // The invoice number is optional; without it, the message omits the bracketed number.
            var invNo = ord.TryGetProperty("invoiceNumber", out var invNoEl) && invNoEl.ValueKind == JsonValueKind.String
                ? invNoEl.GetString() ?? ""
                : ord.TryGetProperty("InvoiceNumber", out var invNoEl2) && invNoEl2.ValueKind == JsonValueKind.String
                    ? invNoEl2.GetString() ?? ""
                    : "";
            MessageBox.Show(this,
                string.IsNullOrWhiteSpace(invNo)
                    ? "This B2B order already has an ERP bill."
                    : $"This B2B order already has an ERP bill ({invNo}).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Either spelling being true is enough to block conversion. JsonBool defaults to false
        // when the value cannot be read.
        if ((ord.TryGetProperty("isCancelled", out var cn) && JsonBool(cn, false))
            || (ord.TryGetProperty("IsCancelled", out var cn2) && JsonBool(cn2, false)))
        {
            MessageBox.Show(this,
                "A cancelled B2B order cannot be converted to a bill.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The grid is filled before the ids are stored. _convertSalesOrderId is zeroed so that a
        // sales-order id from an earlier conversion does not stay set alongside the B2B id.
        await PopulateFromB2bOrderAsync(ord, data).ConfigureAwait(true);
        _convertB2bOrderId = b2bOrderId;
        _convertSalesOrderId = 0;
        var label = ord.TryGetProperty("orderNumber", out var onEl) && onEl.ValueKind == JsonValueKind.String
            ? onEl.GetString() ?? ""
            : ord.TryGetProperty("OrderNumber", out var onEl2) && onEl2.ValueKind == JsonValueKind.String
                ? onEl2.GetString() ?? ""
                : "";
        Text = label.Length > 0 ? $"Billing (from B2B order {label})" : "Billing (from B2B order)";
    }

    /// <summary>
    /// Fills the form from a B2B order. Sale type, payment mode, credit flag and date are fixed
    /// values, not read from the order, and the GST mode is only changed when the order carries
    /// tax.
    /// </summary>
    private async Task PopulateFromB2bOrderAsync(JsonElement ord, JsonElement data)
    {
        // Restores the full customer and dealer lists before selecting a party, so an id found in
        // _customerAll is also present in the combo's items.
        _customerSelectable.Clear();
        _customerSelectable.AddRange(_customerAll);
        _dealerSelectable.Clear();
        _dealerSelectable.AddRange(_dealerAll);
        ResetPartyCombo(_cmbCustomer, _customerSelectable);
        ResetPartyCombo(_cmbDealer, _dealerSelectable);

        // B2B bills are always customer, credit sales dated today.
        _cmbSaleType.SelectedItem = "Customer";
        SelectPaymentModeByName("Credit");
        _chkCredit.Checked = true;
        _dtp.Value = DateTime.Today;

        var notes = ord.TryGetProperty("notes", out var noteEl) && noteEl.ValueKind == JsonValueKind.String
            ? noteEl.GetString() ?? ""
            : ord.TryGetProperty("Notes", out var noteEl2) && noteEl2.ValueKind == JsonValueKind.String
                ? noteEl2.GetString() ?? ""
                : "";
        // Existing remarks are kept when the order has no notes.
        if (!string.IsNullOrWhiteSpace(notes))
            _txtRemarks.Text = notes;

        var customerId = ord.TryGetProperty("customerId", out var cidEl) ? JsonInt(cidEl, 0) : 0;
        if (customerId <= 0 && ord.TryGetProperty("CustomerId", out var cidEl2))
            customerId = JsonInt(cidEl2, 0);
        // If the id is not in _customerAll, FirstOrDefault yields null, which is assigned as the
        // selection.
        if (customerId > 0)
            _cmbCustomer.SelectedItem = _customerAll.FirstOrDefault(x => x.Id == customerId);

        var taxAmt = ord.TryGetProperty("taxAmount", out var taxEl) ? ScalarNumber(taxEl) : 0m;
        if (taxAmt <= 0m && ord.TryGetProperty("TaxAmount", out var taxEl2))
            taxAmt = ScalarNumber(taxEl2);
        // If the order has tax greater than 0.0005 but the form is set to WithoutGst, the form
        // switches to the default GST mode. Otherwise the current mode is left as it is.
        if (taxAmt > 0.0005m && GetGstCalculationMode() == GstCalculationMode.WithoutGst)
            SetGstCalculationMode(_defaultGstCalculationMode);
        // IGST is always turned off for B2B conversions, and the column visibility is refreshed to
        // match.
        _chkUseIgstOnBill.Checked = false;
        ApplyIgstVisibility();

        // Existing rows are cleared first. Lines without a product id or with quantity at or below
        // 0.0001 are skipped rather than added as empty rows.
        _grid.Rows.Clear();
        if (data.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in linesEl.EnumerateArray())
            {
                // When neither spelling is present, the kind defaults to "Organic", so the id is
                // treated as a normal product id.
                var productKind = l.TryGetProperty("productKind", out var pkEl) && pkEl.ValueKind == JsonValueKind.String
                    ? pkEl.GetString() ?? ""
                    : l.TryGetProperty("ProductKind", out var pkEl2) && pkEl2.ValueKind == JsonValueKind.String
                        ? pkEl2.GetString() ?? ""
                        : "Organic";
                var prodId = l.TryGetProperty("productId", out var pidEl) ? JsonInt(pidEl, 0) : 0;
                if (prodId <= 0 && l.TryGetProperty("ProductId", out var pidEl2))
                    prodId = JsonInt(pidEl2, 0);
                if (prodId <= 0)
                    continue;

                // A kind containing "finish" in any case means the line's id is a finished-product
                // id. For example, kind "FinishedGoods" with id 42 gives fpId 42 and prodId 0;
                // kind "Organic" gives fpId 0 and prodId 42.
                var isFinished = productKind.Contains("finish", StringComparison.OrdinalIgnoreCase);
                var fpId = isFinished ? prodId : 0;
                prodId = isFinished ? 0 : prodId;

                var qty = l.TryGetProperty("quantity", out var qEl) ? ScalarNumber(qEl) : 0m;
                if (qty <= 0 && l.TryGetProperty("Quantity", out var qEl2))
                    qty = ScalarNumber(qEl2);
                if (qty <= 0.0001m)
                    continue;

                var r = _grid.Rows.Add();
                var row = _grid.Rows[r];
                row.Cells[ColFinishedProductId].Value = fpId;
                row.Cells[ColProductId].Value = prodId;
                // B2B lines never become combo rows, so the combo cells are blanked.
                row.Cells[ColComboPackId].Value = 0;
                row.Cells[ColComboName].Value = "";
                row.Cells[ColComboBaseQty].Value = "";
                row.Cells[ColItemCode].Value =
                    l.TryGetProperty("itemCode", out var icEl) && icEl.ValueKind == JsonValueKind.String
                        ? icEl.GetString() ?? ""
                        : l.TryGetProperty(ColItemCode, out var icEl2) && icEl2.ValueKind == JsonValueKind.String
                            ? icEl2.GetString() ?? ""
                            : "";
                row.Cells[ColProductName].Value =
                    l.TryGetProperty("productName", out var nEl) && nEl.ValueKind == JsonValueKind.String
                        ? nEl.GetString() ?? ""
                        : l.TryGetProperty(ColProductName, out var nEl2) && nEl2.ValueKind == JsonValueKind.String
                            ? nEl2.GetString() ?? ""
                            : "";
                row.Cells[ColHsn].Value =
                    l.TryGetProperty("hsnCode", out var hEl) && hEl.ValueKind == JsonValueKind.String
                        ? hEl.GetString() ?? ""
                        : l.TryGetProperty(ColHsn, out var hEl2) && hEl2.ValueKind == JsonValueKind.String
                            ? hEl2.GetString() ?? ""
                            : "";

                // Each GST percent falls back to the second property name only when the first
                // gives zero or less. The formatted values keep at most two decimals, for example
                // 2.5 becomes "2.5" and 9.00 becomes "9".
                var sgst = l.TryGetProperty("sgstPercent", out var sEl) ? ScalarNumber(sEl) : 0m;
                if (sgst <= 0m && l.TryGetProperty(ColSgst, out var sEl2))
                    sgst = ScalarNumber(sEl2);
                var cgst = l.TryGetProperty("cgstPercent", out var cEl) ? ScalarNumber(cEl) : 0m;
                if (cgst <= 0m && l.TryGetProperty(ColCgst, out var cEl2))
                    cgst = ScalarNumber(cEl2);
                row.Cells[ColSgst].Value = sgst.ToString("0.##", CultureInfo.InvariantCulture);
                row.Cells[ColCgst].Value = cgst.ToString("0.##", CultureInfo.InvariantCulture);
                // IGST is derived from SGST and CGST by the shared helper, not read from the
                // order.
                row.Cells[ColIgst].Value = GstPercentHelper.DeriveIgstPercent(sgst, cgst)
                    .ToString("0.##", CultureInfo.InvariantCulture);
                row.Cells[ColQty].Value = qty.ToString("0.####", CultureInfo.InvariantCulture);

                var rate = l.TryGetProperty("unitPrice", out var rEl) ? ScalarNumber(rEl) : 0m;
                if (rate <= 0m && l.TryGetProperty("UnitPrice", out var rEl2))
                    rate = ScalarNumber(rEl2);
                row.Cells[ColRate].Value = rate.ToString("0.####", CultureInfo.InvariantCulture);

                // Special-price options are loaded one row at a time, and each is awaited before
                // the next line is processed.
                await LoadSpecialPriceOptionsIntoRowAsync(row).ConfigureAwait(true);

                // Product master matching uses ProductId when set. Otherwise it looks for a
                // finished-product entry whose ProductId is 0, so the image comes from the right
                // master record.
                var master = _productAll.FirstOrDefault(x =>
                    prodId > 0 ? x.ProductId == prodId : x.FinishedProductId == fpId && x.ProductId == 0);
                if (master != null)
                    LoadRowProductImage(row, master);
                // Only the B2B path syncs measure-unit options from the product master.
                SyncMeasureUnitOptionsFromProductMaster(row);
            }
        }

        // These three steps run once after all lines are added, so totals reflect the whole grid.
        CollapseExpandedComboRows();
        EnsureOneBlankRow();
        RecalculateSummary();
    }

    /// <summary>
    /// Fills the form from a sales order using PascalCase fields and column-named line properties.
    /// With remainingQtyOnly, each line shows only the quantity not yet invoiced.
    /// </summary>
    private async Task PopulateFromSalesOrderAsync(JsonElement ord, JsonElement data, bool remainingQtyOnly)
    {
        _customerSelectable.Clear();
        _customerSelectable.AddRange(_customerAll);
        _dealerSelectable.Clear();
        _dealerSelectable.AddRange(_dealerAll);
        ResetPartyCombo(_cmbCustomer, _customerSelectable);
        ResetPartyCombo(_cmbDealer, _dealerSelectable);

        var st = ord.TryGetProperty("SaleType", out var s1) && s1.ValueKind == JsonValueKind.String
            ? s1.GetString() ?? ""
            : "";
        // Any SaleType other than "Dealer" (ignoring case), including a missing one, selects
        // Customer.
        _cmbSaleType.SelectedItem = string.Equals(st, "Dealer", StringComparison.OrdinalIgnoreCase)
            ? "Dealer"
            : "Customer";

        // A present but null PaymentMode string falls back to "Cash". A missing or non-string
        // value leaves the current mode unchanged.
        if (ord.TryGetProperty("PaymentMode", out var pm) && pm.ValueKind == JsonValueKind.String)
            SelectPaymentModeByName(pm.GetString() ?? "Cash");

        // DateTime.TryParse uses the current culture. A date that cannot be parsed keeps the
        // picker's existing value.
        if (ord.TryGetProperty("SalesOrderDate", out var od) && od.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(od.GetString(), out var odUtc))
            _dtp.Value = odUtc;

        // The delivery checkbox is turned off whenever there is no parseable delivery date.
        if (ord.TryGetProperty("DeliveryDate", out var dd) && dd.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(dd.GetString(), out var ddUtc))
        {
            _chkDelivery.Checked = true;
            _dtpDelivery.Value = ddUtc;
        }
        else
            _chkDelivery.Checked = false;

        if (ord.TryGetProperty("PartyName", out var pn) && pn.ValueKind == JsonValueKind.String)
            _txtPartyName.Text = pn.GetString() ?? "";
        // Collected amount is clamped between 0 and the control's Maximum, so a negative value
        // becomes 0.
        if (ord.TryGetProperty("CollectedAmount", out var colEl))
            _numCollected.Value = Math.Min(_numCollected.Maximum, Math.Max(0m, ScalarNumber(colEl)));

        if (ord.TryGetProperty("CustomerId", out var cCust))
        {
            var customerId = JsonInt(cCust, 0);
            if (customerId > 0)
                _cmbCustomer.SelectedItem = _customerAll.FirstOrDefault(x => x.Id == customerId);
        }

        if (ord.TryGetProperty("DealerId", out var cDeal))
        {
            var dealerId = JsonInt(cDeal, 0);
            if (dealerId > 0)
                _cmbDealer.SelectedItem = _dealerAll.FirstOrDefault(x => x.Id == dealerId);
        }

        // The order's own GST mode and IGST flag are applied before rows are added, and column
        // visibility is refreshed to match.
        if (ord.TryGetProperty("GstCalculationMode", out var gcm) && gcm.ValueKind == JsonValueKind.String)
            SetGstCalculationMode(gcm.GetString());

        if (ord.TryGetProperty("UseIgstOnBill", out var uigEl))
            _chkUseIgstOnBill.Checked = JsonBool(uigEl, false);

        ApplyIgstVisibility();

        _grid.Rows.Clear();
        if (data.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in linesEl.EnumerateArray())
            {
                // A line needs either a finished-product id or a product id; lines with neither
                // are skipped.
                var fpId = l.TryGetProperty(ColFinishedProductId, out var fEl) ? JsonInt(fEl, 0) : 0;
                var prodId = l.TryGetProperty("ProductId", out var pEl) ? JsonInt(pEl, 0) : 0;
                if (fpId <= 0 && prodId <= 0)
                    continue;
                var qty = l.TryGetProperty(ColQty, out var qEl) ? ScalarNumber(qEl) : 0m;
                var invQ = l.TryGetProperty("InvoicedQty", out var iEl) ? ScalarNumber(iEl) : 0m;
                // For example, ordered 10 with 4 invoiced leaves 6. With 12 invoiced, the result
                // is clamped to 0 and the line is skipped.
                var remaining = remainingQtyOnly ? Math.Max(0m, qty - invQ) : qty;
                if (remaining <= 0.0001m)
                    continue;

                var r = _grid.Rows.Add();
                var row = _grid.Rows[r];
                row.Cells[ColFinishedProductId].Value = fpId;
                row.Cells[ColProductId].Value = prodId;
                var comboPkgId = l.TryGetProperty(ColComboPackId, out var cpEl) ? JsonInt(cpEl, 0) : 0;
                row.Cells[ColComboPackId].Value = comboPkgId;
                var comboNameText = l.TryGetProperty(ColComboName, out var cnEl) && cnEl.ValueKind == JsonValueKind.String
                    ? (cnEl.GetString() ?? "").Trim()
                    : "";
                // A stored combo name wins. Otherwise a combo id above 0 gets its display name
                // from ComboDisplayName, and non-combo rows stay blank.
                row.Cells[ColComboName].Value = comboNameText.Length > 0
                    ? comboNameText
                    : comboPkgId > 0
                        ? ComboDisplayName(comboPkgId)
                        : "";
                var comboBaseQtyRaw = l.TryGetProperty(ColComboBaseQty, out var cbEl) ? ScalarNumber(cbEl) : 0m;
                // A non-positive stored base quantity is recomputed from the combo, product ids
                // and remaining quantity. Non-combo rows get an empty string.
                row.Cells[ColComboBaseQty].Value = comboPkgId > 0
                    ? (comboBaseQtyRaw > 0m
                        ? comboBaseQtyRaw
                        : ResolveComboBaseQty(comboPkgId, prodId, fpId, remaining)).ToString("0.####", CultureInfo.InvariantCulture)
                    : "";
                row.Cells[ColItemCode].Value = l.TryGetProperty(ColItemCode, out var ic) && ic.ValueKind == JsonValueKind.String ? ic.GetString() ?? "" : "";
                row.Cells[ColProductName].Value = l.TryGetProperty("Description", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "";
                row.Cells[ColHsn].Value = l.TryGetProperty(ColHsn, out var hn) && hn.ValueKind == JsonValueKind.String ? hn.GetString() ?? "" : "";
                // The SGST and CGST cells take the JSON number text, while IGST is computed from
                // parsed values of the same properties.
                row.Cells[ColSgst].Value = l.TryGetProperty(ColSgst, out var sg) ? JsonNumberText(sg, "0") : "0";
                row.Cells[ColCgst].Value = l.TryGetProperty(ColCgst, out var cg) ? JsonNumberText(cg, "0") : "0";
                var sgstPct = l.TryGetProperty(ColSgst, out var sgEl) ? ScalarNumber(sgEl) : 0m;
                var cgstPct = l.TryGetProperty(ColCgst, out var cgEl) ? ScalarNumber(cgEl) : 0m;
                row.Cells[ColIgst].Value = GstPercentHelper.DeriveIgstPercent(sgstPct, cgstPct).ToString("0.##", CultureInfo.InvariantCulture);
                // The quantity cell holds the remaining quantity, not the ordered quantity.
                row.Cells[ColQty].Value = remaining.ToString("0.####", CultureInfo.InvariantCulture);
                row.Cells[ColRate].Value = l.TryGetProperty(ColRate, out var rt) ? JsonNumberText(rt, "0") : "0";

                await LoadSpecialPriceOptionsIntoRowAsync(row).ConfigureAwait(true);

                var master = _productAll.FirstOrDefault(x =>
                    prodId > 0 ? x.ProductId == prodId : x.FinishedProductId == fpId && x.ProductId == 0);
                if (master != null)
                    LoadRowProductImage(row, master);
            }
        }

        CollapseExpandedComboRows();
        EnsureOneBlankRow();
        RecalculateSummary();
    }

    /// <summary>
    /// Prints the most recent save. In order mode it prints the sales order; otherwise it prints a
    /// print-only slip if one was just saved, else the last invoice.
    /// </summary>
    private async Task PrintLastInvoiceAsync()
    {
        if (_orderMode)
        {
            await PrintSalesOrderAsync().ConfigureAwait(true);
            return;
        }

        JsonElement data;
        string title;
        // The slip id takes precedence over the invoice id.
        if (_lastSavedPrintOnlySlipId > 0)
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var ar = await _api.GetAsync($"/sales/print-only-slips/{_lastSavedPrintOnlySlipId}").ConfigureAwait(true);
            if (!ar.Success || ar.Data is not { } d)
            {
                MessageBox.Show(this, ar.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            data = d;
            title = $"Print slip #{_lastSavedPrintOnlySlipId}";
            // The slip id is cleared only after a successful fetch, so a later print falls through
            // to the invoice id. The invoice id is not cleared, so an invoice can be reprinted.
            _lastSavedPrintOnlySlipId = 0;
        }
        else if (_lastSavedInvoiceId > 0)
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var ar = await _api.GetAsync($"/sales/invoices/{_lastSavedInvoiceId}").ConfigureAwait(true);
            if (!ar.Success || ar.Data is not { } d)
            {
                MessageBox.Show(this, ar.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            data = d;
            title = $"Invoice #{_lastSavedInvoiceId}";
        }
        else
        {
            // With neither id set there is nothing to fetch, so the user is told to save first.
            MessageBox.Show(this, "Save bill first, then print/share.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The signature load starts before the logo is awaited, so both requests are in flight at
        // the same time. The signature result is awaited only after the logo is loaded.
        var sigTask = LoadInvoiceSignatureForPrintAsync();
        var logo = await PelleVo.UI.Helpers.InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var sigBytes = await sigTask.ConfigureAwait(true);
        var showShipTo = PelleVo.UI.Helpers.InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        // Paper size, GST settings, IGST use, title, signature, logo, ship-to flag, printer for
        // the current paper and dealer mode are all passed through to the template printer.
        await PelleVo.UI.Helpers.InvoiceTemplatePrintHelper.PrintDirectAsync(this, _api, title, data, SessionContext.Bootstrap?.Business, _billPaperSize, _enableGstSetting, CurrentBillUsesIgst(), _invoiceTitle, sigBytes, logo, showShipTo, ResolvePrinterForCurrentPaper(), isDealer: IsDealerMode()).ConfigureAwait(true);
    }
    /// <summary>
    /// Shows a preview of the sales order rather than sending it straight to a printer.
    /// </summary>
    private async Task PrintSalesOrderAsync()
    {
        // The order id is taken from the order being edited first, then the last saved order, then
        // the open order, and otherwise 0.
        var orderId = _editingSalesOrderId > 0 ? _editingSalesOrderId : _lastSavedSalesOrderId > 0 ? _lastSavedSalesOrderId : _openSalesOrderId ?? 0;
        if (orderId <= 0)
        {
            MessageBox.Show(this, "Save the sales order first, then print.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await PelleVo.UI.Helpers.SalesOrderPrintHelper.ShowPreviewAsync(this, _api, orderId).ConfigureAwait(true);
    }
}
