/*
 * Shows a read-only report of balances per party over a chosen date period, fetched from the API
 * and paged in the grid on the client side. When the form loads, it first fills the party
 * drop-down from the customer and dealer master lists, then runs the report; the Load button
 * reruns the report. FetchAllPartyBalancesAsync turns the JSON response into headings, totals and
 * an export model. LoadAsync copies that model's rows into the DataTable _all, and RefreshGrid
 * binds one page of _all. _lastExport keeps the last successful result, so Export Excel writes
 * what was loaded even if the period or party has since changed.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class AllPartyBalancesReportForm : Form
{
    /// <summary>
    /// Entry in the party drop-down; the ComboBox shows Label through ToString, and Key is "ALL" or
    /// a "C:"/"D:" prefix plus the customer or dealer id, sent as partyKey.
    /// </summary>
    private sealed class PartyPick
    {
        public override string ToString() => Label;

        public string Key { get; init; } = "ALL";

        public string Label { get; init; } = "";
    }

    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full result table for the current load, or null after a failed load; RefreshGrid treats null
    /// as an empty grid.
    /// </summary>
    private DataTable? _all;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// One-based page shown by the grid, reset to 1 on every new load or page-size change.
    /// </summary>
    private int _gpage = 1;
    private readonly ComboBox _cmbParty;
    private readonly ReportPeriodToolbar _period;
    private readonly Label _lblT;
    private readonly Label _lblP;
    private readonly Label _lblTotals;
    /// <summary>
    /// Set only by a successful LoadAsync and cleared on failure, so export never writes rows from
    /// a failed fetch.
    /// </summary>
    private PartyBalanceExcelExportModel? _lastExport;

    public AllPartyBalancesReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — All Party Balances";
        Width = 1100;
        Height = 640;

        _period = new ReportPeriodToolbar();
        _cmbParty = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            RefreshGrid();
        };
        // A new page size can leave the old page number past the last page, so paging restarts at
        // 1.
        _pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            RefreshGrid();
        };

        // Runs after every rebind in RefreshGrid, so headers, hidden columns and formats are
        // reapplied to each new set of columns; each Contains check lets a column be absent
        // without error.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            foreach (var c in new[] { "PartyId", "PartyKind" })
            {
                if (_grid.Columns.Contains(c))
                {
                    _grid.Columns[c]!.Visible = false;
                }
            }

            if (_grid.Columns.Contains("Bal"))
            {
                _grid.Columns["Bal"]!.HeaderText = "Bal.";
                // N2 shows two decimals with group separators from the current culture, e.g.
                // 1234.5 as 1,234.50 under en-US.
                _grid.Columns["Bal"]!.DefaultCellStyle.Format = "N2";
                _grid.Columns["Bal"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            if (_grid.Columns.Contains("Mobile"))
            {
                _grid.Columns["Mobile"]!.HeaderText = "Mob No.";
            }
        };

        (_lblT, _lblP) = ReportFormUtil.CreateReportHeadingLabels();
        _lblTotals = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
        };

        var head = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        head.Controls.Add(_lblT);
        head.Controls.Add(_lblP);
        head.Controls.Add(_lblTotals);

        var mid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        // Heading panel gets a fixed 96 px, the grid takes all remaining height, and the pager a
        // fixed 52 px.
        mid.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
        mid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        mid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        mid.Controls.Add(head, 0, 0);
        mid.Controls.Add(_grid, 0, 1);
        mid.Controls.Add(_pager, 0, 2);

        var lower = new Panel { Dock = DockStyle.Fill };
        lower.Controls.Add(mid);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // Rows of the top area hold the period toolbar (0), the party picker (1) and the buttons
        // (2).
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        top.Controls.Add(_period.Top, 0, 0);

        var partyRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        partyRow.Controls.Add(new Label { Text = "Party", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        partyRow.Controls.Add(_cmbParty);
        top.Controls.Add(partyRow, 0, 1);

        var act = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var exp = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var actRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actRow.Controls.AddRange([act, exp]);
        top.Controls.Add(actRow, 0, 2);

        root.Controls.Add(top, 0, 0);
        root.Controls.Add(lower, 0, 1);
        Controls.Add(root);

        act.Click += async (_, _) => await LoadAsync();
        exp.Click += (_, _) =>
        {
            // Export needs a successful load with at least one row; an empty result counts as
            // nothing to export.
            if (_lastExport == null || _lastExport.Rows.Count == 0)
            {
                MessageBox.Show(this, "Load the report first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var d = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "all-party-balances.xlsx" };
            if (d.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                PartyBalanceExcelExportHelper.Export(_lastExport, d.FileName);
                MessageBox.Show(this, "Excel file saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Export failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // The party list is filled first so that item 0, "(All parties)", is selected before the
        // first report fetch reads SelectedItem.
        Load += async (_, _) =>
        {
            await LoadPartyListAsync();
            await LoadAsync();
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(
            this,
            root.Padding,
            null,
            new[] { _pager });
    }

    private async Task LoadPartyListAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        _cmbParty.Items.Clear();
        // Item 0 is always the all-parties entry, which FetchAllPartyBalancesAsync recognises and
        // sends no partyKey for.
        _cmbParty.Items.Add(new PartyPick { Key = "ALL", Label = "(All parties)" });
        // Customers and dealers are each read page by page, 500 at a time, until a page comes back
        // with fewer than 500 entries.
        var q = new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" };

        for (var page = 1; ; page++)
        {
            q["page"] = page.ToString();
            // ConfigureAwait(true) resumes on the UI thread, which the following Items.Add calls
            // on the ComboBox need.
            var rc = await _api.GetAsync("/masters/customers", query: q).ConfigureAwait(true);
            if (rc.Success
                && rc.Data is { } cd
                && cd.TryGetProperty("items", out var ci)
                && ci.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in ci.EnumerateArray())
                {
                    // Entries with a missing or non-positive id are skipped, but they still count
                    // in GetArrayLength below, so a full page still leads to the next request.
                    var id = e.TryGetProperty("CustomerId", out var a) ? a.GetInt32() : 0;
                    if (id <= 0)
                    {
                        continue;
                    }

                    var code = e.TryGetProperty("CustomerCode", out var p) ? p.GetString() ?? "" : "";
                    var nm = e.TryGetProperty("CustomerName", out var n) ? n.GetString() ?? "" : "";
                    // With code "C01" and name "North Store" the label is "[Customer] C01 — North
                    // Store"; a blank code gives "[Customer] North Store".
                    var label = "[Customer] " + (string.IsNullOrWhiteSpace(code) ? nm : $"{code} — {nm}");
                    _cmbParty.Items.Add(new PartyPick { Key = "C:" + id, Label = label });
                }
                // A full page asks for the next one; a failed request, a missing or non-array
                // items value, or a short page ends the loop, keeping whatever was already added.
                if (ci.GetArrayLength() >= 500) continue;
            }
            break;
        }

        // Dealers follow the same paging with "D:" keys; the shared query dictionary is reused,
        // and its page value is overwritten on each pass.
        for (var page = 1; ; page++)
        {
            q["page"] = page.ToString();
            var rd = await _api.GetAsync("/masters/dealers", query: q).ConfigureAwait(true);
            if (rd.Success
                && rd.Data is { } dd
                && dd.TryGetProperty("items", out var di)
                && di.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in di.EnumerateArray())
                {
                    var id = e.TryGetProperty("DealerId", out var a) ? a.GetInt32() : 0;
                    if (id <= 0)
                    {
                        continue;
                    }

                    var code = e.TryGetProperty("DealerCode", out var p) ? p.GetString() ?? "" : "";
                    var nm = e.TryGetProperty("DealerName", out var n) ? n.GetString() ?? "" : "";
                    var label = "[Dealer] " + (string.IsNullOrWhiteSpace(code) ? nm : $"{code} — {nm}");
                    _cmbParty.Items.Add(new PartyPick { Key = "D:" + id, Label = label });
                }
                if (di.GetArrayLength() >= 500) continue;
            }
            break;
        }

        _cmbParty.SelectedIndex = 0;
        // The drop-down list is widened to at least 420 px; at the default width of 320, max(420,
        // 400) gives 420.
        _cmbParty.DropDownWidth = Math.Max(420, _cmbParty.Width + 80);
    }

    private async Task<(bool ok, PartyBalanceExcelExportModel? excel)> FetchAllPartyBalancesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = _period.ToDateQuery();
        // partyKey is added only for a specific party; the "ALL" check ignores case, and with no
        // PartyPick selected the report covers all parties.
        if (_cmbParty.SelectedItem is PartyPick pp
            && !string.Equals(pp.Key, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            q["partyKey"] = pp.Key;
        }

        var r = await _api.GetAsync("/reports/party/all-balances", query: q).ConfigureAwait(true);
        // On failure the API message replaces the title and the other labels are cleared;
        // LoadAsync then empties the grid and the export.
        if (!r.Success || r.Data == null)
        {
            _lblT.Text = r.Message;
            _lblP.Text = "";
            _lblTotals.Text = "";
            return (false, null);
        }

        var root = r.Data.Value;
        // Missing from/to values become empty strings, so the period label then reads "Dated:  -
        // ".
        var f = root.TryGetProperty("from", out var fj) ? Fmt(fj) : "";
        var t = root.TryGetProperty("to", out var tj) ? Fmt(tj) : "";
        // The title falls back to "All Party Balance" when report is missing, not a string, or
        // null.
        _lblT.Text = root.TryGetProperty("report", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
            ? nameEl.GetString() ?? "All Party Balance"
            : "All Party Balance";
        _lblP.Text = $"Dated: {f} - {t}";
        // Totals come from the top-level toPay/toCollect values, not from summing the rows; a
        // missing total shows 0.00.
        var td = DecFrom(root, "toPay");
        var tc = DecFrom(root, "toCollect");
        _lblTotals.Text = $"To Pay: {td:N2}   ·   To Collect: {tc:N2}";

        var list = new List<PartyBalanceRow>();
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in rows.EnumerateArray())
            {
                // Missing text fields become empty strings and a missing or unreadable Bal becomes
                // 0, so every JSON row yields one report row.
                list.Add(new PartyBalanceRow
                {
                    PartyName = e.TryGetProperty("PartyName", out var p) ? p.GetString() ?? "" : "",
                    Gst = e.TryGetProperty("Gst", out var g) ? g.GetString() ?? "" : "",
                    Address = e.TryGetProperty("Address", out var a) ? a.GetString() ?? "" : "",
                    State = e.TryGetProperty("State", out var s) ? s.GetString() ?? "" : "",
                    Pincode = e.TryGetProperty("Pincode", out var z) ? z.GetString() ?? "" : "",
                    Mobile = e.TryGetProperty("Mobile", out var m) ? m.GetString() ?? "" : "",
                    Balance = DecFrom(e, "Bal")
                });
            }
        }

        var excel = new PartyBalanceExcelExportModel
        {
            BusinessName = root.TryGetProperty("businessName", out var bn) ? bn.GetString() ?? "" : "",
            BusinessGst = root.TryGetProperty("businessGst", out var bg) ? bg.GetString() ?? "" : "",
            FromDate = f,
            ToDate = t,
            ToPay = td,
            ToCollect = tc,
            Rows = list
        };

        return (true, excel);
    }

    private async Task LoadAsync()
    {
        var (ok, model) = await FetchAllPartyBalancesAsync().ConfigureAwait(true);
        // Clearing both fields makes RefreshGrid unbind the grid and makes Export Excel refuse
        // until a later load succeeds.
        if (!ok || model == null)
        {
            _all = null;
            _lastExport = null;
            RefreshGrid();
            return;
        }

        _lastExport = model;
        // Column names match the JSON field names, and "Bal" is the name the DataBindingComplete
        // handler formats.
        _all = new DataTable();
        _all.Columns.Add("PartyName", typeof(string));
        _all.Columns.Add("Gst", typeof(string));
        _all.Columns.Add("Address", typeof(string));
        _all.Columns.Add("State", typeof(string));
        _all.Columns.Add("Pincode", typeof(string));
        _all.Columns.Add("Mobile", typeof(string));
        _all.Columns.Add("Bal", typeof(decimal));
        foreach (var a in model.Rows)
        {
            _all.Rows.Add(
                a.PartyName,
                a.Gst,
                a.Address,
                a.State,
                a.Pincode,
                a.Mobile,
                a.Balance);
        }

        // The row count may have changed, so the view returns to the first page.
        _gpage = 1;
        RefreshGrid();
    }

    private void RefreshGrid()
    {
        if (_all == null)
        {
            _grid.DataSource = null;
            // With no data the pager is shown as page 1 of 0 pages at its current page size.
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            return;
        }

        var size = _pager.PageSize;
        // Slice is given the current page and page size, and the page count it returns through tp
        // is what the pager displays.
        _grid.DataSource = ClientPagedTable.Slice(_all, _gpage, size, out var total, out var tp);
        _pager.SetClientPageInfo(_gpage, tp, size);
    }

    /// <summary>
    /// Dates are shown in the display text of <see cref="JsonDisplayHelper.ScalarToDisplayString"/>,
    /// e.g. "2024-03-05" becomes "05-03-2024"; text that is not a date is shown unchanged.
    /// </summary>
    internal static string Fmt(JsonElement el) => JsonDisplayHelper.ScalarToDisplayString(el);

    /// <summary>
    /// Returns 0 when the property is missing; returns a JSON number when it fits in a decimal;
    /// parses a JSON string with NumberStyles.Any and the invariant culture, so "1,250.75" gives
    /// 1250.75 and "(5)" gives -5; any other kind, or a value that cannot be read, gives 0.
    /// </summary>
    internal static decimal DecFrom(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var x))
        {
            return 0m;
        }

        if (x.ValueKind is JsonValueKind.Number && x.TryGetDecimal(out var v))
        {
            return v;
        }

        return x.ValueKind == JsonValueKind.String
               && decimal.TryParse(
                   x.GetString(),
                   System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out v)
            ? v
            : 0m;
    }
}
