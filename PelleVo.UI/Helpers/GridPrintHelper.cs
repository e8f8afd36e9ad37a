/*
 * Prints grid data and plain text through a print preview dialog. PrintDataGridView copies the
 * grid's visible export columns into a string-only table keyed by header text and passes it to
 * PrintDataTable. PrintDataTable draws a bordered table that continues over as many pages as
 * needed. Each routine keeps its position in variables captured by its BeginPrint and PrintPage
 * handlers. BeginPrint resets them, so every print run, including one started from the preview,
 * begins at the first row or line.
 */
using System.Data;
using System.Drawing.Printing;
using System.Text;

namespace PelleVo.UI.Helpers;

public static class GridPrintHelper
{
    public static void PrintDataGridView(Form parent, DataGridView grid, string title)
    {
        var dt = DataGridViewPresentationHelper.TryGetDataTable(grid);
        if (dt == null || dt.Rows.Count == 0)
        {
            MessageBox.Show(parent, "Nothing to print.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var cols = DataGridViewPresentationHelper.VisibleExportColumns(grid);
        if (cols.Count == 0)
        {
            MessageBox.Show(parent, "No visible columns to print.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Header texts become the column names, so they need to be distinct among the visible
        // columns.
        var printable = new DataTable();
        foreach (var c in cols)
            printable.Columns.Add(c.HeaderText, typeof(string));

        foreach (DataRow row in dt.Rows)
        {
            var r = printable.NewRow();
            foreach (var c in cols)
            {
                var key = DataGridViewPresentationHelper.ColumnKey(c);
                // Cells whose column key is not in the source table print as empty text.
                r[c.HeaderText] = dt.Columns.Contains(key) ? row[key]?.ToString() ?? "" : "";
            }
            printable.Rows.Add(r);
        }

        PrintDataTable(parent, printable, title);
    }

    public static void PrintDataTable(Form parent, DataTable dt, string title)
    {
        if (dt.Rows.Count == 0)
        {
            MessageBox.Show(parent, "Nothing to print.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The fonts are disposed when the method returns, which is after the modal preview closes,
        // so they stay valid for every PrintPage call made from the preview.
        using var font = new Font("Segoe UI", 9f);
        using var fontBold = new Font(font, FontStyle.Bold);

        var printDoc = new PrintDocument();
        var colCount = dt.Columns.Count;
        var dataRows = dt.Rows.Count;
        var rowIndex = 0;
        float[]? colW = null;
        float headerLineH = 0;
        float dataLineH = 0;

        printDoc.BeginPrint += (_, _) =>
        {
            rowIndex = 0;
            colW = null;
        };

        printDoc.PrintPage += (_, e) =>
        {
            var g = e.Graphics;
            if (g == null) return;

            float left = e.MarginBounds.Left;
            float top = e.MarginBounds.Top;
            float width = e.MarginBounds.Width;
            float bottom = e.MarginBounds.Bottom;

            var y = top + 4f;
            g.DrawString(title, fontBold, Brushes.Black, left, y);
            y += fontBold.GetHeight(g) + 10f;

            // Column widths are measured once per print run, on the first page, and reused for
            // later pages. Each width is the larger of the bold header and the widest cell, plus
            // 12 points of padding.
            if (colW == null)
            {
                colW = new float[colCount];
                headerLineH = fontBold.GetHeight(g) + 8f;
                dataLineH = font.GetHeight(g) + 6f;

                for (var c = 0; c < colCount; c++)
                {
                    var w = g.MeasureString(dt.Columns[c].ColumnName, fontBold).Width + 12f;
                    for (var r = 0; r < dataRows; r++)
                    {
                        var valW = g.MeasureString(dt.Rows[r][c]?.ToString() ?? "", font).Width + 12f;
                        w = Math.Max(w, valW);
                    }
                    colW[c] = w;
                }

                var total = colW.Sum();
                // Widths that overflow the margin are all scaled by one factor. For example,
                // widths of 300 and 500 against a 650-wide margin give a factor of 0.8125, making
                // them 243.75 and 406.25. Tables that fit keep their natural widths.
                if (total > width && total > 0.01f)
                {
                    var factor = width / total;
                    for (var i = 0; i < colCount; i++)
                        colW[i] *= factor;
                }
            }

            // The title and the header row are redrawn at the top of every page.
            var x = left;
            for (var c = 0; c < colCount; c++)
            {
                g.DrawRectangle(Pens.Black, x, y, colW[c], headerLineH);
                g.DrawString(dt.Columns[c].ColumnName, fontBold, Brushes.Black,
                    new RectangleF(x + 2f, y + 2f, colW[c] - 4f, headerLineH));
                x += colW[c];
            }
            y += headerLineH;

            // A row is drawn only if it fits wholly above the bottom margin; otherwise it starts
            // the next page, and HasMorePages stays true while rows remain.
            while (rowIndex < dataRows && y + dataLineH <= bottom)
            {
                x = left;
                for (var c = 0; c < colCount; c++)
                {
                    g.DrawRectangle(Pens.Black, x, y, colW[c], dataLineH);
                    var val = dt.Rows[rowIndex][c]?.ToString() ?? "";
                    g.DrawString(val, font, Brushes.Black,
                        new RectangleF(x + 2f, y + 2f, colW[c] - 4f, dataLineH));
                    x += colW[c];
                }
                y += dataLineH;
                rowIndex++;
            }

            e.HasMorePages = rowIndex < dataRows;
        };

        using var preview = new PrintPreviewDialog
        {
            Document = printDoc,
            Width = 900,
            Height = 700
        };
        preview.ShowDialog(parent);
    }

    public static void PrintPlainText(Form parent, string title, string body)
    {
        var doc = new StringBuilder();
        doc.AppendLine(title);
        doc.AppendLine(new string('-', 60));
        doc.AppendLine(body);

        var printDoc = new PrintDocument();
        // Splitting on '\n' leaves a '\r' at the end of CRLF lines, and TrimEnd strips it before
        // drawing.
        var lines = doc.ToString().Split('\n');
        var idx = 0;

        printDoc.PrintPage += (_, e) =>
        {
            var g = e.Graphics;
            if (g == null) return;
            using var font = new Font("Consolas", 8f);
            float y = e.MarginBounds.Top;
            float lh = font.GetHeight(g);
            // Each line is drawn in a rectangle one line high and as wide as the margin, and lines
            // continue onto further pages while any remain.
            while (idx < lines.Length && y + lh < e.MarginBounds.Bottom)
            {
                var line = lines[idx++];
                g.DrawString(line.TrimEnd('\r'), font, Brushes.Black, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, lh));
                y += lh;
            }
            e.HasMorePages = idx < lines.Length;
        };
        printDoc.BeginPrint += (_, _) => idx = 0;

        using var preview = new PrintPreviewDialog
        {
            Document = printDoc,
            Width = 900,
            Height = 700
        };
        preview.ShowDialog(parent);
    }
}
