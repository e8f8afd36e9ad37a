/*
 * Lets the user pick a bill by number, load its lines into a grid, type extra quantities and
 * rates, and post them as a correction debit note. Loading resolves the typed number to an invoice
 * id, fetches the invoice, and fills the party label and a DataTable of lines. Those lines are
 * read through DebitNoteJsonHelpers, which turn missing or odd fields into 0. The shared field
 * _invoiceId links the two steps: it is zeroed whenever loading starts or the bill number text
 * changes, and set only after a successful fetch. Save refuses to post while it is 0.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class DebitNoteForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly PasteableDateField _date;
    private readonly TextBox _txtBillNo;
    private readonly TextBox _txtReason;
    private readonly DataGridView _lines;
    private readonly Label _lblParty;
    /// <summary>
    /// Id of the bill whose lines are shown; 0 means no bill is loaded.
    /// </summary>
    private int _invoiceId;

    public DebitNoteForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Debit Note";
        MinimumSize = new Size(920, 560);
        Width = 980;
        Height = 620;

        _date = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _txtBillNo = new TextBox { Width = 200, BorderStyle = BorderStyle.FixedSingle };
        _txtReason = new TextBox { Multiline = true, Height = 64, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        _lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lblParty = new Label { AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        // Fixed-width, right-aligned labels so the Date and Bill # captions line up against their
        // fields.
        static Label FieldLabel(string text) => new()
        {
            Text = text,
            AutoSize = false,
            Width = 72,
            Height = 36,
            TextAlign = ContentAlignment.MiddleRight
        };

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 6,
            RowCount = 1,
            AutoSize = true,
            Padding = new Padding(8, 8, 8, 4)
        };
        header.Controls.Add(FieldLabel("Date"), 0, 0);
        header.Controls.Add(_date, 1, 0);
        header.Controls.Add(FieldLabel("Bill #"), 2, 0);
        header.Controls.Add(_txtBillNo, 3, 0);
        var btnLoad = new Button { Text = "Load bill lines", AutoSize = true, MinimumSize = new Size(110, 34), Tag = "Primary" };
        header.Controls.Add(btnLoad, 4, 0);

        var detail = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(8, 0, 8, 4)
        };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A fixed 84 px row gives the 64 px multiline reason box room to show with its padding.
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        detail.Controls.Add(_lblParty, 0, 0);
        detail.SetColumnSpan(_lblParty, 2);
        detail.Controls.Add(new Label { Text = "Reason", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 8, 4, 0) }, 0, 1);
        detail.Controls.Add(_txtReason, 1, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 6, 8, 8) };
        var save = new Button { Text = "Save debit note", AutoSize = true, MinimumSize = new Size(120, 36), Tag = "Primary" };
        actions.Controls.Add(save);

        // Four rows stack as header, detail, grid and actions; only the grid row takes the
        // leftover height, so resizing the form grows the lines area.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(detail, 0, 1);
        layout.Controls.Add(_lines, 0, 2);
        layout.Controls.Add(actions, 0, 3);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        btnLoad.Click += async (_, _) => await LoadInvoiceLinesAsync();
        // Any edit to the bill number drops the loaded id, so Save cannot post against a bill
        // other than the one typed until it is reloaded.
        _txtBillNo.TextChanged += (_, _) => _invoiceId = 0;
        save.Click += async (_, _) => await SaveAsync();
    }

    private async Task LoadInvoiceLinesAsync()
    {
        _invoiceId = 0;
        // Returns a success flag, the resolved id and a message to show when resolution fails.
        var (ok, id, error) = await InvoiceLookupHelper.ResolveInvoiceIdAsync(_api, _txtBillNo.Text);
        if (!ok)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The token is copied from the session before each request.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync($"/sales/invoices/{id}");
        if (!res.Success || res.Data is not { } root)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The id is stored only after the fetch succeeds. If a lookup or fetch fails, no bill
        // stays loaded, so Save posts nothing.
        if (root.TryGetProperty("invoice", out var inv) && inv.TryGetProperty("InvoiceNumber", out var num))
        {
            _txtBillNo.Text = num.GetString() ?? _txtBillNo.Text.Trim();
        }
        // This must come after the bill number is rewritten above, because that write fires
        // TextChanged, which sets _invoiceId back to 0.
        _invoiceId = id;

        if (root.TryGetProperty("party", out var party) && party.TryGetProperty("name", out var pn))
        {
            _lblParty.Text = "Party: " + pn.GetString();
        }

        if (!root.TryGetProperty("lines", out var lines))
        {
            return;
        }

        // AdditionalQty starts at 0 on every row, so a line is posted only if the user types a
        // positive quantity into it. Fields absent from the JSON arrive as 0 via the helpers.
        var dt = new DataTable();
        dt.Columns.Add("InvoiceLineId", typeof(int));
        dt.Columns.Add("Description", typeof(string));
        dt.Columns.Add("AdditionalQty", typeof(decimal));
        dt.Columns.Add("UnitRate", typeof(decimal));
        dt.Columns.Add("ProductId", typeof(int));
        dt.Columns.Add("FinishedProductId", typeof(int));
        foreach (var line in lines.EnumerateArray())
        {
            dt.Rows.Add(
                DebitNoteJsonHelpers.ReadInt32(line, "InvoiceLineId"),
                line.TryGetProperty("Description", out var d) ? d.GetString() ?? "" : "",
                0m,
                DebitNoteJsonHelpers.ReadDecimal(line, "UnitRate"),
                DebitNoteJsonHelpers.ReadInt32(line, "ProductId"),
                DebitNoteJsonHelpers.ReadInt32(line, "FinishedProductId"));
        }

        _lines.DataSource = dt;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        // The id columns stay in the table, hidden, because SaveAsync reads them from each row to
        // build the request.
        if (_lines.Columns.Contains("InvoiceLineId"))
        {
            _lines.Columns["InvoiceLineId"]!.Visible = false;
        }

        if (_lines.Columns.Contains("ProductId"))
        {
            _lines.Columns["ProductId"]!.Visible = false;
        }

        if (_lines.Columns.Contains("FinishedProductId"))
        {
            _lines.Columns["FinishedProductId"]!.Visible = false;
        }

        foreach (DataGridViewColumn col in _lines.Columns)
        {
            // Only quantity and rate can be edited; every other column, including the hidden ids,
            // is read-only.
            col.ReadOnly = col.Name is not ("AdditionalQty" or "UnitRate");
        }
    }

    private async Task SaveAsync()
    {
        if (_invoiceId <= 0)
        {
            MessageBox.Show(this, "Load a bill first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_txtReason.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Reason required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var outLines = new List<object>();
        if (_lines.DataSource is DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                // A cleared cell comes back as DBNull and counts as zero quantity.
                var add = row["AdditionalQty"] is DBNull ? 0m : Convert.ToDecimal(row["AdditionalQty"]);
                // Rows with no positive quantity are skipped, not rejected; a row without a line
                // id is skipped as well.
                if (add <= 0 || row["InvoiceLineId"] is DBNull)
                {
                    continue;
                }

                // A positive quantity with an empty rate stops the whole save, so nothing is
                // posted with a partial set of lines.
                if (row["UnitRate"] is DBNull)
                {
                    MessageBox.Show(this, "Unit rate required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Ids read as 0 are sent as null. For example, FinishedProductId 0 becomes null,
                // while 17 is sent as 17.
                var finishedId = Convert.ToInt32(row["FinishedProductId"]);
                var productId = Convert.ToInt32(row["ProductId"]);
                outLines.Add(new Dictionary<string, object?>
                {
                    ["originalInvoiceLineId"] = Convert.ToInt32(row["InvoiceLineId"]),
                    ["qty"] = add,
                    ["unitRate"] = Convert.ToDecimal(row["UnitRate"]),
                    ["finishedProductId"] = finishedId > 0 ? finishedId : null,
                    ["productId"] = productId > 0 ? productId : null
                });
            }
        }

        // Reached when every row was skipped, for example when all quantities were left at 0.
        if (outLines.Count == 0)
        {
            MessageBox.Show(this, "Set additional qty on at least one line.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The note type is always CORRECTION; the date goes through the picker helper's API
        // format, and the reason is sent trimmed.
        var body = new Dictionary<string, object?>
        {
            ["invoiceId"] = _invoiceId,
            ["noteType"] = "CORRECTION",
            ["noteDate"] = DatePickerHelper.ToApiDate(_date),
            ["reason"] = _txtReason.Text.Trim(),
            ["lines"] = outLines
        };
        // On failure the form stays open with all input kept, so the user can retry; only success
        // closes it.
        var result = await _api.PostJsonAsync("/sales/debit-notes", body);
        if (!result.Success)
        {
            MessageBox.Show(this, result.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(this, "Debit note saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }
}

/// <summary>JSON reading that never throws when store/manager omits debit-note line fields.</summary>
internal static class DebitNoteJsonHelpers
{
    /// <summary>
    /// Missing properties and non-object elements give 0. Otherwise a JSON number that fits Int32
    /// is returned as is, and a string is parsed with invariant culture, so "42" gives 42. Anything
    /// else falls to parsing the raw text: 2.5 and 3000000000 both fail there and give 0.
    /// </summary>
    public static int ReadInt32(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
        {
            return 0;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
        {
            return n;
        }

        if (v.ValueKind == JsonValueKind.String
            && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        {
            return n;
        }

        return int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    public static decimal ReadDecimal(JsonElement el, string prop)
    {
        // Same rule as ReadInt32: a non-object element or absent property reads as 0.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
        {
            return 0m;
        }

        return ReadDecimalValue(v);
    }

    /// <summary>
    /// A JSON number is read directly. A string is parsed with NumberStyles.Any under invariant
    /// culture, so "1,250.50" gives 1250.50. Otherwise the raw text is tried, and anything
    /// unparsable, such as null, true, or a number too large for decimal, gives 0.
    /// </summary>
    public static decimal ReadDecimalValue(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
        {
            return d;
        }

        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(
                v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
        {
            return d;
        }

        return decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)
            ? d
            : 0m;
    }
}
