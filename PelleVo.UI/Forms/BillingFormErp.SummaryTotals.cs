/*
 * Works out the billing form's summary figures from the item grid and writes them to the
 * side-panel labels. RecalculateSummary turns each grid row into one or more tax lines, spreads
 * the bill discount across those lines, and then adds payment and shipping charges, round-off and
 * any previous balance. It then syncs the paid amount, the credit checkbox and the advance rows.
 * The refresh, discount-lookup and save-busy helpers run alongside it on the UI thread, sharing
 * form fields such as _previousBalance and _resolvedBillDiscount.
 */
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;
#pragma warning disable CA1416

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Recomputes every total from scratch on each call, so it can run after any grid, discount,
    /// payment or party change. It also writes back to grid cells (line totals and GST columns),
    /// stores _resolvedBillDiscount and _lastRoundOff, and can change _numPaid and _chkCredit.
    /// </summary>
    private void RecalculateSummary()
    {
        var mode = GetGstCalculationMode();
        // The three percent variables only feed the tax captions. Each keeps the last non-zero
        // rate met while scanning rows, so a bill with mixed rates shows the rate of the last row
        // that has one.
        decimal sub = 0, cgstPct = 0, sgstPct = 0, igstPct = 0;
        // Holds one entry per plain item row and one per part of each combo row; all discount and
        // tax totals are built from this list rather than from the grid.
        var lines = new List<(decimal taxable, decimal lineBase, decimal cgstPct, decimal sgstPct, bool useIgst)>();

        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            if (!int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fid)) fid = 0;
            if (!int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var pid)) pid = 0;
            if (!int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var cid)) cid = 0;
            // A row with no finished-product, product or combo id that is not a bill-only row
            // counts as empty: its line total is blanked, and it adds nothing to the subtotal or
            // the tax lines.
            if (fid <= 0 && pid <= 0 && cid <= 0 && !IsBillOnlyRow(row))
            {
                SetLineTotalCell(row, "");
                continue;
            }

            if (IsComboHeaderRow(row))
            {
                var qty = DecimalCell(row.Cells[ColQty].Value);
                var rate = DecimalCell(row.Cells[ColRate].Value);
                // The combo's subtotal uses its header qty × rate, while its tax lines are built
                // from the parts' own prices below, so the two can differ.
                var comboLineTotal = qty * rate;
                SetLineTotalCell(row, comboLineTotal.ToString("0.00", CultureInfo.InvariantCulture));
                sub += comboLineTotal;
                ClearComboCellTooltips(row);
                if (_comboPartsPopup is not null &&
                    _comboPartsPopup.Visible &&
                    _comboPartsRowIndex == row.Index)
                {
                    FillComboPartsPopup(row);
                }

                var comboBillIgst = mode != GstCalculationMode.WithoutGst && _chkUseIgstOnBill.Checked;
                var (comboSgst, comboCgst, comboIgst) = SumPartGst(ComboParts(row));
                if (mode == GstCalculationMode.WithoutGst)
                {
                    comboSgst = 0m;
                    comboCgst = 0m;
                    comboIgst = 0m;
                }

                SetCellTextIfChanged(row.Cells[ColSgst], comboSgst.ToString("0.##", CultureInfo.InvariantCulture));
                SetCellTextIfChanged(row.Cells[ColCgst], comboCgst.ToString("0.##", CultureInfo.InvariantCulture));
                if (_grid.Columns.Contains(ColIgst))
                {
                    SetCellTextIfChanged(row.Cells[ColIgst], comboIgst.ToString("0.##", CultureInfo.InvariantCulture));
                }
                foreach (var part in ComboParts(row))
                {
                    var partSgst = mode == GstCalculationMode.WithoutGst ? 0m : part.SgstPercent;
                    var partCgst = mode == GstCalculationMode.WithoutGst ? 0m : part.CgstPercent;
                    // Each part's base is header qty × part qty × unit price, with a part qty of
                    // zero or less counted as 1. Example: 2 combos of a part with qty 3 at 50
                    // gives 300.
                    var partBase = qty * (part.Qty > 0 ? part.Qty : 1m) * part.UnitPrice;
                    var partIgst = GstPercentHelper.DeriveIgstPercent(partSgst, partCgst);
                    if (partSgst > 0) sgstPct = partSgst;
                    if (partCgst > 0) cgstPct = partCgst;
                    // IGST only counts for the caption when the bill-level IGST box is ticked and
                    // GST is on, matching the flag passed into each part's line.
                    if (comboBillIgst && partIgst > 0) igstPct = partIgst;
                    var partLine = GstCalculationHelper.CalculateLine(
                        partBase, partCgst, partSgst, partIgst, mode, _enableGstSetting, comboBillIgst);
                    lines.Add((partLine.Taxable, partBase, partCgst, partSgst, comboBillIgst));
                }

                continue;
            }

            var q = DecimalCell(row.Cells[ColQty].Value);
            var r = DecimalCell(row.Cells[ColRate].Value);
            var lineTotal = q * r;
            SetLineTotalCell(row, lineTotal.ToString("0.00", CultureInfo.InvariantCulture));
            sub += lineTotal;

            var s = mode == GstCalculationMode.WithoutGst ? 0m : DecimalCell(row.Cells[ColSgst].Value);
            var c = mode == GstCalculationMode.WithoutGst ? 0m : DecimalCell(row.Cells[ColCgst].Value);
            var igst = GstPercentHelper.DeriveIgstPercent(s, c);
            if (s > 0) sgstPct = s;
            if (c > 0) cgstPct = c;
            if (_chkUseIgstOnBill.Checked && igst > 0) igstPct = igst;
            if (_grid.Columns.Contains(ColIgst))
            {
                SetCellTextIfChanged(row.Cells[ColIgst], igst.ToString("0.##", CultureInfo.InvariantCulture));
            }
            var billIgst = mode != GstCalculationMode.WithoutGst && _chkUseIgstOnBill.Checked;
            var itemLine = GstCalculationHelper.CalculateLine(lineTotal, c, s, igst, mode, _enableGstSetting, billIgst);
            lines.Add((itemLine.Taxable, lineTotal, c, s, billIgst));
        }

        var grossItemsTaxable = 0m;
        foreach (var line in lines)
        {
            grossItemsTaxable += line.taxable;
        }

        var useInclusiveGross = mode == GstCalculationMode.Inclusive;
        // In inclusive mode the discount is measured against the gross subtotal; otherwise it is
        // measured against the summed taxable values of the lines.
        var grossSale = useInclusiveGross ? sub : grossItemsTaxable;
        var discount = _numDiscount.Value;
        if (string.Equals(_cmbDiscountMode.SelectedItem?.ToString(), "%", StringComparison.Ordinal))
        {
            // A percent discount becomes an amount rounded to 2 places. Example: 10% of 1234.56
            // gives 123.46.
            discount = Math.Round(grossSale * discount / 100m, 2);
        }
        // Caps the discount at the gross, so the discounted total never goes below zero.
        if (discount > grossSale)
        {
            discount = grossSale;
        }

        _resolvedBillDiscount = discount;
        decimal aggTaxable = 0, aggCgstH = 0, aggSgstH = 0, aggIgstH = 0, netBeforeCharges = 0;
        var discRemaining = discount;
        // Splits the discount in proportion to each line's gross, rounded to 4 places. The last
        // line takes whatever is left, so the shares add up to the full discount. Example:
        // discount 10 over lines of 30 and 70 gives 3.0000 to the first line and the remaining 7
        // to the last.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var lineGross = useInclusiveGross ? line.lineBase : line.taxable;
            decimal proportionalDiscount = 0;
            // The tiny thresholds guard against dividing by a zero gross and skip the split when
            // there is no discount.
            if (discount > 0.0000001m && grossSale > 0.0000001m)
            {
                if (i == lines.Count - 1)
                {
                    proportionalDiscount = Math.Min(discRemaining, lineGross);
                }
                else
                {
                    proportionalDiscount = Math.Round(
                        discount * (lineGross / grossSale),
                        4,
                        MidpointRounding.AwayFromZero);
                    if (proportionalDiscount > discRemaining)
                    {
                        proportionalDiscount = discRemaining;
                    }
                    if (proportionalDiscount > lineGross)
                    {
                        proportionalDiscount = lineGross;
                    }

                    discRemaining -= proportionalDiscount;
                }
            }

            GstCalculationHelper.LineResult af;
            if (useInclusiveGross)
            {
                var afterDiscountNet = line.lineBase - proportionalDiscount;
                if (afterDiscountNet < 0)
                {
                    afterDiscountNet = 0;
                }

                af = GstCalculationHelper.CalculateFromInclusiveNet(
                    afterDiscountNet, line.cgstPct, line.sgstPct, _enableGstSetting, line.useIgst);
            }
            else
            {
                var taxableAfterDiscount = line.taxable - proportionalDiscount;
                if (taxableAfterDiscount < 0)
                {
                    taxableAfterDiscount = 0;
                }

                af = GstCalculationHelper.CalculateFromTaxable(
                    taxableAfterDiscount, line.cgstPct, line.sgstPct, mode, _enableGstSetting, line.useIgst);
            }
            aggTaxable += af.Taxable;
            aggCgstH += af.Cgst;
            aggSgstH += af.Sgst;
            aggIgstH += af.Igst;
            netBeforeCharges += af.LineTotal;
        }

        if (useInclusiveGross)
        {
            // In inclusive mode the net is reset to subtotal minus discount, so the per-line sums
            // above only feed the taxable and tax labels.
            netBeforeCharges = Math.Round(sub - discount, 4, MidpointRounding.AwayFromZero);
        }

        var afterDiscount = netBeforeCharges;
        var paymentChargePercent = CurrentPaymentChargePercent();
        // The payment fee is a percent of the discounted net, rounded to 2 places, and is added
        // before round-off.
        var paymentChargeAmount = Math.Round(afterDiscount * paymentChargePercent / 100m, 2);
        var shippingChargeAmount = CurrentShippingChargeAmount();
        var beforeRoundOff = afterDiscount + paymentChargeAmount + shippingChargeAmount;
        var grand = beforeRoundOff;
        decimal roundOff = 0;
        if (_roundOffGrandTotal)
        {
            // Rounds to the nearest whole amount with halves going away from zero, and keeps the
            // difference as a signed round-off. Example: 102.50 gives 103 and +0.50, while 102.49
            // gives 102 and -0.49.
            grand = Math.Round(beforeRoundOff, 0, MidpointRounding.AwayFromZero);
            roundOff = Math.Round(grand - beforeRoundOff, 2, MidpointRounding.AwayFromZero);
        }

        var showPrevBalance = _includePreviousBalance && !_orderMode;
        // Previous balance is added only outside order mode and only when positive; a negative
        // outstanding counts as zero.
        var previousBalanceAmount = showPrevBalance
            ? Math.Max(0m, _previousBalance)
            : 0m;
        var totalToPay = grand + previousBalanceAmount;
        var balance = totalToPay - _numPaid.Value;
        // A second pass over the grid that feeds the product-count helper; empty rows are not
        // skipped here, only the new-row placeholder is.
        var countLines = new List<(int productId, int finishedId, decimal qty)>();
        foreach (DataGridViewRow countRow in _grid.Rows)
        {
            if (countRow.IsNewRow)
            {
                continue;
            }

            var fid = int.TryParse(Convert.ToString(countRow.Cells[ColFinishedProductId].Value), out var f) ? f : 0;
            var pid = int.TryParse(Convert.ToString(countRow.Cells[ColProductId].Value), out var p) ? p : 0;
            var qty = DecimalCell(countRow.Cells[ColQty].Value);
            if (IsComboHeaderRow(countRow))
            {
                // A combo header goes in as its negated combo pack id with finished id 0, so its
                // key cannot equal any positive product id.
                countLines.Add((-RowComboPackId(countRow), 0, qty));
                continue;
            }

            countLines.Add((pid, fid, qty));
        }

        var (productCount, totalQty) = BillProductCountHelper.Compute(countLines);
        _lblProductCountSummary.Text =
            BillProductCountHelper.FormatQty(productCount) + "/" +
            BillProductCountHelper.FormatQty(totalQty);
        UpdateProductCountRowVisibility();
        if (_voiceAnnounceProductCount)
        {
            BillingVoiceHelper.SpeakProductCount(productCount, totalQty, true);
        }

        _lblTotal.Text = sub.ToString("0.00");
        _lblTaxable.Text = aggTaxable.ToString("0.00");
        if (_lblCgstCaption is not null)
        {
            _lblCgstCaption.Text = cgstPct > 0m ? $"CGST @ {cgstPct:0.##}%" : "CGST";
        }
        if (_lblSgstCaption is not null)
        {
            _lblSgstCaption.Text = sgstPct > 0m ? $"SGST @ {sgstPct:0.##}%" : "SGST";
        }
        if (_lblIgstCaption is not null)
        {
            _lblIgstCaption.Text = igstPct > 0m ? $"IGST @ {igstPct:0.##}%" : "IGST";
        }
        _lblCgst.Text = aggCgstH.ToString("0.00");
        _lblSgst.Text = aggSgstH.ToString("0.00");
        _lblIgst.Text = aggIgstH.ToString("0.00");
        _lblAfterDiscount.Text = afterDiscount.ToString("0.00");
        if (paymentChargePercent <= 0m)
        {
            _lblPaymentCharge.Text = "No fee for this mode";
        }
        else
        {
            _lblPaymentCharge.Text =
                paymentChargePercent.ToString("0.##", CultureInfo.CurrentCulture) + "% fee" + Environment.NewLine +
                paymentChargeAmount.ToString("0.00", CultureInfo.CurrentCulture) + " added";
        }

        _lastRoundOff = roundOff;
        _lblRoundOff.Text = FormatSignedAmount(roundOff);
        UpdateRoundOffRowVisibility();
        // The grand-total label shows the amount including previous balance only when a positive
        // previous balance was actually added; otherwise it shows this bill's grand total.
        _lblGrandTotal.Text = _includePreviousBalance && previousBalanceAmount > 0m
            ? totalToPay.ToString("0.00")
            : grand.ToString("0.00");
        _lblPreviousBalance.Text = previousBalanceAmount.ToString("0.00");
        _lblTotalToPay.Text = totalToPay.ToString("0.00");
        _footerPayableAmount = _includePreviousBalance && !_orderMode
            ? totalToPay
            : grand;
        UpdateFooterPayableUi();

        // Auto-fills Paid with the grand total (without previous balance) only until the user
        // edits Paid, and never in order mode or on a credit bill. The value is clamped to the
        // control's own range.
        if (_autoFillPaidWithGrandTotal && !_paidTouched && !_orderMode && !_chkCredit.Checked)
        {
            var fill = Math.Min(
                _numPaid.Maximum,
                Math.Max(_numPaid.Minimum, grand));
            if (_numPaid.Value != fill)
            {
                // The flag is raised only while this code sets Paid itself, so this change can be
                // told apart from a user edit.
                _suppressPaidTouch = true;
                _numPaid.Value = fill;
                _suppressPaidTouch = false;
            }

            // Balance is recomputed because Paid may have just changed.
            balance = totalToPay - _numPaid.Value;
        }

        _lblBalance.Text = balance.ToString("0.00");
        SyncCreditFromPaidDue(totalToPay, _numPaid.Value);
        // Any amount paid above the total to pay is passed on as overpayment; it is zero when paid
        // is at or below the total.
        UpdateAdvanceUi(Math.Max(0m, _numPaid.Value - totalToPay));
        UpdatePreviousBalanceRowVisibility();
        ApplyComboQtyLocks();
        ApplyOrderAmountVisibility();
    }

    private bool HasSelectedParty()
    {
        if (IsDealerMode())
        {
            return _cmbDealer.SelectedItem is PartyItem d && d.Id > 0;
        }

        return _cmbCustomer.SelectedItem is PartyItem p && p.Id > 0;
    }

    /// <summary>
    /// Turns the credit checkbox on or off from whether the bill is fully covered. The box is only
    /// forced for a selected registered party with something due; otherwise it is just enabled and
    /// left as it is.
    /// </summary>
    private void SyncCreditFromPaidDue(decimal totalDue, decimal paid)
    {
        if (_orderMode)
        {
            return;
        }

        var registeredParty = HasSelectedParty();
        if (!registeredParty || totalDue <= 0.0000001m)
        {
            _chkCredit.Enabled = true;
            return;
        }

        decimal advanceTowardsBill = 0m;
        // Stored advance counts toward the bill only when both overpay-as-advance flags are set,
        // Use advance is ticked and some advance exists. At most the still-unpaid part of the bill
        // is taken from it.
        if (_overpayAsAdvanceSetting && _overpayAsAdvanceEnabled && _chkUseAdvance.Checked && _advanceBalance > 0.0001m)
        {
            var remainingDueForAdvance = Math.Max(0m, totalDue - paid);
            advanceTowardsBill = Math.Min(_advanceBalance, remainingDueForAdvance);
        }

        // The small tolerance treats a decimal-noise shortfall as paid. Example: due 500, paid
        // 300, advance 150 gives 450, which is unresolved, so credit is enabled and ticked; with
        // 250 of advance, 200 is used and the bill is resolved.
        var billResolved = paid + advanceTowardsBill + 0.0000001m >= totalDue;
        _chkCredit.Enabled = !billResolved;

        // When this flag is set, only the enabled state is updated and the checked state is left
        // alone.
        if (_suppressSpecialPriceReload)
        {
            return;
        }

        if (billResolved)
        {
            if (_chkCredit.Checked)
            {
                _chkCredit.Checked = false;
            }

            return;
        }

        if (!_chkCredit.Checked)
        {
            _chkCredit.Checked = true;
        }
    }

    /// <summary>
    /// Shows the overpay row only when advance handling is allowed and there is a real overpayment,
    /// and shows the Use advance chip only when an advance balance exists.
    /// </summary>
    private void UpdateAdvanceUi(decimal overpayAmount)
    {
        var canShowAdvance = !_orderMode && _overpayAsAdvanceSetting && _overpayAsAdvanceEnabled;
        var showOverpayRow = canShowAdvance && overpayAmount > 0.0001m;

        _lblOverpayAdvance.Text = overpayAmount.ToString("0.00");
        if (_rowOverpayAdvanceCaption is not null)
        {
            _rowOverpayAdvanceCaption.Visible = showOverpayRow;
        }

        if (_rowOverpayAdvanceValue is not null)
        {
            _rowOverpayAdvanceValue.Visible = showOverpayRow;
        }

        var showAdvanceChip = canShowAdvance && _advanceBalance > 0.0001m;
        _chkUseAdvance.Text = showAdvanceChip
            ? $"Use advance {_advanceBalance:0.00}"
            : "Use advance";

        if (_rowUseAdvanceCaption is not null)
        {
            _rowUseAdvanceCaption.Visible = showAdvanceChip;
        }

        if (_rowUseAdvanceValue is not null)
        {
            _rowUseAdvanceValue.Visible = showAdvanceChip;
        }

        // With the chip hidden, Use advance is reset to ticked, so it starts ticked the next time
        // an advance appears.
        if (!showAdvanceChip)
        {
            _chkUseAdvance.Checked = true;
        }
    }

    private void UpdatePreviousBalanceRowVisibility()
    {
        var show = _includePreviousBalance && !_orderMode;
        if (_rowPreviousBalanceCaption is not null)
        {
            _rowPreviousBalanceCaption.Visible = show;
        }

        if (_rowPreviousBalanceValue is not null)
        {
            _rowPreviousBalanceValue.Visible = show;
        }

        // Side-panel "Total Bill" must only include this challan grand total.
        if (_rowTotalToPayCaption is not null)
        {
            _rowTotalToPayCaption.Visible = false;
        }

        if (_rowTotalToPayValue is not null)
        {
            _rowTotalToPayValue.Visible = false;
        }
    }

    /// <summary>
    /// Runs a full recalculation first so the stored discount reflects the current grid and
    /// discount controls, then clamps it so it is never negative.
    /// </summary>
    private decimal ResolveBillDiscountAmount()
    {
        RecalculateSummary();
        return Math.Max(0m, _resolvedBillDiscount);
    }

    private void UpdateProductCountRowVisibility()
    {
        var show = _showProductCountSummary;
        if (_rowProductCountCaption is not null)
        {
            _rowProductCountCaption.Visible = show;
        }
        if (_rowProductCountValue is not null)
        {
            _rowProductCountValue.Visible = show;
        }
    }

    /// <summary>
    /// Loads the selected party's outstanding amount when previous balance is included, and always
    /// recalculates afterwards. In order mode it returns early, leaving the stored balance and the
    /// summary unchanged.
    /// </summary>
    private async Task RefreshPreviousBalanceAsync()
    {
        if (_orderMode)
        {
            return;
        }

        try
        {
            if (_includePreviousBalance)
            {
                var party = IsDealerMode()
                    ? _cmbDealer.SelectedItem as PartyItem
                    : _cmbCustomer.SelectedItem as PartyItem;
                if (party is not null && party.Id > 0)
                {
                    var isCustomer = !IsDealerMode();
                    // ConfigureAwait(true) resumes on the UI thread, which the recalculation below
                    // needs because it updates controls.
                    _previousBalance = await PartyOutstandingHelper.ResolveAsync(
                        party.Name,
                        isCustomer).ConfigureAwait(true);
                }
                else
                {
                    _previousBalance = 0m;
                }
            }
            else
            {
                _previousBalance = 0m;
            }
        }
        catch
        {
            _previousBalance = 0m;
        }

        RecalculateSummary();
    }

    /// <summary>
    /// Does nothing once the form is disposed. The button's normal caption is captured the first
    /// time the stored caption is empty, so it can be restored after saving.
    /// </summary>
    private void SetSaveUiBusy(bool busy)
    {
        if (IsDisposed)
        {
            return;
        }

        if (_saveButtonIdleText.Length == 0)
        {
            _saveButtonIdleText = _btnSave.Text;
        }

        _btnSave.Enabled = !busy;
        _btnSave.Text = busy ? "Saving…" : _saveButtonIdleText;
    }

    /// <summary>Busy UI while an awaited API save runs on the UI thread (avoids nested WinForms message loops).</summary>
    private async Task<T> WhileSaving<T>(Func<Task<T>> action)
    {
        FormBusy.Enter(this, "Saving…", block: true);
        try
        {
            // The finally block makes sure the busy state is cleared even when the save throws;
            // the exception still reaches the caller.
            return await action().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Same busy wrapper as above, for saves that return no value.
    /// </summary>
    private async Task WhileSaving(Func<Task> action)
    {
        FormBusy.Enter(this, "Saving…", block: true);
        try
        {
            await action().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
