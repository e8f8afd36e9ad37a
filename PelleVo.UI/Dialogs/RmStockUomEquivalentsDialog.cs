/*
 * Shows one raw-material quantity restated in other units as a read-only two-column table. The
 * caller passes the item line, the quantity with its unit and the already formatted unit/value
 * pairs. ShowForQuantity builds the modal form, shows it and disposes it when it closes.
 */
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>Read-only list of one raw-material quantity expressed in each related unit.</summary>
public sealed class RmStockUomEquivalentsDialog : Form
{
    private RmStockUomEquivalentsDialog(string itemLine, string qtyUom, IReadOnlyList<(string Uom, string Value)> rows)
    {
        Text = "Unit equivalents";
        Width = 440;
        Height = 380;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        grid.Columns.Add("Uom", "UoM");
        grid.Columns.Add("Qty", "Quantity");
        grid.Columns["Qty"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // Values are added exactly as given, so formatting and rounding belong to the caller; an
        // empty list shows a grid with no rows.
        foreach (var (uom, value) in rows)
            grid.Rows.Add(uom, value);

        var head = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 6, 10, 0), Text = itemLine + Environment.NewLine + qtyUom + " equals:" };
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK };
        // The grid is added first so that, docked last, it fills the space left by the top label
        // and the footer.
        Controls.Add(grid);
        Controls.Add(head);
        // The single Close button fills both footer roles and is both accept and cancel button, so
        // Enter and Escape each close the dialog with OK.
        Controls.Add(DialogChromeHelper.BuildStandardFooter(close, close));
        AcceptButton = close;
        CancelButton = close;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }

    public static void ShowForQuantity(IWin32Window owner, string itemLine, string qtyUom, IReadOnlyList<(string Uom, string Value)> rows)
    {
        using var dlg = new RmStockUomEquivalentsDialog(itemLine, qtyUom, rows);
        dlg.ShowDialog(owner);
    }
}
