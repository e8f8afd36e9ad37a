/*
 * Previews, PDF-exports and plain-text-previews the bill, resets the form, and holds or recalls
 * bills. Preview and export fetch the saved document from the API and start the signature fetch
 * before the logo fetch so the two overlap. Both then pass everything to
 * InvoiceTemplatePrintHelper. Holding saves the current tab's state as a server hold and clears
 * the form. Recall lists holds in a searchable dialog and loads the chosen payload into a new bill
 * tab. After a successful hold, and after every recall attempt that reaches the hold list, the
 * hold button is recoloured from the server's hold count.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.Models.Api;
using System.Text.Json;
using PelleVo.UI.Theming;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using PelleVo.UI.Helpers;
using System.Drawing;
using System.Drawing.Printing;
using System.Media;
using System.Speech.Recognition;
using System.Globalization;
namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Previews the most recently saved document for this form; it needs a save first because
    /// nothing is rendered from the unsaved grid.
    /// </summary>
    private async Task PreviewCurrentInvoiceAsync()
    {
        // In order mode, preview means printing the sales order, and the invoice and slip lookups
        // below are never reached.
        if (_orderMode)
        {
            await PrintSalesOrderAsync().ConfigureAwait(true);
            return;
        }

        JsonElement data;
        string title;
        // A saved print-only slip is checked before a saved invoice, so when both ids are positive
        // the slip is the one previewed.
        if (_lastSavedPrintOnlySlipId > 0)
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var slipRes = await _api.GetAsync("/sales/print-only-slips/" + _lastSavedPrintOnlySlipId).ConfigureAwait(true);
            if (!slipRes.Success || slipRes.Data is null)
            {
                MessageBox.Show(this, slipRes.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            data = slipRes.Data.Value;
            title = "Print slip preview #" + _lastSavedPrintOnlySlipId;
        }
        else if (_lastSavedInvoiceId > 0)
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/sales/invoices/" + _lastSavedInvoiceId).ConfigureAwait(true);
            if (!res.Success || res.Data is null)
            {
                MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            data = res.Data.Value;
            title = "Invoice Preview #" + _lastSavedInvoiceId;
        }
        else
        {
            // Neither id is positive, so the warning is shown and nothing is fetched.
            MessageBox.Show(this, "Save bill first to preview.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The signature task is started before the logo is awaited, so both downloads run at the
        // same time; the signature is awaited only after the logo arrives.
        var sigTask = LoadInvoiceSignatureForPrintAsync();
        var logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var signatureBytes = await sigTask.ConfigureAwait(true);

        // The ship-to switch comes from the session bootstrap, not from the fetched document.
        var showShipToForPreview = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ShowPreviewAsync(
            this,
            _api,
            title,
            data,
            SessionContext.Bootstrap?.Business,
            _billPaperSize,
            _enableGstSetting,
            CurrentBillUsesIgst(),
            _invoiceTitle,
            signatureBytes,
            logo,
            showShipToForPreview,
            ResolvePrinterForCurrentPaper(),
            isDealer: IsDealerMode()).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the business flag loosely: JSON true, any nonzero integer, or the string "true" in any
    /// case after trimming. For example, " TRUE " and 2 give true, while "1", "yes", 0, false or a
    /// missing property give false.
    /// </summary>
    private static bool BusinessWantsSignatureOnInvoice(JsonElement? biz)
    {
        if (biz is null)
            return false;
        if (!global::PelleVo.UI.Helpers.JsonElementExtensions.TryGetPropertyInsensitive(biz.Value, "PrintSignatureOnInvoice", out var pv))
            return false;
        if (pv.ValueKind == JsonValueKind.True)
            return true;
        if (pv.ValueKind == JsonValueKind.Number && pv.GetInt32() != 0)
            return true;
        if (pv.ValueKind == JsonValueKind.String)
        {
            var s = pv.GetString()?.Trim() ?? "";
            return s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Returns null unless the business flag is on and InvoiceSignatureImagePath is non-empty. The
    /// path is only a gate; the bytes come from LoadInvoiceSignatureBytesAsync, which is given only
    /// the API client.
    /// </summary>
    private async Task<byte[]?> LoadInvoiceSignatureForPrintAsync()
    {
        var biz = SessionContext.Bootstrap?.Business;
        if (!BusinessWantsSignatureOnInvoice(biz))
            return null;
        if (biz is null
            || !global::PelleVo.UI.Helpers.JsonElementExtensions.TryGetPropertyInsensitive(biz.Value, "InvoiceSignatureImagePath", out var sigEl))
            return null;
        // A non-string path value is turned into text with ToString, so a number still counts as
        // non-empty.
        var sigStr = sigEl.ValueKind == JsonValueKind.String ? sigEl.GetString()?.Trim() ?? "" : sigEl.ToString().Trim();
        if (sigStr.Length == 0)
            return null;
        _api.SetBearerToken(SessionContext.BearerToken);
        return await InvoicePrintHelper.LoadInvoiceSignatureBytesAsync(_api).ConfigureAwait(true);
    }

    /// <summary>
    /// Exports only a saved invoice; with no invoice id it returns silently, and a saved print-only
    /// slip is never exported here.
    /// </summary>
    private async Task ExportLastSavedInvoicePdfAsync()
    {
        if (_lastSavedInvoiceId <= 0)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/sales/invoices/" + _lastSavedInvoiceId).ConfigureAwait(true);
        if (!res.Success || res.Data is null)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var data = res.Data.Value;
        // The suggested file name falls back to "invoice" unless the response has
        // invoice.InvoiceNumber as a string.
        var invNo = "invoice";
        if (data.TryGetProperty("invoice", out var inv) && inv.ValueKind == JsonValueKind.Object &&
            inv.TryGetProperty("InvoiceNumber", out var ins) && ins.ValueKind == JsonValueKind.String)
            invNo = ins.GetString() ?? invNo;

        // Characters that cannot appear in a file name become underscores, so "INV/24/001" is
        // suggested as "INV_24_001.pdf".
        foreach (var ch in Path.GetInvalidFileNameChars())
            invNo = invNo.Replace(ch, '_');

        using var sfd = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = invNo + ".pdf",
            Title = "Save invoice PDF"
        };
        // The save dialog comes before the logo and signature loads, so cancelling downloads
        // nothing more.
        if (sfd.ShowDialog(this) != DialogResult.OK)
            return;

        var sigTask = LoadInvoiceSignatureForPrintAsync();
        var logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var signatureBytes = await sigTask.ConfigureAwait(true);
        var showShipToForPdf = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);

        await InvoiceTemplatePrintHelper.ExportPdfAsync(
            this,
            _api,
            data,
            SessionContext.Bootstrap?.Business,
            _billPaperSize,
            ResolvePrinterForCurrentPaper(),
            _enableGstSetting,
            CurrentBillUsesIgst(),
            _invoiceTitle,
            signatureBytes,
            logo,
            showShipToForPdf,
            sfd.FileName).ConfigureAwait(true);
    }

    /// <summary>
    /// Shows body text in a monospaced print preview whose Print button sends the same document to
    /// the resolved printer. PaperSize takes hundredths of an inch, so A4 is 827 by 1169 and every
    /// other paper value falls back to A5 at 583 by 827; the margins are 0.4 inch on each side.
    /// </summary>
    private void ShowA5PreviewInWindow(string title, string body)
    {
        var doc = new PrintDocument();
        var previewPaper = _billPaperSize.Equals("A4", StringComparison.OrdinalIgnoreCase)
            ? new PaperSize("A4", 827, 1169)
            : new PaperSize("A5", 583, 827);
        doc.DefaultPageSettings.PaperSize = previewPaper;
        var invPrinter = ResolvePrinterForCurrentPaper();
        if (!string.IsNullOrWhiteSpace(invPrinter))
            doc.PrinterSettings.PrinterName = invPrinter;
        doc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);

        // The text is split on '\n' only; each line's trailing '\r' is trimmed when drawn, so both
        // CRLF and LF text render cleanly. A line of 50 dashes separates the title from the body.
        var lines = (title + Environment.NewLine + new string('-', 50) + Environment.NewLine + body).Split('\n');
        var idx = 0;

        // The shared line index is reset at the start of each print run. The preview renders once
        // and the Print button renders again; without the reset the second run would start past
        // the last line and print a blank page.
        doc.BeginPrint += (_, _) => idx = 0;
        doc.PrintPage += (_, e) =>
        {
            // The font is created and disposed on every page.
            using var f = new Font("Consolas", 8.5f);
            var g = e.Graphics;
            if (g is null)
                return;
            var lineHeight = f.GetHeight(g);
            float y = e.MarginBounds.Top;
            while (idx < lines.Length && y + lineHeight < e.MarginBounds.Bottom)
            {
                g.DrawString(lines[idx++].TrimEnd('\r'), f, Brushes.Black, e.MarginBounds.Left, y);
                y += lineHeight;
            }

            e.HasMorePages = idx < lines.Length;
        };

        var dlg = new Form { Text = "A5 Print Preview - " + title, Width = 980, Height = 720, StartPosition = FormStartPosition.CenterParent };
        var preview = new PrintPreviewControl
        {
            Dock = DockStyle.Fill,
            Document = doc,
            AutoZoom = false,
            Zoom = 1.05
        };
        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.LeftToRight
        };
        var printBtn = new Button { Text = "Print A5", AutoSize = true, Tag = "Primary" };
        // Print reuses the same document, so the BeginPrint reset above is what makes it start
        // from the first line.
        printBtn.Click += (_, _) => doc.Print();
        top.Controls.Add(printBtn);
        dlg.Controls.Add(preview);
        dlg.Controls.Add(top);
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Resets the form to an empty bill in the current tab and also empties that tab's stored
    /// lines, discount and paid amount.
    /// </summary>
    private void ClearForNextBill()
    {
        // The form is written into the tab state before anything is cleared. Only the fields
        // zeroed further down are reset in that stored state afterwards.
        SaveCurrentBillTabState();
        BillingVoiceHelper.Reset();

        _editingParentInvoiceId = 0;
        _editingParentInvoiceNo = "";
        _editShowsRemainingAfterReturn = false;
        Text = _orderMode ? "Sales Order" : "Billing";

        _txtItemSearch.Clear();
        _lstSuggestions.Visible = false;
        SetSuggestionsVisible(false);

        _grid.Rows.Clear();
        // One blank row is added back so the grid is ready for the next line entry.
        AddBlankRow();

        _numDiscount.Value = 0m;
        SelectShippingMode("Free");
        _numShippingAmount.Value = 0m;
        // The suppress flag wraps the paid reset so the value-change handler does not count it as
        // a user edit; _paidTouched is then cleared explicitly.
        _suppressPaidTouch = true;
        _numPaid.Value = 0m;
        _suppressPaidTouch = false;
        _paidTouched = false;
        _previousBalance = 0m;
        _advanceBalance = 0m;
        _chkUseAdvance.Checked = true;
        _chkCredit.Enabled = true;
        // The default credit tick depends on whether the form is in dealer mode.
        _chkCredit.Checked = IsDealerMode() ? _defaultCreditDealer : _defaultCreditCustomer;
        _chkUseIgstOnBill.Checked = _enableIgstSetting;
        ApplyIgstVisibility();
        SetGstCalculationMode(_defaultGstCalculationMode);
        ApplyGstModeUiFromSettings();
        ResetPendingActions();

        RecalculateSummary();
        // Only Lines, Discount, Paid and UseIgstOnBill are reset in the stored state. Other saved
        // fields, such as the party and sale type, stay as they were written at the top of this
        // method.
        if (_currentBillTab != null && _billStateByTab.TryGetValue(_currentBillTab, out var st))
        {
            st.Lines.Clear();
            st.Discount = 0m;
            st.Paid = 0m;
            st.UseIgstOnBill = _enableIgstSetting;
        }

        FocusProductSearch();
        RefreshPreviousBalanceAsync();
    }

    /// <summary>
    /// Holds the current tab's bill on the server and clears the form only after the post succeeds.
    /// </summary>
    private async void HoldCurrentBill()
    {
        SaveCurrentBillTabState();
        // A tab with no lines cannot be held, which also covers a tab missing from the state map.
        if (_currentBillTab is null || !_billStateByTab.TryGetValue(_currentBillTab, out var st) || st.Lines.Count == 0)
        {
            MessageBox.Show(this, "Nothing to hold. Add at least one bill line.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The payload stores the date as invariant yyyy-MM-dd and uses 0 for a missing customer or
        // dealer id.
        var payload = new
        {
            st.SaleType,
            st.PayMode,
            st.ModeOfDelivery,
            st.DiscountMode,
            st.Discount,
            st.Paid,
            st.GstCalculationMode,
            st.UseIgstOnBill,
            invoiceDate = st.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Remarks = st.Remarks ?? "",
            customerId = st.Customer?.Id ?? 0,
            dealerId = st.Dealer?.Id ?? 0,
            lines = st.Lines.Select(x => new
            {
                finishedProductId = x.FinishedProductId,
                productId = x.ProductId,
                itemCode = x.ItemCode,
                productName = x.ProductName,
                hsnCode = x.HsnCode,
                sgst = x.Sgst,
                cgst = x.Cgst,
                qty = x.Qty,
                rate = x.Rate
            }).ToList()
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        // The hold's party is the dealer for Dealer sales and the customer otherwise. With no
        // party, or one whose Id is not positive, the id is 0 and the name is the walk-in label; a
        // Dealer sale with no dealer is posted as partyId 0, "Walk-in Dealer".
        var saveHoldParty = st.SaleType == "Dealer" ? st.Dealer : st.Customer;
        var saveHoldWalkIn =
            string.Equals(st.SaleType, "Dealer", StringComparison.OrdinalIgnoreCase)
                ? "Walk-in Dealer"
                : "Walk-in Customer";
        var res = await _api.PostJsonAsync("/sales/holds", new
        {
            saleType = st.SaleType,
            partyId = saveHoldParty?.Id ?? 0,
            partyName = (saveHoldParty != null && saveHoldParty.Id > 0) ? saveHoldParty.Name : saveHoldWalkIn,
            payload
        }).ConfigureAwait(true);
        // When the post fails, the form is left untouched so the bill can still be saved or held
        // again.
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        ClearForNextBill();
        // The hold button refresh is started without being awaited.
        _ = RefreshHoldButtonStateAsync();
    }

    /// <summary>
    /// Lets the user pick a held bill from a dialog and opens its payload as a new bill tab. The
    /// response must be an object with an "items" array; anything else shows the API message.
    /// </summary>
    private async void RecallHeldBill()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var holdRes = await _api.GetAsync("/sales/holds").ConfigureAwait(true);
        if (!holdRes.Success || holdRes.Data is not { } root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, holdRes.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var itemList = items.EnumerateArray().ToList();
        if (itemList.Count == 0)
        {
            MessageBox.Show(this, "No hold bills found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new Form
        {
            Text = "Recall hold bill",
            Width = 860,
            Height = 520,
            StartPosition = FormStartPosition.CenterParent
        };
        var root2 = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(10) };
        root2.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        root2.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var search = new TextBox
        {
            PlaceholderText = "Search hold by name or party...",
            Dock = DockStyle.Fill
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false
        };
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HoldId", HeaderText = "Id", DataPropertyName = "HoldId", FillWeight = 10 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HoldName", HeaderText = "Hold", DataPropertyName = "HoldName", FillWeight = 25 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Party", HeaderText = "Party", DataPropertyName = "PartyName", FillWeight = 35 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Lines", HeaderText = "Lines", DataPropertyName = "LineCount", FillWeight = 10 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HeldAt", HeaderText = "Held at", DataPropertyName = "HeldAtText", FillWeight = 20 });

        // Holds the items that pass the current filter, in the same order as the table rows, so a
        // grid row index also indexes this list.
        var shown = new List<JsonElement>();
        // Rebuilds the table on every search change. The match is a case-insensitive substring
        // test on hold name plus party name, so "ram" finds a party named "Ramesh".
        void refreshFilter()
        {
            var q = search.Text?.Trim() ?? "";
            shown.Clear();
            var dt = new System.Data.DataTable();
            dt.Columns.Add(new System.Data.DataColumn("HoldId", typeof(int)));
            dt.Columns.Add(new System.Data.DataColumn("HoldName", typeof(string)));
            dt.Columns.Add(new System.Data.DataColumn("PartyName", typeof(string)));
            dt.Columns.Add(new System.Data.DataColumn("LineCount", typeof(int)));
            dt.Columns.Add(new System.Data.DataColumn("HeldAtText", typeof(string)));
            foreach (var x in itemList)
            {
                var holdName = x.TryGetProperty("holdName", out var hn) ? (hn.GetString() ?? "") : "";
                var partyName = x.TryGetProperty("partyName", out var pn) ? (pn.GetString() ?? "") : "";
                var heldAt = x.TryGetProperty("heldAt", out var ha) ? (ha.GetString() ?? "") : "";
                // The line count is the length of payload.lines, or 0 when either is missing or
                // has the wrong JSON kind.
                var lines = x.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object &&
                            p.TryGetProperty("lines", out var ln) && ln.ValueKind == JsonValueKind.Array
                    ? ln.GetArrayLength()
                    : 0;
                var searchBlob = (holdName + " " + partyName).ToLowerInvariant();
                if (q.Length > 0 && !searchBlob.Contains(q.ToLowerInvariant()))
                    continue;
                shown.Add(x);
                var row = dt.NewRow();
                // A hold without an integer id is shown with id 0.
                row["HoldId"] = x.TryGetProperty("id", out var id) && id.TryGetInt32(out var hid) ? hid : 0;
                row["HoldName"] = holdName;
                row["PartyName"] = partyName;
                row["LineCount"] = lines;
                // A parsable heldAt is shown as, for example, 05-Mar-2024 14:30; otherwise the raw
                // text is kept.
                row["HeldAtText"] = DateTime.TryParse(heldAt, out var dt0) ? dt0.ToString("dd-MMM-yyyy HH:mm") : heldAt;
                dt.Rows.Add(row);
            }
            grid.DataSource = dt;
        }

        search.TextChanged += (_, _) => refreshFilter();
        grid.CellDoubleClick += (_, e) =>
        {
            // A double-click on the column header has RowIndex -1 and is ignored.
            if (e.RowIndex < 0) return;
            // The picked row index is passed back through the dialog's Tag.
            dlg.Tag = e.RowIndex;
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        root2.Controls.Add(search, 0, 0);
        root2.Controls.Add(grid, 0, 1);
        dlg.Controls.Add(root2);
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        // The first filter runs once the dialog is shown. It then selects the first row and puts
        // focus in the search box.
        dlg.Shown += (_, _) =>
        {
            refreshFilter();
            if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
            search.Focus();
        };
        dlg.ShowDialog(this);
        // The chosen hold opens as a bill in a new tab.
        if (dlg.DialogResult == DialogResult.OK && dlg.Tag is int pick && pick < shown.Count
            && shown[pick].TryGetProperty("payload", out var held) && held.ValueKind == JsonValueKind.Object)
        {
            // AddNewBillTab creates the tab; its generated state is then replaced by the held
            // state, keeping only that tab's FallbackTabTitle.
            AddNewBillTab();
            if (_currentBillTab != null)
            {
                var state = ParseHoldBillState(held);
                state.FallbackTabTitle = _billStateByTab[_currentBillTab].FallbackTabTitle;
                _billStateByTab[_currentBillTab] = state;
                ApplyBillTabState(state, clearGridBeforeLoad: true);
                UpdateBillTabCaption(_currentBillTab);
            }
        }
        // The hold button is refreshed whether or not a hold was recalled.
        _ = RefreshHoldButtonStateAsync();
    }

    /// <summary>
    /// Recolours the hold button from the server's current hold count; any failed or malformed
    /// response leaves the button as it is.
    /// </summary>
    private async Task RefreshHoldButtonStateAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await GetStartupAsync("/sales/holds", null).ConfigureAwait(true);
        if (!res.Success || res.Data is not { } root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return;
        // The highlight needs at least two holds; with exactly one, the button keeps its default
        // look.
        _hasMultipleHoldBills = items.GetArrayLength() > 1;
        ApplyHoldButtonVisual();
    }

    private void ApplyHoldButtonVisual()
    {
        // Orange fill, white text and a dark amber one-pixel flat border mark several waiting
        // holds.
        if (_hasMultipleHoldBills)
        {
            _btnBillHold.BackColor = System.Drawing.Color.Orange;
            _btnBillHold.ForeColor = System.Drawing.Color.White;
            _btnBillHold.FlatStyle = FlatStyle.Flat;
            _btnBillHold.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0xB4, 0x6E, 0x00);
            _btnBillHold.FlatAppearance.BorderSize = 1;
        }
        else
        {
            // Empty colours let the button fall back to its default or inherited colours.
            // FlatStyle and the border settings are left as they are.
            _btnBillHold.BackColor = System.Drawing.Color.Empty;
            _btnBillHold.ForeColor = System.Drawing.Color.Empty;
        }
    }
}
