/*
 * Collects the values of the form's setting editors, sends them to the settings API and, on
 * success, copies them into the session's bootstrap settings before saving bank accounts and the
 * business profile and reloading. The settings dictionaries involved are case-insensitive, and
 * each editor is turned into a string by ReadEditor. Template and time-zone pickers are filled
 * from API lists, and every template combo is given the same option list, with id 0 as the default
 * layout. The legacy-seeding helpers fill newer setting keys in a merged bag from older keys when
 * the newer ones are blank. Two actions reset numbering sequences after the user confirms.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed partial class SettingsFormErp : Form
{
    /// <summary>
    /// Bool settings from older API payloads may arrive as text; keep rendering as a checkbox.
    /// </summary>
    private static bool IsBoolKey(string key, string v)
    {
        // A key that matches any listed prefix or name counts as boolean whatever its value, so
        // "EnableX" with value "5" still returns true; all comparisons ignore case.
        if (key.StartsWith("Enable", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("Branding", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.StartsWith("CreditAlert", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.StartsWith("UiShow", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("ProductNameTanglishEnabled", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.StartsWith("PrinterBarcodeShow", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("PrinterBarcodeBold", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("PrinterBarcodeIncludeUnitInScanCode", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("PrinterQrShow", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("PrinterQrBold", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("PrinterQrIncludeUnitInScanCode", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.Equals("UiBillingProductShowCategoryHeadersMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingProductShowCategoryHeadersWeb", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.Equals("UiShowBillingProductOrderScreenMobile", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.Equals("UiBillingDisplayCategoryLeftMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingDisplayCategoryLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingDisplayCategoryLeftWeb", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingShowCategoryImagesLeftMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingShowCategoryImagesLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiBillingShowCategoryImagesLeftWeb", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderDisplayCategoryLeftMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderDisplayCategoryLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderDisplayCategoryLeftWeb", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderShowCategoryImagesLeftMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderShowCategoryImagesLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderShowCategoryImagesLeftWeb", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderProductShowCategoryHeadersMobile", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("UiSalesOrderProductShowCategoryHeadersWeb", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderRequirePartyName", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderAllowStockReservation", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderCaptureGpsOnSave", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderLiveGpsPartyTracking", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderShowWalkInPartySection", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderShowShipTo", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderShowBusinessGst", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderShowPrintPreviewIcon", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("SalesOrderShowPdfButton", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.Equals("ProductStockPurchasePriceOptional", StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.Equals("BillingRequirePartyOnBill", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("InvoiceShowWalkInPartySection", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("AllowDuplicateBillSameDayPerParty", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("AllowBillOnlyProducts", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingOnlyCustomProducts", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("ShowBilledPartyWhenDuplicateNotAllowed", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("CreateNewBillOnEditBill", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("LocationBasedCustomerAutoPopulate", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingShowGpsPartyReloadIcon", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingLiveGpsPartyTracking", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingBarcodeScanBeep", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingQrScanBeep", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingContinuousScanner", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingVoiceAnnounceProductCount", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingPrintProductCountSummary", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingIncludePreviousBalance", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingShowShippingCharges", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingRoundOffGrandTotal", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingAutoFillPaidWithGrandTotal", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingAllowCustomerAmount", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingShowLineTotal", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingEnforceStockOnBill", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingConfirmCreditOnSave", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingOverpayAsAdvance", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("BillingShowSaveSuccessMessage", StringComparison.OrdinalIgnoreCase))
            return true;

        // Keys not listed fall back to the value itself: "TRUE" or "false" returns true, while
        // "yes" or "1" returns false. The value must be non-null here.
        return v.Equals("true", StringComparison.OrdinalIgnoreCase)
               || v.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SaveAsync sends only the keys the user may write. The other steps (bank accounts, business
    /// profile, reload, grid width notices) run only after the settings PUT succeeds.
    /// </summary>
    private async Task SaveAsync()
    {
        // With no editors built, the method returns before any permission check or request is
        // made.
        if (_editors.Count == 0)
        {
            _ = MessageBox.Show(this, "Nothing to save.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dictionary is case-insensitive, so the mirror keys written below replace an entry of
        // the same name whatever its casing.
        Dictionary<string, string> dict = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Control> kv in _editors)
        {
            // Editors for keys the user cannot write are left out of the request without any
            // message.
            if (SettingPermissionHelper.CanWriteKey(kv.Key))
                dict[kv.Key] = ReadEditor(kv.Value);
        }

        // These lines copy a source key into a second key. The target key is written whenever the
        // source was sent, without its own permission check.
        if (dict.TryGetValue("PrinterBillStandardPrinter", out string? std))
            dict["BillingDefaultPrinter"] = std ?? "";
        if (dict.TryGetValue("PrinterBarcodeShowProductCode", out string? bc))
            dict["PrinterBarcodeShowBarcodeText"] = bc ?? "true";
        if (dict.TryGetValue("PrinterQrShowProductCode", out string? qr))
            dict["PrinterQrShowQrText"] = qr ?? "true";

        // A blank customer template id becomes "0" and any other id is trimmed, so " 12 " is sent
        // as "12".
        if (dict.TryGetValue("InvoiceTemplateIdCustomer", out string? custInv))
            dict["InvoiceTemplateId"] = string.IsNullOrWhiteSpace(custInv) ? "0" : custInv.Trim();
        if (dict.TryGetValue("InvoiceThermalTemplateIdCustomer", out string? custThermal))
            dict["InvoiceThermalTemplateId"] = string.IsNullOrWhiteSpace(custThermal) ? "0" : custThermal.Trim();

        // These two checkboxes are not in _editors. They are added separately, each with its own
        // permission check.
        if (_chkShowInvoiceSeqOnBar != null && SettingPermissionHelper.CanWriteKey("SettingsShowResetInvoiceSequenceButton"))
            dict["SettingsShowResetInvoiceSequenceButton"] = _chkShowInvoiceSeqOnBar.Checked ? "true" : "false";
        if (_chkShowPaymentInSeqOnBar != null && SettingPermissionHelper.CanWriteKey("SettingsShowResetPaymentInSequenceButton"))
            dict["SettingsShowResetPaymentInSequenceButton"] = _chkShowPaymentInSeqOnBar.Checked ? "true" : "false";

        // This point is reached with an empty dictionary only when no editor key and neither
        // checkbox key was writable.
        if (dict.Count == 0)
        {
            _ = MessageBox.Show(this, "You do not have write access to any of these settings.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The body is an object whose entries property holds the whole key/value map.
        ApiResponseDto r = await _api.PutJsonAsync("/settings", new { entries = dict });
        _ = MessageBox.Show(this, r.Success ? "Settings saved. Printer / barcode options are stored for your user account." : r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);

        if (r.Success)
        {
            BootstrapPayload? b = SessionContext.Bootstrap;
            if (b != null)
            {
                // The bag is created case-insensitive when it is missing, so later lookups by key
                // ignore case just as the request dictionary does.
                b.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> kv in dict)
                    b.Settings[kv.Key] = kv.Value;
            }

            // Only a non-blank popup color replaces the theme value, trimmed. The theme is then
            // applied to this form again either way.
            if (dict.TryGetValue("PopupTitleBarColor", out string? popColor) && !string.IsNullOrWhiteSpace(popColor))
                SessionContext.CurrentTheme.PopupTitleBarColor = popColor.Trim();
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            // Bank accounts and the business profile are saved after the settings, the settings
            // are reloaded, and the bootstrap bag is then overwritten from the reloaded editors.
            await SaveBankAccountsFromGridAsync();
            await SaveBusinessProfileAsync();
            await LoadSettingsAsync();
            SyncBootstrapSettingsFromEditors();
            // The width notices come last, after the bootstrap bag already holds the saved widths.
            BillingGridColumnSettings.NotifyWidthsChangedFromSettings();
            BillListGridColumnSettings.NotifyWidthsChangedFromSettings();
        }
    }

    /// <summary>Grid column resize while the popup is still open — keep grid + spin editors aligned.</summary>
    private void OnBillingColWidthsChangedFromGrid(object? sender, EventArgs e)
    {
        // BeginInvoke needs a live window handle, so a disposed or not yet shown form skips the
        // refresh. The refresh is queued onto the form's UI thread and the handler returns without
        // waiting.
        if (IsDisposed || !IsHandleCreated)
            return;

        BeginInvoke(new Action(RefreshColWidthEditorsFromBootstrap));
    }

    /// <summary>
    /// Does the same as the billing handler; both lists are refreshed in either case.
    /// </summary>
    private void OnBillListColWidthsChangedFromGrid(object? sender, EventArgs e)
    {
        if (IsDisposed || !IsHandleCreated)
            return;

        BeginInvoke(new Action(RefreshColWidthEditorsFromBootstrap));
    }

    /// <summary>
    /// Sets the width editors from the bootstrap settings of both column sets, so a width changed
    /// by dragging a grid column shows in the matching number box.
    /// </summary>
    private void RefreshColWidthEditorsFromBootstrap()
    {
        Dictionary<string, string>? s = SessionContext.Bootstrap?.Settings;
        void Apply(IReadOnlyList<GridColumnWidthSpec> columns)
        {
            foreach (GridColumnWidthSpec c in columns)
            {
                // Columns whose key has no editor, or whose editor is not a number box, are
                // skipped.
                if (!_editors.TryGetValue(c.SettingKey, out Control? ctrl))
                    continue;
                if (ctrl is not NumericUpDown nud)
                    continue;
                // Widths are loaded from the settings bag for the whole column set, and this
                // column's width is then taken from the result.
                int fromBag = GridColumnWidthHelper.GetWidth(
                    GridColumnWidthHelper.LoadWidths(s, columns),
                    c);
                // Assigns only on a change. The width must lie within the box's Minimum and
                // Maximum, because NumericUpDown rejects values outside that range.
                if (nud.Value != fromBag)
                    nud.Value = fromBag;
            }
        }

        // The local function is only declared above; with no settings bag, neither column set is
        // touched.
        if (s is null)
            return;
        Apply(BillingGridColumnSettings.Columns);
        Apply(BillListGridColumnSettings.Columns);
    }

    /// <summary>
    /// Keeps <see cref="BootstrapPayload.Settings"/> aligned with editors after save without waiting for a full API round-trip.
    /// </summary>
    private void SyncBootstrapSettingsFromEditors()
    {
        BootstrapPayload? b = SessionContext.Bootstrap;
        if (b == null || _editors.Count == 0)
            return;
        b.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Control> kv in _editors)
            b.Settings[kv.Key] = ReadEditor(kv.Value);
    }

    /// <summary>
    /// Sends the business editors as a flat key/value body, not wrapped in entries. Nothing is sent
    /// when there are no business editors.
    /// </summary>
    private async Task SaveBusinessProfileAsync()
    {
        if (_businessEditors.Count == 0)
            return;

        Dictionary<string, object?> dict = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Control> kv in _businessEditors)
            dict[kv.Key] = ReadEditor(kv.Value);

        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto r = await _api.PutJsonAsync("/business/profile", dict);
        // On failure a warning shows the server message and the bootstrap refresh is skipped.
        if (!r.Success)
        {
            _ = MessageBox.Show(this, r.Message, "Business profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Any exception from the bootstrap refresh is swallowed, so SaveAsync goes on to reload
        // the settings. The refresh result is discarded.
        try
        {
            AuthService auth = new(_api);
            _ = await auth.RefreshBootstrapAsync(default);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns an editor into the string stored for its key. The first matching arm wins, so each
    /// typed ComboBox arm must stay above the plain ComboBox arm. A number box with 2 decimals
    /// holding 12.50 gives "12.5", and with 0 decimals 80 gives "80". The output uses invariant
    /// culture, so the decimal point is always a dot. Any other control type gives "".
    /// </summary>
    private static string ReadEditor(Control c)
    {
        return c switch
        {
            CheckBox cb => cb.Checked ? "true" : "false",
            CheckboxTokenMultiSelect cat => cat.SelectedValue,
            ComboBox cmb when cmb.SelectedItem is TimeZoneOption tzo => tzo.Value,
            ComboBox cmb when cmb.SelectedItem is SequenceScopeOption so => so.Value,
            ComboBox cmb when cmb.SelectedItem is PrinterCommandModeOption pm => pm.Value,
            ComboBox cmb when cmb.SelectedItem is InvoiceTemplateOption iopt =>
                iopt.Id.ToString(CultureInfo.InvariantCulture),
            ComboBox cmb => cmb.SelectedValue?.ToString() ?? cmb.SelectedItem?.ToString() ?? cmb.Text,
            NumericUpDown nud =>
                nud.DecimalPlaces > 0
                    ? nud.Value.ToString("0.##", CultureInfo.InvariantCulture)
                    : nud.Value.ToString("0", CultureInfo.InvariantCulture),
            TextBox tb => tb.Text,
            _ => ""
        };
    }

    /// <summary>
    /// Loads the template list once for all template pickers. The combos get the same option list,
    /// each with its own saved id selected.
    /// </summary>
    private async Task LoadInvoiceTemplatesAsync()
    {
        if (_invoiceTemplatesLoaded)
            return;
        // When no template combo exists, nothing is requested and the loaded flag stays false.
        if (_invoiceTemplateCombo == null && _invoiceThermalTemplateCombo == null
            && _invoiceTemplateCustomerCombo == null && _invoiceTemplateDealerCombo == null
            && _invoiceThermalTemplateCustomerCombo == null && _invoiceThermalTemplateDealerCombo == null
            && _salesOrderTemplateCombo == null && _salesOrderThermalTemplateCombo == null)
            return;
        // The flag is set before the await, so a second call during the request returns at once. A
        // thrown request clears it again, so a later call retries the load.
        _invoiceTemplatesLoaded = true;
        try
        {
            // Only active templates are requested.
            ApiResponseDto r = await _api.GetAsync("/invoice-templates", default,
                new Dictionary<string, string> { ["activeOnly"] = "1" });
            // ApplyInvoiceTemplatesFromResponse catches its own parsing errors, so this catch is
            // reached when the request itself throws.
            ApplyInvoiceTemplatesFromResponse(r);
        }
        catch
        {
            // A thrown request still fills the pickers, with the default layout plus each saved id,
            // so the saved choices stay selected.
            _invoiceTemplatesLoaded = false;
            List<InvoiceTemplateOption> options = new() { new(0, "Default Bill layout") };
            foreach (string? p in new[] { _pendingInvoiceTemplateId, _pendingInvoiceThermalTemplateId,
                         _pendingInvoiceTemplateCustomerId, _pendingInvoiceTemplateDealerId,
                         _pendingInvoiceThermalTemplateCustomerId, _pendingInvoiceThermalTemplateDealerId,
                         _pendingSalesOrderTemplateId, _pendingSalesOrderThermalTemplateId })
            {
                // Only positive whole-number ids are added, once each. Saved ids "7", "7" and
                // "abc" give a single "Template #7" option.
                if (long.TryParse(p, out long pid) && pid > 0 && !options.Any(o => o.Id == pid))
                    options.Add(new InvoiceTemplateOption(pid, $"Template #{pid}"));
            }
            FillTemplateCombo(_invoiceTemplateCombo, options, _pendingInvoiceTemplateId);
            FillTemplateCombo(_invoiceThermalTemplateCombo, options, _pendingInvoiceThermalTemplateId);
            FillTemplateCombo(_invoiceTemplateCustomerCombo, options, _pendingInvoiceTemplateCustomerId);
            FillTemplateCombo(_invoiceTemplateDealerCombo, options, _pendingInvoiceTemplateDealerId);
            FillTemplateCombo(_invoiceThermalTemplateCustomerCombo, options, _pendingInvoiceThermalTemplateCustomerId);
            FillTemplateCombo(_invoiceThermalTemplateDealerCombo, options, _pendingInvoiceThermalTemplateDealerId);
            FillTemplateCombo(_salesOrderTemplateCombo, options, _pendingSalesOrderTemplateId);
            FillTemplateCombo(_salesOrderThermalTemplateCombo, options, _pendingSalesOrderThermalTemplateId);
        }
    }

    /// <summary>
    /// The combos are given the option list built from the response. A failed response, or one
    /// without an items array, leaves only the default option, and FillTemplateCombo then selects
    /// that default for any saved id it cannot find.
    /// </summary>
    private void ApplyInvoiceTemplatesFromResponse(ApiResponseDto r)
    {
        if (_invoiceTemplateCombo == null && _invoiceThermalTemplateCombo == null
            && _invoiceTemplateCustomerCombo == null && _invoiceTemplateDealerCombo == null
            && _invoiceThermalTemplateCustomerCombo == null && _invoiceThermalTemplateDealerCombo == null
            && _salesOrderTemplateCombo == null && _salesOrderThermalTemplateCombo == null)
            return;
        List<InvoiceTemplateOption> options;
        try
        {
            options = new List<InvoiceTemplateOption> { new(0, "Default Bill layout") };
            if (r.Success && r.Data is { } data
                && data.TryGetProperty("items", out JsonElement items)
                && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement it in items.EnumerateArray())
                {
                    long id = 0;
                    // The id may arrive as a JSON number or as text. An id that is missing or
                    // cannot be parsed stays 0.
                    if (it.TryGetProperty("InvoiceTemplateId", out JsonElement idEl))
                    {
                        // GetInt64 throws for a number that is not a 64-bit whole number, such as
                        // 3.5. The catch below then resets every combo to the default.
                        if (idEl.ValueKind == JsonValueKind.Number)
                            id = idEl.GetInt64();
                        else
                            _ = long.TryParse(idEl.ToString(), out id);
                    }
                    // Ids of 0 or below are dropped, so id 0 is left for the default layout.
                    if (id <= 0)
                        continue;
                    string name = it.TryGetProperty("TemplateName", out JsonElement nEl)
                        && nEl.ValueKind == JsonValueKind.String
                        ? nEl.GetString() ?? $"Template #{id}" : $"Template #{id}";
                    string paper = it.TryGetProperty("PaperSize", out JsonElement pEl)
                        && pEl.ValueKind == JsonValueKind.String
                        ? pEl.GetString() ?? "" : "";
                    // A non-blank paper size is added to the name, so "Retail" with "A4" shows as
                    // "Retail (A4)".
                    if (!string.IsNullOrWhiteSpace(paper))
                        name += " (" + paper + ")";
                    options.Add(new InvoiceTemplateOption(id, name));
                }
            }
            FillTemplateCombo(_invoiceTemplateCombo, options, _pendingInvoiceTemplateId);
            FillTemplateCombo(_invoiceThermalTemplateCombo, options, _pendingInvoiceThermalTemplateId);
            FillTemplateCombo(_invoiceTemplateCustomerCombo, options, _pendingInvoiceTemplateCustomerId);
            FillTemplateCombo(_invoiceTemplateDealerCombo, options, _pendingInvoiceTemplateDealerId);
            FillTemplateCombo(_invoiceThermalTemplateCustomerCombo, options, _pendingInvoiceThermalTemplateCustomerId);
            FillTemplateCombo(_invoiceThermalTemplateDealerCombo, options, _pendingInvoiceThermalTemplateDealerId);
            FillTemplateCombo(_salesOrderTemplateCombo, options, _pendingSalesOrderTemplateId);
            FillTemplateCombo(_salesOrderThermalTemplateCombo, options, _pendingSalesOrderThermalTemplateId);
        }
        catch
        {
            // After a parse error, each combo gets only the default option with id 0 selected, and
            // the saved ids are ignored.
            options = new List<InvoiceTemplateOption> { new(0, "Default Bill layout") };
            FillTemplateCombo(_invoiceTemplateCombo, options, "0");
            FillTemplateCombo(_invoiceThermalTemplateCombo, options, "0");
            FillTemplateCombo(_invoiceTemplateCustomerCombo, options, "0");
            FillTemplateCombo(_invoiceTemplateDealerCombo, options, "0");
            FillTemplateCombo(_invoiceThermalTemplateCustomerCombo, options, "0");
            FillTemplateCombo(_invoiceThermalTemplateDealerCombo, options, "0");
            FillTemplateCombo(_salesOrderTemplateCombo, options, "0");
            FillTemplateCombo(_salesOrderThermalTemplateCombo, options, "0");
        }
    }

    /// <summary>
    /// Leaves the web key alone only when the API supplied it with a non-blank value. Otherwise the
    /// first non-blank legacy value is copied without trimming. With legacy values "" and "5", the
    /// web key becomes "5", even if merged already held another value for it that did not come from
    /// the API.
    /// </summary>
    private static void SeedWebFromLegacy(Dictionary<string, string> merged, HashSet<string> fromApi, string webKey, params string[] legacyKeys)
    {
        if (fromApi.Contains(webKey)
            && merged.TryGetValue(webKey, out string? curW)
            && !string.IsNullOrWhiteSpace(curW))
            return;
        foreach (string leg in legacyKeys)
        {
            if (merged.TryGetValue(leg, out string? lv)
                && !string.IsNullOrWhiteSpace(lv))
            {
                merged[webKey] = lv;
                break;
            }
        }
    }

    /// <summary>
    /// Treats a blank party key, or one that trims to "0", as unset. The first legacy value that is
    /// non-blank and not "0" is copied trimmed, so " 0 " for the party key with a legacy "12 "
    /// gives "12".
    /// </summary>
    private static void SeedPartyTemplateFromLegacy(Dictionary<string, string> merged, string partyKey, params string[] legacyKeys)
    {
        if (merged.TryGetValue(partyKey, out string? cur)
            && !string.IsNullOrWhiteSpace(cur)
            && cur.Trim() != "0")
            return;
        foreach (string leg in legacyKeys)
        {
            if (merged.TryGetValue(leg, out string? lv)
                && !string.IsNullOrWhiteSpace(lv)
                && lv.Trim() != "0")
            {
                merged[partyKey] = lv.Trim();
                break;
            }
        }
    }

    /// <summary>
    /// The options list must not be empty, since index 0 is selected when no id matches; every
    /// caller here passes a list that starts with the default option.
    /// </summary>
    private static void FillTemplateCombo(ComboBox? cmb, List<InvoiceTemplateOption> options, string? pendingId)
    {
        if (cmb == null)
            return;
        cmb.Items.Clear();
        foreach (InvoiceTemplateOption o in options)
            _ = cmb.Items.Add(o);
        // An id that cannot be parsed leaves pid at 0, which matches the default option with id 0.
        _ = long.TryParse(pendingId, out long pid);
        int sel = -1;
        for (int i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i] is InvoiceTemplateOption o && o.Id == pid)
            {
                sel = i;
                break;
            }
        }
        cmb.SelectedIndex = sel >= 0 ? sel : 0;
    }

    /// <summary>
    /// A cached, non-empty list is copied into _timeZones without a request. Otherwise only the
    /// first page of up to 500 rows is fetched.
    /// </summary>
    private async Task LoadTimeZonesAsync()
    {
        if (_cachedTimeZones is { Count: > 0 })
        {
            _timeZones.Clear();
            _timeZones.AddRange(_cachedTimeZones);
            return;
        }

        _timeZones.Clear();
        ApiResponseDto r = await _api.GetAsync("/masters/time-zones", default,
            new Dictionary<string, string> { ["page"] = "1", ["pageSize"] = "500" });
        ApplyTimeZonesFromResponse(r);
    }

    private void ApplyTimeZonesFromResponse(ApiResponseDto r)
    {
        _timeZones.Clear();
        if (!r.Success || r.Data is not { } data
            || !data.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array)
            return;
        foreach (JsonElement row in items.EnumerateArray())
        {
            // A row is kept only when IsActive is JSON true or a non-zero number. IsActive 1 keeps
            // the row, while 0, false, the text "1" or a missing field skips it.
            if (!row.TryGetProperty("IsActive", out JsonElement ia)
                || (ia.ValueKind != JsonValueKind.True && (ia.ValueKind != JsonValueKind.Number || ia.GetInt32() == 0)))
                continue;
            // Rows without an IANA name are skipped, and a blank display name falls back to the
            // IANA name.
            string iana = row.TryGetProperty("IanaName", out JsonElement nEl) ? (nEl.GetString() ?? "").Trim() : "";
            if (iana.Length == 0)
                continue;
            string display = row.TryGetProperty("DisplayName", out JsonElement dEl) ? (dEl.GetString() ?? "").Trim() : "";
            if (display.Length == 0)
                display = iana;
            _timeZones.Add(new TimeZoneOption { Value = iana, Label = display });
        }
        // Caches only a non-empty result, so an empty or failed load is retried next time. ToList
        // makes a separate list, so clearing _timeZones later leaves the cache intact.
        if (_timeZones.Count > 0)
            _cachedTimeZones = _timeZones.ToList();
    }

    /// <summary>
    /// Nothing is sent unless the user answers Yes. The POST body is an empty object, and the
    /// server's message is shown whether the call succeeds or fails.
    /// </summary>
    private async Task ResetInvoiceSequenceAsync()
    {
        DialogResult dr = MessageBox.Show(this, "Reset invoice sequence to zero?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (dr != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto r = await _api.PostJsonAsync("/settings/reset-sequence/invoice", new { });
        _ = MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    /// <summary>
    /// Works like the invoice reset, but for the Payment In numbering sequence.
    /// </summary>
    private async Task ResetPaymentInSequenceAsync()
    {
        DialogResult dr = MessageBox.Show(this, "Reset Payment In number sequence to zero?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (dr != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto r = await _api.PostJsonAsync("/settings/reset-sequence/payment-in", new { });
        _ = MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }
}
