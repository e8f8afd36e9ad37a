/*
 * Lists alert notifications, loaded from `/notifications` into an in-memory DataTable. The grid is
 * paged on the client from that table using the pager's page size. Refresh asks the server to
 * regenerate alerts and reloads. "Mark all as read" sends every unread id in one request, and the
 * leading image column marks a single row. After each successful change the list is reloaded and
 * the view returns to page 1. Export, print and keyboard shortcuts all work on what the grid
 * currently shows.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Scheduled auto-alerts log; mark as read to clear header notification bell.</summary>
public sealed class NotificationsForm : Form
{
    public NotificationsForm(DorreViaApiClient api)
    {
        Text = "Alert Center";
        Width = 1000;
        Height = 600;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // Every loaded row lives here; it stays null until the first successful load, and the
        // closures below share it.
        DataTable? all = null;
        // The current page number, starting at 1, which all closures share with `ReslicePage`.
        var page = 1;
        pager.PageRequested += (_, p) =>
        {
            // Moving between pages only re-slices the table already in memory; no request is made.
            page = p;
            ReslicePage();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            // After a page-size change the view goes back to page 1, since the old page number may
            // exceed the new page count.
            page = 1;
            ReslicePage();
        };
        // Each rebind can regenerate the grid's columns, so friendly headers and the hidden
        // `NotificationId` column are reapplied after every bind.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(grid, "NotificationId", true);
        };

        var refresh = new Button { Text = AppShortcuts.WithShortcut("Refresh alerts", "F5"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var markAll = new Button { Text = "Mark all as read", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var export = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var exportXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var printBtn = PrintIconFactory.CreatePrintPicture(36, 44);
        printBtn.Tag = "Primary";
        new ToolTip().SetToolTip(printBtn, AppShortcuts.PrintToolTip);

        refresh.Click += async (_, _) =>
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // The refresh response is not checked; the list is reloaded either way.
            await api.PostJsonAsync("/notifications/refresh", new { }).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };

        markAll.Click += async (_, _) =>
        {
            // Before the first load, or with an empty list, nothing is sent.
            if (all == null || all.Rows.Count == 0)
                return;
            var ids = new List<long>();
            foreach (DataRow r in all.Rows)
            {
                // Rows without an `IsRead` column count as unread; a value of "1" or "true" in any
                // case, such as a boolean's "True", counts as read.
                var readVal = r.Table.Columns.Contains("IsRead") ? Convert.ToString(r["IsRead"]) : "0";
                var isRead = readVal == "1" || string.Equals(readVal, "true", StringComparison.OrdinalIgnoreCase);
                if (isRead)
                    continue;
                if (!r.Table.Columns.Contains("NotificationId"))
                    continue;
                // Only positive numeric ids are collected; rows without a usable id are skipped
                // instead of failing the whole batch.
                if (!long.TryParse(Convert.ToString(r["NotificationId"]), out var id) || id <= 0)
                    continue;
                ids.Add(id);
            }

            // When every row is already read, no request is sent.
            if (ids.Count == 0)
                return;
            api.SetBearerToken(SessionContext.BearerToken);
            // The batch call sends `notificationIds` as a list, while the single-row handler sends
            // one `notificationId`.
            var resp = await api.PostJsonAsync("/notifications/mark-read", new { notificationIds = ids }).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await LoadAsync().ConfigureAwait(true);
        };

        export.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "alerts.csv");
        exportXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Alerts", "alerts.xlsx");
        printBtn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 4, 0, 10) };
        actions.Controls.Add(refresh);
        actions.Controls.Add(markAll);
        actions.Controls.Add(export);
        actions.Controls.Add(exportXlsx);
        actions.Controls.Add(printBtn);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        layout.Controls.Add(actions, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, actions, pager);

        // The action column shows an edit glyph and is put first; the `Contains` check keeps it
        // from being added twice.
        var markRead = new DataGridViewImageColumn
        {
            Name = "MarkRead",
            HeaderText = "",
            Image = ActionGlyphFactory.CreateEditGlyph(18),
            Width = 36
        };
        if (!grid.Columns.Contains(markRead.Name))
            grid.Columns.Insert(0, markRead);

        grid.CellContentClick += async (_, e) =>
        {
            // Clicks on header cells come with index -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (grid.Columns[e.ColumnIndex].Name != "MarkRead")
                return;
            // Rows that are not bound to a `DataRowView` carry no notification data, so the click
            // is ignored.
            if (grid.Rows[e.RowIndex].DataBoundItem is not DataRowView dv)
                return;
            if (!dv.Row.Table.Columns.Contains("NotificationId"))
                return;
            // A null conversion result becomes "", so `TryParse` just fails and the click does
            // nothing.
            if (!long.TryParse(Convert.ToString(dv.Row["NotificationId"]) ?? "", out var id) || id <= 0)
                return;

            api.SetBearerToken(SessionContext.BearerToken);
            var resp = await api.PostJsonAsync("/notifications/mark-read", new { notificationId = id }).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await LoadAsync().ConfigureAwait(true);
        };

        // F5 goes through `refresh.PerformClick()`, so it takes the same path as the button.
        // Ctrl+P prints, Ctrl+Shift+C exports CSV and Ctrl+Shift+X exports Excel, the same calls
        // the other buttons make.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => refresh.PerformClick() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = () => GridPrintHelper.PrintDataGridView(this, grid, Text) },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.C, Modifiers = Keys.Control | Keys.Shift, Execute = () => GridExportHelper.TryExportCsv(this, grid, "alerts.csv") },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.X, Modifiers = Keys.Control | Keys.Shift, Execute = () => GridExportHelper.TryExportExcel(this, grid, "Alerts", "alerts.xlsx") });

        // On a failed call or a response without "items", the previous table and page stay as they
        // were and no error is shown.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var resp = await api.GetAsync("/notifications");
            if (!resp.Success || resp.Data is not { } data)
                return;
            if (!data.TryGetProperty("items", out var items))
                return;
            all = JsonGridHelper.JsonArrayToDataTable(items);
            // Every successful load, including the reloads after marking as read, returns to page
            // 1.
            page = 1;
            ReslicePage();
        }

        // Takes the slice for `page` at the pager's current size and hands the total page count
        // from `Slice` back to the pager.
        void ReslicePage()
        {
            if (all == null)
                return;
            var ps = pager.PageSize;
            grid.DataSource = ClientPagedTable.Slice(all, page, ps, out var tr, out var tp);
            pager.SetClientPageInfo(page, tp, ps);
        }

        // The first load runs when the form is shown, so the grid starts out empty until the
        // server answers.
        Load += async (_, _) => { await LoadAsync().ConfigureAwait(true); };
    }
}
