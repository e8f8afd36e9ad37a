/*
 * Fills and reads the billing form's payment-mode, delivery-mode, shipping, remarks, round-off,
 * referral-coupon and party (customer or dealer) controls. The loaders fetch master lists from the
 * API, keep only active entries that have a name, and fall back to fixed defaults when nothing
 * usable comes back. The visibility methods combine feature flags with _orderMode and, for
 * referrals, dealer mode. Most Current* getters test the same conditions, so hidden controls yield
 * neutral values such as null, "", "Free" or 0. Party combos are filtered as the user types under
 * a re-entrancy flag, and Enter resolves the typed text through the visible list, local matches, a
 * server search and finally a new-party flow.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PelleVo.UI.Forms
{
    public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
    {
        /// <summary>
        /// Clears both _paymentModes and the combo first, so calling this again rebuilds the list
        /// instead of appending duplicates. Only the first page of the server result is read.
        /// </summary>
        private async Task LoadPaymentModesAsync()
        {
            _paymentModes.Clear();
            _cmbPay.Items.Clear();
            var r = await GetStartupAsync("/masters/payment-modes", new Dictionary<string, string>
            {
                ["pageSize"] = "200",
                ["page"] = "1",
            }).ConfigureAwait(true);
            if (r.Success && r.Data is { } data &&
                data.TryGetProperty("items", out var items) &&
                items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    // A payment mode with no IsActive property is skipped here, while the
                    // delivery-mode loader keeps such entries. Otherwise the item is kept only
                    // when JsonBool reports true.
                    if (!item.TryGetProperty("IsActive", out var isActiveEl) || !JsonBool(isActiveEl, true))
                    {
                        continue;
                    }

                    // The name is not trimmed here. An item whose Name is missing or null gives an
                    // empty string and is dropped.
                    var name = item.TryGetProperty("Name", out var nEl) ? nEl.GetString() ?? "" : "";
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    // FeePercent defaults to 0 when the property is absent; otherwise ScalarNumber
                    // converts the element.
                    var feePercent = item.TryGetProperty("FeePercent", out var feeEl)
                        ? ScalarNumber(feeEl)
                        : 0m;
                    _paymentModes.Add(new PaymentModeItem(name, feePercent));
                }
            }

            // Reached when the request fails, the payload has no items array, or every entry was
            // inactive or unnamed. The five built-in modes then all carry a zero fee.
            if (_paymentModes.Count == 0)
            {
                _paymentModes.AddRange(new[]
                {
                    new PaymentModeItem("Cash", 0m),
                    new PaymentModeItem("Credit", 0m),
                    new PaymentModeItem("UPI", 0m),
                    new PaymentModeItem("Card", 0m),
                    new PaymentModeItem("Bank Transfer", 0m),
                });
            }

            foreach (var mode in _paymentModes)
            {
                _cmbPay.Items.Add(mode);
            }

            // Both members point at the PaymentModeItem Name property, so the combo shows and
            // reports the mode name while SelectedItem stays the full item with its fee.
            _cmbPay.DisplayMember = nameof(PaymentModeItem.Name);
            _cmbPay.ValueMember = nameof(PaymentModeItem.Name);
            // Preselects the first mode. After the fallback above the list is never empty, so this
            // is index 0 in practice.
            _cmbPay.SelectedIndex = _cmbPay.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Only the caption and value rows are hidden, and either may be null. The delivery combo
        /// is disabled rather than hidden when the feature is off.
        /// </summary>
        private void UpdateModeOfDeliveryVisibility()
        {
            if (_rowDeliveryCaption is not null)
            {
                _rowDeliveryCaption.Visible = _showModeOfDelivery;
            }

            if (_rowDeliveryValue is not null)
            {
                _rowDeliveryValue.Visible = _showModeOfDelivery;
            }

            _cmbDelivery.Enabled = _showModeOfDelivery;
        }

        private void UpdateRemarksVisibility()
        {
            // Remarks stay hidden in order mode even when _showRemarks is on.
            var visible = _showRemarks && !_orderMode;
            if (_rowRemarksCaption is not null) _rowRemarksCaption.Visible = visible;
            if (_rowRemarksValue is not null) _rowRemarksValue.Visible = visible;
            _pnlRemarksHost.Visible = visible;
            _txtRemarks.Visible = visible;
            _txtRemarks.Enabled = visible;
        }

        /// <summary>
        /// Reads the box whatever its visibility, trims it and caps it at 1000 characters. For
        /// example, 1005 characters after trimming become the first 1000. Blank text is returned as
        /// null.
        /// </summary>
        private string? CurrentRemarks()
        {
            var t = (_txtRemarks.Text ?? "").Trim();
            if (t.Length > 1000)
            {
                t = t[..1000];
            }

            return t.Length == 0 ? null : t;
        }

        private void UpdateShippingChargesVisibility()
        {
            // Shipping is hidden in order mode even when the feature flag is on.
            var visible = _showShippingCharges && !_orderMode;
            if (_rowShippingCaption is not null) _rowShippingCaption.Visible = visible;
            if (_rowShippingValue is not null) _rowShippingValue.Visible = visible;
            _pnlShippingHost.Visible = visible;
            _cmbShippingMode.Visible = visible;
            _cmbShippingMode.Enabled = visible;
            // When hidden, the mode is forced to Free and the amount to 0 and locked, so
            // CurrentShippingChargeAmount has nothing stale to pick up. When shown,
            // ApplyShippingModeUi decides from the selected mode whether the amount can be edited.
            if (!visible)
            {
                SelectShippingMode("Free");
                _numShippingAmount.Value = 0m;
                _numShippingAmount.Enabled = false;
            }
            else
            {
                ApplyShippingModeUi();
            }

            // Forces the sidebar and the row's parent to re-layout after the rows change
            // visibility. Any exception from layout is swallowed so the visibility change itself
            // stands.
            try
            {
                _pnlPaymentSidebar.PerformLayout();
                _rowShippingValue?.Parent?.PerformLayout();
            }
            catch
            {
            }
        }

        private void UpdateRoundOffRowVisibility()
        {
            // The round-off rows follow _roundOffGrandTotal alone, with no order-mode or
            // dealer-mode condition.
            var on = _roundOffGrandTotal;
            if (_rowRoundOffCaption is not null)
            {
                _rowRoundOffCaption.Visible = on;
            }

            if (_rowRoundOffValue is not null)
            {
                _rowRoundOffValue.Visible = on;
            }

            _lblRoundOff.Visible = on;
            try
            {
                _pnlPaymentSidebar.PerformLayout();
                _rowRoundOffValue?.Parent?.PerformLayout();
            }
            catch
            {
            }
        }

        private void ApplyShippingModeUi()
        {
            // The amount box is editable only when the feature is on, the form is not in order
            // mode, and the selected mode is Charge (case-insensitive).
            var charge = string.Equals(CurrentShippingChargeMode(), "Charge", StringComparison.OrdinalIgnoreCase);
            _numShippingAmount.Enabled = _showShippingCharges && !_orderMode && charge;
            // Switching to Free discards any amount already typed.
            if (!charge)
            {
                _numShippingAmount.Value = 0m;
            }

            // The caption is retitled only when the caption row is actually a Label.
            if (_rowShippingCaption is Label lbl)
            {
                lbl.Text = charge ? "Shipping / Courier" : "Shipping / Courier (Free shipping)";
            }
        }

        private string CurrentShippingChargeMode()
        {
            // Falls back to "Free" when the feature is off, in order mode, or when the selected
            // item is not a ShippingModeItem, for example when nothing is selected.
            if (!_showShippingCharges || _orderMode)
            {
                return "Free";
            }

            return _cmbShippingMode.SelectedItem is ShippingModeItem item ? item.Code : "Free";
        }

        private decimal CurrentShippingChargeAmount()
        {
            if (!string.Equals(CurrentShippingChargeMode(), "Charge", StringComparison.OrdinalIgnoreCase))
            {
                return 0m;
            }

            // Negative amounts are clamped to 0.
            return Math.Max(0m, _numShippingAmount.Value);
        }

        private void SelectShippingMode(string mode)
        {
            // Any value other than "Charge", compared case-insensitively, is treated as "Free".
            // For example, "charge" becomes "Charge" and "Paid" becomes "Free".
            var wanted = string.Equals(mode, "Charge", StringComparison.OrdinalIgnoreCase) ? "Charge" : "Free";
            for (var i = 0; i < _cmbShippingMode.Items.Count; i++)
            {
                if (_cmbShippingMode.Items[i] is ShippingModeItem item &&
                    string.Equals(item.Code, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbShippingMode.SelectedIndex = i;
                    ApplyShippingModeUi();
                    return;
                }
            }

            // If no item has the wanted code, the first item is selected instead.
            // ApplyShippingModeUi runs on both paths so the amount box matches the final
            // selection.
            if (_cmbShippingMode.Items.Count > 0)
            {
                _cmbShippingMode.SelectedIndex = 0;
            }

            ApplyShippingModeUi();
        }

        private void UpdateReferralCouponVisibility()
        {
            // Referral fields are also hidden for dealer sales, so switching sale type must call
            // this again; SyncPartyVisibility does.
            var visible = _showReferralCoupons && !_orderMode && !IsDealerMode();
            if (_rowReferredByCaption is not null) _rowReferredByCaption.Visible = visible;
            if (_rowReferredByValue is not null) _rowReferredByValue.Visible = visible;
            if (_rowReferralPlanCaption is not null) _rowReferralPlanCaption.Visible = visible;
            if (_rowReferralPlanValue is not null) _rowReferralPlanValue.Visible = visible;
            _cmbReferredBy.Enabled = visible;
            _cmbReferralPlan.Enabled = visible;
            // Hiding clears the chosen referrer and resets the plan to the first entry, which
            // after LoadReferralCouponOptionsAsync is the "(None)" placeholder.
            if (!visible)
            {
                _cmbReferredBy.SelectedIndex = -1;
                _cmbReferredBy.Text = "";
                if (_cmbReferralPlan.Items.Count > 0)
                {
                    _cmbReferralPlan.SelectedIndex = 0;
                }
            }
        }

        private async Task LoadReferralCouponOptionsAsync()
        {
            _cmbReferralPlan.Items.Clear();
            // The "(None)" entry with Id 0 always sits at index 0. CurrentReferralPlanId treats Id
            // 0 as no plan.
            _cmbReferralPlan.Items.Add(new ReferralPlanItem { Id = 0, Name = "(None)", Amount = 0m });
            if (!_showReferralCoupons)
            {
                _cmbReferralPlan.SelectedIndex = 0;
                ResetPartyCombo(_cmbReferredBy, _customerAll);
                UpdateReferralCouponVisibility();
                return;
            }

            try
            {
                // Calls _api.GetAsync directly with activeOnly=1 rather than GetStartupAsync. Any
                // exception is swallowed, leaving "(None)" plus any plans added before the
                // failure.
                var response = await _api.GetAsync("/referral-coupons/plans", CancellationToken.None, new Dictionary<string, string> { ["activeOnly"] = "1" }).ConfigureAwait(true);
                if (response.Success && response.Data is { } data && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        // The id must be a JSON number. Missing, non-numeric or non-positive ids
                        // skip the plan.
                        var id = item.TryGetProperty("ReferralCouponPlanId", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                        if (id <= 0)
                        {
                            continue;
                        }

                        var name = item.TryGetProperty("PlanName", out var nameEl) ? nameEl.GetString() ?? "" : "";
                        decimal amount = 0m;
                        if (item.TryGetProperty("PlanAmount", out var amountEl))
                        {
                            // Accepts a JSON number or text parsed with the invariant culture.
                            // NumberStyles.Any permits separators, so "1,234.5" becomes 1234.5;
                            // unparsable text becomes 0.
                            amount = amountEl.ValueKind == JsonValueKind.Number ? amountEl.GetDecimal() : decimal.TryParse(amountEl.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
                        }

                        // The plan type stays "FIXED" when the property is missing or is not a
                        // string.
                        var planType = "FIXED";
                        if (item.TryGetProperty("PlanType", out var planTypeEl) && planTypeEl.ValueKind == JsonValueKind.String)
                        {
                            planType = planTypeEl.GetString() ?? "FIXED";
                        }

                        decimal commissionPercent = 0m;
                        if (item.TryGetProperty("CommissionPercent", out var commissionEl))
                        {
                            commissionPercent = commissionEl.ValueKind == JsonValueKind.Number
                                ? commissionEl.GetDecimal()
                                : decimal.TryParse(commissionEl.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedCommission) ? parsedCommission : 0m;
                        }

                        decimal minFirstBill = 0m;
                        if (item.TryGetProperty("MinFirstBillAmount", out var minEl))
                        {
                            minFirstBill = minEl.ValueKind == JsonValueKind.Number
                                ? minEl.GetDecimal()
                                : decimal.TryParse(minEl.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedMin) ? parsedMin : 0m;
                        }

                        _cmbReferralPlan.Items.Add(new ReferralPlanItem
                        {
                            Id = id,
                            Name = name,
                            Amount = amount,
                            PlanType = planType,
                            CommissionPercent = commissionPercent,
                            MinFirstBillAmount = minFirstBill
                        });
                    }
                }
            }
            catch
            {
            }

            // Selects "(None)" and rebuilds the referrer list from every customer. ResetPartyCombo
            // may preselect the first customer when _requirePartyOnBill is set, so the next two
            // lines clear that and no referrer starts selected.
            _cmbReferralPlan.SelectedIndex = 0;
            ResetPartyCombo(_cmbReferredBy, _customerAll);
            _cmbReferredBy.SelectedIndex = -1;
            _cmbReferredBy.Text = "";
            UpdateReferralCouponVisibility();
        }

        private int? CurrentReferredByCustomerId()
        {
            // Returns null whenever the referral fields are hidden, so stale selections never
            // reach the bill.
            if (!_showReferralCoupons || _orderMode || IsDealerMode())
            {
                return null;
            }

            // Typed text that does not resolve to a PartyItem with a positive Id gives null.
            return _cmbReferredBy.SelectedItem is PartyItem item && item.Id > 0 ? item.Id : null;
        }

        private int? CurrentReferralPlanId()
        {
            if (!_showReferralCoupons || _orderMode || IsDealerMode())
            {
                return null;
            }

            return _cmbReferralPlan.SelectedItem is ReferralPlanItem item && item.Id > 0 ? item.Id : null;
        }

        private string CurrentModeOfDelivery()
        {
            if (!_showModeOfDelivery)
            {
                return "";
            }

            // Returns the trimmed text of the selected entry, or "" when nothing is selected.
            return (_cmbDelivery.SelectedItem?.ToString() ?? "").Trim();
        }

        private async Task LoadDeliveryModesAsync()
        {
            // Unlike the payment-mode loader, this one runs inside try/catch, so a failed request
            // falls through to the defaults below.
            _cmbDelivery.Items.Clear();
            try
            {
                var r = await GetStartupAsync(
                    "/masters/delivery-modes",
                    new Dictionary<string, string> { ["pageSize"] = "200", ["page"] = "1" }).ConfigureAwait(true);
                if (r.Success && r.Data is { } data &&
                    data.TryGetProperty("items", out var items) &&
                    items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        // Items without an IsActive property are kept here; only an explicit
                        // inactive value skips them.
                        if (item.TryGetProperty("IsActive", out var isActiveEl) && !JsonBool(isActiveEl, true))
                        {
                            continue;
                        }

                        var name = item.TryGetProperty("Name", out var nEl) ? (nEl.GetString() ?? "").Trim() : "";
                        if (name.Length > 0)
                        {
                            _cmbDelivery.Items.Add(name);
                        }
                    }
                }
            }
            catch
            {
            }

            // The three built-in names are used only when the server supplied no usable active
            // name.
            if (_cmbDelivery.Items.Count == 0)
            {
                foreach (var s in new[] { "Courier", "Transports", "Private Vehicle" })
                {
                    _cmbDelivery.Items.Add(s);
                }
            }

            _cmbDelivery.SelectedIndex = _cmbDelivery.Items.Count > 0 ? 0 : -1;
            UpdateModeOfDeliveryVisibility();
        }

        /// <summary>
        /// Blank input leaves the current selection unchanged. Matching ignores case.
        /// </summary>
        private void SelectDeliveryModeByName(string? modeName)
        {
            modeName = (modeName ?? "").Trim();
            if (modeName.Length == 0)
            {
                return;
            }

            for (var i = 0; i < _cmbDelivery.Items.Count; i++)
            {
                if (string.Equals(_cmbDelivery.Items[i]?.ToString(), modeName, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbDelivery.SelectedIndex = i;
                    return;
                }
            }

            // A name absent from the list is appended and selected, so it still shows instead of
            // being lost.
            _cmbDelivery.Items.Add(modeName);
            _cmbDelivery.SelectedItem = modeName;
        }

        private async Task LoadDealerPaymentModesForDialogAsync()
        {
            try
            {
                // Reads up to 500 entries on one page. On a failed or malformed response
                // _activeDealerPaymentModes keeps its previous value, and exceptions are swallowed
                // the same way.
                var r = await GetStartupAsync(
                    "/masters/payment-modes",
                    new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" }).ConfigureAwait(true);
                if (!r.Success || r.Data is not { } data ||
                    !data.TryGetProperty("items", out var items) ||
                    items.ValueKind != JsonValueKind.Array)
                {
                    return;
                }

                var names = new List<string>();
                foreach (var item in items.EnumerateArray())
                {
                    if (!item.TryGetProperty("IsActive", out var isActiveEl) || !JsonBool(isActiveEl, true))
                    {
                        continue;
                    }

                    var name = item.TryGetProperty("Name", out var nEl)
                        ? (nEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }

                // Removes case-insensitive duplicates, keeping the first spelling, then sorts. For
                // example, "UPI", "upi", "Cash" becomes "Cash", "UPI".
                _activeDealerPaymentModes = names
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows only the customer or the dealer picker, then refreshes the referral rows because
        /// their visibility depends on dealer mode.
        /// </summary>
        private void SyncPartyVisibility()
        {
            var dealerMode = IsDealerMode();
            _lblCustomer.Visible = !dealerMode;
            _cmbCustomer.Visible = !dealerMode;
            _lblDealer.Visible = dealerMode;
            _cmbDealer.Visible = dealerMode;
            UpdateReferralCouponVisibility();
        }

        /// <summary>
        /// Dealer mode holds only when the sale-type combo's selected text equals "Dealer",
        /// ignoring case.
        /// </summary>
        private bool IsDealerMode() =>
            string.Equals(_cmbSaleType.SelectedItem?.ToString(), "Dealer", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The caller's flag is passed by ref, so a nested call made while the items are rebuilt
        /// returns at once. The finally block clears the flag even if the rebuild throws.
        /// </summary>
        private void FilterPartyCombo(ComboBox combo, IReadOnlyList<PartyItem> source, ref bool guard)
        {
            if (guard)
            {
                return;
            }

            var text = combo.Text.Trim();
            guard = true;
            try
            {
                combo.Items.Clear();
                IEnumerable<PartyItem> matches = source;
                // Empty text lists the whole source. Otherwise a party matches on a substring of
                // Code, Name or Mobile, so "98" matches a mobile starting "98".
                if (text.Length > 0)
                {
                    matches = source.Where(x =>
                        x.Code.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                        x.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                        x.Mobile.Contains(text, StringComparison.OrdinalIgnoreCase));
                }

                // At most MasterPageSize matches are shown, in source order.
                foreach (var party in matches.Take(MasterPageSize))
                {
                    combo.Items.Add(party);
                }

                // Puts the caret back at the end of the typed text and opens the dropdown only
                // when something matched.
                combo.SelectionStart = combo.Text.Length;
                combo.DroppedDown = combo.Items.Count > 0;
                combo.Cursor = Cursors.Default;
            }
            finally
            {
                guard = false;
            }
        }

        /// <summary>
        /// Lists the whole source without the MasterPageSize cap used while filtering.
        /// </summary>
        private void ResetPartyCombo(ComboBox combo, IReadOnlyList<PartyItem> source)
        {
            combo.Items.Clear();
            foreach (var party in source)
            {
                combo.Items.Add(party);
            }

            combo.DropDownWidth = 520;
            // When a party is required on a bill, the first entry is preselected; otherwise the
            // selection and text are cleared.
            if (_requirePartyOnBill && combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
                return;
            }

            combo.SelectedIndex = -1;
            combo.Text = "";
        }

        private bool IsPartyHiddenForSelectedDate(bool isDealer, int partyId)
        {
            // Never hides a party when editing an existing invoice, when duplicate same-day bills
            // are allowed, or when billed parties are meant to stay visible.
            if (_editingParentInvoiceId > 0 || _allowDuplicateBillSameDayPerParty || _showBilledPartyWhenDuplicateNotAllowed)
            {
                return false;
            }

            return isDealer ? _billedDealerIds.Contains(partyId) : _billedCustomerIds.Contains(partyId);
        }

        /// <summary>
        /// Enter resolves the typed text in this order: the highlighted dropdown entry, the current
        /// selection, an exact match in the selectable list, a substring match, a server search,
        /// and finally creating a new party. Other keys are ignored.
        /// </summary>
        private async Task HandlePartyComboKeyDownAsync(ComboBox combo, bool isDealer, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marks the key handled and suppresses it so the combo does not run its own Enter
            // handling.
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (combo.DroppedDown && combo.Items.Count > 0)
            {
                var index = combo.SelectedIndex;
                // With nothing highlighted, Enter takes the first listed party.
                if (index < 0)
                {
                    index = 0;
                }

                // Entries with Id 0 or less are skipped, so the flow falls through to text
                // matching.
                if (index < combo.Items.Count && combo.Items[index] is PartyItem highlighted && highlighted.Id > 0)
                {
                    combo.SelectedItem = highlighted;
                    combo.DroppedDown = false;
                    // Mirrors the choice onto the form's dealer or customer combo chosen by
                    // isDealer, then reloads the grid's special prices for the new party.
                    if (isDealer)
                    {
                        _cmbDealer.SelectedItem = highlighted;
                    }
                    else
                    {
                        _cmbCustomer.SelectedItem = highlighted;
                    }

                    await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
                    return;
                }
            }

            var raw = combo.Text.Trim();
            if (raw.Length == 0)
            {
                return;
            }

            // A real party already selected is only re-applied and the prices reloaded.
            if (combo.SelectedItem is PartyItem selected && selected.Id > 0)
            {
                if (isDealer)
                {
                    _cmbDealer.SelectedItem = selected;
                }
                else
                {
                    _cmbCustomer.SelectedItem = selected;
                }

                await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
                return;
            }

            var pool = isDealer ? _dealerSelectable : _customerSelectable;
            var exact = pool.FirstOrDefault(x =>
                string.Equals(x.Code, raw, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Name, raw, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Mobile, raw, StringComparison.OrdinalIgnoreCase));
            // An exact match on code, name or mobile is selected when listed. Otherwise only its
            // display text is put in the box, and no price reload happens on this path.
            if (exact is not null)
            {
                if (combo.Items.Contains(exact))
                {
                    combo.SelectedItem = exact;
                }
                else
                {
                    combo.Text = exact.ToString();
                }

                return;
            }

            // Takes the first substring match in pool order; for example "ram" can hit "Shriram"
            // before "Ram Traders".
            var contained = pool.FirstOrDefault(x =>
                x.Code.Contains(raw, StringComparison.OrdinalIgnoreCase) ||
                x.Name.Contains(raw, StringComparison.OrdinalIgnoreCase) ||
                x.Mobile.Contains(raw, StringComparison.OrdinalIgnoreCase));
            if (contained is not null)
            {
                if (combo.Items.Contains(contained))
                {
                    combo.SelectedItem = contained;
                }
                else
                {
                    combo.Text = contained.ToString();
                }

                return;
            }

            // Only when neither local pass matches is the server searched.
            var dbMatch = await FindPartyBySearchAsync(isDealer, raw).ConfigureAwait(true);
            if (dbMatch is not null)
            {
                // A party already billed on the chosen date is refused with a message instead of
                // being selected.
                if (IsPartyHiddenForSelectedDate(isDealer, dbMatch.Id))
                {
                    MessageBox.Show(
                        this,
                        "This " + (isDealer ? "dealer" : "customer") + " already has a bill on the selected date.",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                var all = isDealer ? _dealerAll : _customerAll;
                var existing = all.FirstOrDefault(x => x.Id == dbMatch.Id);
                // A server hit not yet loaded is put at the top of both the full and the
                // selectable lists, and the combo is rebuilt. A party already loaded is reused by
                // Id, so no duplicate is added.
                if (existing is null)
                {
                    all.Insert(0, dbMatch);
                    if (isDealer)
                    {
                        _dealerSelectable.Insert(0, dbMatch);
                        ResetPartyCombo(_cmbDealer, _dealerSelectable);
                    }
                    else
                    {
                        _customerSelectable.Insert(0, dbMatch);
                        ResetPartyCombo(_cmbCustomer, _customerSelectable);
                    }

                    existing = dbMatch;
                }

                // Switches the sale type to match the found party before selecting it.
                if (isDealer)
                {
                    _cmbSaleType.SelectedItem = "Dealer";
                    _cmbDealer.SelectedItem = existing;
                }
                else
                {
                    _cmbSaleType.SelectedItem = "Customer";
                    _cmbCustomer.SelectedItem = existing;
                }

                await ReloadSpecialPricesInGridAsync().ConfigureAwait(true);
                return;
            }

            // Nothing matched locally or on the server, so the typed text is handed to the
            // new-party flow.
            await AddPartyFromBillingAsync(isDealer, raw).ConfigureAwait(true);
        }
    }
}
