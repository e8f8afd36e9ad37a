/*
 * Builds and fills the Company profile tab of the settings form, and maps setting keys to category
 * names. SetBusinessEditor copies one JSON property into whichever CheckBox, TextBox or
 * NumericUpDown is registered under that key in _businessEditors. EnsureUpiTab lays out the tab
 * one row at a time in a two-column table from CreateSettingsTable. Its logo and signature upload
 * buttons store base64 data URLs in TextBox editors that they look up in _editors. The two bank
 * grid handlers work together so that checking one IsActive box clears the others at once.
 * CategoryForKey is a standalone lookup made of ordered prefix and equality tests.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Controls;
using ClosedXML.Excel;

namespace PelleVo.UI.Forms
{
    public sealed partial class SettingsFormErp : Form
    {
        /// <summary>Fills the business editor for <paramref name="key"/> from the matching <c>business</c> property.</summary>
        private void SetBusinessEditor(string key, JsonElement business)
        {
            // Keys with no registered business editor are ignored, so callers can pass any key
            // without checking first.
            if (!_businessEditors.TryGetValue(key, out var ctrl))
                return;
            // A missing property leaves the control as it is rather than resetting it to a
            // default.
            if (!business.TryGetPropertyInsensitive(key, out var v))
                return;
            switch (ctrl)
            {
                case CheckBox cb:
                    // A box is checked for JSON true, any nonzero number, or the string "true" in
                    // any case after trimming. For example 1 and " TRUE " check it, while 0,
                    // "yes", false and null clear it.
                    cb.Checked = v.ValueKind == JsonValueKind.True
                        || (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0)
                        || (v.ValueKind == JsonValueKind.String && (v.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
                    break;
                case TextBox tb:
                    // Strings are shown as they are, with null becoming empty. Any other kind
                    // shows its raw JSON, so the number 42 becomes "42" and an object shows its
                    // JSON text.
                    tb.Text = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
                    break;
                case NumericUpDown nud:
                {
                    // Falls back to 0 when the value is neither an int-sized number nor an integer
                    // string. For example 3.5 or "abc" give 0, which is then clamped.
                    var n = 0;
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var pi))
                        n = pi;
                    else if (v.ValueKind == JsonValueKind.String
                             && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ps))
                        n = ps;
                    // NumericUpDown.Value throws when it is set outside Minimum..Maximum, so the
                    // value is clamped first. With the logo size boxes (16–400), a stored 0 shows
                    // as 16 and 999 shows as 400.
                    nud.Value = Math.Clamp(n, (int)nud.Minimum, (int)nud.Maximum);
                    break;
                }
            }
        }

        /// <summary>Adds the Company profile tab once (address, GST, logo, signature, bank and UPI).</summary>
        private void EnsureUpiTab(IReadOnlyDictionary<string, string> mergedSettings)
        {
            TabPage? profileTab = null;
            // Looks for an existing tab by the title that TabTitle returns, compared
            // case-insensitively.
            foreach (TabPage tp in _tabs.TabPages)
            {
                if (TabTitle(tp).Equals("Company profile", StringComparison.OrdinalIgnoreCase))
                {
                    profileTab = tp;
                    break;
                }
            }

            // A tab that already has controls means the layout was built earlier, so repeated
            // calls do nothing. A tab found by title but left empty is still filled in below.
            if (profileTab != null && profileTab.Controls.Count > 0)
                return;
            if (profileTab == null)
            {
                profileTab = new TabPage("Company profile") { Tag = "Company profile" };
                _tabs.TabPages.Add(profileTab);
            }

            // Also applies the Tag to a tab that was found by title rather than created here.
            profileTab.Tag = "Company profile";

            // The table docks to the top and auto-sizes, so the scrolling panel around it lets a
            // long profile scroll instead of clipping.
            var profileScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var table = CreateSettingsTable();
            profileScroll.Controls.Add(table);
            profileTab.Controls.Add(profileScroll);

            var branchHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                Padding = new Padding(0, 0, 0, 8),
                Text = "Address, phone, email, GST, signature, bank, and UPI on this tab are for the branch you have open. Main keeps the company record. Another branch keeps its own. Reopen settings after you switch branch.",
            };
            // Every manual row follows the same pattern. RowCount++ hands back the old count as
            // the new row index, an AutoSize style is added for that row, and controls are placed
            // at column 0 (label) and column 1 (editor). Rows therefore appear in call order.
            int rBrand = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(branchHint, 0, rBrand);
            // The hint spans both columns so it reads as a banner above the fields.
            table.SetColumnSpan(branchHint, 2);

            int rLogo = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(
                new Label
                {
                    Text = "Company logo", AutoSize = true, Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0), Tag = "CompanyLogo",
                }, 0, rLogo);
            var logoRow = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 4, 0, 0), Tag = "CompanyLogo",
            };
            var btnLogoPick = new Button { Text = "Upload…", AutoSize = true };
            var btnLogoClear = new Button { Text = "Clear logo", AutoSize = true };
            // _logoPreview is a form-level control that lives in this row, and the upload and
            // clear handlers update its image.
            logoRow.Controls.Add(_logoPreview);
            logoRow.Controls.Add(btnLogoPick);
            logoRow.Controls.Add(btnLogoClear);
            table.Controls.Add(logoRow, 1, rLogo);

            btnLogoPick.Click += (_, _) =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title = "Select company logo",
                    Filter = "PNG (*.png)|*.png|All files|*.*",
                    CheckFileExists = true,
                };

                // Cancelling the dialog leaves the text box and the preview unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                var file = dlg.FileName;
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return;
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    // The data URL always carries the image/png prefix, whatever file was picked
                    // through the All files filter.
                    var dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes);
                    const int maxLen = 450000;
                    // The prefix is 22 characters and base64 turns every 3 bytes into 4
                    // characters. A 307,200-byte file gives 409,622 characters and is accepted,
                    // while 340,000 bytes give 453,358 and are rejected. The cutoff is about
                    // 337,480 bytes of file.
                    if (dataUrl.Length > maxLen)
                    {
                        MessageBox.Show(
                            this,
                            "Use a smaller image (under 500 KB).",
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                        return;
                    }

                    // If no TextBox is registered under this key, the handler returns silently
                    // after reading the file, and nothing is stored or previewed.
                    if (!_editors.TryGetValue("BusinessLogoDataUrl", out var ed) || ed is not TextBox tb) return;

                    // The text box holds the value that is kept; the preview below only mirrors
                    // it.
                    tb.Text = dataUrl;
                    try
                    {
                        // Image.FromStream needs its stream to stay open while the image is in
                        // use. Copying into a new Bitmap lets both the stream and the first image
                        // be disposed here.
                        using var ms = new MemoryStream(bytes);
                        using var img = Image.FromStream(ms);
                        _logoPreview.Image = new Bitmap(img);
                    }
                    catch (Exception)
                    {
                        /* preview optional */
                    }
                }
                catch (Exception ex)
                {
                    // Read failures such as access denied are shown as a warning, and the text box
                    // keeps its earlier value.
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Clearing empties the stored data URL and the preview together without asking, so the
            // two never disagree.
            btnLogoClear.Click += (_, _) =>
            {
                if (!_editors.TryGetValue("BusinessLogoDataUrl", out var ed) || ed is not TextBox tb) return;

                tb.Text = "";
                _logoPreview.Image = null;
            };

            // Each AddProfileRow call receives the setting key, the label and a new editor
            // control. The call order sets the row order on the tab.
            AddProfileRow(table, "AddressLine1", "Address line 1", new TextBox());
            AddProfileRow(table, "AddressLine2", "Address line 2", new TextBox());
            AddProfileRow(table, "City", "City", new TextBox());
            AddProfileRow(table, "State", "State", new TextBox());
            AddProfileRow(table, "Pincode", "Pincode", new TextBox());
            AddProfileRow(table, "Phone", "Phone", new TextBox());
            AddProfileRow(table, "Email", "Email", new TextBox());
            AddProfileRow(table, "GstNumber", "GST number", new TextBox());
            // This check box is created disabled, so users cannot change it from this tab.
            AddProfileRow(
                table,
                "PrintLogoOnInvoice",
                "Print logo on invoice",
                new CheckBox
                {
                    Text = "Enabled",
                    AutoSize = true,
                    Padding = new Padding(0, 4, 0, 0),
                    Enabled = false
                }
            );
            // Both logo size boxes range from 16 to 400 pixels and start at 72; loaded values are
            // clamped into this range by SetBusinessEditor.
            var nudLogoW = new NumericUpDown
            {
                Minimum = 16,
                Maximum = 400,
                DecimalPlaces = 0,
                Value = 72,
            };
            var nudLogoH = new NumericUpDown
            {
                Minimum = 16,
                Maximum = 400,
                DecimalPlaces = 0,
                Value = 72,
            };
            AddProfileRow(table, "InvoiceLogoWidthPx", "Logo width (pixels, printed size)", nudLogoW);
            AddProfileRow(table, "InvoiceLogoHeightPx", "Logo height (pixels, printed size)", nudLogoH);
            // The three invoice display check boxes below are built inline and not through
            // AddProfileRow. Each takes its starting state from mergedSettings through
            // ReadMergedBool, passing false for Ship To and true for the other two.
            int rInvShipToBox = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(
                new Label
                {
                    Text = "Display Ship To on invoice",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0),
                    Tag = "InvoiceShowShipTo",
                },
                0,
                rInvShipToBox
            );
            var chkInvShipTo = new CheckBox
            {
                Text = "Split BILL TO / SHIP TO (uses customer or dealer Ship To fields)",
                AutoSize = true,
                Padding = new Padding(0, 4, 0, 0),
                Checked = ReadMergedBool(mergedSettings, "InvoiceShowShipTo", false),
                Tag = "InvoiceShowShipTo",
            };
            table.Controls.Add(chkInvShipTo, 1, rInvShipToBox);
            // Assigning by index adds the editor, or replaces any earlier entry with the same key.
            _editors["InvoiceShowShipTo"] = chkInvShipTo;

            int rInvBizGstBox = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(
                new Label
                {
                    Text = "Display business GST on invoice",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0),
                    Tag = "InvoiceShowBusinessGst",
                },
                0,
                rInvBizGstBox
            );
            var chkInvBizGst = new CheckBox
            {
                Text = "Show company GSTIN / GST number in invoice header",
                AutoSize = true,
                Padding = new Padding(0, 4, 0, 0),
                Checked = ReadMergedBool(mergedSettings, "InvoiceShowBusinessGst", true),
                Tag = "InvoiceShowBusinessGst",
            };
            table.Controls.Add(chkInvBizGst, 1, rInvBizGstBox);
            _editors["InvoiceShowBusinessGst"] = chkInvBizGst;

            int rInvDiscPctBox = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(
                new Label
                {
                    Text = "Display discount % on invoice",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0),
                    Tag = "InvoiceShowDiscountPercent",
                },
                0,
                rInvDiscPctBox
            );
            var chkInvDiscPct = new CheckBox
            {
                Text = "Show discount rate on totals (e.g. Discount @ 5%), like CGST/SGST",
                AutoSize = true,
                Padding = new Padding(0, 4, 0, 0),
                Checked = ReadMergedBool(mergedSettings, "InvoiceShowDiscountPercent", true),
                Tag = "InvoiceShowDiscountPercent",
            };
            table.Controls.Add(chkInvDiscPct, 1, rInvDiscPctBox);
            _editors["InvoiceShowDiscountPercent"] = chkInvDiscPct;

            int rBank = table.RowCount++;
            // The bank row has a fixed 260-pixel height so the grid gets room even though the
            // table auto-sizes. The host panel inside keeps a 250-pixel minimum.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F));
            table.Controls.Add(
                new Label
                {
                    Text = "Bank & UPI accounts (exactly one Active)",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0),
                    Tag = "BankAccounts",
                },
                0,
                rBank
            );
            _bankAccountsGrid.Tag = "BankAccounts";
            // The grid is prepared before it is placed into its host panel on this tab.
            EnsureBankAccountsGridReady();
            var bankHost = new Panel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(200, 250),
                Height = 250,
            };
            bankHost.Controls.Add(_bankAccountsGrid);
            table.Controls.Add(bankHost, 1, rBank);

            // The label ties the UPI QR to the account marked Active in the grid above, which the
            // IsActive handlers keep to at most one.
            AddProfileRow(
                table,
                "PrintUpiQrOnInvoice",
                "Print UPI QR on invoice (active account)",
                new CheckBox { Text = "Enabled", AutoSize = true, Padding = new Padding(0, 4, 0, 0) }
            );
            AddProfileRow(table, "InvoiceSignName", "Signature name", new TextBox());
            AddProfileRow(table, "InvoiceSignDesignation", "Signature designation", new TextBox());
            AddProfileRow(
                table,
                "ShowShipToNameOnInvoice",
                "Invoice: show Ship To name",
                new CheckBox { Text = "Enabled", AutoSize = true, Padding = new Padding(0, 4, 0, 0) }
            );
            AddProfileRow(
                table,
                "ShowShipToAddressOnInvoice",
                "Invoice: show Ship To address",
                new CheckBox { Text = "Enabled", AutoSize = true, Padding = new Padding(0, 4, 0, 0) }
            );

            // The signature row mirrors the logo row, but its label and panel carry no Tag.
            int rSig = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(
                new Label
                {
                    Text = "Signature image",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 6, 8, 0),
                }, 0, rSig);
            var sigRow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 4, 0, 0),
            };
            var btnSigPick = new Button { Text = "Upload…", AutoSize = true };
            var btnSigClear = new Button { Text = "Clear image", AutoSize = true };
            // _sigPreview is a form-level control like _logoPreview, and it is updated by the
            // signature handlers below.
            sigRow.Controls.Add(_sigPreview);
            sigRow.Controls.Add(btnSigPick);
            sigRow.Controls.Add(btnSigClear);
            table.Controls.Add(sigRow, 1, rSig);
            AddProfileRow(
                table,
                "PrintSignatureOnInvoice",
                "Print signature image on invoice",
                new CheckBox { Text = "Enabled", AutoSize = true, Padding = new Padding(0, 4, 0, 0) }
            );

            // Works like the logo upload, but writes to the BusinessSignatureDataUrl editor and
            // _sigPreview.
            btnSigPick.Click += (_, _) =>
            {
                using var dlg = new OpenFileDialog
                {
                    Title = "Select signature image",
                    Filter = "PNG (*.png)|*.png|All files|*.*",
                    CheckFileExists = true,
                };

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                var file = dlg.FileName;
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return;
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    var dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes);
                    const int maxLen = 450000;
                    // Uses the same 450,000-character cap as the logo, which means roughly 337,480
                    // bytes of file.
                    if (dataUrl.Length > maxLen)
                    {
                        MessageBox.Show(
                            this,
                            "Use a smaller image (under 500 KB).",
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                        return;
                    }

                    // Without a TextBox registered under this key, the picked image is dropped
                    // silently.
                    if (!_editors.TryGetValue("BusinessSignatureDataUrl", out var ed) || ed is not TextBox tb) return;

                    tb.Text = dataUrl;
                    try
                    {
                        // The Bitmap copy lets the stream and the decoded image be disposed while
                        // the preview keeps its own pixels.
                        using var ms = new MemoryStream(bytes);
                        using var img = Image.FromStream(ms);
                        _sigPreview.Image = new Bitmap(img);
                    }
                    catch (Exception)
                    {
                        /* preview optional */
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Clears the stored signature and its preview together.
            btnSigClear.Click += (_, _) =>
            {
                if (!_editors.TryGetValue("BusinessSignatureDataUrl", out var ed) || ed is not TextBox tb) return;

                tb.Text = "";
                _sigPreview.Image = null;
            };
        }

        /// <summary>
        /// A DataGridView check box normally commits only when the cell loses focus. Committing as
        /// soon as it becomes dirty raises CellValueChanged on the click itself, so the
        /// single-active rule takes effect at once.
        /// </summary>
        private void BankAccountsGrid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (_bankAccountsGrid.IsCurrentCellDirty && _bankAccountsGrid.CurrentCell is DataGridViewCheckBoxCell)
                _bankAccountsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Keeps at most one row checked in IsActive. Checking a row clears every other row, but
        /// unchecking the active row does not pick a replacement, so the grid can end with none
        /// active.
        /// </summary>
        private void BankAccountsGrid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Header cells report index -1, and those events are skipped.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (_bankAccountsGrid.Columns[e.ColumnIndex].Name != "IsActive")
                return;
            var row = _bankAccountsGrid.Rows[e.RowIndex];
            // The placeholder new row at the bottom of the grid is never treated as an account.
            if (row.IsNewRow)
                return;
            // Only a boxed true continues, so an unchecked box, null or DBNull stops here.
            if (row.Cells["IsActive"].Value is not true)
                return;
            // Each false written below raises this handler again for that row. Those calls stop at
            // the previous check, so the loop does not cascade. For example, checking row 2 while
            // row 0 is active sets row 0 to false, and the nested call for row 0 returns early.
            foreach (DataGridViewRow r in _bankAccountsGrid.Rows)
            {
                if (r.IsNewRow || r.Index == e.RowIndex)
                    continue;
                r.Cells["IsActive"].Value = false;
            }
        }

        /// <summary>
        /// Gives a two-column layout with a fixed 280-pixel label column and a second column that
        /// takes the remaining width. RowCount starts at 0 and callers grow it one row at a time.
        /// </summary>
        private static TableLayoutPanel CreateSettingsTable()
        {
            var t = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Padding = new Padding(12),
                Dock = DockStyle.Top,
                RowCount = 0,
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280F));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return t;
        }

        /// <summary>
        /// Tests are case-insensitive and run in order, and the first match wins, so moving a block
        /// can change categories. For example, "BillingColWidth_Qty" hits "Desktop grids" before
        /// the general Billing prefix, and a key matching nothing returns "Other".
        /// </summary>
        private static string CategoryForKey(string key)
        {
            if (key.Equals("BusinessTimeZone", StringComparison.OrdinalIgnoreCase))
                return "Regional";
            // Runs ahead of the numbering block, so keys beginning with InvoiceSequence land in
            // Billing rather than Billing Numbers.
            if (key.StartsWith("InvoiceSequence", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceReuseDeletedBillNumbers", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ReuseCancelledBillNumbers", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ReuseFullyReturnedBillNumbers", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("BillingEnableMeasureStock", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("BillingEnableWeighingScale", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("BillingWeighingScale", StringComparison.OrdinalIgnoreCase))
                return "Billing";
            // For example, a key such as "SalesOrderNumberPrefix" is caught here, which is why the
            // next block excludes that prefix.
            if (key.StartsWith("InvoiceNumber", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("PaymentInNumber", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("SalesOrderNumber", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("PurchaseOrderNumber", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("CancelledBillNumber", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("SalesReturnNumber", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("PaymentInCreditDueDays", StringComparison.OrdinalIgnoreCase))
                return "Billing Numbers";
            // Keys such as "SalesOrderNumberX" have already matched above. The exclusion keeps the
            // rule correct even if the blocks are reordered.
            if (key.StartsWith("SalesOrder", StringComparison.OrdinalIgnoreCase) &&
                !key.StartsWith("SalesOrderNumber", StringComparison.OrdinalIgnoreCase))
                return "Sales Order";
            // Uses Contains, not StartsWith, so the marker can appear anywhere in the key.
            if (key.Contains("PartyDisplayOrder", StringComparison.OrdinalIgnoreCase))
                return "Party Display";
            // Also substring matches, so any key containing CodePrefix, such as a customer or
            // dealer code prefix, goes to Party Codes.
            if (key.Contains("CodePrefix", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("CodeNumberFormat", StringComparison.OrdinalIgnoreCase))
                return "Party Codes";
            if (key.Equals("NumberFractionDigits", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("QuantityDisplayMode", StringComparison.OrdinalIgnoreCase))
                return "Number Format";
            // BillingPaperSize and BillingDefaultPrinter are matched by name here so the broader
            // Billing prefix further down does not take them.
            if (key.StartsWith("Printer", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("BillingPaperSize", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("BillingDefaultPrinter", StringComparison.OrdinalIgnoreCase))
                return "Printer";
            // Must stay ahead of the general Billing prefix test, or these column-width keys would
            // be filed under Billing.
            if (key.StartsWith("BillingColWidth_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("BillReportColWidth_", StringComparison.OrdinalIgnoreCase))
                return "Desktop grids";
            // This is the catch-all for the remaining Billing-prefixed keys plus a few named
            // billing options.
            if (key.StartsWith("Billing", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("CreateNewBillOnEditBill", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("AllowDuplicateBillSameDayPerParty", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("AllowBillOnlyProducts", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ShowBilledPartyWhenDuplicateNotAllowed", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("BillingRequirePartyOnBill", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceShowWalkInPartySection", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LocationBasedCustomerAutoPopulate", StringComparison.OrdinalIgnoreCase))
                return "Billing";
            if (key.Equals("EnableGst", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("EnableHsn", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("EnableIgst", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("BillingGstCalculationMode", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("B2bGstCalculationMode", StringComparison.OrdinalIgnoreCase))
                return "Tax";
            // The invoice title and template keys are grouped with Billing.
            if (key.Equals("InvoiceTitle", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceTemplateId", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceThermalTemplateId", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceTemplateIdCustomer", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceTemplateIdDealer", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceThermalTemplateIdCustomer", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceThermalTemplateIdDealer", StringComparison.OrdinalIgnoreCase))
                return "Billing";
            // Only the UiShowBarcode prefix is matched, so other barcode-named keys fall through
            // to the later tests.
            if (key.StartsWith("UiShowBarcode", StringComparison.OrdinalIgnoreCase))
                return "Barcode";
            // One list decides the result in two ways. Keys starting with UiSalesOrder or
            // UiShowProductImageSalesOrder become "Sales Order", and the rest become "Product
            // images". For example, "UiShowProductImageSalesOrderList" gives "Sales Order" and
            // "UiBillingProductSortWeb" gives "Product images".
            if (key.StartsWith("UiShowProductImage", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductCardSizeMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductSortMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductCategorySortMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductShowCategoryHeadersMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiShowBillingProductOrderScreenMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingDisplayCategoryLeftMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingDisplayCategoryLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingDisplayCategoryLeftWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductCardSizeWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductSortWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductCategorySortWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductShowCategoryHeadersWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductsPerRowMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductsPerRowTablet", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductsPerRowDesktop", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingProductsPerRowWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingCategoryLeftFontSizeMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingCategoryLeftFontSizeDesktop", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingCategoryLeftFontSizeWeb", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingShowCategoryImagesLeftMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingShowCategoryImagesLeftDesktop", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("UiBillingShowCategoryImagesLeftWeb", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("UiSalesOrder", StringComparison.OrdinalIgnoreCase))
                return key.StartsWith("UiSalesOrder", StringComparison.OrdinalIgnoreCase) ||
                       key.StartsWith("UiShowProductImageSalesOrder", StringComparison.OrdinalIgnoreCase)
                    ? "Sales Order"
                    : "Product images";
            if (key.Equals("UiDefaultHomeScreen", StringComparison.OrdinalIgnoreCase))
                return "General";
            // Checked separately from the two Inventory keys below, but it returns the same
            // category.
            if (key.Equals("ProductNameTanglishEnabled", StringComparison.OrdinalIgnoreCase))
                return "Inventory";
            if (key.Equals("UiShowPurchasePriceProductStockEntry", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("ProductStockPurchasePriceOptional", StringComparison.OrdinalIgnoreCase))
                return "Inventory";
            if (key.Equals("SupportMobile", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("SupportEmail", StringComparison.OrdinalIgnoreCase))
                return "Help";
            // Matched by name, because the key has no Billing prefix.
            if (key.Equals("PopupTitleBarColor", StringComparison.OrdinalIgnoreCase))
                return "Billing";
            // Both the low-stock and credit-alert prefixes share the "Stock alerts" group.
            if (key.StartsWith("LowStock", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("CreditAlert", StringComparison.OrdinalIgnoreCase))
                return "Stock alerts";
            // Comes late, so Default-prefixed keys named in earlier blocks keep those categories.
            // Any remaining Default-prefixed key goes to "General".
            if (key.StartsWith("Default", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("CreditDays", StringComparison.OrdinalIgnoreCase))
                return "General";
            if (key.StartsWith("Ecomm", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("UiEcomm", StringComparison.OrdinalIgnoreCase))
                return "Ecommerce";
            // Any key not matched above falls back to "Other".
            return "Other";
        }
    }
}
