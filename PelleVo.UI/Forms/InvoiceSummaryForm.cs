/*
 * Loads and shows a sales summary for a chosen date range in two linked, client-paged grids: sale
 * types on top and parties below. Clicking Load (also fired once on form Load) calls the
 * invoice-summary endpoint and reads a tax flag from the response. It turns the bySaleType and
 * byParty arrays into DataTables and drops the tax columns when the flag is off. PaintSaleTypeGrid
 * shows one page of sale types and selects its first non-Total row. That row feeds
 * ApplyPartyFilter, which builds the party subset that PaintPartyGrid pages. Both page methods
 * also refresh the "This page:" total labels.
 */
using System.Data;
using System.Drawing;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.Models.Api;

namespace PelleVo.UI.Forms;

/// <summary>Sales summary by sale type and by party for a date range.</summary>
public sealed class InvoiceSummaryForm : Form
{
    /// <summary>
    /// Builds every control, wires the events and lays out the form. The fields are given explicit
    /// starting values so that the two update calls below can run before any data has been loaded.
    /// </summary>
    public InvoiceSummaryForm(DorreViaApiClient api)
    {
        Text = "Invoice Summary";
        Width = 900;
        Height = 600;

        from = DatePickerHelper.CreateDatePicker();
        to = DatePickerHelper.CreateDatePicker();

        gridType = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        gridParty = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        pagerType = new GridPaginationBar { Dock = DockStyle.Fill };
        pagerParty = new GridPaginationBar { Dock = DockStyle.Fill };

        dtSale = null;
        dtPartyAll = null;
        dtParty = null;
        pageSale = 1;
        pageParty = 1;
        suppressSaleSelection = false;
        showTax = false;
        // Covers the tax percent and tax sum columns together. The sale grid hides all six when
        // tax is off, and StripTaxColumnsIfDisabled removes the same six from both loaded tables.
        taxColumns = new[] { "CgstPercent", "SgstPercent", "IgstPercent", "CgstSum", "SgstSum", "IgstSum" };

        var pagePrefixS = new Label
        {
            Text = "This page:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            ForeColor = Color.DimGray,
            Margin = new Padding(14, 8, 8, 0)
        };
        lblSaleTotCount = NewTotalSummaryLabel();
        lblSaleTotTaxable = NewTotalSummaryLabel();
        lblSaleTotBill = NewTotalSummaryLabel();
        lblSaleTotCgst = NewTotalSummaryLabel();
        lblSaleTotSgst = NewTotalSummaryLabel();
        lblSaleTotIgst = NewTotalSummaryLabel();
        var pagePrefixP = new Label
        {
            Text = "This page:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            ForeColor = Color.DimGray,
            Margin = new Padding(14, 8, 8, 0)
        };
        lblPartyTotCount = NewTotalSummaryLabel();
        lblPartyTotTaxable = NewTotalSummaryLabel();
        lblPartyTotBill = NewTotalSummaryLabel();
        lblPartyTotCgst = NewTotalSummaryLabel();
        lblPartyTotSgst = NewTotalSummaryLabel();
        lblPartyTotIgst = NewTotalSummaryLabel();
        // Each pager shows a "This page:" caption followed by six total labels, which
        // PaintSaleTypeGrid and PaintPartyGrid refresh after every slice.
        pagerType.AppendAfterLast(pagePrefixS, lblSaleTotCount, lblSaleTotTaxable, lblSaleTotBill,
            lblSaleTotCgst, lblSaleTotSgst, lblSaleTotIgst);
        pagerParty.AppendAfterLast(pagePrefixP, lblPartyTotCount, lblPartyTotTaxable, lblPartyTotBill,
            lblPartyTotCgst, lblPartyTotSgst, lblPartyTotIgst);

        // Sets every label to its zero text and hides the tax labels, since showTax is still false
        // at this point.
        UpdateSaleTotalsFromTable(null);
        UpdatePartyTotalsFromTable(null);

        // A requested page only changes the page number. A new page size starts again at page 1 so
        // the old page number can't run past the new page count.
        pagerType.PageRequested += (_, p) => { pageSale = p; PaintSaleTypeGrid(); };
        pagerParty.PageRequested += (_, p) => { pageParty = p; PaintPartyGrid(); };
        pagerType.PageSizeChanged += (_, _) => { pageSale = 1; PaintSaleTypeGrid(); };
        pagerParty.PageSizeChanged += (_, _) => { pageParty = 1; PaintPartyGrid(); };

        gridType.SelectionChanged += (_, _) =>
        {
            // Set only while PaintSaleTypeGrid rebinds the grid, so that the selection changes
            // caused by binding don't filter the party grid against a half-built row set.
            if (suppressSaleSelection)
                return;
            if (gridType.CurrentRow == null || gridType.CurrentRow.IsNewRow)
                return;
            // Total rows carry no sale type of their own to filter by, so choosing one leaves the
            // party grid as it was.
            if (string.Equals(GetStr(gridType.CurrentRow, "SaleType"), "Total", StringComparison.OrdinalIgnoreCase))
                return;
            ApplyPartyFilter(gridType.CurrentRow);
        };
        // CellClick re-applies the filter even when the clicked row is already selected and
        // SelectionChanged doesn't fire.
        gridType.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0)
                return;
            var row = gridType.Rows[e.RowIndex];
            if (string.Equals(GetStr(row, "SaleType"), "Total", StringComparison.OrdinalIgnoreCase))
                return;
            ApplyPartyFilter(row);
        };

        gridType.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(gridType);
            // When tax is off these columns have usually been stripped from the table already, so
            // each one is checked with Contains before it is hidden.
            if (!showTax)
            {
                foreach (var col in taxColumns)
                {
                    if (gridType.Columns.Contains(col))
                        gridType.Columns[col]!.Visible = false;
                }
            }
            MarkTotalRows(gridType, "SaleType");
        };
        gridParty.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(gridParty);
            // The party grid always hides the percent columns, even when tax is shown, because
            // they are used only to match parties to the selected sale-type row.
            foreach (var col in new[] { "CgstPercent", "SgstPercent", "IgstPercent" })
            {
                if (gridParty.Columns.Contains(col))
                    gridParty.Columns[col]!.Visible = false;
            }
            if (!showTax)
            {
                foreach (var col in new[] { "CgstSum", "SgstSum", "IgstSum" })
                {
                    if (gridParty.Columns.Contains(col))
                        gridParty.Columns[col]!.Visible = false;
                }
            }
            MarkTotalRows(gridParty, "PartyName");
        };

        var tlSale = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(4) };
        tlSale.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        tlSale.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlSale.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lblSaleSection = new Label { Text = "By sale type / tax %", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        tlSale.Controls.Add(lblSaleSection, 0, 0);
        tlSale.Controls.Add(gridType, 0, 1);
        tlSale.Controls.Add(pagerType, 0, 2);

        var tlParty = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(4) };
        tlParty.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        tlParty.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlParty.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlParty.Controls.Add(new Label { Text = "By party", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 0, 0);
        tlParty.Controls.Add(gridParty, 0, 1);
        tlParty.Controls.Add(pagerParty, 0, 2);

        // Panel minimum sizes start small here. EnsureSplitLayout raises them once the container
        // has a real height.
        split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 25,
            Panel2MinSize = 25
        };
        split.Panel1.Controls.Add(tlSale);
        split.Panel2.Controls.Add(tlParty);
        // False until EnsureSplitLayout first succeeds. Until then it computes an initial
        // position, and afterwards it only clamps the position the user has left.
        splitApplied = false;

        split.SizeChanged += (_, _) => EnsureSplitLayout();
        Shown += (_, _) => EnsureSplitLayout();

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 56,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 4, 0, 6)
        };
        bar.Controls.Add(new Label
        {
            Text = "From",
            AutoSize = false,
            Width = 48,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft
        });
        bar.Controls.Add(from);
        bar.Controls.Add(new Label
        {
            Text = "To",
            AutoSize = false,
            Width = 36,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft
        });
        bar.Controls.Add(to);
        var btn = new Button { Text = "Load" };
        btn.Click += async (_, _) =>
        {
            FormBusy.Enter(this, "Loading…", true);
            try
            {
                // The bearer token is read again on every load so that the request uses the
                // current session token.
                api.SetBearerToken(SessionContext.BearerToken);
                var q = new Dictionary<string, string>
                {
                    ["from"] = DatePickerHelper.ToApiDate(from),
                    ["to"] = DatePickerHelper.ToApiDate(to)
                };
                var r = await api.GetAsync("/sales/invoice-summary", query: q).ConfigureAwait(true);
                // A failed call or a response with no data shows the server message and leaves the
                // grids and pages as they were.
                if (!r.Success || r.Data is not { } d)
                {
                    FormBusy.Exit(this);
                    MessageBox.Show(r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Tax is shown unless the response turns it off. Without showTax or enableGst, or
                // when showTax has an unexpected kind such as null, the result stays true.
                showTax = true;
                if (d.TryGetProperty("showTax", out var stEl))
                {
                    // Examples: true, 1 and "yes" give true, while false, 0, "FALSE" and "0" give
                    // false. A non-integer number such as 1.5 fails TryGetInt32 and gives false.
                    showTax = stEl.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => stEl.TryGetInt32(out var n) && n != 0,
                        JsonValueKind.String => !string.Equals(stEl.GetString(), "false", StringComparison.OrdinalIgnoreCase) && stEl.GetString() != "0",
                        _ => true
                    };
                }
                else if (d.TryGetProperty("enableGst", out var gstEl))
                {
                    // Only a JSON false, the integer 0 or the string "false"/"0" turn tax off. A
                    // null or a missing value keeps it on.
                    showTax = gstEl.ValueKind != JsonValueKind.False
                              && !(gstEl.ValueKind == JsonValueKind.Number && gstEl.TryGetInt32(out var gn) && gn == 0)
                              && !(gstEl.ValueKind == JsonValueKind.String && (string.Equals(gstEl.GetString(), "false", StringComparison.OrdinalIgnoreCase) || gstEl.GetString() == "0"));
                }

                lblSaleSection.Text = showTax ? "By sale type / tax %" : "By sale type";

                // A missing or non-array property leaves that table null, and the matching paint
                // method then clears its grid and shows zero totals.
                if (d.TryGetProperty("bySaleType", out var e1) && e1.ValueKind == JsonValueKind.Array)
                    dtSale = JsonGridHelper.JsonArrayToDataTable(e1);
                else
                    dtSale = null;
                if (d.TryGetProperty("byParty", out var e2) && e2.ValueKind == JsonValueKind.Array)
                    dtPartyAll = JsonGridHelper.JsonArrayToDataTable(e2);
                else
                    dtPartyAll = null;
                // Stripping must follow the showTax decision made above, because it does nothing
                // while showTax is true.
                StripTaxColumnsIfDisabled(dtSale);
                StripTaxColumnsIfDisabled(dtPartyAll);

                // dtParty is rebuilt by ApplyPartyFilter, which PaintSaleTypeGrid calls once the
                // first page of sale types is bound.
                dtParty = null;
                pageSale = 1;
                pageParty = 1;
                PaintSaleTypeGrid();
            }
            finally
            {
                FormBusy.Exit(this);
            }
        };
        bar.Controls.Add(btn);

        // The fill-docked split is added before the top-docked bar so that the bar takes the top
        // edge and the split fills what remains.
        Controls.Add(split);
        Controls.Add(bar);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, Padding.Empty, bar, pagerType, pagerParty);
        Load += (_, _) =>
        {
            // BeginInvoke defers the first layout pass until the handle exists and the form has a
            // height. PerformClick then runs the initial load with the date pickers' starting
            // values.
            BeginInvoke(new Action(EnsureSplitLayout));
            btn.PerformClick();
        };
    }

    /// <summary>
    /// Set on each load and read by column hiding, column stripping, metric column choice, label
    /// visibility and party filtering.
    /// </summary>
    private bool showTax;
    private readonly string[] taxColumns;
    private int pageParty;
    /// <summary>
    /// The full, unfiltered party table from the last load. dtParty holds the subset that matches
    /// the selected sale-type row.
    /// </summary>
    private DataTable? dtPartyAll;

    /// <summary>
    /// Removes the six tax columns from the table in place. It is a no-op for a null table or while
    /// tax is shown.
    /// </summary>
    private void StripTaxColumnsIfDisabled(DataTable? table)
    {
        if (table == null || showTax)
            return;
        foreach (var col in taxColumns)
        {
            if (table.Columns.Contains(col))
                table.Columns.Remove(col);
        }
    }

    /// <summary>
    /// Only resets paging and repaints. The filtering itself is done by whatever set dtParty
    /// beforehand.
    /// </summary>
    private void ClearPartyGridFilter()
    {
        pageParty = 1;
        PaintPartyGrid();
    }

    /// <summary>
    /// Filters the loaded party rows to those matching the given sale-type row. A null or new row
    /// shows every party as a copy of dtPartyAll. A Total row returns without changing dtParty or
    /// the page.
    /// </summary>
    private void ApplyPartyFilter(DataGridViewRow? saleTypeRow)
    {
        if (dtPartyAll == null)
        {
            dtParty = null;
            ClearPartyGridFilter();
            return;
        }

        if (saleTypeRow == null || saleTypeRow.IsNewRow)
        {
            dtParty = dtPartyAll.Copy();
            ClearPartyGridFilter();
            return;
        }

        var st = GetStr(saleTypeRow, "SaleType");
        if (string.Equals(st, "Total", StringComparison.OrdinalIgnoreCase))
            return;

        // With tax off, no percents are read and rows are matched by sale type alone.
        var cg = showTax ? GetVal(saleTypeRow, "CgstPercent") : 0m;
        var sg = showTax ? GetVal(saleTypeRow, "SgstPercent") : 0m;
        var ig = showTax ? GetVal(saleTypeRow, "IgstPercent") : 0m;

        var filtered = dtPartyAll.Clone();
        foreach (DataRow r in dtPartyAll.Rows)
        {
            // Sale types are compared trimmed and case-insensitively, so " Retail " on a party row
            // matches "retail".
            if (!string.Equals(Convert.ToString(r["SaleType"], System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "",
                st, StringComparison.OrdinalIgnoreCase))
                continue;
            if (showTax)
            {
                // A missing, null or unparsable percent counts as 0, so a party row without
                // percents still matches a sale-type row whose percents are also 0.
                var rc = r.Table.Columns.Contains("CgstPercent") && r["CgstPercent"] != DBNull.Value
                    && decimal.TryParse(Convert.ToString(r["CgstPercent"], System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p1) ? p1 : 0m;
                var rs = r.Table.Columns.Contains("SgstPercent") && r["SgstPercent"] != DBNull.Value
                    && decimal.TryParse(Convert.ToString(r["SgstPercent"], System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p2) ? p2 : 0m;
                var ri = r.Table.Columns.Contains("IgstPercent") && r["IgstPercent"] != DBNull.Value
                    && decimal.TryParse(Convert.ToString(r["IgstPercent"], System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p3) ? p3 : 0m;
                // A party row is kept only when all three percents match. CGST 9 and SGST 9 with
                // IGST 0 won't match a sale-type row with IGST 18.
                if (!SameTaxPct(rc, cg) || !SameTaxPct(rs, sg) || !SameTaxPct(ri, ig))
                    continue;
            }
            // ImportRow copies the row into the clone, so later changes to the filtered table
            // don't touch dtPartyAll.
            filtered.ImportRow(r);
        }

        dtParty = filtered;
        ClearPartyGridFilter();
    }

    /// <summary>
    /// Shows the current page of sale types, updates their totals and then drives the party grid
    /// from the first data row. With no data it clears the grid and resets the totals to zero.
    /// </summary>
    private void PaintSaleTypeGrid()
    {
        if (dtSale == null)
        {
            gridType.DataSource = null;
            UpdateSaleTotalsFromTable(null);
            return;
        }

        var st = pagerType.PageSize;
        suppressSaleSelection = true;
        try
        {
            // Slice returns this page's rows and reports the total row count that the pager needs.
            var sortedSale = ClientPagedTable.Slice(dtSale, pageSale, st, out _, out var tot);
            // Totals are taken from a copy made before AppendTotalsRow adds its row to the slice,
            // so that row isn't counted twice in the labels.
            UpdateSaleTotalsFromTable(sortedSale.Copy());
            ReportDataFilterHelper.AppendTotalsRow(sortedSale, sortedSale, "SaleType", SaleMetricColumns(), null);
            gridType.DataSource = sortedSale;
            pagerType.SetClientPageInfo(pageSale, tot, st);
        }
        finally
        {
            suppressSaleSelection = false;
        }

        // Picks the first bound row that isn't a Total row. If there is none,
        // ApplyPartyFilter(null) shows every party.
        DataGridViewRow? firstData = null;
        foreach (DataGridViewRow row in gridType.Rows)
        {
            if (row.IsNewRow)
                continue;
            if (string.Equals(GetStr(row, "SaleType"), "Total", StringComparison.OrdinalIgnoreCase))
                continue;
            firstData = row;
            break;
        }

        if (firstData != null)
        {
            gridType.ClearSelection();
            firstData.Selected = true;
            if (gridType.Columns.Count > 0)
                gridType.CurrentCell = firstData.Cells[0];
            ApplyPartyFilter(firstData);
        }
        else
            ApplyPartyFilter(null);
    }

    /// <summary>
    /// Pages dtParty the same way that PaintSaleTypeGrid pages sale types. It has no selection
    /// step, because nothing depends on the party grid's selection.
    /// </summary>
    private void PaintPartyGrid()
    {
        if (dtParty == null)
        {
            gridParty.DataSource = null;
            UpdatePartyTotalsFromTable(null);
            return;
        }

        var st = pagerParty.PageSize;
        var sortedParty = ClientPagedTable.Slice(dtParty, pageParty, st, out _, out var tot);
        UpdatePartyTotalsFromTable(sortedParty.Copy());
        ReportDataFilterHelper.AppendTotalsRow(sortedParty, sortedParty, "PartyName", PartyMetricColumns(), null);
        gridParty.DataSource = sortedParty;
        pagerParty.SetClientPageInfo(pageParty, tot, st);
    }

    /// <summary>
    /// The party table uses a Total column for the bill amount, whereas the sale table uses
    /// GrandTotalSum.
    /// </summary>
    private string[] SaleMetricColumns()
    {
        if (showTax)
            return new[] { "InvoiceCount", "TaxableAmount", "GrandTotalSum", "CgstSum", "SgstSum", "IgstSum" };
        return new[] { "InvoiceCount", "TaxableAmount", "GrandTotalSum" };
    }

    private string[] PartyMetricColumns()
    {
        if (showTax)
            return new[] { "InvoiceCount", "TaxableAmount", "Total", "CgstSum", "SgstSum", "IgstSum" };
        return new[] { "InvoiceCount", "TaxableAmount", "Total" };
    }

    /// <summary>
    /// Called from both total updates, so the tax labels appear or disappear after every load
    /// together with the tax columns.
    /// </summary>
    private void ApplyTaxColumnVisibility()
    {
        lblSaleTotCgst.Visible = showTax;
        lblSaleTotSgst.Visible = showTax;
        lblSaleTotIgst.Visible = showTax;
        lblPartyTotCgst.Visible = showTax;
        lblPartyTotSgst.Visible = showTax;
        lblPartyTotIgst.Visible = showTax;
    }

    private void UpdateSaleTotalsFromTable(DataTable? page)
    {
        ApplyTaxColumnVisibility();
        if (page == null || page.Rows.Count == 0)
        {
            lblSaleTotCount.Text = "Invoices: 0";
            lblSaleTotTaxable.Text = "Taxable: ₹ 0.00";
            lblSaleTotBill.Text = "Bill amount: ₹ 0.00";
            lblSaleTotCgst.Text = "CGST: ₹ 0.00";
            lblSaleTotSgst.Text = "SGST: ₹ 0.00";
            lblSaleTotIgst.Text = "IGST: ₹ 0.00";
            return;
        }

        lblSaleTotCount.Text = $"Invoices: {DataTableSumDecimal(page, "InvoiceCount"):N0}";
        lblSaleTotTaxable.Text = $"Taxable: ₹ {DataTableSumDecimal(page, "TaxableAmount"):N2}";
        lblSaleTotBill.Text = $"Bill amount: ₹ {DataTableSumDecimal(page, "GrandTotalSum"):N2}";
        // With tax off the tax labels keep their earlier text but are hidden by
        // ApplyTaxColumnVisibility.
        if (showTax)
        {
            lblSaleTotCgst.Text = $"CGST: ₹ {DataTableSumDecimal(page, "CgstSum"):N2}";
            lblSaleTotSgst.Text = $"SGST: ₹ {DataTableSumDecimal(page, "SgstSum"):N2}";
            lblSaleTotIgst.Text = $"IGST: ₹ {DataTableSumDecimal(page, "IgstSum"):N2}";
        }
    }

    private void UpdatePartyTotalsFromTable(DataTable? page)
    {
        ApplyTaxColumnVisibility();
        if (page == null || page.Rows.Count == 0)
        {
            lblPartyTotCount.Text = "Invoices: 0";
            lblPartyTotTaxable.Text = "Taxable: ₹ 0.00";
            lblPartyTotBill.Text = "Bill amount: ₹ 0.00";
            lblPartyTotCgst.Text = "CGST: ₹ 0.00";
            lblPartyTotSgst.Text = "SGST: ₹ 0.00";
            lblPartyTotIgst.Text = "IGST: ₹ 0.00";
            return;
        }

        lblPartyTotCount.Text = $"Invoices: {DataTableSumDecimal(page, "InvoiceCount"):N0}";
        lblPartyTotTaxable.Text = $"Taxable: ₹ {DataTableSumDecimal(page, "TaxableAmount"):N2}";
        // Bill amount here is the sum of the party table's Total column.
        lblPartyTotBill.Text = $"Bill amount: ₹ {DataTableSumDecimal(page, "Total"):N2}";
        if (showTax)
        {
            lblPartyTotCgst.Text = $"CGST: ₹ {DataTableSumDecimal(page, "CgstSum"):N2}";
            lblPartyTotSgst.Text = $"SGST: ₹ {DataTableSumDecimal(page, "SgstSum"):N2}";
            lblPartyTotIgst.Text = $"IGST: ₹ {DataTableSumDecimal(page, "IgstSum"):N2}";
        }
    }

    /// <summary>
    /// This keeps both panes usable. The first time it sets the splitter to about 32% of the
    /// height plus the sale-type pager, whose totals would otherwise leave the grid no room for a
    /// row, and after that it only clamps the current position. It can run from SizeChanged,
    /// Shown and Load, so any of them may be first.
    /// </summary>
    private void EnsureSplitLayout()
    {
        // SizeChanged can fire before the handle exists or after disposal, and setting
        // SplitterDistance then would be pointless.
        if (split.IsDisposed || !split.IsHandleCreated)
            return;
        try
        {
            var height = split.ClientSize.Height;
            if (height < 80)
                return;
            var splitterWidth = Math.Max(1, split.SplitterWidth);
            var topMin = 100;
            var bottomMin = 160;
            // Small heights shrink both minimums. With height 250 and a 4 px splitter, 268 is not
            // reached, so topMin becomes 83 and bottomMin becomes 159, leaving a range of 83 to
            // 87.
            if (height < topMin + bottomMin + splitterWidth + 4)
            {
                topMin = Math.Max(40, height / 3);
                bottomMin = Math.Max(40, height - topMin - splitterWidth - 4);
            }

            var maxDistance = height - bottomMin - splitterWidth;
            if (maxDistance < topMin)
                return;

            // Example: height 500 and a 94 px pager give 254 on the first pass, clamped to
            // [100, 336] with a 4 px splitter.
            var distance = splitApplied
                ? Math.Clamp(split.SplitterDistance, topMin, maxDistance)
                : Math.Clamp(Math.Max(topMin, (int)(height * 0.32) + pagerType.Height), topMin, maxDistance);
            if (split.SplitterDistance != distance)
                split.SplitterDistance = distance;
            if (split.Panel1MinSize != topMin)
                split.Panel1MinSize = topMin;
            if (split.Panel2MinSize != bottomMin)
                split.Panel2MinSize = bottomMin;

            // Recomputes the range from the minimum sizes the control now holds and clamps once
            // more, so the final distance fits those actual values.
            maxDistance = height - split.Panel2MinSize - splitterWidth;
            topMin = split.Panel1MinSize;
            if (maxDistance >= topMin)
            {
                var clamped = Math.Clamp(split.SplitterDistance, topMin, maxDistance);
                if (split.SplitterDistance != clamped)
                    split.SplitterDistance = clamped;
            }
            splitApplied = true;
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>
    /// Sums a column that may hold numbers or formatted text. A null table or a missing column
    /// gives 0, and null or unparsable cells are skipped. Under an en-US culture, cells "1,250.50"
    /// and "99" sum to 1349.50.
    /// </summary>
    internal static decimal DataTableSumDecimal(DataTable? table, string name)
    {
        if (table == null || !table.Columns.Contains(name))
            return 0m;
        decimal s = 0;
        foreach (DataRow row in table.Rows)
        {
            if (row.IsNull(name)) continue;
            // NumberStyles.Any also accepts currency symbols and thousands separators in cell
            // text. The current culture is tried first, as the cells are written with it
            // (NumberDisplayHelper.FormatDecimal).
            if (decimal.TryParse(Convert.ToString(row[name]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var d)
                || decimal.TryParse(Convert.ToString(row[name], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                s += d;
        }
        return s;
    }

    /// <summary>Marks API total rows (SaleType or PartyName = Total) with bold + highlight.</summary>
    internal static void MarkTotalRows(DataGridView grid, string labelColumn)
    {
        // Grids without the label column, such as an empty bind, are left unstyled.
        if (!grid.Columns.Contains(labelColumn))
            return;
        var highlight = Color.FromArgb(245, 245, 245);
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow)
                continue;
            var cellVal = Convert.ToString(row.Cells[labelColumn].Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (!string.Equals(cellVal, "Total", StringComparison.OrdinalIgnoreCase))
                continue;
            // Each Total row gets its own bold Font built from the grid's font.
            row.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            row.DefaultCellStyle.BackColor = highlight;
        }
    }

    /// <summary>
    /// Reads a cell as a decimal using the invariant culture. A missing column, a null cell or
    /// unparsable text gives 0, so "12.5" becomes 12.5 and "n/a" becomes 0. The row must belong to
    /// a grid.
    /// </summary>
    internal static decimal GetVal(DataGridViewRow row, string col)
    {
        if (!row.DataGridView!.Columns.Contains(col))
            return 0;
        var v = row.Cells[col].Value;
        if (v == null || v == DBNull.Value)
            return 0;
        return decimal.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d
            : 0;
    }

    /// <summary>
    /// Returns the trimmed cell text, or "" when the column is missing or the value is null. The
    /// row must belong to a grid.
    /// </summary>
    internal static string GetStr(DataGridViewRow row, string col)
    {
        if (!row.DataGridView!.Columns.Contains(col))
            return "";
        return Convert.ToString(row.Cells[col].Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Treats percents as equal within half a hundredth: 9 and 9.004 match, while 9 and 9.005
    /// don't.
    /// </summary>
    internal static bool SameTaxPct(decimal a, decimal b) =>
        Math.Abs(a - b) < 0.005m;

    /// <summary>
    /// The right margin of 14 spaces the labels out along the pager.
    /// </summary>
    internal static Label NewTotalSummaryLabel() =>
        new()
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(0, 8, 14, 0)
        };

    private readonly DataGridView gridType;
    private readonly DataGridView gridParty;
    private readonly GridPaginationBar pagerType;
    private readonly GridPaginationBar pagerParty;
    private readonly SplitContainer split;
    private bool splitApplied;
    private readonly PasteableDateField from;
    private readonly PasteableDateField to;
    private readonly Label lblSaleTotCount;
    private readonly Label lblSaleTotTaxable;
    private readonly Label lblSaleTotBill;
    private readonly Label lblSaleTotCgst;
    private readonly Label lblSaleTotSgst;
    private readonly Label lblSaleTotIgst;
    private readonly Label lblPartyTotCount;
    private readonly Label lblPartyTotTaxable;
    private readonly Label lblPartyTotBill;
    private readonly Label lblPartyTotCgst;
    private readonly Label lblPartyTotSgst;
    private readonly Label lblPartyTotIgst;
    private readonly Label lblSaleSection;
    /// <summary>
    /// One-based page numbers, reset to 1 on each load and whenever the page size changes.
    /// </summary>
    private int pageSale;
    private DataTable? dtSale;
    private DataTable? dtParty;
    private bool suppressSaleSelection;
}
