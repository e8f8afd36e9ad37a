/*
 * Loads the settings screen from the API's /settings endpoint and rebuilds its editors, and keeps
 * a few profile controls usable across those rebuilds. LoadSettingsAsync tags each load with a
 * generation number so a stale response is dropped. It reads the stock-reduce options from the
 * response, then rebuilds every editor while layout is suspended and the tabs are hidden. The
 * detach and ensure helpers pull the bank-accounts grid and the two image previews out of their
 * parents, and recreate any that were disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using ClosedXML.Excel;

namespace PelleVo.UI.Forms;

public sealed partial class SettingsFormErp : Form
{
    /// <summary>
    /// Removing the shared grid and previews from their parent means disposing that parent does not
    /// dispose them, so they can be placed again after a rebuild.
    /// </summary>
    private void DetachReusableProfileControls()
    {
        static void Detach(Control c)
        {
            // Disposed controls are skipped here; the Ensure methods recreate them.
            if (c.IsDisposed)
                return;
            c.Parent?.Controls.Remove(c);
        }

        Detach(_bankAccountsGrid);
        Detach(_sigPreview);
        Detach(_logoPreview);
    }

    /// <summary>
    /// A preview box is replaced only when disposed, so a live box keeps its current image. Zoom
    /// scales images to fit the fixed box: 360×200 for the signature, 140×140 for the logo.
    /// </summary>
    private void EnsureProfilePreviewControlsReady()
    {
        if (_sigPreview.IsDisposed)
        {
            _sigPreview = new PictureBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = 360,
                Height = 200,
                MinimumSize = new Size(360, 200),
                Size = new Size(360, 200),
            };
        }

        if (_logoPreview.IsDisposed)
        {
            _logoPreview = new PictureBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = 140,
                Height = 140,
                MinimumSize = new Size(140, 140),
                Size = new Size(140, 140),
            };
        }
    }

    /// <summary>
    /// Grid properties are reapplied on every call, even to an existing grid. Columns are added
    /// only when the grid has none, so repeated calls never duplicate them.
    /// </summary>
    private void EnsureBankAccountsGridReady()
    {
        if (_bankAccountsGrid.IsDisposed)
            _bankAccountsGrid = new DataGridView();

        _bankAccountsGrid.Dock = DockStyle.Fill;
        _bankAccountsGrid.AllowUserToAddRows = true;
        _bankAccountsGrid.RowHeadersVisible = false;
        _bankAccountsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _bankAccountsGrid.Tag = "BankAccounts";
        if (_bankAccountsGrid.Columns.Count == 0)
        {
            _bankAccountsGrid.Columns.Add("BankName", "Bank name");
            _bankAccountsGrid.Columns.Add("BankAccountName", "Account name");
            _bankAccountsGrid.Columns.Add("BankAccountNumber", "Account number");
            _bankAccountsGrid.Columns.Add("BankIfsc", "IFSC");
            _bankAccountsGrid.Columns.Add("BankBranch", "Branch");
            _bankAccountsGrid.Columns.Add("UpiName", "UPI payee name");
            _bankAccountsGrid.Columns.Add("UpiId", "UPI ID (VPA)");
            // Under Fill sizing, a FillWeight of 35 against the default of 100 makes the Active
            // column narrower than the text columns.
            _bankAccountsGrid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "IsActive",
                HeaderText = "Active",
                FillWeight = 35,
            });
        }

        // Removing each handler before adding it keeps exactly one subscription, however many
        // times this runs; removing a handler that is not attached does nothing.
        _bankAccountsGrid.CurrentCellDirtyStateChanged -= BankAccountsGrid_CurrentCellDirtyStateChanged;
        _bankAccountsGrid.CurrentCellDirtyStateChanged += BankAccountsGrid_CurrentCellDirtyStateChanged;
        _bankAccountsGrid.CellValueChanged -= BankAccountsGrid_CellValueChanged;
        _bankAccountsGrid.CellValueChanged += BankAccountsGrid_CellValueChanged;
    }

    private async Task LoadSettingsAsync()
    {
        // Each call takes a new generation. If a second load starts while the first awaits, the
        // first gets 1 and the second 2. When the first resumes, the counter reads 2, so it
        // returns without touching the editors.
        var gen = Interlocked.Increment(ref _settingsLoadGen);
        // Show wait cursor and block input while loading.
        UseWaitCursor = true;
        FormBusy.Enter(this, "Loading…", block: true);
        _api.SetBearerToken(SessionContext.BearerToken);
        try
        {
            var resp = await _api.GetAsync("/settings").ConfigureAwait(true);
            // Bail if a newer load started or the form was disposed while we were awaiting.
            if (gen != _settingsLoadGen || IsDisposed)
                return;
            // An unsuccessful response, missing data, or a missing or non-object settings value
            // shows the server message and leaves the current editors in place; the finally block
            // still clears the busy state.
            if (!resp.Success || resp.Data is not { } dataEl || !dataEl.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The options are read from the whole data element, not from the settings object.
            LoadEcommStockReduceOptions(resp.Data);

            // Hide the tabs and suspend layout while every editor is rebuilt, so a single
            // layout pass runs once BuildEditors is done.
            var tabsWereVisible = _tabs.Visible;
            _tabs.Visible = false;
            SuspendLayout();
            _tabs.SuspendLayout();
            // Tab materialization is suppressed during the rebuild; the selected tab is
            // built afterwards via EnsureSelectedTabBuiltAsync.
            _suspendTabBuild = true;
            try
            {
                BuildEditors(settings);
            }
            finally
            {
                _suspendTabBuild = false;
                _tabs.ResumeLayout(true);
                ResumeLayout(true);
                _tabs.Visible = tabsWereVisible;
            }

            if (gen != _settingsLoadGen || IsDisposed)
                return;
            await EnsureSelectedTabBuiltAsync().ConfigureAwait(true);
        }
        finally
        {
            // FormBusy.Exit runs on every path, including early returns and exceptions, so each
            // Enter is balanced.
            if (!IsDisposed)
                UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Parses <c>data.ecommStockReduceOptions</c> into the per-form list of
    /// "Reduce stock after order placed" options. Falls back to a single default
    /// option so the list is never empty.
    /// </summary>
    private void LoadEcommStockReduceOptions(JsonElement? data)
    {
        // Clearing first makes each load replace the previous options instead of appending to
        // them.
        _ecommStockReduceOptions.Clear();
        if (data is { } d
            && d.TryGetPropertyInsensitive("ecommStockReduceOptions", out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                var code = "";
                // A missing, non-string or blank code skips the entry.
                if (el.TryGetPropertyInsensitive("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = (c.GetString() ?? "").Trim();
                if (code.Length == 0)
                    continue;
                // The label falls back to the code when it is absent or blank.
                var label = code;
                if (el.TryGetPropertyInsensitive("label", out var l) && l.ValueKind == JsonValueKind.String)
                {
                    var ll = (l.GetString() ?? "").Trim();
                    if (ll.Length > 0)
                        label = ll;
                }
                var isCancelled = false;
                // JSON true or a nonzero integer counts as cancelled; 0, false or a string such as
                // "true" does not.
                if (el.TryGetPropertyInsensitive("isCancelled", out var ic))
                    isCancelled = ic.ValueKind == JsonValueKind.True || (ic.ValueKind == JsonValueKind.Number && ic.GetInt32() != 0);
                _ecommStockReduceOptions.Add(new CheckboxTokenMultiSelect.Item(code, label, isCancelled));
            }
        }

        // If no usable entries were found, the single ON_ORDER_PLACED default keeps the list from
        // being empty.
        if (_ecommStockReduceOptions.Count == 0)
            _ecommStockReduceOptions.Add(new CheckboxTokenMultiSelect.Item("ON_ORDER_PLACED", "On order placed", false));
    }
}
