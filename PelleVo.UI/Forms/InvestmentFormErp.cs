/*
 * Fetches the investment list from the API and shows it in a read-only grid that is paged on the
 * client. The whole result is kept as one DataTable in the captured local `all`, and ApplySlice
 * cuts the current page from it whenever the page, the page size or the data changes. The reload
 * and clear buttons and the F5 and Ctrl+Shift+L shortcuts all re-fetch, and a successful fetch
 * returns to page 1. The print button and Ctrl+P print the grid. The first fetch runs when the
 * form's Load event fires.
 */
using System.Data;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class InvestmentFormErp : Form
{
    public InvestmentFormErp(DorreViaApiClient api)
    {
        Text = "Investment Management";
        Width = 900; Height = 600;

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        DataTable? all = null;
        var page = 1;
        pager.PageRequested += (_, p) => { page = p; ApplySlice(); };
        // A new page size changes the page count, so the view goes back to page 1 instead of
        // keeping a page number that may no longer exist.
        pager.PageSizeChanged += (_, _) => { page = 1; ApplySlice(); };
        // Each slice rebinds the DataSource, so friendly headers and the hidden InvestmentId
        // column are reapplied after every bind.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(grid, "InvestmentId");
        };

        void ApplySlice()
        {
            // Page events can arrive before the first successful load, and then there is nothing
            // to slice.
            if (all is null) return;
            var ps = pager.PageSize;
            // Slice returns the rows of the requested page and reports the total page count, which
            // goes to the pager with the page and size.
            var slice = ClientPagedTable.Slice(all, page, ps, out _, out var tp);
            grid.DataSource = slice;
            pager.SetClientPageInfo(page, tp, ps);
        }

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 40, Padding = new Padding(8, 4, 8, 4), WrapContents = false };
        var btnReload = new Button { Text = AppShortcuts.ReloadLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnClear = new Button { Text = AppShortcuts.ClearLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = PrintIconFactory.CreatePrintPicture(36, 44);
        btnPrint.Tag = "Primary";
        new ToolTip().SetToolTip(btnPrint, AppShortcuts.PrintToolTip);
        btnReload.Click += async (_, _) => await LoadAsync();
        btnClear.Click += async (_, _) => { page = 1; await LoadAsync(); };
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        tools.Controls.Add(btnReload);
        tools.Controls.Add(btnClear);
        tools.Controls.Add(btnPrint);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(tools, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, tools, pager);

        // These handlers discard the task, so each fetch they start runs without being awaited.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => _ = LoadAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = () => GridPrintHelper.PrintDataGridView(this, grid, Text) },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.L, Modifiers = Keys.Control | Keys.Shift, Execute = () => _ = ReloadLatestAsync() });

        async Task LoadAsync()
        {
            // The token is read from the session on every call, so each fetch uses the current
            // token.
            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.GetAsync("/finance/investments");
            // When the call fails or the response has no items property, the grid and the paging
            // state stay as they were.
            if (res.Success && res.Data?.TryGetProperty("items", out var items) == true)
            { all = JsonGridHelper.JsonArrayToDataTable(items); page = 1; ApplySlice(); }
        }
        async Task ReloadLatestAsync() { page = 1; await LoadAsync(); }
        Load += async (_, _) => await LoadAsync();
    }
}
