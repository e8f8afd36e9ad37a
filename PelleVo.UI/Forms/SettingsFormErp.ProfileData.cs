/*
 * Loads the business profile and the bank and UPI accounts from the API into this settings form,
 * saves the account grid back, and uploads or clears the invoice signature and logo images.
 * Profile loading fills the editors, stores the returned business object in
 * SessionContext.Bootstrap, binds the account grid, fetches both image previews at once, then sets
 * the logo-print checkbox. After a successful upload or clear, the print cache is cleared, the
 * bootstrap is refreshed, the profile is fetched again to overwrite the bootstrap business, and
 * the preview is redrawn. Every request issued directly here sets the bearer token from
 * SessionContext just before it. Two checkboxes in a footer on the Billing tab show or hide the
 * sequence-reset buttons on the bottom bar.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using System.Text.Json;
using System.Windows.Forms;

namespace PelleVo.UI.Forms;

public sealed partial class SettingsFormErp : Form
{
    /// <summary>
    /// Acts on the first tab titled "Billing" (any case) whose first control is a Panel. It reuses
    /// a footer panel tagged "BillingSequenceFooter" or creates one, so repeated calls rebuild one
    /// footer instead of stacking new ones. Both checkboxes start from the merged settings and
    /// default to checked when a key is absent.
    /// </summary>
    private void EnsureBillingTabFooter(IReadOnlyDictionary<string, string> merged)
    {
        foreach (TabPage page in _tabs.TabPages)
        {
            if (!page.Text.Equals("Billing", StringComparison.OrdinalIgnoreCase) || page.Controls.Count == 0)
                continue;
            if (page.Controls[0] is not Panel host)
                continue;

            Panel? footer = null;
            foreach (Control c in host.Controls)
            {
                // The tag, not the control's position, identifies the footer, so other panels in
                // the host are never taken for it.
                if (c is Panel p && "BillingSequenceFooter".Equals(p.Tag as string, StringComparison.Ordinal))
                {
                    footer = p;
                    break;
                }
            }

            if (footer == null)
            {
                footer = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 88,
                    Padding = new Padding(12, 8, 12, 10),
                    Tag = "BillingSequenceFooter"
                };
                host.Controls.Add(footer);
            }

            // The old checkboxes are dropped and the fields reset before new ones are built, so
            // the fields only point at controls in the current footer.
            footer.Controls.Clear();
            _chkShowInvoiceSeqOnBar = null;
            _chkShowPaymentInSeqOnBar = null;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = true
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var info = new Label
            {
                Text =
                    "Reset actions run from the bottom bar only. Use the checkboxes below to show or hide those buttons.",
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 4)
            };

            var chkRowWrap = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 4, 0, 0)
            };

            _chkShowPaymentInSeqOnBar = new CheckBox
            {
                Text = "Show 'Reset Payment In sequence' on settings bar",
                AutoSize = true,
                Margin = new Padding(0, 8, 20, 4),
                Checked = ReadMergedBool(merged, "SettingsShowResetPaymentInSequenceButton", true)
            };
            _chkShowInvoiceSeqOnBar = new CheckBox
            {
                Text = "Show 'Reset invoice sequence' on settings bar",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Checked = ReadMergedBool(merged, "SettingsShowResetInvoiceSequenceButton", true)
            };

            // Toggling a checkbox changes the matching bottom-bar button's visibility at once,
            // before any save.
            _chkShowPaymentInSeqOnBar.CheckedChanged += (_, _) => ApplySequenceBarVisibility();
            _chkShowInvoiceSeqOnBar.CheckedChanged += (_, _) => ApplySequenceBarVisibility();

            chkRowWrap.Controls.Add(_chkShowPaymentInSeqOnBar);
            chkRowWrap.Controls.Add(_chkShowInvoiceSeqOnBar);

            layout.Controls.Add(info, 0, 0);
            layout.Controls.Add(chkRowWrap, 0, 1);
            footer.Controls.Add(layout);

            // Brings the buttons in line with the initial checkbox states read from the merged
            // settings.
            ApplySequenceBarVisibility();
            // Only the first matching Billing tab gets a footer.
            return;
        }
    }

    /// <summary>
    /// Each button follows its checkbox. While a checkbox field is null, as before the footer
    /// exists, that button keeps its current visibility.
    /// </summary>
    private void ApplySequenceBarVisibility()
    {
        if (_chkShowInvoiceSeqOnBar != null)
            _btnResetInvoiceSeq.Visible = _chkShowInvoiceSeqOnBar.Checked;
        if (_chkShowPaymentInSeqOnBar != null)
            _btnResetPiSeq.Visible = _chkShowPaymentInSeqOnBar.Checked;
    }

    /// <summary>
    /// Steps run in order: profile, then bank accounts, then both previews together. IsDisposed is
    /// checked after each await because the form may close while a request is pending, and touching
    /// disposed controls would throw. ConfigureAwait(true) resumes on the UI thread, which the
    /// control updates need.
    /// </summary>
    private async Task LoadBusinessProfileAsync()
    {
        if (IsDisposed)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/business/profile").ConfigureAwait(true);
        if (IsDisposed)
            return;

        ApplyBusinessProfileFromResponse(r);
        await LoadBankAccountsGridAsync().ConfigureAwait(true);
        if (IsDisposed)
            return;

        await Task.WhenAll(RefreshSignaturePreviewAsync(), RefreshLogoPreviewAsync()).ConfigureAwait(true);
        if (IsDisposed)
            return;

        // Uses the bootstrap business, which ApplyBusinessProfileFromResponse has already replaced
        // when the profile request succeeded.
        if (SessionContext.Bootstrap?.Business is JsonElement mergedBiz)
            UpdateLogoPrintCheckboxState(mergedBiz);
    }

    /// <summary>
    /// Nothing changes unless the response succeeded and its data holds a "business" object. When
    /// it does, that object becomes the bootstrap business, so later reads of
    /// SessionContext.Bootstrap see the same values as the editors.
    /// </summary>
    private void ApplyBusinessProfileFromResponse(ApiResponseDto r)
    {
        if (!r.Success || r.Data is not JsonElement root
            || !root.TryGetProperty("business", out var b) || b.ValueKind != JsonValueKind.Object)
            return;

        var bootstrap = SessionContext.Bootstrap;
        if (bootstrap != null)
            bootstrap.Business = b;

        SetBusinessEditor("AddressLine1", b);
        SetBusinessEditor("AddressLine2", b);
        SetBusinessEditor("City", b);
        SetBusinessEditor("State", b);
        SetBusinessEditor("Pincode", b);
        SetBusinessEditor("Phone", b);
        SetBusinessEditor("Email", b);
        SetBusinessEditor("GstNumber", b);
        SetBusinessEditor("PrintUpiQrOnInvoice", b);
        SetBusinessEditor("InvoiceSignName", b);
        SetBusinessEditor("InvoiceSignDesignation", b);
        SetBusinessEditor("PrintSignatureOnInvoice", b);
        SetBusinessEditor("PrintLogoOnInvoice", b);
        SetBusinessEditor("InvoiceLogoWidthPx", b);
        SetBusinessEditor("InvoiceLogoHeightPx", b);
        SetBusinessEditor("ShowShipToNameOnInvoice", b);
        SetBusinessEditor("ShowShipToAddressOnInvoice", b);
        UpdateLogoPrintCheckboxState(b);
    }

    /// <summary>
    /// Falls back to the bootstrap business when no element is passed. The checkbox is enabled only
    /// when InvoiceLogoImagePath, matched without regard to case, is a non-blank string. For
    /// example, a path of "  " or a missing property disables the checkbox and also unchecks it, so
    /// a logo can't be printed when none is stored.
    /// </summary>
    private void UpdateLogoPrintCheckboxState(JsonElement? business = null)
    {
        if (!_businessEditors.TryGetValue("PrintLogoOnInvoice", out var c) || c is not CheckBox chk)
            return;

        JsonElement? el = business ?? SessionContext.Bootstrap?.Business;
        var hasLogo = el is { ValueKind: JsonValueKind.Object } e
                      && e.TryGetPropertyInsensitive("InvoiceLogoImagePath", out var p)
                      && p.ValueKind == JsonValueKind.String
                      && !string.IsNullOrWhiteSpace(p.GetString());

        chk.Enabled = hasLogo;
        if (!hasLogo)
            chk.Checked = false;
    }

    private async Task LoadBankAccountsGridAsync()
    {
        if (IsDisposed)
            return;

        // The grid's columns must exist before rows are added; with no columns, no request is
        // made.
        EnsureBankAccountsGridReady();
        if (_bankAccountsGrid.IsDisposed || _bankAccountsGrid.Columns.Count == 0)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/business/bank-accounts").ConfigureAwait(true);
        if (IsDisposed || _bankAccountsGrid.IsDisposed)
            return;

        BindBankAccountsGrid(r);
    }

    /// <summary>
    /// Clears the rows first, so a failed or malformed response leaves an empty grid rather than
    /// stale rows. An InvalidOperationException from the grid stops binding quietly.
    /// </summary>
    private void BindBankAccountsGrid(ApiResponseDto r)
    {
        if (IsDisposed || _bankAccountsGrid.IsDisposed)
            return;

        EnsureBankAccountsGridReady();
        if (_bankAccountsGrid.Columns.Count == 0)
            return;

        try
        {
            _bankAccountsGrid.Rows.Clear();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // Returns "" for a missing or non-string property, so each cell gets text.
        static string S(JsonElement el, string key)
        {
            if (!el.TryGetProperty(key, out var j) || j.ValueKind != JsonValueKind.String)
                return "";
            return j.GetString() ?? "";
        }

        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array)
            return;

        foreach (var el in items.EnumerateArray())
        {
            // Checked on each item because the grid can be disposed or emptied while rows are
            // being added.
            if (_bankAccountsGrid.IsDisposed || _bankAccountsGrid.Columns.Count == 0)
                return;

            // IsActive counts as true for JSON true or a non-zero number. For example, 1 gives
            // true, while the string "true" or a missing value gives false.
            var active = el.TryGetProperty("IsActive", out var ia) &&
                         (ia.ValueKind == JsonValueKind.True ||
                          (ia.ValueKind == JsonValueKind.Number && ia.GetInt32() != 0));
            try
            {
                // Values are passed in column order, ending with the active flag.
                _bankAccountsGrid.Rows.Add(
                    S(el, "BankName"),
                    S(el, "BankAccountName"),
                    S(el, "BankAccountNumber"),
                    S(el, "BankIfsc"),
                    S(el, "BankBranch"),
                    S(el, "UpiName"),
                    S(el, "UpiId"),
                    active);
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Commits any pending cell edit first, so a value still being typed is included. Errors from
    /// committing are ignored and the rows are read as they stand.
    /// </summary>
    private async Task SaveBankAccountsFromGridAsync()
    {
        try
        {
            if (_bankAccountsGrid.IsCurrentCellDirty)
                _bankAccountsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            _bankAccountsGrid.EndEdit();
        }
        catch
        {
            // ignore
        }

        var list = new List<Dictionary<string, object?>>();
        foreach (DataGridViewRow row in _bankAccountsGrid.Rows)
        {
            // The placeholder new row and rows whose seven text cells are all blank are left out
            // of the payload.
            if (row.IsNewRow)
                continue;
            var bn = Str("BankName");
            var an = Str("BankAccountName");
            var num = Str("BankAccountNumber");
            var ifsc = Str("BankIfsc");
            var br = Str("BankBranch");
            var un = Str("UpiName");
            var ui = Str("UpiId");
            if (bn == "" && an == "" && num == "" && ifsc == "" && br == "" && un == "" && ui == "")
                continue;
            list.Add(new Dictionary<string, object?>
            {
                ["bankName"] = bn,
                ["bankAccountName"] = an,
                ["bankAccountNumber"] = num,
                ["bankIfsc"] = ifsc,
                ["bankBranch"] = br,
                ["upiName"] = un,
                ["upiId"] = ui,
                ["isActive"] = IsBankRowActive(row.Cells["IsActive"].Value)
            });

            // Null cells read as ""; other values are converted to text and trimmed.
            string Str(string col) => row.Cells[col].Value is null
                ? ""
                : Convert.ToString(row.Cells[col].Value)?.Trim() ?? "";
        }

        // With no non-blank rows, nothing is sent.
        if (list.Count == 0)
            return;

        // Exactly one account leaves here marked active.
        var activeCount = list.Count(x => x["isActive"] is true);
        if (activeCount == 0)
        {
            // With no active row, the first payload entry becomes active. In the grid, every row
            // is unchecked and then the first non-new row is checked.
            list[0]["isActive"] = true;
            foreach (DataGridViewRow row in _bankAccountsGrid.Rows)
                if (!row.IsNewRow)
                    row.Cells["IsActive"].Value = false;
            for (var i = 0; i < _bankAccountsGrid.Rows.Count; i++)
            {
                var row = _bankAccountsGrid.Rows[i];
                if (row.IsNewRow)
                    continue;
                row.Cells["IsActive"].Value = true;
                break;
            }
        }
        else if (activeCount > 1)
        {
            // With several active rows, only the first keeps its flag in the payload; for example
            // [false, true, true] becomes [false, true, false]. The grid's checkboxes are left
            // unchanged in this case.
            var seen = false;
            foreach (var d in list)
            {
                if (d["isActive"] is not true)
                    continue;
                if (!seen)
                {
                    seen = true;
                    continue;
                }

                d["isActive"] = false;
            }
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The accounts are sent in one PUT under "items". A failure shows the server's message as
        // a warning.
        var r = await _api.PutJsonAsync("/business/bank-accounts", new { items = list }).ConfigureAwait(true);
        if (!r.Success)
            MessageBox.Show(this, r.Message, "Bank & UPI accounts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Turns a grid cell value into a flag. Null and DBNull are false, bools are used as they are,
    /// and int or long is true when non-zero. Any other value is trimmed text compared without case
    /// to "true", "1" or "yes". For example, " Yes " gives true and "0" gives false.
    /// </summary>
    private static bool IsBankRowActive(object? value)
    {
        if (value is null || value is DBNull)
            return false;
        if (value is bool b)
            return b;
        if (value is int i)
            return i != 0;
        if (value is long l)
            return l != 0;
        var s = Convert.ToString(value)?.Trim() ?? "";
        return s.Equals("true", StringComparison.OrdinalIgnoreCase)
               || s.Equals("1", StringComparison.OrdinalIgnoreCase)
               || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    private async Task UploadSignatureAsync()
    {
        using var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
        if (ofd.ShowDialog(this) != DialogResult.OK)
            return;

        // The chosen file is compressed by the helper, whose file name (.png or .jpg) gives the
        // MIME type; the bytes are sent base64-encoded.
        var (bytes, mime) = ImageCompressionHelper.CompressBusinessMarkFile(ofd.FileName);
        var dataBase64 = Convert.ToBase64String(bytes);
        _api.SetBearerToken(SessionContext.BearerToken);
        // The mimeType is image/png when the helper's value ends in ".png" and image/jpeg
        // otherwise.
        var r = await _api.PostJsonAsync("/business/profile/signature", new { dataBase64, mimeType = mime.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg" })
            .ConfigureAwait(true);
        // On success the dialog is titled with the form's own caption.
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK,
            r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
        {
            // Printed invoices are held in a cache, which must be cleared so they don't go on
            // using the old image.
            InvoicePrintCache.Clear();
            try
            {
                // A failed bootstrap refresh is swallowed so the profile re-fetch below still
                // runs.
                await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            // Overwrites the bootstrap business with the profile's current business object.
            await MergeBootstrapBusinessFromProfileGetAsync().ConfigureAwait(true);

            try
            {
                // The uploaded bytes are shown straight away without another download.
                // Image.FromStream needs its stream to stay open, so the image is copied into a
                // Bitmap before the stream is disposed.
                using var ms = new MemoryStream(bytes);
                using var src = Image.FromStream(ms);
                _sigPreview?.Image?.Dispose();
                _sigPreview!.Image = new Bitmap(src);
            }
            catch
            {
                // If the local bytes can't be decoded, the preview is fetched from the server.
                await RefreshSignaturePreviewAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Works like UploadSignatureAsync but for the logo, and then updates the logo-print checkbox
    /// because the stored logo path may have changed.
    /// </summary>
    private async Task UploadLogoAsync()
    {
        using var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
        if (ofd.ShowDialog(this) != DialogResult.OK)
            return;

        var (bytes, mime) = ImageCompressionHelper.CompressBusinessMarkFile(ofd.FileName);
        var dataBase64 = Convert.ToBase64String(bytes);
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync("/business/profile/logo", new { dataBase64, mimeType = mime.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg" })
            .ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK,
            r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
        {
            InvoicePrintCache.Clear();
            try
            {
                await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            await MergeBootstrapBusinessFromProfileGetAsync().ConfigureAwait(true);

            try
            {
                using var ms = new MemoryStream(bytes);
                using var src = Image.FromStream(ms);
                _logoPreview?.Image?.Dispose();
                _logoPreview!.Image = new Bitmap(src);
            }
            catch
            {
                await RefreshLogoPreviewAsync().ConfigureAwait(true);
            }

            // Enables the logo-print checkbox now that the business object may carry a logo path.
            if (SessionContext.Bootstrap?.Business is JsonElement b)
                UpdateLogoPrintCheckboxState(b);
        }
    }

    /// <summary>
    /// Asks for confirmation first and does nothing unless the user answers Yes.
    /// </summary>
    private async Task ClearLogoAsync()
    {
        if (MessageBox.Show(this, "Remove the stored company logo?", Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync("/business/profile/logo/clear", new { }).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK,
            r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
        {
            InvoicePrintCache.Clear();
            try
            {
                await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            await MergeBootstrapBusinessFromProfileGetAsync().ConfigureAwait(true);
            // The preview is reloaded from the server and stays empty when no logo bytes come
            // back.
            await RefreshLogoPreviewAsync().ConfigureAwait(true);
            // With the logo path gone, this disables and unchecks the logo-print checkbox.
            if (SessionContext.Bootstrap?.Business is JsonElement b)
                UpdateLogoPrintCheckboxState(b);
        }
    }

    /// <summary>
    /// Disposes and clears the current image before the request, so a failed, null or empty
    /// download leaves the preview blank.
    /// </summary>
    private async Task RefreshLogoPreviewAsync()
    {
        _logoPreview.Image?.Dispose();
        _logoPreview.Image = null;
        _api.SetBearerToken(SessionContext.BearerToken);
        var bytes = await _api.GetBinaryAsync("/media/invoice-logo").ConfigureAwait(true);
        if (bytes is null || bytes.Length == 0)
            return;
        try
        {
            using var ms = new MemoryStream(bytes);
            using var src = Image.FromStream(ms);
            // Copied into a Bitmap so the shown image doesn't depend on the disposed stream. Bytes
            // that don't decode leave the preview blank.
            _logoPreview.Image = new Bitmap(src);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Mirrors ClearLogoAsync for the signature image; there is no logo-print checkbox to update.
    /// </summary>
    private async Task ClearSignatureAsync()
    {
        if (MessageBox.Show(this, "Remove the stored signature image?", Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync("/business/profile/signature/clear", new { }).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK,
            r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
        {
            InvoicePrintCache.Clear();
            try
            {
                await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            await MergeBootstrapBusinessFromProfileGetAsync().ConfigureAwait(true);
            await RefreshSignaturePreviewAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Performs the same bootstrap update as ApplyBusinessProfileFromResponse but leaves the
    /// editors untouched. A failed or malformed response leaves the bootstrap as it is.
    /// </summary>
    private async Task MergeBootstrapBusinessFromProfileGetAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/business/profile").ConfigureAwait(true);
        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("business", out var b)
            || b.ValueKind != JsonValueKind.Object)
            return;

        var bootstrap = SessionContext.Bootstrap;
        if (bootstrap != null)
            bootstrap.Business = b;
    }

    /// <summary>
    /// Same steps as RefreshLogoPreviewAsync, using the signature endpoint and the signature
    /// preview box.
    /// </summary>
    private async Task RefreshSignaturePreviewAsync()
    {
        _sigPreview.Image?.Dispose();
        _sigPreview.Image = null;
        _api.SetBearerToken(SessionContext.BearerToken);
        var bytes = await _api.GetBinaryAsync("/media/invoice-signature").ConfigureAwait(true);
        if (bytes is null || bytes.Length == 0)
            return;
        try
        {
            using var ms = new MemoryStream(bytes);
            using var src = Image.FromStream(ms);
            _sigPreview.Image = new Bitmap(src);
        }
        catch
        {
            // ignore
        }
    }
}
