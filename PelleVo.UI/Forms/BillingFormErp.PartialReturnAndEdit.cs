/*
 * Implements three async workflows on the billing form that share its grid, party combos,
 * discount, paid and shipping controls. SavePartialReturnAsync reads return quantities from the
 * grid and checks them against _returnMaxQtyByInvoiceLineId. It then asks for confirmation and a
 * reason, posts a credit note, and resets the form. LoadInvoiceForEditAsync fetches an invoice,
 * fills the header controls, rebuilds the grid, and scales discount and paid amounts when part of
 * the bill was already returned. LoadSalesOrderForEditAsync fetches an order, hands it to
 * PopulateFromSalesOrderAsync and records the edit target. Each refreshes the bearer token from
 * SessionContext before calling _api.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using GstPercentHelper = PelleVo.UI.Helpers.GstPercentHelper;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{

    /// <summary>
    /// Builds one dictionary per grid row with a positive return qty and collects them in lines,
    /// which is later posted unchanged as the credit-note lines. The first row that fails
    /// validation aborts the whole save with a warning, and no API call is made.
    /// </summary>
    private async Task SavePartialReturnAsync()
    {
        var lines = new List<object>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            // In this mode the product-id cell's Tag holds the invoice line id: it is the key into
            // _returnMaxQtyByInvoiceLineId and is sent as invoiceLineId. Rows without an int tag,
            // or with a tag of zero or less, are skipped silently.
            var fpId = row.Cells[ColProductId].Tag is int fp ? fp : 0;
            if (fpId <= 0)
            {
                continue;
            }

            // A zero or negative qty means the line is not being returned, so it is skipped rather
            // than rejected.
            var enteredQty = DecimalCell(row.Cells[ColQty].Value);
            if (enteredQty <= 0)
            {
                continue;
            }

            // A tagged row whose id has no remaining-qty entry stops the save entirely instead of
            // being skipped.
            if (!_returnMaxQtyByInvoiceLineId.TryGetValue(fpId, out var maxReturnable))
            {
                MessageBox.Show(this, "A line is not part of this bill's returnable items.", "Partial return",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }

            // The 0.0001 tolerance absorbs decimal noise: with 2 remaining, 2.00005 passes but
            // 2.001 is rejected.
            if (enteredQty > maxReturnable + 0.0001m)
            {
                var itemCursor = Convert.ToString(row.Cells[ColProductName].Value) ?? ("Line " + fpId);
                MessageBox.Show(this,
                    $"{itemCursor}: return qty {enteredQty:0.####} exceeds remaining {maxReturnable:0.####}.",
                    "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The rate comes from the grid cell as shown, and it is this value that is posted as
            // unitRate.
            var unitRate = DecimalCell(row.Cells[ColRate].Value);
            lines.Add(new Dictionary<string, object?>
            {
                ["invoiceLineId"] = fpId,
                ["qty"] = enteredQty,
                ["unitRate"] = unitRate
            });
        }

        // Reached when every row was skipped, for example when all quantities were left at 0.
        if (lines.Count == 0)
        {
            MessageBox.Show(this,
                "Enter at least one quantity to return.\n\nReturn qty starts at 0 — type only the qty you are returning on each line.",
                "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Confirm with line summary + totals
        var detail = "";
        decimal totalCredit = 0m;
        // Second pass over the collected dictionaries, only to build the confirmation text; lines
        // holds nothing but these dictionaries, so the type check does not drop entries.
        foreach (var obj in lines)
        {
            if (obj is not Dictionary<string, object?> dict)
            {
                continue;
            }

            var invoiceLineId = dict.TryGetValue("invoiceLineId", out var iv) && iv is int iParsed ? iParsed : 0;
            var returnQty = dict.TryGetValue("qty", out var qv) && qv is decimal qParsed ? qParsed : 0m;
            var unitRate = dict.TryGetValue("unitRate", out var rv) && rv is decimal rParsed ? rParsed : 0m;

            var cursor = "";
            // Linear search of the grid for the row whose tag matches, to label the line as "code
            // — name", or just the name if there is no code.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                if (row.Cells[ColProductId].Tag is int fp && fp == invoiceLineId)
                {
                    cursor = Convert.ToString(row.Cells[ColItemCode].Value) ?? "";

                    var itemDesc = Convert.ToString(row.Cells[ColProductName].Value) ?? "";

                    if (cursor.Length > 0 && itemDesc.Length > 0)
                    {
                        cursor = cursor + " — " + itemDesc;
                    }
                    else if (itemDesc.Length > 0)
                    {
                        cursor = itemDesc;
                    }

                    break;
                }
            }

            if (cursor.Length == 0)
            {
                cursor = "Line " + invoiceLineId;
            }

            // Each line is rounded to 2 places before summing, and Math.Round defaults to banker's
            // rounding: 3 × 33.335 = 100.005 shows as 100.00. This credit is for display only; the
            // request carries qty and unitRate, not the amount.
            var lineCredit = Math.Round(returnQty * unitRate, 2);
            totalCredit += lineCredit;
            detail += $"• {cursor}: return {returnQty:0.####} × {unitRate:0.##} = {lineCredit:0.00}\n";
        }

        var confirm = MessageBox.Show(this,
            "Confirm sales return:\n\n" + detail +
            "\nTotal credit: " + totalCredit.ToString("0.00", CultureInfo.InvariantCulture) + "\n\n" +
            "Stock will increase by these quantities.",
            "Confirm partial return",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes cancels with nothing sent and the entered quantities left in
        // place.
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // An empty or whitespace-only reason blocks the save; the accepted reason is trimmed
        // before it is posted.
        var returnReason = ReasonPromptDialog.Prompt(this, "Partial return — enter reason");
        if (string.IsNullOrWhiteSpace(returnReason))
        {
            MessageBox.Show(this, "A return reason is required.", "Partial return", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The busy overlay is entered before the request, and the finally block exits it even if
        // the post throws.
        FormBusy.Enter(this, "Saving sales return…", true);
        try
        {
            // The credit note is tied to the bill opened for return, dated today through
            // IstTimeHelper, and typed RETURN.
            var postBodyObj = new Dictionary<string, object?>
            {
                ["invoiceId"] = _returningInvoiceId,
                ["noteType"] = "RETURN",
                ["noteDate"] = IstTimeHelper.ToApiDate(IstTimeHelper.Today),
                ["reason"] = returnReason.Trim(),
                ["lines"] = lines
            };
            var resp = await _api.PostJsonAsync("/sales/credit-notes/from-invoice", postBodyObj);

            // On failure the form stays in partial-return mode with its quantities, so the user
            // can correct and retry.
            if (!resp.Success)
            {
                FormBusy.Exit(this);
                MessageBox.Show(this, resp.Message, "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }

            var cmNo = "";
            // creditNoteNumber is optional in the response; without it the success message names
            // only the bill.
            if (resp.Data is { } el && el.TryGetProperty("creditNoteNumber", out var num))
            {
                cmNo = JsonDisplayHelper.ScalarToDisplayString(num);
            }

            FormBusy.Exit(this);
            var billCap = _returningBillNumber;
            MessageBox.Show(this,
                string.IsNullOrEmpty(cmNo)
                    ? "Sales return saved for bill " + billCap + "."
                    : $"Sales return {cmNo} saved for bill {billCap}.\n\n" +
                      "Stock increased for the returned qty.",
                "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Partial-return mode is left before the form is cleared for a new bill.
            ExitPartialReturnMode();
            ClearForNextBill();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Loads an existing invoice into the form for editing. When part of it was already returned,
    /// the grid shows only the quantities still outstanding, and the totals are adjusted to match.
    /// </summary>
    private async Task LoadInvoiceForEditAsync(int invoiceId)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/sales/invoices/" + invoiceId);
        if (!resp.Success || resp.Data is null)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var root = resp.Data.Value;
        // A response without an invoice object returns silently, leaving the form as it was.
        if (!root.TryGetProperty("invoice", out var inv) || inv.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The flag stays raised for the whole population and is lowered in the finally block, even
        // if loading throws.
        _suppressSpecialPriceReload = true;
        try
        {
            _editingParentInvoiceId = invoiceId;
            _editingParentInvoiceNo = inv.TryGetProperty("InvoiceNumber", out var pNoEl) ? (pNoEl.GetString() ?? "") : "";
            var returnedSoFar = inv.TryGetProperty("ReturnedAmount", out var retEl)
                ? ScalarNumber(retEl)
                : 0m;
            var remainingGrand = inv.TryGetProperty("RemainingGrandTotal", out var rgEl)
                ? ScalarNumber(rgEl)
                : 0m;
            var invStatus = inv.TryGetProperty("Status", out var stEl) && stEl.ValueKind == JsonValueKind.String
                ? (stEl.GetString() ?? "").Trim()
                : "";
            // Any returned amount above 0.0001 switches on remaining-after-return mode. This mode
            // drives the title, the per-line qty source, the skipping of fully returned lines, the
            // discount scaling and the paid cap below.
            _editShowsRemainingAfterReturn = returnedSoFar > 0.0001m;
            if (_editShowsRemainingAfterReturn)
            {
                Text = _editingParentInvoiceNo.Length > 0
                    ? "Billing (remaining after return — " + _editingParentInvoiceNo + ")"
                    : "Billing (remaining after return)";
                if (invStatus.Length > 0)
                {
                    Text = Text + " · " + invStatus;
                }
            }
            else
            {
                Text = _editingParentInvoiceNo.Length > 0
                    ? "Billing (Edit " + _editingParentInvoiceNo + ")"
                    : "Billing (Edit)";
            }

            // The selectable party lists are rebuilt from the full lists and the combos reset
            // before the invoice's customer and dealer ids are selected.
            _customerSelectable.Clear();
            _customerSelectable.AddRange(_customerAll);
            _dealerSelectable.Clear();
            _dealerSelectable.AddRange(_dealerAll);
            ResetPartyCombo(_cmbCustomer, _customerSelectable);
            ResetPartyCombo(_cmbDealer, _dealerSelectable);

            var saleTypeForUi = inv.TryGetProperty("SaleType", out var stCust) &&
                                stCust.ValueKind == JsonValueKind.String
                ? stCust.GetString() ?? ""
                : "";
            // Only "Dealer", compared case-insensitively, selects Dealer; any other or missing
            // value selects Customer.
            _cmbSaleType.SelectedItem = string.Equals(saleTypeForUi, "Dealer", StringComparison.OrdinalIgnoreCase)
                ? "Dealer"
                : "Customer";
            if (inv.TryGetProperty("PaymentMode", out var pm) && pm.ValueKind == JsonValueKind.String)
            {
                SelectPaymentModeByName(pm.GetString() ?? "Cash");
            }

            if (inv.TryGetProperty("ModeOfDelivery", out var mod) && mod.ValueKind == JsonValueKind.String)
            {
                SelectDeliveryModeByName(mod.GetString() ?? "");
            }

            var shipMode = inv.TryGetProperty("ShippingChargeMode", out var sm) &&
                           sm.ValueKind == JsonValueKind.String
                ? sm.GetString() ?? "Free"
                : "Free";
            SelectShippingMode(shipMode);
            // The control's Maximum is raised first so that a large stored shipping amount can be
            // assigned; negative amounts are clamped to 0.
            if (inv.TryGetProperty("ShippingChargeAmount", out var shipAmt))
            {
                var sv = JsonDecimal(shipAmt, 0m);
                if (sv > _numShippingAmount.Maximum)
                {
                    _numShippingAmount.Maximum = Math.Max(_numShippingAmount.Maximum, sv);
                }

                _numShippingAmount.Value = Math.Min(_numShippingAmount.Maximum, Math.Max(decimal.Zero, sv));
            }
            else
            {
                _numShippingAmount.Value = decimal.Zero;
            }

            ApplyShippingModeUi();
            _txtRemarks.Text = inv.TryGetProperty("Remarks", out var rem) &&
                               rem.ValueKind == JsonValueKind.String
                ? rem.GetString() ?? ""
                : "";
            // Parsing uses the current culture; an unparsable or missing date leaves the picker
            // unchanged.
            if (inv.TryGetProperty("InvoiceDate", out var dt) &&
                dt.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(dt.GetString(), out var dtp))
            {
                _dtp.Value = dtp;
            }

            // A CustomerId of 0 clears the combo. A missing property leaves it as reset above. An
            // id not in _customerAll makes FirstOrDefault return null as the selection.
            if (inv.TryGetProperty("CustomerId", out var cid))
            {
                var customerId = JsonInt(cid, 0);

                if (customerId > 0)
                {
                    _cmbCustomer.SelectedItem =
                        _customerAll.FirstOrDefault(x => x.Id == customerId);
                }
                else
                {
                    _cmbCustomer.SelectedIndex = -1;
                    _cmbCustomer.Text = "";
                }
            }

            if (inv.TryGetProperty("DealerId", out var did))
            {
                var dealerId = JsonInt(did, 0);

                if (dealerId > 0)
                {
                    _cmbDealer.SelectedItem = _dealerAll.FirstOrDefault(x => x.Id == dealerId);
                }
                else
                {
                    _cmbDealer.SelectedIndex = -1;
                    _cmbDealer.Text = "";
                }
            }

            // Both property casings are accepted, and the first one that is a string wins.
            if (inv.TryGetProperty("GstCalculationMode", out var gm) &&
                gm.ValueKind == JsonValueKind.String)
            {
                SetGstCalculationMode(gm.GetString());
            }
            else if (inv.TryGetProperty("GSTCalculationMode", out var gm2) &&
                     gm2.ValueKind == JsonValueKind.String)
            {
                SetGstCalculationMode(gm2.GetString());
            }

            if (inv.TryGetProperty("UseIgstOnBill", out var usei))
            {
                _chkUseIgstOnBill.Checked = JsonBool(usei, false);
            }
            else
            {
                // Back-compat: if older rows have nonzero invoice-level IGST, infer checkbox as ON.
                var igstTotal = inv.TryGetProperty("IgstTotal", out var igEl) ? ScalarNumber(igEl) : 0m;
                _chkUseIgstOnBill.Checked = igstTotal > 0.0001m;
            }

            ApplyIgstVisibility();
            // The grid is cleared and rebuilt from the response lines.
            _grid.Rows.Clear();
            if (root.TryGetProperty("lines", out var lines) &&
                lines.ValueKind == JsonValueKind.Array)
            {
                foreach (var ln in lines.EnumerateArray())
                {
                    var fpId = ln.TryGetProperty(ColFinishedProductId, out var fid)
                        ? JsonInt(fid, 0)
                        : 0;
                    var prodId = ln.TryGetProperty("ProductId", out var pid) ? JsonInt(pid, 0) : 0;
                    var editComboPackId = ln.TryGetProperty(ColComboPackId, out var cpId)
                        ? JsonInt(cpId, 0)
                        : 0;
                    var billOnlyDesc = ln.TryGetProperty("Description", out var dEl) &&
                                       dEl.ValueKind == JsonValueKind.String
                        ? (dEl.GetString() ?? "").Trim()
                        : "";
                    // A bill-only line has no finished-product or product id but does have a
                    // description. Lines with neither ids nor a description are dropped.
                    var isBillOnlyLine =
                        fpId <= 0 &&
                        prodId <= 0 &&
                        billOnlyDesc.Length > 0;
                    if (fpId <= 0 && prodId <= 0 && !isBillOnlyLine)
                    {
                        continue;
                    }

                    // A missing Qty defaults to 1, and a missing RemainingReturnQty falls back to
                    // the full qty. In remaining mode, Qty 5 with 0 remaining is skipped, while 2
                    // remaining shows a row with qty 2.
                    var fullQty = ln.TryGetProperty("Qty", out var qE) ? ScalarNumber(qE) : 1m;
                    var remainingReturnQty = ln.TryGetProperty("RemainingReturnQty", out var remEl) ? ScalarNumber(remEl) : fullQty;
                    var effectiveQty = _editShowsRemainingAfterReturn ? remainingReturnQty : fullQty;
                    if (_editShowsRemainingAfterReturn && effectiveQty <= 0.0001m)
                    {
                        continue;
                    }

                    var rowIdx = _grid.Rows.Add();
                    var row = _grid.Rows[rowIdx];
                    row.Cells[ColFinishedProductId].Value = fpId;
                    row.Cells[ColProductId].Value = prodId;
                    row.Cells[ColComboPackId].Value = editComboPackId;
                    var editComboName = ln.TryGetProperty(ColComboName, out var cnEl) && cnEl.ValueKind == JsonValueKind.String
                        ? (cnEl.GetString() ?? "").Trim()
                        : "";
                    // The stored combo name is preferred, and ComboDisplayName is consulted only
                    // when the line names no combo but has a pack id.
                    row.Cells[ColComboName].Value = editComboName.Length > 0 ? editComboName : editComboPackId > 0 ? ComboDisplayName(editComboPackId) : "";
                    var editComboBase = ln.TryGetProperty(ColComboBaseQty, out var cbEl) ? ScalarNumber(cbEl) : 0m;
                    // A stored base qty is used when positive. Otherwise it is resolved from the
                    // full invoice qty, not the remaining qty shown in the row.
                    row.Cells[ColComboBaseQty].Value = editComboPackId > 0
                        ? (editComboBase > 0
                            ? editComboBase.ToString("0.####", CultureInfo.InvariantCulture)
                            : ResolveComboBaseQty(editComboPackId, prodId, fpId, fullQty).ToString("0.####", CultureInfo.InvariantCulture))
                        : "";
                    row.Cells[ColItemCode].Value = ln.TryGetProperty(ColItemCode, out var icE) &&
                                                   icE.ValueKind == JsonValueKind.String
                        ? icE.GetString() ?? ""
                        : "";
                    row.Cells[ColProductName].Value = billOnlyDesc.Length > 0
                        ? billOnlyDesc
                        : ln.TryGetProperty("Description", out var desE) &&
                          desE.ValueKind == JsonValueKind.String
                            ? desE.GetString() ?? ""
                            : "";
                    row.Cells[ColHsn].Value = ln.TryGetProperty(ColHsn, out var hsnE) &&
                                              hsnE.ValueKind == JsonValueKind.String
                        ? hsnE.GetString() ?? ""
                        : "";
                    row.Cells[ColSgst].Value = ln.TryGetProperty(ColSgst, out var sgE) ? JsonNumberText(sgE, "0") : "0";
                    row.Cells[ColCgst].Value = ln.TryGetProperty(ColCgst, out var cgE) ? JsonNumberText(cgE, "0") : "0";
                    {
                        // The IGST percent is not read from the line; it is derived from the SGST
                        // and CGST percents through GstPercentHelper.
                        var sgstPct = ln.TryGetProperty(ColSgst, out var sgE2) ? ScalarNumber(sgE2) : 0m;
                        var cgstPct = ln.TryGetProperty(ColCgst, out var cgE2) ? ScalarNumber(cgE2) : 0m;
                        row.Cells[ColIgst].Value = GstPercentHelper
                            .DeriveIgstPercent(sgstPct, cgstPct)
                            .ToString("0.##", CultureInfo.InvariantCulture);
                    }

                    // The qty cell holds invariant text with up to 4 decimals, for example 2.5 and
                    // not 2,5.
                    row.Cells[ColQty].Value = effectiveQty.ToString("0.####", CultureInfo.InvariantCulture);
                    row.Cells[ColRate].Value = ln.TryGetProperty(ColRate, out var ur) ? JsonNumberText(ur, "0") : "0";

                    if (isBillOnlyLine)
                    {
                        MarkRowAsBillOnly(row, false);
                        ApplyBillOnlyPriceOptions(row);
                    }
                    else
                    {
                        // Special price options are loaded one row at a time. The master product
                        // is matched by ProductId when set, otherwise by finished product with
                        // ProductId 0, and the image loads only if a match exists.
                        await LoadSpecialPriceOptionsIntoRowAsync(row);
                        var product = _productAll.FirstOrDefault(x =>
                            prodId > 0 ? x.ProductId == prodId : x.FinishedProductId == fpId && x.ProductId == 0);
                        if (product is not null)
                        {
                            LoadRowProductImage(row, product);
                        }

                        SyncMeasureUnitOptionsFromProductMaster(row);
                        // Measure values are restored only when the column exists and MeasureQty
                        // is positive. The unit is set only if its normalized code is already a
                        // combo item, and the row is recalculated afterwards.
                        if (_grid.Columns.Contains(ColMeasure) && ln.TryGetProperty("MeasureQty", out var mq) &&
                            ScalarNumber(mq) > 0)
                        {
                            row.Cells[ColMeasure].Value = ScalarNumber(mq).ToString("0.####", CultureInfo.InvariantCulture);
                            if (ln.TryGetProperty("MeasureUom", out var muom) && muom.ValueKind == JsonValueKind.String)
                            {
                                var measureUom = MeasureStockUiHelper.NormalizeUomCode(muom.GetString());
                                if (row.Cells[ColMeasureUnit] is DataGridViewComboBoxCell unitCell &&
                                    !string.IsNullOrEmpty(measureUom) &&
                                    unitCell.Items.Contains(measureUom))
                                {
                                    unitCell.Value = measureUom;
                                }
                            }

                            RecalculateMeasureRow(row);
                        }
                    }

                    // Per-line custom columns are written from ExtraFields whenever the property
                    // exists.
                    if (ln.TryGetProperty("ExtraFields", out var extra))
                    {
                        BillingCustomColumns.WriteRow(row, extra);
                    }
                }
            }

            // Combo rows are collapsed before the blank entry row is ensured, and the previous
            // balance is awaited before totals are set.
            CollapseExpandedComboRows();
            EnsureOneBlankRow();

            await RefreshPreviousBalanceAsync();

            // A negative discount is treated as 0. In remaining mode it is scaled by remaining
            // over original grand: 100 × (600 / 1000) = 60, rounded to 4 places.
            var discountTotal = inv.TryGetProperty("DiscountTotal", out var dtEl)
                ? ScalarNumber(dtEl)
                : 0m;
            if (discountTotal < 0m)
                discountTotal = 0m;

            var originalGrandForDiscountScale = inv.TryGetProperty("OriginalGrandTotal", out var ogE)
                ? ScalarNumber(ogE)
                : inv.TryGetProperty("GrandTotal", out var ggDe) ? ScalarNumber(ggDe) : 0m;
            if (_editShowsRemainingAfterReturn &&
                originalGrandForDiscountScale > 0.0001m &&
                remainingGrand >= 0m)
            {
                discountTotal = Math.Round(discountTotal * (remainingGrand / originalGrandForDiscountScale), 4);
            }

            // Amount mode is selected, when offered, so the loaded discount is read as a currency
            // amount and not a percent.
            if (_cmbDiscountMode.Items.Contains("Amount"))
            {
                _cmbDiscountMode.SelectedItem = "Amount";
            }

            // As with shipping, Maximum is raised before assignment, and the value is clamped
            // between Minimum and Maximum.
            if (discountTotal > _numDiscount.Maximum)
            {
                _numDiscount.Maximum = Math.Max(_numDiscount.Maximum, discountTotal);
            }

            _numDiscount.Value = Math.Min(
                _numDiscount.Maximum,
                Math.Max(_numDiscount.Minimum, discountTotal));

            var origGrand = inv.TryGetProperty("OriginalGrandTotal", out var og2)
                ? ScalarNumber(og2)
                : inv.TryGetProperty("GrandTotal", out var gg2) ? ScalarNumber(gg2) : 0m;
            // The grand total used for the paid and credit checks is the remaining grand in
            // remaining mode, otherwise the stored GrandTotal.
            var grand = (_editShowsRemainingAfterReturn && remainingGrand >= 0m)
                ? remainingGrand
                : inv.TryGetProperty("GrandTotal", out var gg)
                    ? ScalarNumber(gg)
                    : 0m;
            var linkedDue = inv.TryGetProperty("AmountPaidTowardsBalance", out var lp2)
                ? ScalarNumber(lp2)
                : 0m;
            var dueCol = inv.TryGetProperty("PreviousBalanceCollected", out var pp2)
                ? ScalarNumber(pp2)
                : 0m;
            // Paid is the sum of the amount paid toward the bill and the previous balance
            // collected, floored at 0.
            var paidTotal = linkedDue + dueCol;
            if (paidTotal < 0m)
            {
                paidTotal = 0m;
            }

            // If the bill was originally paid in full (within 0.01), paid follows the remaining
            // grand: 1000 paid on 1000, with 600 remaining, shows 600. Otherwise paid is capped at
            // the remaining grand: 400 stays 400, and 800 becomes 600.
            if (_editShowsRemainingAfterReturn &&
                origGrand > 0.0001m &&
                Math.Abs(linkedDue - origGrand) <= 0.01m)
            {
                paidTotal = Math.Max(0m, grand);
            }
            else if (_editShowsRemainingAfterReturn)
            {
                paidTotal = Math.Min(paidTotal, Math.Max(0m, grand));
            }

            if (paidTotal > _numPaid.Maximum)
            {
                _numPaid.Maximum = Math.Max(_numPaid.Maximum, paidTotal);
            }

            // _suppressPaidTouch is raised only for this programmatic assignment and lowered
            // straight after it.
            _suppressPaidTouch = true;
            _numPaid.Value = Math.Min(
                _numPaid.Maximum,
                Math.Max(_numPaid.Minimum, paidTotal));
            _suppressPaidTouch = false;
            var creditBalance = grand - paidTotal;
            // Credit is ticked only when more than 0.01 is left unpaid.
            _chkCredit.Checked = creditBalance > 0.01m;

            // With auto-fill on, no credit, and paid equal to grand within 0.01, _paidTouched
            // stays false. Otherwise it is true whenever paid or the linked amount is positive.
            var hideAsZeroBalanceAutoFill = _autoFillPaidWithGrandTotal &&
                                            !_chkCredit.Checked &&
                                            Math.Abs(paidTotal - grand) <= 0.01m;
            _paidTouched = !hideAsZeroBalanceAutoFill && (paidTotal > 0.0001m || linkedDue > 0.0001m);
            // Summary totals are recalculated last, after every control has its loaded value.
            RecalculateSummary();
        }
        finally
        {
            _suppressSpecialPriceReload = false;
        }
    }

    /// <summary>
    /// Fills the form from a sales order with full quantities. The edit id, number and title are
    /// set only after population succeeds; a failed fetch or a missing order object leaves them
    /// untouched.
    /// </summary>
    private async Task LoadSalesOrderForEditAsync(int salesOrderId)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/sales/orders/" + salesOrderId);
        if (!resp.Success || resp.Data is null)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var root = resp.Data.Value;
        if (!root.TryGetProperty("order", out var ord) || ord.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        await PopulateFromSalesOrderAsync(ord, root, remainingQtyOnly: false);
        _editingSalesOrderId = salesOrderId;
        _editingSalesOrderNo = ord.TryGetProperty("SalesOrderNumber", out var noEl) ? (noEl.GetString() ?? "") : "";
        Text = _editingSalesOrderNo.Length > 0
            ? "Sales Order (Edit " + _editingSalesOrderNo + ")"
            : "Sales Order (Edit)";
    }
}
