/*
 * Lets an admin choose an active business, read product rows from the first worksheet of an .xlsx
 * file, optionally attach compressed images from a folder, and post the rows to the server in
 * batches of 25. Loading the form fetches the business list, and each selection change fetches
 * that business's template headers into _headers. The template download and the fallout export
 * both reuse those headers. Upload reads rows into dictionaries keyed by header text, attaches
 * images, then sends batches, summing the counts from each response and collecting fallout rows
 * that can be saved as a new workbook.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using ClosedXML.Excel;

namespace PelleVo.UI.Forms;

public sealed class BulkProductUploadForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbBusiness;
    private readonly TextBox _txtExcel;
    private readonly TextBox _txtImageFolder;
    private readonly CheckBox _chkUpdateExisting;
    private readonly ProgressBar _progress;
    private readonly Label _lblStatus;
    private readonly Label _lblSummary;
    private readonly Button _btnUpload;
    /// <summary>
    /// Template column names for the selected business. Each refresh replaces the list, and it is
    /// left empty when the request fails. SaveFalloutExcel uses it to order the fallout columns.
    /// </summary>
    private List<string> _headers = [];
    /// <summary>
    /// Set only for the duration of an upload, so a click arriving during one of the awaits returns
    /// at once instead of starting a second run.
    /// </summary>
    private bool _busy;

    public BulkProductUploadForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Bulk product Excel upload";
        Width = 920;
        Height = 520;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(780, 440);

        _cmbBusiness = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        _txtExcel = new TextBox { Width = 420, ReadOnly = true };
        _txtImageFolder = new TextBox { Width = 420, ReadOnly = true };
        _chkUpdateExisting = new CheckBox
        {
            Text = "Update existing products (match Item Code, else Product Name)",
            AutoSize = true,
            Checked = false
        };
        _progress = new ProgressBar { Width = 420, Height = 22, Style = ProgressBarStyle.Continuous };
        _lblStatus = new Label { AutoSize = true, Text = "Select a business and Excel file." };
        _lblSummary = new Label { AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        _btnUpload = new Button { Text = "Upload", AutoSize = true, Tag = "Primary" };

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(16) };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        flow.Controls.Add(Lab("Business (active)"));
        flow.Controls.Add(_cmbBusiness);

        flow.Controls.Add(Row("Excel file", _txtExcel, "Browse…", BrowseExcel));
        flow.Controls.Add(Row("Image folder (optional)", _txtImageFolder, "Browse…", BrowseFolder));
        flow.Controls.Add(_chkUpdateExisting);

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
        var btnTemplate = new Button { Text = "Download Excel template", AutoSize = true };
        var btnClear = new Button { Text = "Clear", AutoSize = true };
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the handlers need
        // because they touch controls and show message boxes after the awaits.
        btnTemplate.Click += async (_, _) => await DownloadTemplateAsync().ConfigureAwait(true);
        btnClear.Click += (_, _) => ClearForm();
        _btnUpload.Click += async (_, _) => await UploadAsync().ConfigureAwait(true);
        actions.Controls.Add(btnTemplate);
        actions.Controls.Add(_btnUpload);
        actions.Controls.Add(btnClear);
        flow.Controls.Add(actions);

        flow.Controls.Add(_progress);
        flow.Controls.Add(_lblStatus);
        flow.Controls.Add(_lblSummary);

        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 16, 0, 0),
            Text =
                "Excel headers must match the template names (case-insensitive). (M) = mandatory, (O) = optional. " +
                "Column order does not matter. Valid rows are saved; fallout rows download as Excel with a Fallout Reason column. " +
                "Images: put files in the image folder and set Image File Name in Excel."
        };
        flow.Controls.Add(note);

        root.Controls.Add(flow, 0, 0);
        Controls.Add(root);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Filling the combo and setting SelectedIndex to 0 raises SelectedIndexChanged, so the
        // first business's template headers load without any user action.
        Load += async (_, _) => await LoadBusinessesAsync().ConfigureAwait(true);
        _cmbBusiness.SelectedIndexChanged += async (_, _) => await RefreshTemplateHeadersAsync().ConfigureAwait(true);
    }

    private static Label Lab(string t) =>
        new()
        {
            Text = t,
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 10, 0, 4)
        };

    /// <summary>
    /// Builds a label, the given text box and a button in one row. The button calls onClick; the
    /// text box itself is read-only, so only the browse dialogs fill it.
    /// </summary>
    private static FlowLayoutPanel Row(string label, TextBox box, string btnText, Action onClick)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        p.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Width = 160,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 8, 8, 0)
        });
        p.Controls.Add(box);
        var b = new Button { Text = btnText, AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        b.Click += (_, _) => onClick();
        p.Controls.Add(b);
        return p;
    }

    private void BrowseExcel()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = "Select product Excel file"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtExcel.Text = dlg.FileName;
    }

    private void BrowseFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Folder containing product images" };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtImageFolder.Text = dlg.SelectedPath;
    }

    private void ClearForm()
    {
        _txtExcel.Text = "";
        _txtImageFolder.Text = "";
        _progress.Value = 0;
        _lblStatus.Text = "Select a business and Excel file.";
        _lblSummary.Text = "";
    }

    /// <summary>
    /// Returns 0 when nothing is selected, and every caller treats a value of 0 or less as no
    /// business chosen.
    /// </summary>
    private long SelectedBusinessId()
    {
        if (_cmbBusiness.SelectedItem is not BizItem b) return 0;
        return b.Id;
    }

    private async Task LoadBusinessesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/businesses").ConfigureAwait(true);
        // The list is cleared before the response is checked, so a failed request leaves the combo
        // empty rather than showing stale businesses.
        _cmbBusiness.Items.Clear();
        if (!res.Success || res.Data is not { } data ||
            !data.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, res.Message ?? "Failed to load businesses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        foreach (var el in items.EnumerateArray())
        {
            // Accepts either PascalCase or camelCase property names. A missing or non-integer id
            // becomes 0, and that entry is skipped.
            var id = el.TryGetProperty("BusinessId", out var a) && a.TryGetInt64(out var l)
                ? l
                : el.TryGetProperty("businessId", out var b2) && b2.TryGetInt64(out var l2)
                    ? l2
                    : 0;
            if (id <= 0) continue;
            var active = true;
            // A business counts as active when the flag is absent. For example, number 0 gives
            // inactive, string "1" gives active, and string "yes" gives inactive. Any other kind,
            // such as null, gives active.
            if (el.TryGetProperty("IsActive", out var ia) || el.TryGetProperty("isActive", out ia))
            {
                active = ia.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => ia.TryGetInt32(out var n) && n != 0,
                    JsonValueKind.String => ia.GetString() is "1" or "true" or "True",
                    _ => true
                };
            }
            if (!active) continue;
            var name = el.TryGetProperty("BusinessName", out var n2)
                ? n2.GetString()
                : el.TryGetProperty("businessName", out var n3)
                    ? n3.GetString()
                    : null;
            // A blank or missing name falls back to a label built from the id, so id 42 shows as
            // "Business #42".
            _cmbBusiness.Items.Add(new BizItem(id, string.IsNullOrWhiteSpace(name) ? "Business #" + id : name!));
        }

        if (_cmbBusiness.Items.Count > 0)
            _cmbBusiness.SelectedIndex = 0;
    }

    private async Task RefreshTemplateHeadersAsync()
    {
        var bid = SelectedBusinessId();
        if (bid <= 0) return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync(
            "/admin/bulk-products/template",
            query: new Dictionary<string, string>
            {
                ["businessId"] = bid.ToString(CultureInfo.InvariantCulture)
            }).ConfigureAwait(true);
        // The list is reset before the response is checked, so a failed request leaves it empty,
        // and DownloadTemplateAsync reports that as "Could not load template columns".
        _headers = [];
        if (!res.Success || res.Data is not { } data ||
            !data.TryGetProperty("headers", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return;
        foreach (var h in arr.EnumerateArray())
        {
            var s = h.GetString();
            if (!string.IsNullOrWhiteSpace(s)) _headers.Add(s);
        }
    }

    private async Task DownloadTemplateAsync()
    {
        if (SelectedBusinessId() <= 0)
        {
            MessageBox.Show(this, "Select a business first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Fetches the headers again even though selection already loaded them, so the saved
        // template reflects the server's columns at the moment of download.
        await RefreshTemplateHeadersAsync().ConfigureAwait(true);
        if (_headers.Count == 0)
        {
            MessageBox.Show(this, "Could not load template columns.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "bulk-product-template.xlsx",
            Title = "Save product upload template"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The template holds only the header row, bolded, with one column per server header in
        // server order.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Products");
        for (var c = 0; c < _headers.Count; c++)
        {
            ws.Cell(1, c + 1).Value = _headers[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(dlg.FileName);
        MessageBox.Show(this, "Template saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task UploadAsync()
    {
        if (_busy) return;
        var bid = SelectedBusinessId();
        if (bid <= 0)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var path = _txtExcel.Text.Trim();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            MessageBox.Show(this, "Choose a valid Excel file.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        List<Dictionary<string, object?>> rows;
        try
        {
            // Any read failure, such as a locked file or one that is not a valid workbook, is
            // shown to the user and ends the upload before any request is sent.
            rows = ReadExcelRows(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not read Excel: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (rows.Count == 0)
        {
            MessageBox.Show(this, "No data rows found in the Excel file.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var imageFolder = _txtImageFolder.Text.Trim();
        // Images are attached before _busy is set and before the button is disabled, so this file
        // work happens while the form is still idle.
        if (!string.IsNullOrEmpty(imageFolder))
            AttachImages(rows, imageFolder);

        _busy = true;
        _btnUpload.Enabled = false;
        _progress.Minimum = 0;
        _progress.Maximum = rows.Count;
        _progress.Value = 0;
        _lblSummary.Text = "";

        var updateExisting = _chkUpdateExisting.Checked;
        var totalSuccess = 0;
        var totalInserted = 0;
        var totalUpdated = 0;
        var falloutAll = new List<Dictionary<string, object?>>();

        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // For example, 60 rows give batches at offsets 0, 25 and 50 with sizes 25, 25 and 10.
            // The last status reads "Uploading rows 51–60 of 60".
            const int batchSize = 25;
            for (var offset = 0; offset < rows.Count; offset += batchSize)
            {
                var batch = rows.Skip(offset).Take(batchSize).ToList();
                _lblStatus.Text = $"Uploading rows {offset + 1}–{offset + batch.Count} of {rows.Count}…";
                var payload = new { businessId = bid, updateExisting, rows = batch };
                var res = await _api.PostJsonAsync("/admin/bulk-products/import", payload).ConfigureAwait(true);
                // A failed batch stops the remaining batches, but execution still falls through to
                // the summary, which then shows only the totals from the batches that succeeded.
                if (!res.Success || res.Data is not { } d)
                {
                    MessageBox.Show(this, res.Message ?? "Upload failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                }

                // Counts missing from a response add 0, through ReadInt.
                totalSuccess += ReadInt(d, "success");
                totalInserted += ReadInt(d, "inserted");
                totalUpdated += ReadInt(d, "updated");
                if (d.TryGetProperty("falloutRows", out var fr) && fr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var rowEl in fr.EnumerateArray())
                    {
                        if (rowEl.ValueKind != JsonValueKind.Object) continue;
                        // Every fallout value is stored as its JSON text, with null stored as "".
                        // The keys compare ignoring case so that SaveFalloutExcel can look them up
                        // by template header.
                        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        foreach (var prop in rowEl.EnumerateObject())
                        {
                            dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.Null
                                ? ""
                                : prop.Value.ToString();
                        }

                        falloutAll.Add(dict);
                    }
                }

                // The progress bar counts rows rather than batches, capped at the row total.
                _progress.Value = Math.Min(rows.Count, offset + batch.Count);
            }

            _lblSummary.Text =
                $"Total {rows.Count} · Success {totalSuccess} (new {totalInserted}, updated {totalUpdated}) · Fallout {falloutAll.Count}";
            _lblStatus.Text = "Upload finished.";
            // With fallout the user is only offered the export; the summary message box appears
            // only when there is no fallout.
            if (falloutAll.Count > 0)
            {
                var save = MessageBox.Show(
                    this,
                    $"Upload finished with {falloutAll.Count} fallout row(s). Save fallout Excel?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (save == DialogResult.Yes)
                    SaveFalloutExcel(falloutAll);
            }
            else
            {
                MessageBox.Show(this, _lblSummary.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // Runs even when an exception escapes the loop, so the form never stays locked in the
            // busy state.
            _busy = false;
            _btnUpload.Enabled = true;
        }
    }

    /// <summary>
    /// For each row, finds the first key whose normalized form is one of four image aliases. For
    /// example, "Image File Name (O)" normalizes to "imagefilename". The named file is then
    /// compressed into the row.
    /// </summary>
    private static void AttachImages(List<Dictionary<string, object?>> rows, string imageFolder)
    {
        if (string.IsNullOrWhiteSpace(imageFolder) || !Directory.Exists(imageFolder))
            return;

        foreach (var row in rows)
        {
            var fileName = "";
            foreach (var key in row.Keys.ToList())
            {
                var norm = NormalizeHeader(key);
                if (norm is "imagefilename" or "image" or "imagename" or "productimagefilename")
                {
                    fileName = Convert.ToString(row[key], CultureInfo.InvariantCulture)?.Trim() ?? "";
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(fileName)) continue;
            var path = Path.Combine(imageFolder, fileName);
            // If the exact path is missing, the code scans only the folder's top level for a file
            // name that matches ignoring case; subfolders are not searched.
            if (!File.Exists(path))
            {
                var match = Directory.EnumerateFiles(imageFolder)
                    .FirstOrDefault(f => string.Equals(
                        Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
                if (match == null) continue;
                path = match;
            }

            try
            {
                // Adds the compressed bytes as Base64 under imageBase64. The row dictionary
                // ignores case, so a header spelled "ImageFileName" is overwritten with the
                // compressed name, while "Image File Name" stays as a separate key.
                var (bytes, compressedName) = ImageCompressionHelper.CompressImageFile(path);
                row["imageBase64"] = Convert.ToBase64String(bytes);
                row["imageFileName"] = compressedName;
            }
            catch
            {
                // ignore bad image
            }
        }
    }

    /// <summary>
    /// Treats the first row of the used range on the first worksheet as the header row and every
    /// later row in that range as data. A sheet with no used cells yields an empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadExcelRows(string path)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        var result = new List<Dictionary<string, object?>>();
        if (used == null) return result;

        var headerRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var colStart = used.FirstColumn().ColumnNumber();
        var colEnd = used.LastColumn().ColumnNumber();

        var headers = new Dictionary<int, string>();
        for (var c = colStart; c <= colEnd; c++)
        {
            // Header cells that are blank after trimming are left out, so their columns are never
            // read. Two headers that differ only in case write to the same key, and the later
            // column's value wins.
            var h = (ws.Cell(headerRow, c).GetString() ?? "").Trim();
            if (h.Length > 0) headers[c] = h;
        }

        for (var r = headerRow + 1; r <= lastRow; r++)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var hasData = false;
            foreach (var h in headers)
            {
                var val = CellValue(ws.Cell(r, h.Key));
                row[h.Value] = val;
                // CellValue returns "" for empty cells, so a row is kept only when some cell has
                // non-blank text or a number or boolean. Rows made only of spaces are dropped.
                if (val is string s ? !string.IsNullOrWhiteSpace(s) : val != null)
                    hasData = true;
            }

            if (hasData) result.Add(row);
        }

        return result;
    }

    private static object? CellValue(IXLCell cell)
    {
        // Empty cells become "" rather than null, so every header key is present in every row.
        if (cell.IsEmpty()) return "";
        if (cell.DataType == XLDataType.Number)
        {
            var d = cell.GetDouble();
            // Whole numbers within 1e-7 become long, so 12.0 is sent as 12 rather than 12.0, while
            // 12.5 stays a double.
            if (Math.Abs(d - Math.Round(d)) < 0.0000001) return (long)Math.Round(d);
            return d;
        }

        if (cell.DataType == XLDataType.Boolean) return cell.GetBoolean();
        // Every other data type falls through to the cell's string form, trimmed.
        return cell.GetString().Trim();
    }

    /// <summary>
    /// Removes "(M)" or "(O)" anywhere in the text, ignoring case, then lowercases and keeps only
    /// letters, digits, '#' and '%'. For example, "Image File Name (O)" becomes "imagefilename" and
    /// "Discount % (M)" becomes "discount%".
    /// </summary>
    private static string NormalizeHeader(string raw) =>
        new string(System.Text.RegularExpressions.Regex.Replace(raw ?? "", @"\((m|o)\)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .ToLowerInvariant()
            .Where(ch => char.IsLetterOrDigit(ch) || ch == '#' || ch == '%')
            .ToArray());

    private void SaveFalloutExcel(List<Dictionary<string, object?>> fallout)
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "bulk-product-fallout.xlsx",
            Title = "Save fallout Excel"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var headerOrder = new List<string>();
        // The template headers give the column order, stripped of their " (M)" or " (O)" suffix.
        // This pattern needs a leading space, unlike NormalizeHeader. Without template headers,
        // the column order is the union of the fallout keys in first-seen order.
        if (_headers.Count > 0)
        {
            headerOrder.AddRange(_headers.Select(h =>
                System.Text.RegularExpressions.Regex.Replace(h, @" \((M|O)\)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    .Trim()));
        }
        else
        {
            foreach (var row in fallout)
            {
                foreach (var key in row.Keys)
                {
                    if (!string.Equals(key, "Fallout Reason", StringComparison.OrdinalIgnoreCase) &&
                        !headerOrder.Contains(key, StringComparer.OrdinalIgnoreCase))
                        headerOrder.Add(key);
                }
            }
        }

        // Ensures "Fallout Reason" is present and appended last whenever the chosen headers do not
        // already include it.
        if (!headerOrder.Any(c => string.Equals(c, "Fallout Reason", StringComparison.OrdinalIgnoreCase)))
            headerOrder.Add("Fallout Reason");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Fallout");
        for (var c = 0; c < headerOrder.Count; c++)
        {
            ws.Cell(1, c + 1).Value = headerOrder[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        for (var r = 0; r < fallout.Count; r++)
        {
            var row = fallout[r];
            for (var c = 0; c < headerOrder.Count; c++)
            {
                var key = headerOrder[c];
                object? val = null;
                // The direct lookup ignores case through the row's comparer. The fallback compares
                // normalized forms, so a template column "Product Name" finds a "productName" key
                // from the server, because both normalize to "productname".
                if (!row.TryGetValue(key, out val))
                {
                    foreach (var kv in row)
                    {
                        if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(NormalizeHeader(kv.Key), NormalizeHeader(key), StringComparison.Ordinal))
                        {
                            val = kv.Value;
                            break;
                        }
                    }
                }

                // Columns with no matching key are written as "", because a null val converts to
                // an empty string.
                ws.Cell(r + 2, c + 1).Value = Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
            }
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(dlg.FileName);
        MessageBox.Show(this, "Fallout Excel saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A missing property, a non-number, or a value outside the int range all count as 0.
    /// </summary>
    private static int ReadInt(JsonElement d, string name)
    {
        if (!d.TryGetProperty(name, out var v)) return 0;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    }

    /// <summary>
    /// Holds a business id for the combo. ToString supplies the text that the combo displays.
    /// </summary>
    private sealed class BizItem(long id, string name)
    {
        public long Id { get; } = id;
        public string Name { get; } = name;
        public override string ToString() => Name;
    }
}
