/*
 * Saves sales orders to the API, runs the save key together with the queued preview, PDF, SMS and
 * WhatsApp toggles, sets up the action buttons, and loads a saved invoice into a partial-return
 * mode. ExecuteSaveActionAsync and SavePrintAndStartNewBillAsync call SaveAsync first. They then
 * read _lastSavedSalesOrderId, _lastSavedInvoiceId and _lastSavedPrintOnlySlipId to decide whether
 * anything was saved before they print or share. Four pending flags hold the queued actions;
 * TogglePendingAction flips them and RefreshPendingActionVisuals copies them onto the buttons.
 * LoadInvoiceForPartialReturnAsync fills the grid with returnable lines and records per-line caps,
 * ApplyPartialReturnChrome locks the form, and ExitPartialReturnMode undoes both.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using Button = System.Windows.Forms.Button;
using ComboBoxStyle = System.Windows.Forms.ComboBoxStyle;
using DataGridView = System.Windows.Forms.DataGridView;
using DataGridViewAutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using DataGridViewContentAlignment = System.Windows.Forms.DataGridViewContentAlignment;
using DataGridViewEditMode = System.Windows.Forms.DataGridViewEditMode;
using DataGridViewImageCell = System.Windows.Forms.DataGridViewImageCell;
using DataGridViewSelectionMode = System.Windows.Forms.DataGridViewSelectionMode;
using DateTimePicker = System.Windows.Forms.DateTimePicker;
using Form = System.Windows.Forms.Form;
using GroupBox = System.Windows.Forms.GroupBox;
using IWin32Window = System.Windows.Forms.IWin32Window;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using KeyPressEventArgs = System.Windows.Forms.KeyPressEventArgs;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Forms.Label;
using Message = System.Windows.Forms.Message;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Padding = System.Windows.Forms.Padding;
using Panel = System.Windows.Forms.Panel;
using Size = System.Drawing.Size;
using StatusStrip = System.Windows.Forms.StatusStrip;
using Timer = System.Windows.Forms.Timer;
using ToolStripStatusLabel = System.Windows.Forms.ToolStripStatusLabel;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Checks the party and the lines, builds one request body for dealer or customer mode, and
    /// creates or updates the order. It then records the saved id, may offer to turn the order into
    /// a bill, and clears the form. Any validation or API failure returns early and leaves the form
    /// and the editing id as they were, so _lastSavedSalesOrderId changes only on success.
    /// </summary>
    private async Task SaveSalesOrderAsync()
    {
        // The mode is read once here, and every later branch compares this string with "Dealer".
        var savedParty = IsDealerMode() ? "Dealer" : "Customer";
        var customerPick = _cmbCustomer.SelectedItem as PartyItem;
        var dealerPick = _cmbDealer.SelectedItem as PartyItem;
        // Only the combo for the active mode counts, and it must hold a PartyItem with a positive
        // Id. For example, in dealer mode with only a customer selected, hasPartyOnBill is false.
        var hasPartyOnBill = savedParty == "Dealer"
            ? dealerPick is { Id: > 0 }
            : customerPick is { Id: > 0 };
        var partyName = _txtPartyName.Text.Trim();
        // A typed name is demanded only when no party is picked and _requirePartyOnBill is set.
        // When it is not required, the save goes on with an empty partyName.
        if (!hasPartyOnBill && _requirePartyOnBill && partyName.Length == 0)
        {
            MessageBox.Show(this, "Enter a party name or select a customer/dealer.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtPartyName.Focus();
            return;
        }

        // When a party is picked but the name box is empty, the picked party's Name fills the gap
        // so the body still carries a name.
        if (hasPartyOnBill && partyName.Length == 0)
            partyName = savedParty == "Dealer" ? dealerPick?.Name ?? "" : customerPick?.Name ?? "";
        // A null result stops the save here without any message from this method, while an empty
        // list means no product rows and gets a warning.
        var lines = BuildLinePayload();
        if (lines is null) return;
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one product before saving.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtItemSearch.Focus();
            return;
        }

        var gstMode = PelleVo.UI.Helpers.GstCalculationHelper.ToApiValue(GetGstCalculationMode());
        ApiResponseDto response;

        if (savedParty == "Dealer")
        {
            // The two bodies differ only in saleType and in the id member, dealerId versus
            // customerId. The id is null when no party is picked, so the request then identifies
            // the party by partyName alone.
            var body = new
            {
                saleType = "Dealer",
                dealerId = hasPartyOnBill ? dealerPick!.Id : (int?)null,
                partyName,
                invoiceDate = DatePickerHelper.ToApiDate(_dtp),
                deliveryDate = _chkDelivery.Checked ? DatePickerHelper.ToApiDate(_dtpDelivery) : null,
                paymentMode = _cmbPay.SelectedItem?.ToString() ?? "Cash",
                modeOfDelivery = CurrentModeOfDelivery(),
                collectedAmount = _numCollected.Value,
                gstCalculationMode = gstMode,
                useIgstOnBill = _chkUseIgstOnBill.Checked,
                lines
            };
            // The token is set just before each call, so the request uses the current session
            // token.
            _api.SetBearerToken(SessionContext.BearerToken);
            // A positive _editingSalesOrderId sends a PUT to that order; otherwise a POST creates
            // a new one. WhileSaving wraps the request.
            response = await WhileSaving(() => _editingSalesOrderId > 0
                ? _api.PutJsonAsync($"/sales/orders/{_editingSalesOrderId}", body)
                : _api.PostJsonAsync("/sales/orders", body)).ConfigureAwait(true);
        }
        else
        {
            var body = new
            {
                saleType = "Customer",
                customerId = hasPartyOnBill ? customerPick!.Id : (int?)null,
                partyName,
                invoiceDate = DatePickerHelper.ToApiDate(_dtp),
                deliveryDate = _chkDelivery.Checked ? DatePickerHelper.ToApiDate(_dtpDelivery) : null,
                paymentMode = _cmbPay.SelectedItem?.ToString() ?? "Cash",
                modeOfDelivery = CurrentModeOfDelivery(),
                collectedAmount = _numCollected.Value,
                gstCalculationMode = gstMode,
                useIgstOnBill = _chkUseIgstOnBill.Checked,
                lines
            };
            _api.SetBearerToken(SessionContext.BearerToken);
            response = await WhileSaving(() => _editingSalesOrderId > 0
                ? _api.PutJsonAsync($"/sales/orders/{_editingSalesOrderId}", body)
                : _api.PostJsonAsync("/sales/orders", body)).ConfigureAwait(true);
        }

        // On failure the server message is shown and the form is kept intact so the user can
        // retry.
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Clearing the invoice and slip ids stops the later checks in ExecuteSaveActionAsync from
        // treating an earlier invoice as just saved.
        _lastSavedInvoiceId = 0;
        _lastSavedPrintOnlySlipId = 0;
        // The id comes from salesOrderId in the response data, and the current id is the fallback.
        // For example, a POST answered with salesOrderId 57 sets 57, while a missing property
        // leaves 0 for a new order.
        _editingSalesOrderId =
            response.Data is { } soData && soData.TryGetProperty("salesOrderId", out var oid)
                ? JsonInt(oid, _editingSalesOrderId)
                : _editingSalesOrderId;
        // If the id is still 0, the order that this form was opened with supplies it.
        if (_editingSalesOrderId <= 0 && _openSalesOrderId.HasValue)
            _editingSalesOrderId = _openSalesOrderId.Value;
        // Callers test _lastSavedSalesOrderId after SaveAsync. savedOrderId is captured here
        // because the editing id is reset to 0 further down.
        _lastSavedSalesOrderId = _editingSalesOrderId;
        var savedOrderId = _editingSalesOrderId;
        var convertToInvoice = false;
        if (_showSaveSuccessMessage)
        {
            // The form offers to create a bill only when the order id is known, the setting allows
            // it and the user has write permission on BILLING. Otherwise it shows a plain
            // confirmation.
            var offerConversion = savedOrderId > 0
                && SettingPermissionHelper.CanShowSalesOrderCreateBill()
                && ScreenPermissionHelper.GetPermission("BILLING").CanWrite;
            if (offerConversion)
            {
                convertToInvoice = MessageBox.Show(this,
                        response.Message + Environment.NewLine + Environment.NewLine
                        + "Create bill from this order now?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes;
            }
            else
            {
                MessageBox.Show(this, response.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // The form is cleared and reset to a new order whatever the user answered.
        ClearForNextBill();
        _editingSalesOrderId = 0;
        _editingSalesOrderNo = "";
        Text = "Sales Order";
        // The conversion opens a separate, non-modal BillingFormErp with the saved order id as its
        // last argument, and this form stays open.
        if (convertToInvoice)
            new BillingFormErp(_api, null, false, savedOrderId).Show();
    }

    /// <summary>
    /// True only for a new bill whose save action mode is "Print", trimmed and compared without
    /// case. Editing an existing invoice always gives false.
    /// </summary>
    private bool IsPrintOnlyNewBillSave()
    {
        if (_editingParentInvoiceId > 0)
            return false;
        return _saveActionMode.Trim().Equals("Print", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Entry point of the save key. It debounces the key, saves, and then runs the queued toggles
    /// and the configured save action mode against whatever was just saved.
    /// </summary>
    private async Task ExecuteSaveActionAsync()
    {
        // Presses within 700 ms of the last accepted press are dropped; for example, a second
        // press 400 ms later does nothing. The timestamp moves only on an accepted press.
        var now = DateTime.UtcNow;
        if ((now - _lastSaveKeyPressUtc).TotalMilliseconds < 700)
            return;
        _lastSaveKeyPressUtc = now;

        // The flags are copied before saving, so the actions run as they stood at the key press
        // even if saving changes the fields.
        var runPreview = _pendingPreviewAction;
        var runPdf = _pendingPdfAction;
        var runSms = _pendingSmsAction;
        var runWhatsapp = _pendingWhatsappAction;

        await SaveAsync().ConfigureAwait(true);

        // Order mode acts only on the preview and PDF toggles and does not consult the save action
        // mode. ResetPendingActions then clears all four toggles, including SMS and WhatsApp.
        if (_orderMode)
        {
            if (_lastSavedSalesOrderId <= 0)
                return;
            if (runPreview)
                await PrintSalesOrderAsync().ConfigureAwait(true);
            if (runPdf)
            {
                await SalesOrderPrintHelper.ExportPdfAsync(this, _api, _lastSavedSalesOrderId).ConfigureAwait(true);
                _pendingPdfAction = false;
                RefreshPendingActionVisuals();
            }

            ResetPendingActions();
            return;
        }

        // Invoice mode continues when either an invoice id or a print-only slip id is positive.
        if (_lastSavedInvoiceId <= 0 && _lastSavedPrintOnlySlipId <= 0)
            return;

        // Queued actions run in this order: preview, SMS, WhatsApp, then PDF. Only the PDF flag is
        // cleared here, and the other toggles are left as they are.
        await ExecutePendingActionsAsync(runPreview, runSms, runWhatsapp).ConfigureAwait(true);
        if (runPdf)
        {
            await ExportLastSavedInvoicePdfAsync().ConfigureAwait(true);
            _pendingPdfAction = false;
            RefreshPendingActionVisuals();
        }

        // The trimmed mode is compared without case. "Save + Print" and "Print" print. The
        // combined mode prints and then shares through WhatsApp. "Save + WhatsApp" only shares,
        // "Save + SMS" shows a notice, and any other value does nothing more.
        var mode = _saveActionMode.Trim();
        if (mode.Equals("Save + Print", StringComparison.OrdinalIgnoreCase))
            await PrintLastInvoiceAsync().ConfigureAwait(true);
        else if (mode.Equals("Print", StringComparison.OrdinalIgnoreCase))
            await PrintLastInvoiceAsync().ConfigureAwait(true);
        else if (mode.Equals("Whatsapp+SMS+Print+SaveBill", StringComparison.OrdinalIgnoreCase))
        {
            await PrintLastInvoiceAsync().ConfigureAwait(true);
            await ShareLastInvoiceAsync("WhatsApp").ConfigureAwait(true);
        }
        else if (mode.Equals("Save + WhatsApp", StringComparison.OrdinalIgnoreCase))
            await ShareLastInvoiceAsync("WhatsApp").ConfigureAwait(true);
        else if (mode.Equals("Save + SMS", StringComparison.OrdinalIgnoreCase))
            MessageBox.Show(this, "SMS integration is not implemented yet.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Sets the text, accessible name and tooltip of the five action buttons, then syncs their
    /// pending state with the flags.
    /// </summary>
    private void ConfigureActionButtons()
    {
        ConfigureActionButton(_btnPreview, "Preview", "viewicon.png", ref _previewIcon);
        ConfigureActionButton(_btnPdf, "PDF", "pdficon.png", ref _pdfIcon);
        ConfigureActionButton(_btnPrint, "Print", "printericon.png", ref _printIcon);
        ConfigureActionButton(_btnSms, "SMS", "sms.png", ref _smsIcon);
        ConfigureActionButton(_btnWhatsapp, "WhatsApp", "whatsapp_icon.png", ref _whatsappIcon);
        // This is set after ConfigureActionButton so it replaces the generic PDF tooltip with the
        // toggle hint.
        _toolTip.SetToolTip(_btnPdf, "Include PDF on next save (toggle, green border)");
        RefreshPendingActionVisuals();
    }

    /// <summary>
    /// Shows the action as text with no image and clears the stored icon. KeyText is appended when
    /// present; for example, "Print" with KeyText "F5" gives accessible name "Print F5" and tooltip
    /// "Print (F5)".
    /// </summary>
    private void ConfigureActionButton(BillingShortcutButton button, string actionName, string fileName, ref Image? iconStore)
    {
        iconStore = null;
        button.Text = actionName;
        button.Image = null;
        button.AccessibleName = string.IsNullOrEmpty(button.KeyText)
            ? actionName
            : $"{actionName} {button.KeyText}";
        _toolTip.SetToolTip(button, string.IsNullOrEmpty(button.KeyText)
            ? actionName
            : $"{actionName} ({button.KeyText})");
    }

    /// <summary>
    /// Looks for the file in an Images folder under the application base directory and returns null
    /// when it is missing. It copies the image into a new Bitmap so the loaded source can be
    /// disposed and the file is not held open.
    /// </summary>
    private static Image? LoadBillingActionIcon(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Images", fileName);
        if (!File.Exists(path))
            return null;

        using var source = Image.FromFile(path);
        return new Bitmap(source);
    }

    /// <summary>
    /// Turns AutoSize off and clears MinimumSize so each button keeps exactly its preferred size.
    /// </summary>
    private void ApplyActionButtonSizing()
    {
        foreach (var button in new BillingShortcutButton[]
                 {
                     _btnPreview, _btnPdf, _btnPrint, _btnSms, _btnWhatsapp,
                     _btnCustomProduct, _btnFocusParty, _btnNewBill, _btnCloseBillTab, _btnBillHold, _btnRecall, _btnSave
                 })
        {
            button.AutoSize = false;
            button.MinimumSize = Size.Empty;
            button.Size = button.PreferredSize;
        }
    }

    /// <summary>
    /// Flips one of the four queued flags. Any other enum value changes nothing, but the visuals
    /// are still refreshed.
    /// </summary>
    private void TogglePendingAction(BillingPendingAction action)
    {
        switch (action)
        {
            case BillingPendingAction.Preview:
                _pendingPreviewAction = !_pendingPreviewAction;
                break;
            case BillingPendingAction.Pdf:
                _pendingPdfAction = !_pendingPdfAction;
                break;
            case BillingPendingAction.Sms:
                _pendingSmsAction = !_pendingSmsAction;
                break;
            case BillingPendingAction.Whatsapp:
                _pendingWhatsappAction = !_pendingWhatsappAction;
                break;
        }

        RefreshPendingActionVisuals();
    }

    /// <summary>
    /// Runs the queued actions in a fixed order. Preview shows the current invoice, while SMS and
    /// WhatsApp share the last saved invoice by channel name.
    /// </summary>
    private async Task ExecutePendingActionsAsync(bool runPreview, bool runSms, bool runWhatsapp)
    {
        if (runPreview)
            await PreviewCurrentInvoiceAsync().ConfigureAwait(true);
        if (runSms)
            await ShareLastInvoiceAsync("SMS").ConfigureAwait(true);
        if (runWhatsapp)
            await ShareLastInvoiceAsync("WhatsApp").ConfigureAwait(true);
    }

    /// <summary>
    /// Save and print without the debounce or the queued actions. It prints the saved order or
    /// invoice and then clears all toggles; when nothing was saved it returns and leaves the
    /// toggles set.
    /// </summary>
    private async Task SavePrintAndStartNewBillAsync()
    {
        await SaveAsync().ConfigureAwait(true);
        if (_orderMode)
        {
            if (_lastSavedSalesOrderId <= 0)
                return;
            await PrintSalesOrderAsync().ConfigureAwait(true);
            ResetPendingActions();
            return;
        }

        if (_lastSavedInvoiceId <= 0 && _lastSavedPrintOnlySlipId <= 0)
            return;

        await PrintLastInvoiceAsync().ConfigureAwait(true);
        ResetPendingActions();
    }

    /// <summary>
    /// Copies the four flags onto each button's Pending property. Print has no pending state.
    /// </summary>
    private void RefreshPendingActionVisuals()
    {
        ApplyPendingStyle(_btnPreview, _pendingPreviewAction);
        ApplyPendingStyle(_btnPdf, _pendingPdfAction);
        ApplyPendingStyle(_btnSms, _pendingSmsAction);
        ApplyPendingStyle(_btnWhatsapp, _pendingWhatsappAction);
    }

    private static void ApplyPendingStyle(BillingShortcutButton button, bool isPending)
    {
        button.Pending = isPending;
    }

    /// <summary>
    /// Clears every queued action and updates the buttons to match.
    /// </summary>
    private void ResetPendingActions()
    {
        _pendingPreviewAction = false;
        _pendingPdfAction = false;
        _pendingSmsAction = false;
        _pendingWhatsappAction = false;
        RefreshPendingActionVisuals();
    }

    /// <summary>
    /// Fetches the invoice and refuses closed bills. It then switches the form into return mode and
    /// rebuilds the grid from lines that still have quantity to return, recording each cap by
    /// invoice line id. If no line qualifies, it leaves return mode again.
    /// </summary>
    private async Task LoadInvoiceForPartialReturnAsync(int invoiceId)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/invoices/{invoiceId}").ConfigureAwait(true);
        // An API failure or missing data shows the message and leaves the form untouched.
        if (!response.Success || response.Data is not { } data)
        {
            MessageBox.Show(this, response.Message, "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Without an "invoice" object the method returns silently.
        if (!data.TryGetProperty("invoice", out var invEl) || invEl.ValueKind != JsonValueKind.Object)
            return;

        var billNo = invEl.TryGetProperty("InvoiceNumber", out var noEl) ? noEl.GetString() ?? "" : "";
        // Any of the four flags blocks the return. The message falls back to the id when the
        // number is blank; for example, id 42 gives "Bill #42 cannot be returned."
        if (ReadJsonFlag(invEl, "IsCancelled") || ReadJsonFlag(invEl, "IsReturned")
            || ReadJsonFlag(invEl, "IsSuperseded") || ReadJsonFlag(invEl, "IsDeleted"))
        {
            MessageBox.Show(this,
                $"Bill {(billNo.Length > 0 ? billNo : "#" + invoiceId)} cannot be returned.",
                "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Special-price reloads stay suppressed during the whole rebuild, and the finally block
        // lifts this even on an early return or an exception.
        _suppressSpecialPriceReload = true;
        try
        {
            // Clearing the parent-invoice fields keeps the save from treating this as an edit. The
            // cap dictionary starts empty for this bill.
            _editingParentInvoiceId = 0;
            _editingParentInvoiceNo = "";
            _returningInvoiceId = invoiceId;
            _returningBillNumber = billNo;
            _returnMaxQtyByInvoiceLineId = new Dictionary<int, decimal>();
            Text = billNo.Length > 0 ? $"Partial return — bill {billNo}" : "Partial return";
            // The idle text is updated so the button shows "Save return" again after each save.
            _btnSave.Text = "Save return";
            _saveButtonIdleText = _btnSave.Text;
            if (_grid.Columns.Contains(ColQty))
                _grid.Columns[ColQty].HeaderText = "Return qty";

            // The party lists are restored to their full contents so the invoice's customer or
            // dealer can be found in the combos.
            _customerSelectable.Clear();
            _customerSelectable.AddRange(_customerAll);
            _dealerSelectable.Clear();
            _dealerSelectable.AddRange(_dealerAll);
            ResetPartyCombo(_cmbCustomer, _customerSelectable);
            ResetPartyCombo(_cmbDealer, _dealerSelectable);

            var saleType = invEl.TryGetProperty("SaleType", out var stEl) && stEl.ValueKind == JsonValueKind.String
                ? stEl.GetString() ?? ""
                : "";
            // Any sale type other than "Dealer", compared without case and including a missing
            // one, becomes Customer.
            _cmbSaleType.SelectedItem = string.Equals(saleType, "Dealer", StringComparison.OrdinalIgnoreCase)
                ? "Dealer"
                : "Customer";

            if (invEl.TryGetProperty("PaymentMode", out var payEl)
                && payEl.ValueKind == JsonValueKind.String)
                SelectPaymentModeByName(payEl.GetString() ?? "Cash");
            if (invEl.TryGetProperty("ModeOfDelivery", out var modeEl)
                && modeEl.ValueKind == JsonValueKind.String)
                SelectDeliveryModeByName(modeEl.GetString() ?? "");
            // Shipping is forced to Free with a zero amount, and the remarks are blanked rather
            // than copied from the invoice.
            SelectShippingMode("Free");
            _numShippingAmount.Value = 0;
            ApplyShippingModeUi();
            _txtRemarks.Text = "";
            // The date is set only when it parses in the current culture; otherwise the picker
            // keeps its value.
            if (invEl.TryGetProperty("InvoiceDate", out var dtEl)
                && dtEl.ValueKind == JsonValueKind.String
                && DateTime.TryParse(dtEl.GetString(), out var invDate))
                _dtp.Value = invDate;

            // A party is looked up by id in the full list. An id that is not found makes
            // FirstOrDefault return null, so the combo ends up with no selection.
            if (invEl.TryGetProperty("CustomerId", out var custIdEl))
            {
                var customerId = JsonInt(custIdEl, 0);
                if (customerId > 0)
                    _cmbCustomer.SelectedItem = _customerAll.FirstOrDefault(x => x.Id == customerId);
            }

            if (invEl.TryGetProperty("DealerId", out var dealerIdEl))
            {
                var dealerId = JsonInt(dealerIdEl, 0);
                if (dealerId > 0)
                    _cmbDealer.SelectedItem = _dealerAll.FirstOrDefault(x => x.Id == dealerId);
            }

            // Two spellings of the GST mode property are accepted, and the first one found wins.
            if (invEl.TryGetProperty("GstCalculationMode", out var gmEl) && gmEl.ValueKind == JsonValueKind.String)
                SetGstCalculationMode(gmEl.GetString());
            else if (invEl.TryGetProperty("GSTCalculationMode", out var gmAltEl) && gmAltEl.ValueKind == JsonValueKind.String)
                SetGstCalculationMode(gmAltEl.GetString());
            if (invEl.TryGetProperty("UseIgstOnBill", out var igstBillEl))
                _chkUseIgstOnBill.Checked = JsonBool(igstBillEl, false);
            ApplyIgstVisibility();

            _grid.Rows.Clear();
            if (data.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in linesEl.EnumerateArray())
                {
                    var invLineId = line.TryGetProperty("InvoiceLineId", out var lidEl)
                        ? JsonInt(lidEl, 0) : 0;
                    // The remaining quantity comes from RemainingReturnQty, then from the quantity
                    // property, and is otherwise 0. Lines at 0.0001 or less are skipped; for
                    // example, 5 sold and 5 already returned gives 0 and the line is left out.
                    var remaining = line.TryGetProperty("RemainingReturnQty", out var remEl)
                        ? ScalarNumber(remEl)
                        : line.TryGetProperty(ColQty, out var qEl) ? ScalarNumber(qEl) : 0;
                    if (remaining <= 0.0001m)
                        continue;

                    var fpId = line.TryGetProperty(ColFinishedProductId, out var fpEl) ? JsonInt(fpEl, 0) : 0;
                    var prodId = line.TryGetProperty("ProductId", out var pidEl) ? JsonInt(pidEl, 0) : 0;
                    var comboPackId = line.TryGetProperty(ColComboPackId, out var cpEl) ? JsonInt(cpEl, 0) : 0;
                    var desc = line.TryGetProperty("Description", out var descEl) && descEl.ValueKind == JsonValueKind.String
                        ? (descEl.GetString() ?? "").Trim()
                        : "";
                    // A line with neither a finished-product id nor a product id is kept only when
                    // it has a description, as a bill-only row. Any other such line is dropped.
                    var billOnlyReturn = fpId <= 0 && prodId <= 0 && desc.Length > 0;
                    if (fpId <= 0 && prodId <= 0 && !billOnlyReturn)
                        continue;

                    var rowIdx = _grid.Rows.Add();
                    var row = _grid.Rows[rowIdx];
                    // Only a positive invoice line id gets a cap and a Tag on the product cell. A
                    // row without one is shown but does not count in the nothing-to-return check
                    // below.
                    if (invLineId > 0)
                        _returnMaxQtyByInvoiceLineId[invLineId] = remaining;
                    row.Cells[ColFinishedProductId].Value = fpId;
                    row.Cells[ColProductId].Value = prodId;
                    row.Cells[ColProductId].Tag = invLineId > 0 ? invLineId : null;
                    row.Cells[ColComboPackId].Value = comboPackId;
                    var comboName = line.TryGetProperty(ColComboName, out var cnameEl) && cnameEl.ValueKind == JsonValueKind.String
                        ? (cnameEl.GetString() ?? "").Trim()
                        : "";
                    // The combo name comes from the line, then from the pack id, and is otherwise
                    // empty.
                    row.Cells[ColComboName].Value = comboName.Length > 0
                        ? comboName
                        : comboPackId > 0 ? ComboDisplayName(comboPackId) : "";
                    row.Cells[ColComboBaseQty].Value = "";
                    row.Cells[ColItemCode].Value = line.TryGetProperty(ColItemCode, out var codeEl)
                        && codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() ?? "" : "";
                    row.Cells[ColProductName].Value = desc;
                    row.Cells[ColHsn].Value = line.TryGetProperty(ColHsn, out var hsnEl)
                        && hsnEl.ValueKind == JsonValueKind.String ? hsnEl.GetString() ?? "" : "";
                    row.Cells[ColSgst].Value = line.TryGetProperty(ColSgst, out var sgEl)
                        ? JsonNumberText(sgEl, "0") : "0";
                    row.Cells[ColCgst].Value = line.TryGetProperty(ColCgst, out var cgEl)
                        ? JsonNumberText(cgEl, "0") : "0";
                    // The IGST cell is derived by the helper from the line's SGST and CGST numbers
                    // and formatted with at most two decimals in invariant culture.
                    var sgst = line.TryGetProperty(ColSgst, out var sgVal) ? ScalarNumber(sgVal) : 0;
                    var cgst = line.TryGetProperty(ColCgst, out var cgVal) ? ScalarNumber(cgVal) : 0;
                    row.Cells[ColIgst].Value = GstPercentHelper.DeriveIgstPercent(sgst, cgst)
                        .ToString("0.##", CultureInfo.InvariantCulture);
                    // The return quantity starts at 0 for the user to fill in. The cap appears in
                    // the tooltip and after the name; for example, remaining 2.5 shows "(max
                    // 2.5)".
                    row.Cells[ColQty].Value = "0";
                    row.Cells[ColQty].ToolTipText = "Max returnable: " + remaining.ToString("0.####", CultureInfo.InvariantCulture);
                    if (desc.Length > 0)
                        row.Cells[ColProductName].Value = desc + "  (max " + remaining.ToString("0.####", CultureInfo.InvariantCulture) + ")";
                    row.Cells[ColRate].Value = line.TryGetProperty(ColRate, out var rateEl)
                        ? JsonNumberText(rateEl, "0") : "0";

                    // Bill-only rows get bill-only price options. Product rows load special prices
                    // and an image, matched by ProductId when it is positive and otherwise by
                    // finished product with ProductId 0.
                    if (billOnlyReturn)
                    {
                        MarkRowAsBillOnly(row);
                        ApplyBillOnlyPriceOptions(row);
                    }
                    else
                    {
                        await LoadSpecialPriceOptionsIntoRowAsync(row).ConfigureAwait(true);
                        var product = _productAll.FirstOrDefault(x =>
                            prodId > 0 ? x.ProductId == prodId : x.FinishedProductId == fpId && x.ProductId == 0);
                        if (product != null)
                            LoadRowProductImage(row, product);
                    }

                    if (line.TryGetProperty("ExtraFields", out var extraFieldsEl))
                        BillingCustomColumns.WriteRow(row, extraFieldsEl);
                }
            }

            // An empty cap dictionary means no linked line can be returned, so the message is
            // shown and the normal title, buttons and controls come back.
            if (_returnMaxQtyByInvoiceLineId.Count == 0)
            {
                MessageBox.Show(this, $"Bill {(billNo.Length > 0 ? billNo : "#" + invoiceId)} has nothing left to return.",
                    "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ExitPartialReturnMode();
                return;
            }

            // The discount is set to a zero amount. Paid is zeroed with _suppressPaidTouch raised
            // around the assignment, then _paidTouched is set explicitly, and credit is unchecked
            // before totals are recalculated.
            if (_cmbDiscountMode.Items.Contains("Amount"))
                _cmbDiscountMode.SelectedItem = "Amount";
            _numDiscount.Value = 0;
            _suppressPaidTouch = true;
            _numPaid.Value = 0;
            _suppressPaidTouch = false;
            _paidTouched = true;
            _chkCredit.Checked = false;

            ApplyPartialReturnChrome();
            RecalculateSummary();
        }
        finally
        {
            _suppressSpecialPriceReload = false;
        }
    }

    /// <summary>
    /// Locks the party, the sale type, item entry and bill-management buttons so only return
    /// quantities can change. The catalog is disabled only while it is visible.
    /// </summary>
    private void ApplyPartialReturnChrome()
    {
        _cmbCustomer.Enabled = false;
        _cmbDealer.Enabled = false;
        _cmbSaleType.Enabled = false;
        _txtItemSearch.Enabled = false;
        _btnNewBill.Enabled = false;
        _btnCustomProduct.Enabled = false;
        _btnAddOrganicProduct.Enabled = false;
        _btnBillHold.Enabled = false;
        _btnRecall.Enabled = false;
        if (_categoryCatalog.Visible)
            _categoryCatalog.Enabled = false;
    }

    /// <summary>
    /// Reverses return mode. The title and save text follow _orderMode, and the quantity header
    /// reverts to ColQty's own text. The catalog is re-enabled only if it is visible at that
    /// moment.
    /// </summary>
    private void ExitPartialReturnMode()
    {
        _returningInvoiceId = 0;
        _returningBillNumber = "";
        _returnMaxQtyByInvoiceLineId = new Dictionary<int, decimal>();
        Text = _orderMode ? "Sales Order" : "Billing";
        _btnSave.Text = _orderMode ? "Save order" : "Save bill";
        _saveButtonIdleText = _btnSave.Text;
        if (_grid.Columns.Contains(ColQty))
            _grid.Columns[ColQty].HeaderText = ColQty;
        _cmbCustomer.Enabled = true;
        _cmbDealer.Enabled = true;
        _cmbSaleType.Enabled = true;
        _txtItemSearch.Enabled = true;
        _btnNewBill.Enabled = true;
        _btnCustomProduct.Enabled = true;
        _btnAddOrganicProduct.Enabled = true;
        _btnBillHold.Enabled = true;
        _btnRecall.Enabled = true;
        if (_categoryCatalog.Visible)
            _categoryCatalog.Enabled = true;
    }

    /// <summary>
    /// Return mode depends only on a positive _returningInvoiceId.
    /// </summary>
    private bool IsPartialReturnMode => _returningInvoiceId > 0;
}
