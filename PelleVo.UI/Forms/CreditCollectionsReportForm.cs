/*
 * A Windows Forms report screen that requests credit-collection entries from
 * "/reports/credit-collections" and shows them in a read-only grid that pages on the client. The
 * constructor builds every control and wires local functions that share captured state: the loaded
 * table, the current page, the search text the rows were loaded with, and a flag that mutes the
 * pending checkbox while code sets it. LoadAsync builds the query from the period toolbar, party,
 * entry type, pending flag and search text, fills the heading labels and replaces the table.
 * ApplyGridSearch then filters that table and slices one page into the grid. The form reloads when
 * it opens, when Load is clicked, and when the party, entry type or pending checkbox changes;
 * paging and typing work from memory unless the rows came from a search.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class CreditCollectionsReportForm : Form
{
    /// <summary>
    /// Each binding formats these columns with two decimals and right alignment.
    /// </summary>
    private static readonly string[] MoneyColumns =
    [
        "CreditAmountPaid", "OutstandingBefore", "OutstandingAfter", "PreviousCreditOnBill", "BillAmount",
        "TotalPayable", "TotalPaidOnBill", "PreviousCreditCollectedOnBill",
    ];

    /// <summary>
    /// Each binding hides these columns; none of them appears in ColumnOrder, so the ordering pass
    /// never makes one visible again.
    /// </summary>
    private static readonly string[] HiddenColumns =
    [
        "CustomerId", "DealerId", "CreditInvoiceId", "CollectingInvoiceId", "AuditId", "EntryAtUtc",
    ];

    /// <summary>
    /// Each binding lays out these columns left to right in this order. A name the current data
    /// lacks is skipped without using up a position.
    /// </summary>
    private static readonly string[] ColumnOrder =
    [
        "CustomerName", "EntryDate", "CreditAmountPaid", "EntryType", "CreditBillNumber", "CollectingBillNumber",
        "OutstandingBefore", "OutstandingAfter", "PreviousCreditOnBill", "BillAmount", "TotalPayable",
        "TotalPaidOnBill", "Comment", "CollectedBy",
    ];

    public CreditCollectionsReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Credit collections";
        Width = 1200;
        Height = 680;

        var period = new UI.Helpers.ReportPeriodToolbar();

        var party = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        party.Items.AddRange(["Customer and dealer", "Customer", "Dealer"]);
        party.SelectedIndex = 0;

        var entryType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        entryType.Items.AddRange(["All", "Collected with bill", "Credit management", "Still pending"]);
        entryType.SelectedIndex = 0;

        // Starts checked. While the entry type is "Still pending", SyncPendingForEntryType keeps
        // it checked and disabled.
        var chkPending = new CheckBox
        {
            Text = "Include pending",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(12, 8, 0, 0),
            Padding = Padding.Empty,
        };

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Tag = "Welcome",  
            MaximumSize = new Size(2000, 0),  };

        var hdrFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };
        lblT.AutoSize = true;
        lblT.MaximumSize = new Size(2000, 0);
        lblP.AutoSize = true;
        lblP.MaximumSize = new Size(2000, 0);
        hdrFlow.Controls.Add(lblT);
        hdrFlow.Controls.Add(lblP);
        hdrFlow.Controls.Add(lblSum);

        // Full table from the last successful load; null after a failed load or one that returned
        // no rows.
        System.Data.DataTable? all = null;
        // The search text the rows in all were loaded with; the server narrowed them by it.
        var loadedSearch = "";
        // One-based page number used by ApplyGridSearch; reset to 1 by every fresh load, every
        // search and every page-size change.
        var gpage = 1;
        // True only while SyncPendingForEntryType sets the checkbox in code, so its CheckedChanged
        // handler does not start a second load next to the one the entry-type handler already
        // runs.
        var syncingPending = false;

        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        PelleVo.UI.Helpers.SearchDebounceHelper? searchDeb = null;

        // Rebuilds the visible page from the in-memory table, so paging and local searching need
        // no request. If FilterRows returns null, the grid is emptied and the pager shows page 1
        // of 0.
        void ApplyGridSearch()
        {
            var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (filtered is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var pageSize = pager.PageSize;
            var paged = ClientPagedTable.Slice(filtered, gpage, pageSize, out _, out var totalPages);
            grid.DataSource = paged;
            pager.SetClientPageInfo(gpage, totalPages, pageSize);
        }

        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ApplyGridSearch();
        };
        // A new page size can leave the old page number past the last page, so paging restarts at
        // 1.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ApplyGridSearch();
        };

        // Runs after each DataSource assignment, including every page change, so hiding, ordering
        // and formatting are reapplied to each new binding.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (DataGridViewColumn col in grid.Columns)
            {
                var dp = col.DataPropertyName;
                if (!string.IsNullOrEmpty(dp) && Array.IndexOf(HiddenColumns, dp) >= 0)
                {
                    col.Visible = false;
                }
            }

            // When the serial-number column is present it keeps position 0, and the ordered
            // columns start at 1: CustomerName gets 1 and EntryDate gets 2.
            var displayIdx = grid.Columns.Contains("__grid_sno") ? 1 : 0;
            foreach (var name in ColumnOrder)
            {
                if (grid.Columns[name] is not { } col)
                {
                    continue;
                }

                col.Visible = true;
                col.DisplayIndex = displayIdx++;
            }

            foreach (var name in MoneyColumns)
            {
                if (grid.Columns[name] is not { } col)
                {
                    continue;
                }

                col.DefaultCellStyle.Format = "N2";
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            // Replaces whatever header the friendly-name pass gave this column.
            if (grid.Columns["OutstandingAfter"] is { } outAfter)
            {
                outAfter.HeaderText = "Outstanding after";
            }
        };

        // Typing refilters the rows already held in memory, or fetches them again when they were
        // loaded with a search and so hold only what the server found for it. It waits 380 ms
        // after the last keystroke and returns to page 1.
        searchDeb = new PelleVo.UI.Helpers.SearchDebounceHelper(txtReportSearch, async () =>
        {
            gpage = 1;
            // A non-empty loadedSearch means the server already narrowed the rows, so a changed
            // term, even one cleared to empty, has to be fetched again to get the full set back.
            if (loadedSearch.Length > 0)
                await LoadAsync().ConfigureAwait(true);
            else
                ApplyGridSearch();
        }, 380);

        // Releases the debouncer along with the form.
        FormClosed += (_, _) => searchDeb.Dispose();

        // Maps the party list to the server's partyKind value; index 0 and any other index send
        // ALL.
        string PartyScope()
        {
            return party.SelectedIndex switch
            {
                1 => "CUSTOMER",
                2 => "DEALER",
                _ => "ALL",
            };
        }

        string EntryScope()
        {
            return entryType.SelectedIndex switch
            {
                1 => "BILL",
                2 => "CREDIT_MGMT",
                3 => "PENDING",
                _ => "ALL",
            };
        }

        // "Still pending" (index 3) forces the checkbox on and locks it. Other entry types only
        // unlock it and keep the user's last choice. The finally block resets the flag even if
        // setting Checked throws.
        void SyncPendingForEntryType()
        {
            syncingPending = true;
            try
            {
                var pendingOnly = entryType.SelectedIndex == 3;
                if (pendingOnly)
                {
                    chkPending.Checked = true;
                }

                chkPending.Enabled = !pendingOnly;
            }
            finally
            {
                syncingPending = false;
            }
        }

        async Task LoadAsync()
        {
            // The token is set again before each request, so a load uses the session's current
            // token.
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            q["partyKind"] = PartyScope();
            q["entryType"] = EntryScope();
            // The entry-type check sends "1" for "Still pending" even without relying on the
            // checkbox state.
            q["includePending"] = chkPending.Checked || entryType.SelectedIndex == 3 ? "1" : "0";
            var q0 = txtReportSearch.Text.Trim();
            // Recorded before the request, so even a failed load decides whether the next
            // keystroke goes back to the server.
            loadedSearch = q0;
            if (q0.Length > 0)
            {
                q["search"] = q0;
            }

            var res = await api.GetAsync("/reports/credit-collections", default, q);
            // On failure the server's message takes the title label, and the cleared table leaves
            // the grid empty.
            if (!res.Success || res.Data is not { } data)
            {
                lblT.Text = res.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                ApplyGridSearch();
                return;
            }

            lblT.Text = data.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String
                ? rep.GetString() ?? "Credit collections"
                : "Credit collections";

            // A missing "from" or "to" leaves that side of the arrow blank.
            lblP.Text = $"Period: {(data.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(data.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";

            // The row count comes from the server's rowCount, so it does not change when local
            // search hides rows.
            var rows = data.TryGetProperty("rowCount", out var rc) ? JsonDisplayHelper.ScalarToDisplayString(rc) : "0";
            var sumCredit = JsonDecimalFromData(data, "totalCreditAmountPaid");
            var sumPending = JsonDecimalFromData(data, "totalPendingToday");
            lblSum.Text =
                $"Rows: {rows}  ·  {GridColumnFriendlyNames.Get("totalCreditAmountPaid")}: {sumCredit:N2}  ·  {GridColumnFriendlyNames.Get("totalPendingToday")}: {sumPending:N2}";

            // An empty rows array is handled like a missing one: the table becomes null and the
            // grid is cleared.
            if (data.TryGetProperty("rows", out var rw) && rw.ValueKind == JsonValueKind.Array && rw.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rw);
                gpage = 1;
                ApplyGridSearch();
            }
            else
            {
                all = null;
                ApplyGridSearch();
            }
        }

        var filterRow = new Panel { Dock = DockStyle.Fill };
        var filterGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1
        };
        filterGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        filterGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Heading labels take their natural height, the pager gets a fixed 52-pixel row, and the
        // grid fills the space between.
        filterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        filterGrid.Controls.Add(hdrFlow, 0, 0);
        filterGrid.Controls.Add(grid, 0, 1);
        filterGrid.Controls.Add(pager, 0, 2);
        filterRow.Controls.Add(filterGrid);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // Four rows: period toolbar, party and entry filters, search box, and action buttons.
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);

        var row2 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        row2.Controls.Add(new Label { Text = "Party", AutoSize = true, Margin = new Padding(0, 8, 8, 0), Padding = Padding.Empty });
        row2.Controls.Add(party);
        row2.Controls.Add(new Label { Text = "Entry type", AutoSize = true, Margin = new Padding(12, 8, 8, 0), Padding = Padding.Empty });
        row2.Controls.Add(entryType);
        row2.Controls.Add(chkPending);
        top.Controls.Add(row2, 0, 1);

        var row3 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        row3.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        row3.Controls.Add(txtReportSearch);
        top.Controls.Add(row3, 0, 2);

        var row4 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btn.Click += async (_, _) => await LoadAsync();
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink};
        // The export and print buttons work on the grid, which holds only the current page's slice
        // of rows.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "credit-collections.csv");
        var btnXls = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink};
        btnXls.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Credit collections", "credit-collections.xlsx");
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink};
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        row4.Controls.AddRange([btn, btnCsv, btnXls, btnPrint]);
        top.Controls.Add(row4, 0, 3);

        root.Controls.Add(top, 0, 0);
        root.Controls.Add(filterRow, 0, 1);
        Controls.Add(root);

        // A party change reloads at once; the period toolbar only takes effect on the next load.
        party.SelectedIndexChanged += async (_, _) => await LoadAsync();
        entryType.SelectedIndexChanged += async (_, _) =>
        {
            SyncPendingForEntryType();
            await LoadAsync();
        };
        chkPending.CheckedChanged += async (_, _) =>
        {
            if (syncingPending)
            {
                return;
            }

            await LoadAsync();
        };

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        // The first load runs when the form loads, after the theme and width settings above.
        Load += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Reads a decimal property and returns 0 when it is missing. A JSON number is read directly.
    /// Anything else, such as the string "1,234.50", is parsed as invariant text with
    /// NumberStyles.Any, which gives 1234.50. Text that cannot be parsed also gives 0, so a
    /// malformed total shows as 0.00 rather than failing the load.
    /// </summary>
    internal static decimal JsonDecimalFromData(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var p))
        {
            return 0m;
        }

        if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
        {
            return d;
        }

        return decimal.TryParse(p.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
    }
}
