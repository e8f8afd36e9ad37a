/*
 * Fetches milk rate history rows for a chosen period and an optional changing user, keeps the
 * whole result in one DataTable, and shows a searched, paged slice of it in a read-only grid. When
 * the form loads, it first rebuilds the user picker from the lookups endpoint and then requests
 * the report. After that, only the Load button calls the server again. Search typing, page
 * requests and page-size changes all stay on the client. Each of them sets or resets gpage and
 * calls ApplyClientPage, which filters the table held in all and binds just the current page to
 * the grid.
 */
#pragma warning disable WFO5001
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>ALDEFEN milk rate snapshot history (GET /reports/aldefen-milk/rate-history).</summary>
public sealed class MilkRateHistoryReportForm : Form
{
    /// <summary>
    /// Item type for the changed-by picker. Id 0 means all users and adds no filter to the query.
    /// ToString gives the text the combo box shows, and falls back to "User #id" when no name came
    /// back.
    /// </summary>
    private sealed class UserPick
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? $"User #{Id}" : Name;
    }

    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full unfiltered result of the last load. It is null after a failed request or an empty rows
    /// array, and ApplyClientPage then clears the grid.
    /// </summary>
    private DataTable? all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    /// <summary>
    /// One-based page number, shared by the pager, the search debounce and LoadAsync. Each of them
    /// resets or sets it before calling ApplyClientPage.
    /// </summary>
    private int gpage = 1;
    private readonly SearchDebounceHelper searchDeb;
    private readonly ComboBox cmbChangedBy;
    private readonly ReportPeriodToolbar period;
    private readonly Label lblT;
    private readonly Label lblP;
    private readonly Label lblSum;

    public MilkRateHistoryReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Milk rate history";
        Width = 1200;
        Height = 680;

        period = new ReportPeriodToolbar();
        cmbChangedBy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Height = 34 };
        // The picker is seeded with the all-users item so it has a selection before the lookups
        // arrive. It keeps that item if the lookup request fails.
        cmbChangedBy.Items.Add(new UserPick { Id = 0, Name = "All users" });
        cmbChangedBy.SelectedIndex = 0;

        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new Size(2200, 0) };
        var headPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        headPanel.Controls.Add(lblT);
        headPanel.Controls.Add(lblP);
        headPanel.Controls.Add(lblSum);

        all = null;
        gpage = 1;
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ApplyClientPage();
        };
        // A new page size can leave fewer pages than the old page number, so the view goes back to
        // page 1.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ApplyClientPage();
        };
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        // This runs after every rebind, which means after each ApplyClientPage that has data.
        // Column setup is therefore redone whenever the page or the search changes.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (DataGridViewColumn col in grid.Columns)
            {
                var dp = col.DataPropertyName;
                if (dp is "MilkRateHistoryId" or "ChangedByUserId" or "BusinessId" or "RatePerLtr")
                    col.Visible = false;
            }

            // Rows may carry either MilkRate or RatePerLtr. RatePerLtr is hidden above and shown
            // again here only when MilkRate is absent, so exactly one rate column is visible in
            // either case.
            if (grid.Columns["MilkRate"] is { } colRate)
            {
                colRate.DefaultCellStyle.Format = "N2";
                colRate.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                colRate.HeaderText = "Milk rate";
            }
            else if (grid.Columns["RatePerLtr"] is { } colOld)
            {
                colOld.Visible = true;
                colOld.DefaultCellStyle.Format = "N2";
                colOld.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                colOld.HeaderText = "Milk rate";
            }

            if (grid.Columns["EffectiveFromUtc"] is { } colFrom)
                colFrom.HeaderText = "Effective from";
            if (grid.Columns["ChangedByName"] is { } colBy)
                colBy.HeaderText = "Changed by";
            if (grid.Columns["IsCurrent"] is { } colCur)
                colCur.HeaderText = "Current";
        };

        // The heading row is a fixed 78 pixels and the pager row a fixed 52. The grid takes all
        // the remaining height.
        var tableRight = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        tableRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        tableRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tableRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        tableRight.Controls.Add(headPanel, 0, 0);
        tableRight.Controls.Add(grid, 0, 1);
        tableRight.Controls.Add(pager, 0, 2);

        var inner = new Panel { Dock = DockStyle.Fill };
        inner.Controls.Add(tableRight);

        var (root, topColumn) = ReportFormUtil.BuildRootWithTop();
        topColumn.RowCount = 3;
        topColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topColumn.Controls.Add(period.Top, 0, 0);
        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0)
        };
        filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        filterRow.Controls.Add(txtReportSearch);
        filterRow.Controls.Add(new Label { Text = "Changed by", AutoSize = true, Padding = new Padding(16, 6, 8, 0) });
        filterRow.Controls.Add(cmbChangedBy);
        topColumn.Controls.Add(filterRow, 0, 1);
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXl = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // ConfigureAwait(true) keeps the continuation on the UI thread. LoadAsync needs that
        // because it writes to labels and to the grid.
        btnLoad.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "milk-rate-history.csv");
        btnXl.Click += (_, _) =>
            GridExportHelper.TryExportExcel(this, grid, "Milk rate history", "milk-rate-history.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0)
        };
        buttons.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXl, btnPrint });
        topColumn.Controls.Add(buttons, 0, 2);

        root.Controls.Add(topColumn, 0, 0);
        root.Controls.Add(inner, 0, 1);
        Controls.Add(root);

        // Filtering waits until typing pauses, with 380 passed as the delay. It then restarts at
        // page 1, because the filtered set may have fewer pages than before.
        searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ApplyClientPage();
        }, 380);
        // The debounce helper is disposed when the form closes, so no pending search callback
        // outlives the form.
        FormClosed += (_, _) => searchDeb.Dispose();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);

        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topColumn, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, new[] { pager });

        // Both calls are awaited one after the other, so the picker is rebuilt before LoadAsync
        // reads its selection.
        Load += async (_, _) => {
            await FillChangedByPickerAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Rebuilds the user picker from the users array in the lookups response. If the request fails
    /// or there is no users array, it returns early and the current items and selection stay as
    /// they are.
    /// </summary>
    private async System.Threading.Tasks.Task FillChangedByPickerAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var lu = await _api.GetAsync("/reports/aldefen-milk/lookups").ConfigureAwait(true);
        if (!lu.Success || lu.Data is not { } d)
            return;
        if (!d.TryGetProperty("users", out var usersEl) || usersEl.ValueKind != System.Text.Json.JsonValueKind.Array)
            return;

        // The previous selection's id is captured before Clear so the same user can be selected
        // again after the rebuild.
        var previous = cmbChangedBy.SelectedItem as UserPick;
        var prevId = previous?.Id ?? 0;

        cmbChangedBy.Items.Clear();
        cmbChangedBy.Items.Add(new UserPick { Id = 0, Name = "All users" });

        foreach (var u in usersEl.EnumerateArray())
        {
            long id = 0;
            // The id is read from UserId or from userId, so both property casings are accepted.
            if (u.TryGetProperty("UserId", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                idEl.TryGetInt64(out id);
            else if (u.TryGetProperty("userId", out idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                idEl.TryGetInt64(out id);
            // Entries with a missing, non-numeric or non-positive id are skipped, so none can
            // collide with the all-users item at id 0.
            if (id <= 0)
                continue;

            // The label comes from DisplayName, then from Username when that is blank. If both are
            // blank, UserPick.ToString shows the id instead.
            var label = "";
            if (u.TryGetProperty("DisplayName", out var dn) || u.TryGetProperty("displayName", out dn))
                label = dn.GetString() ?? "";
            if (string.IsNullOrWhiteSpace(label))
            {
                if (u.TryGetProperty("Username", out var un) || u.TryGetProperty("username", out un))
                    label = un.GetString() ?? "";
            }

            cmbChangedBy.Items.Add(new UserPick { Id = id, Name = label });
        }

        // Restores the prior choice by id. For example, if user 7 was selected and now sits at
        // index 3, index 3 is selected. If user 7 is no longer listed, the picker falls back to
        // index 0, all users.
        var selectIndex = 0;
        for (var i = 0; i < cmbChangedBy.Items.Count; i++)
        {
            if (cmbChangedBy.Items[i] is UserPick up && up.Id == prevId)
            {
                selectIndex = i;
                break;
            }
        }

        cmbChangedBy.SelectedIndex = selectIndex;
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // The query starts from the period toolbar's date parameters. changedByUserId is added
        // only for a real user, written with invariant culture so the digits never depend on
        // locale.
        var q = period.ToDateQuery();
        if (cmbChangedBy.SelectedItem is UserPick up && up.Id > 0)
            q["changedByUserId"] = up.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var r = await _api.GetAsync("/reports/aldefen-milk/rate-history", default, q).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } d)
        {
            // On failure the API message replaces the title, the other labels are cleared, and
            // passing a null table empties the grid and the pager.
            lblT.Text = r.Message;
            lblP.Text = "";
            lblSum.Text = "";
            all = null;
            ApplyClientPage();
            return;
        }

        lblT.Text = d.TryGetProperty("report", out var rep) && rep.ValueKind == System.Text.Json.JsonValueKind.String
            ? rep.GetString() ?? "Milk rate history"
            : "Milk rate history";
        lblP.Text = $"Period: {(d.TryGetProperty("from", out var fr) ? JsonDisplayHelper.ScalarToDisplayString(fr) : "")} → " +
                    $"{(d.TryGetProperty("to", out var toEl) ? JsonDisplayHelper.ScalarToDisplayString(toEl) : "")}";

        // The row count comes from the server's rowCount field, not from the length of the rows
        // array. It falls back to 0 when the field is missing, not a number, or does not fit an
        // int.
        var rowCount = d.TryGetProperty("rowCount", out var rc) && rc.ValueKind == System.Text.Json.JsonValueKind.Number && rc.TryGetInt32(out var n) ? n : 0;
        var curRate = d.TryGetProperty("currentRatePerLitre", out var cr) ? JsonDisplayHelper.ScalarToDisplayString(cr) : "";
        // The current rate is appended only when the response gives a non-blank value for
        // currentRatePerLitre.
        lblSum.Text = string.IsNullOrWhiteSpace(curRate)
            ? $"Rows: {rowCount}"
            : $"Rows: {rowCount}  |  Current rate: ₹{curRate} / Ltr";

        // A non-empty rows array replaces the table and returns to page 1. A missing or empty
        // array leaves all null, so the grid shows nothing.
        if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array && rows.GetArrayLength() > 0)
        {
            all = JsonGridHelper.JsonArrayToDataTable(rows);
            gpage = 1;
            ApplyClientPage();
        }
        else
        {
            all = null;
            ApplyClientPage();
        }
    }

    /// <summary>
    /// Applies the search text to the full table, then binds one page. The out tp value is the
    /// total page count handed back to the pager.
    /// </summary>
    private void ApplyClientPage()
    {
        var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
        // A null result clears the grid and tells the pager it is on page 1 of 0 pages, keeping
        // the current page size.
        if (filtered == null)
        {
            grid.DataSource = null;
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var ps = pager.PageSize;
        grid.DataSource = ClientPagedTable.Slice(filtered, gpage, ps, out _, out var tp);
        pager.SetClientPageInfo(gpage, tp, ps);
    }
}
