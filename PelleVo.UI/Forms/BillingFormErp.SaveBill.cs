/*
 * Validates the billing form and saves it as a new or updated sales invoice, or as a print-only
 * slip, through the API client. SaveAsync runs the checks for party, lines, paid, credit, advance
 * and referral in order, then builds a JSON body and posts or puts it. BuildLinePayload turns grid
 * rows into line objects and checks stock per product. The _isSaving flag and SetSaveUiBusy are
 * set together and cleared in finally blocks, so a second call that arrives while a save is
 * running returns at once. After a successful save the form is cleared and the edit and conversion
 * ids are reset to zero.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Entry point for Save. Sales orders and partial returns go to their own save methods.
    /// Everything else goes through the validation chain below, and any failed check shows a
    /// message and returns before the busy flag is set.
    /// </summary>
    private async Task SaveAsync()
    {
        // Re-entry guard: a save that is already running owns the form until its finally block
        // clears this flag.
        if (_isSaving)
            return;

        // Order mode skips all invoice checks. The busy flag and UI state are restored in finally
        // even if SaveSalesOrderAsync throws.
        if (_orderMode)
        {
            _isSaving = true;
            SetSaveUiBusy(true);
            try { await SaveSalesOrderAsync().ConfigureAwait(true); }
            finally { _isSaving = false; SetSaveUiBusy(false); }
            return;
        }
        // A positive _returningInvoiceId means the form is returning a bill, so the save goes to
        // SavePartialReturnAsync with the same busy handling.
        if (_returningInvoiceId > 0)
        {
            _isSaving = true;
            SetSaveUiBusy(true);
            try { await SavePartialReturnAsync().ConfigureAwait(true); }
            finally { _isSaving = false; SetSaveUiBusy(false); }
            return;
        }

        // When the edit screen shows amounts remaining after a return, saving is refused outright
        // and nothing is sent.
        if (_editShowsRemainingAfterReturn)
        {
            MessageBox.Show(this,
                "This bill has a sales return. Qty, total and paid shown here are the remaining amounts after return.\n\n" +
                "• To return more: Bill list → Return\n" +
                "• To sell again: New bill (F6)\n\n" +
                "Saving this screen would change the original bill history, so Save is blocked.",
                "Remaining after return",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The sale type decides which combo must hold the party. A party counts only when an item
        // is selected and its Id is positive.
        var saleType = IsDealerMode() ? "Dealer" : "Customer";
        var customer = _cmbCustomer.SelectedItem as PartyItem;
        var dealer = _cmbDealer.SelectedItem as PartyItem;
        var hasParty = saleType == "Dealer"
            ? dealer is not null && dealer.Id > 0
            : customer is not null && customer.Id > 0;

        // Enforced only when the require-party setting is on. Focus moves to the combo that is
        // missing a value.
        if (_requirePartyOnBill && !hasParty)
        {
            if (saleType == "Customer")
            {
                MessageBox.Show(this, "Select a valid customer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbCustomer.Focus();
            }
            else
            {
                MessageBox.Show(this, "Select a valid dealer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbDealer.Focus();
            }

            return;
        }

        // A null result means BuildLinePayload already showed its own warning, so no further
        // message is needed here.
        var lines = BuildLinePayload();
        if (lines is null) return;
        // An empty list means no row had a product or a bill-only name.
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one product before saving.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtItemSearch.Focus();
            return;
        }

        // The grand total is read back from the label text using invariant culture. If the text
        // does not parse, the current Paid value is used as the total.
        var grand = decimal.TryParse(_lblGrandTotal.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var gt)
            ? gt
            : _numPaid.Value;
        // The previous balance is clamped at zero, so a negative balance never lowers the amount
        // due.
        var prevBalSave = _includePreviousBalance && !_orderMode ? Math.Max(0m, _previousBalance) : 0m;
        var amountDueBill = _includePreviousBalance && prevBalSave > 0m ? grand : grand + prevBalSave;

        // A paid field the user never typed (not touched, zero) defaults to the grand total when
        // the "Auto fill paid with grand total" preference is on.
        decimal? paidToSend = _paidTouched || _numPaid.Value > 0m ? _numPaid.Value : null;
        // Auto-fill takes priority. The round-off branch runs only when auto-fill does not apply.
        // Example: grand 100.00, round-off 0.40, paid 99.60 gives |99.60 − 99.60| = 0 ≤ 0.01, so
        // 100.00 is sent.
        if (_autoFillPaidWithGrandTotal && !_paidTouched && !_chkCredit.Checked && !_orderMode)
            paidToSend = grand;
        else if (_roundOffGrandTotal && !_chkCredit.Checked && paidToSend.HasValue && _lastRoundOff > 0.0001m
                 && Math.Abs(paidToSend.Value - (grand - _lastRoundOff)) <= 0.01m)
            paidToSend = grand;

        // Advance is used only up to the shortfall. Example: due 500, paid 300, advance balance
        // 150 gives need 200, so 150 is applied.
        var advanceToApply = 0m;
        if (_overpayAsAdvanceSetting && _overpayAsAdvanceEnabled && _chkUseAdvance.Checked && _advanceBalance > 0.0001m)
        {
            var need = Math.Max(0m, amountDueBill - _numPaid.Value);
            advanceToApply = Math.Min(_advanceBalance, need);
        }

        // The check runs only after the user has typed Paid. With a 0.01 tolerance, paid plus
        // applied advance that reaches the amount due conflicts with a credit bill.
        if (_chkCredit.Checked && _paidTouched && (_numPaid.Value + advanceToApply) >= amountDueBill - 0.01m)
        {
            MessageBox.Show(this,
                "Credit is selected, but Paid" + (advanceToApply > 0.0001m ? " + advance" : "") + " covers the full amount due (bill + previous balance if any).\n\n" +
                "Uncheck Credit, or enter a Paid amount less than the total due.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _numPaid.Focus();
            return;
        }

        // When nothing is being sent, the raw Paid value is used for the check. Example: paid 600
        // against due 500 gives an overpay of 100.
        var paidForCheck = paidToSend ?? _numPaid.Value;
        var overpayNow = Math.Max(0m, paidForCheck - amountDueBill);
        // Without a selected party, an overpayment has nowhere to be stored as advance, so the
        // save stops.
        if (overpayNow > 0.0001m && !hasParty)
        {
            MessageBox.Show(this,
                $"Paid is more than the bill by {overpayNow:0.00}. Select a {(saleType == "Dealer" ? "dealer" : "customer")} to save the extra as advance.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // No is the default button. After Yes, control yields to the message loop and _isSaving is
        // checked again, so this call stops if another save started in the meantime.
        if (!_orderMode && _confirmCreditOnSave && hasParty && _chkCredit.Checked)
        {
            var r = MessageBox.Show(this, "You selected Credit for this bill.\n\nDo you want to save it as a credit bill?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
            _lastSaveKeyPressUtc = DateTime.UtcNow;
            await Task.Yield();
            if (_isSaving) return;
        }

        // The same confirm-yield-recheck pattern is used before an overpayment is stored as
        // advance.
        if (_overpayAsAdvanceSetting && _overpayAsAdvanceEnabled && hasParty && overpayNow > 0.0001m)
        {
            var who = saleType == "Dealer" ? "dealer" : "customer";
            var ok = MessageBox.Show(this,
                $"You entered Paid more than the bill amount. Extra {overpayNow:0.00} will be saved as advance for this {who} and can be used on later bills. Continue?",
                "Paid more than bill", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (ok != DialogResult.Yes) return;
            _lastSaveKeyPressUtc = DateTime.UtcNow;
            await Task.Yield();
            if (_isSaving) return;
        }

        _isSaving = true;
        // Paint the Save button / Saved row DOWN before any await — otherwise a repeated Ctrl+S
        // (or a quick double-click) re-enters the handler before the first round trip finishes.
        SetSaveUiBusy(true);
        // Every early return inside this try still reaches the finally block, which clears
        // _isSaving and the busy UI.
        try
        {
            string? updateReason = null;
            // Updating a saved bill requires a reason. A blank or cancelled prompt ends the save
            // without sending anything.
            if (_editingParentInvoiceId > 0)
            {
                updateReason = ReasonPromptDialog.Prompt(this, "Reason to update bill");
                if (string.IsNullOrWhiteSpace(updateReason)) return;
            }

            var refId = CurrentReferredByCustomerId();
            var refPlan = CurrentReferralPlanId();
            // XOR: exactly one of referrer and plan set is rejected. Example: referrer 12 with no
            // plan gives true ^ false, so a warning is shown.
            if ((refId ?? 0) > 0 ^ (refPlan ?? 0) > 0)
            {
                MessageBox.Show(this, "Select both Referred by and Coupon plan, or leave both empty.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A customer cannot refer themselves. The comparison is against the selected
            // customer's Id.
            if ((refId ?? 0) > 0 && hasParty && customer is not null && refId == customer.Id)
            {
                MessageBox.Show(this, "Referred by cannot be the same as the billed customer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Editing normally sends a PUT to the parent invoice. If the create-new-on-edit
            // setting is on, a new invoice is posted instead and convertFromInvoiceId carries the
            // parent id.
            var editingSavedBill = _editingParentInvoiceId > 0;
            var createNew = !editingSavedBill || _createNewBillOnEditBill;
            var gstModeApi = PelleVo.UI.Helpers.GstCalculationHelper.ToApiValue(GetGstCalculationMode());

            // Credit is sent only with a party. useAdvance follows the checkbox as long as both
            // advance settings are on, even when no advance was applied above.
            var creditForApi = hasParty && _chkCredit.Checked;
            var useAdvanceForApi = _overpayAsAdvanceSetting && _overpayAsAdvanceEnabled && _chkUseAdvance.Checked;
            var convertSoId = _convertSalesOrderId > 0 ? (int?)_convertSalesOrderId : null;
            var convertB2bId = _convertB2bOrderId > 0 ? (int?)_convertB2bOrderId : null;
            var saleSource = convertB2bId.HasValue ? "B2B" : null;
            var billDiscount = ResolveBillDiscountAmount();
            var discountMode = _cmbDiscountMode.SelectedItem?.ToString() ?? "%";
            var discountInput = _numDiscount.Value;

            // There are two anonymous shapes because the property names differ. The dealer body
            // has dealerId and no referral fields. The customer body has customerId plus the
            // referrer and plan ids.
            object body = saleType == "Dealer"
                ? new
                {
                    saleType,
                    dealerId = hasParty ? dealer!.Id : (int?)null,
                    billingDate = DatePickerHelper.ToApiDate(_dtp),
                    payment = _cmbPay.SelectedItem?.ToString() ?? "Cash",
                    modeOfDelivery = CurrentModeOfDelivery(),
                    shippingChargeMode = CurrentShippingChargeMode(),
                    shippingChargeAmount = CurrentShippingChargeAmount(),
                    remarks = CurrentRemarks(),
                    isCredit = creditForApi,
                    paid = paidToSend,
                    useAdvance = useAdvanceForApi,
                    gstCalculationMode = gstModeApi,
                    useIgstOnAllRows = _chkUseIgstOnBill.Checked,
                    billDiscount,
                    discountMode,
                    discountInput,
                    items = lines,
                    convertFromInvoiceId = createNew && editingSavedBill ? _editingParentInvoiceId : (int?)null,
                    updateReason,
                    convertSalesOrderId = convertSoId,
                    convertB2bOrderId = convertB2bId,
                    saleSource
                }
                : new
                {
                    saleType,
                    customerId = hasParty ? customer!.Id : (int?)null,
                    billingDate = DatePickerHelper.ToApiDate(_dtp),
                    payment = _cmbPay.SelectedItem?.ToString() ?? "Cash",
                    modeOfDelivery = CurrentModeOfDelivery(),
                    shippingChargeMode = CurrentShippingChargeMode(),
                    shippingChargeAmount = CurrentShippingChargeAmount(),
                    remarks = CurrentRemarks(),
                    referredByCustomerId = CurrentReferredByCustomerId(),
                    referralPlanId = CurrentReferralPlanId(),
                    isCredit = creditForApi,
                    paid = paidToSend,
                    useAdvance = useAdvanceForApi,
                    gstCalculationMode = gstModeApi,
                    useIgstOnAllRows = _chkUseIgstOnBill.Checked,
                    billDiscount,
                    discountMode,
                    discountInput,
                    items = lines,
                    convertFromInvoiceId = createNew && editingSavedBill ? _editingParentInvoiceId : (int?)null,
                    updateReason,
                    convertSalesOrderId = convertSoId,
                    convertB2bOrderId = convertB2bId,
                    saleSource
                };

            // The session token is set on the client before each request, so the call uses the
            // current login.
            _api.SetBearerToken(SessionContext.BearerToken);
            // A print-only save posts to the slip endpoint instead of the invoices endpoint and
            // does not create an invoice.
            if (IsPrintOnlyNewBillSave())
            {
                var pr = await WhileSaving(() => _api.PostJsonAsync("/sales/print-only-slips", body)).ConfigureAwait(true);
                if (!pr.Success)
                {
                    MessageBox.Show(this, pr.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Only one of the last-saved ids is non-zero after a save: here the slip id is
                // kept and the invoice id is cleared.
                _lastSavedInvoiceId = 0;
                // The slip id comes from the response's slipId property. If Data or that property
                // is missing, it falls back to 0.
                _lastSavedPrintOnlySlipId = pr.Data is { } prd && prd.TryGetProperty("slipId", out var sid) ? JsonInt(sid, 0) : 0;
                if (_showSaveSuccessMessage)
                    MessageBox.Show(this, pr.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // The edit and conversion ids are reset after ClearForNextBill, so the next bill
                // starts as a plain new sale.
                ClearForNextBill();
                _editingParentInvoiceId = 0;
                _editingParentInvoiceNo = "";
                _convertSalesOrderId = 0;
                _convertB2bOrderId = 0;
                await WhileSaving(RefreshPartyAvailabilityAsync).ConfigureAwait(true);
                return;
            }

            // createNew chooses between POST to the collection and PUT to the parent invoice's
            // URL.
            var response = await WhileSaving(() => createNew
                    ? _api.PostJsonAsync("/sales/invoices", body)
                    : _api.PutJsonAsync($"/sales/invoices/{_editingParentInvoiceId}", body))
                .ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _lastSavedPrintOnlySlipId = 0;
            // This must be read before _editingParentInvoiceId is reset below. A new bill takes
            // invoiceId from the response (0 if missing), and an updated bill keeps the parent id.
            _lastSavedInvoiceId = createNew
                ? (response.Data is { } rd && rd.TryGetProperty("invoiceId", out var idp) ? JsonInt(idp, 0) : 0)
                : _editingParentInvoiceId;
            if (_showSaveSuccessMessage)
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

            ClearForNextBill();
            _editingParentInvoiceId = 0;
            _editingParentInvoiceNo = "";
            _convertSalesOrderId = 0;
            _convertB2bOrderId = 0;
            // Party availability is refreshed after the reset, still under WhileSaving.
            await WhileSaving(RefreshPartyAvailabilityAsync).ConfigureAwait(true);
        }
        finally
        {
            _isSaving = false;
            SetSaveUiBusy(false);
        }
    }

    /// <summary>
    /// Returns null after showing a warning on invalid quantity or insufficient stock, otherwise
    /// the list of line objects. Stock is checked only after all rows are read, against totals per
    /// product.
    /// </summary>
    private List<object>? BuildLinePayload()
    {
        var lines = new List<object>();
        // Sum qty per product before stock-check: e.g. 1000 ml + 2000 ml from the same 5000 ml
        // product is 3000 ml — per-row checking would (wrongly) pass both rows individually.
        var resaleNeeded = new Dictionary<int, decimal>();
        // Keyed by product id. Resale and finished products are totalled separately because they
        // are looked up in different ways below.
        var finishedNeeded = new Dictionary<int, decimal>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Cells that are empty or not numeric parse to id 0.
            if (row.IsNewRow) continue;
            var finishedId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid) ? fid : 0;
            var resaleId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var rid) ? rid : 0;
            var comboPackId = int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var cid) ? cid : 0;
            // A combo header row expands into one line per part. Its Qty cell acts as the
            // multiplier for every part.
            if (IsComboHeaderRow(row))
            {
                var multiplier = DecimalCell(row.Cells[ColQty].Value);
                if (multiplier <= 0)
                {
                    MessageBox.Show(this, "Quantity must be greater than zero for all selected items.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                var comboGstMode = GetGstCalculationMode();
                foreach (var part in ComboParts(row))
                {
                    var isFinished = string.Equals(part.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase);
                    var finishedProductId = isFinished ? part.ProductId : 0;
                    var resaleProductId = isFinished ? 0 : part.ProductId;
                    // A part qty of zero or less counts as 1. Example: part qty 2 and multiplier 3
                    // gives lineQty 6 toward stock, and lineTotal carries that 6.
                    var lineQty = (part.Qty <= 0 ? 1 : part.Qty) * multiplier;
                    if (resaleProductId > 0)
                    {
                        resaleNeeded.TryGetValue(resaleProductId, out var prev);
                        resaleNeeded[resaleProductId] = prev + lineQty;
                    }
                    else if (finishedProductId > 0)
                    {
                        finishedNeeded.TryGetValue(finishedProductId, out var prev);
                        finishedNeeded[finishedProductId] = prev + lineQty;
                    }

                    // The GST mode is read once per combo. WithoutGst zeroes all three percents,
                    // otherwise IGST is derived from SGST and CGST.
                    var partSg = comboGstMode == GstCalculationMode.WithoutGst ? 0m : part.SgstPercent;
                    var partCg = comboGstMode == GstCalculationMode.WithoutGst ? 0m : part.CgstPercent;
                    var partIg = comboGstMode == GstCalculationMode.WithoutGst ? 0m : GstPercentHelper.DeriveIgstPercent(partSg, partCg);
                    lines.Add(new
                    {
                        finishedProductId,
                        resaleProductId,
                        comboPackId = comboPackId > 0 ? (int?)comboPackId : null,
                        comboName = Convert.ToString(row.Cells[ColComboName].Value) ?? "",
                        qty = part.Qty <= 0 ? 1 : part.Qty,
                        lineTotal = lineQty,
                        unitRate = part.UnitPrice,
                        kgPerPack = 0,
                        cgstPercent = partCg,
                        sgstPercent = partSg,
                        igstPercent = partIg
                    });
                }
                continue;
            }

            var isBillOnly = IsBillOnlyRow(row);
            var productName = Convert.ToString(row.Cells[ColProductName].Value)?.Trim() ?? "";
            // Rows with no product id that are not bill-only are skipped silently, as are
            // bill-only rows with a blank name.
            if (finishedId <= 0 && resaleId <= 0 && !isBillOnly) continue;
            if (isBillOnly && productName.Length == 0) continue;
            var qty = DecimalCell(row.Cells[ColQty].Value);
            if (qty <= 0)
            {
                MessageBox.Show(this, "Quantity must be greater than zero for all selected items.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // Bill-only rows carry no product id, so they add nothing to the stock totals.
            if (!isBillOnly)
            {
                // When a row has both ids, the resale id wins and the row counts only toward
                // resale stock.
                if (resaleId > 0)
                {
                    resaleNeeded.TryGetValue(resaleId, out var prev);
                    resaleNeeded[resaleId] = prev + qty;
                }
                else
                {
                    finishedNeeded.TryGetValue(finishedId, out var prev);
                    finishedNeeded[finishedId] = prev + qty;
                }
            }
            var unitRate = DecimalCell(row.Cells[ColRate].Value);
            var gstMode = GetGstCalculationMode();
            var sgstPercent = gstMode == GstCalculationMode.WithoutGst ? 0m : DecimalCell(row.Cells[ColSgst].Value);
            var cgstPercent = gstMode == GstCalculationMode.WithoutGst ? 0m : DecimalCell(row.Cells[ColCgst].Value);
            var lineIgst = gstMode == GstCalculationMode.WithoutGst
                ? 0m
                : GstPercentHelper.DeriveIgstPercent(sgstPercent, cgstPercent);

            // Custom column values are read from the row and serialized into extraValues for both
            // bill-only and product lines.
            var extras = BillingCustomColumns.SerializeForPayload(BillingCustomColumns.ReadRow(row));

            if (isBillOnly)
            {
                lines.Add(new
                {
                    finishedProductId = 0,
                    resaleProductId = 0,
                    comboName = productName,
                    productName,
                    qty,
                    unitRate,
                    kgPerPack = 0,
                    cgstPercent = cgstPercent,
                    sgstPercent = sgstPercent,
                    igstPercent = lineIgst,
                    hsnCode = Convert.ToString(row.Cells[ColHsn].Value) ?? "",
                    itemCode = Convert.ToString(row.Cells[ColItemCode].Value) ?? "",
                    extraValues = extras
                });
                continue;
            }

            // An empty measure mode defaults to COUNT. The measure columns are optional and read
            // as 0 or an empty string when the grid lacks them.
            var measureMode = Convert.ToString(row.Cells[ColStockMeasureMode].Value)?.Trim().ToUpperInvariant() ?? "COUNT";
            var measure = _grid.Columns.Contains(ColMeasure) ? DecimalCell(row.Cells[ColMeasure].Value) : 0m;
            var measureUnit = _grid.Columns.Contains(ColMeasureUnit)
                ? (Convert.ToString(row.Cells[ColMeasureUnit].Value)?.Trim().ToUpperInvariant() ?? "")
                : "";
            var pricePerSellUom = _grid.Columns.Contains(ColPricePerSellUom) ? DecimalCell(row.Cells[ColPricePerSellUom].Value) : 0m;
            // A missing or zero price per sell unit falls back to the row's unit rate.
            if (pricePerSellUom <= 0) pricePerSellUom = unitRate;
            // Measure fields are sent only when the mode is a measure mode and the measure is
            // positive. In every other case all four are null.
            var isMeasureBill = IsMeasureMode(measureMode) && measure > 0;

            lines.Add(new
            {
                finishedProductId = finishedId,
                resaleProductId = resaleId,
                comboPackId = comboPackId > 0 ? (int?)comboPackId : null,
                qty,
                unitRate,
                billMeasureValue = isMeasureBill ? measure : (decimal?)null,
                billMeasureUnit = isMeasureBill ? measureUnit : null,
                billPricePerMeasure = isMeasureBill ? pricePerSellUom : (decimal?)null,
                billSellPricePerUom = isMeasureBill ? pricePerSellUom : (decimal?)null,
                kgPerPack = 0,
                cgstPercent = cgstPercent,
                sgstPercent = sgstPercent,
                igstPercent = lineIgst,
                extraValues = extras
            });
        }

        // Products not found in _productAll are skipped. The first product that fails the enforced
        // stock check shows its message and the whole payload is discarded.
        foreach (var (resaleId, needed) in resaleNeeded)
        {
            var it = _productAll.FirstOrDefault(x => x.ProductId == resaleId);
            if (it is null || TryValidateProductStockIfEnforced(it, needed, out var msg)) continue;
            ShowInsufficientStockAsync(it, msg!);
            return null;
        }
        foreach (var (finishedId, needed) in finishedNeeded)
        {
            // A finished product is matched by its finished id with ProductId 0, and a failure is
            // reported through a plain warning box.
            var it = _productAll.FirstOrDefault(x => x.FinishedProductId == finishedId && x.ProductId == 0);
            if (it is null || TryValidateProductStockIfEnforced(it, needed, out var msg)) continue;
            MessageBox.Show(this, msg!, "Not enough stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        // Reached only when every row and every stock total passed.
        return lines;
    }
}
