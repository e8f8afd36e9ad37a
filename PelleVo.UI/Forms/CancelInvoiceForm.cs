/*
 * A dialog that looks up a bill by its number, shows its number, date, total and cancelled state,
 * and then asks the server to create a full credit note of type CANCEL for it. LoadInvoiceAsync
 * turns the typed number into an id, fetches the details and stores the id in _loadedInvoiceId.
 * CancelAsync uses that shared field as its target and refuses to run while it is zero. Editing
 * the number box zeroes the field, so a bill must be loaded again before it can be cancelled.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class CancelInvoiceForm : System.Windows.Forms.Form
{
    private readonly DorreViaApiClient _api;
    private readonly System.Windows.Forms.TextBox _txtBillNo;
    private readonly System.Windows.Forms.TextBox _txtReason;
    private readonly System.Windows.Forms.Label _lblInfo;
    /// <summary>
    /// Zero means no bill is loaded. LoadInvoiceAsync sets it after a successful load, and edits to
    /// the bill number box reset it.
    /// </summary>
    private int _loadedInvoiceId;

    public CancelInvoiceForm(DorreViaApiClient api)
    {
        _txtBillNo = new System.Windows.Forms.TextBox { Width = 220 };
        _txtReason = new System.Windows.Forms.TextBox { Width = 400, Multiline = true, Height = 72 };
        _lblInfo = new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new System.Drawing.Size(720, 0) };
        _api = api;
        Text = "Cancel Invoice";
        Width = 560;
        Height = 320;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        // Rows 0 to 2 hold the inputs and row 4 the buttons. Column 0 is a fixed 120 pixels for
        // labels, and column 1 takes the remaining width.
        var root = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12),
            RowCount = 6,
            ColumnCount = 2
        };
        root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120));
        root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

        var panelBill = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        panelBill.Controls.Add(_txtBillNo);
        var btnLoad = new System.Windows.Forms.Button { Text = "Load bill", AutoSize = true, Tag = "Primary" };
        panelBill.Controls.Add(btnLoad);
        AddRow(0, "Bill #", panelBill);
        AddRow(1, "Bill info", _lblInfo);
        AddRow(2, "Reason", _txtReason);

        var panel = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, Dock = System.Windows.Forms.DockStyle.Fill };
        var btnCancel = new System.Windows.Forms.Button { Text = "Cancel invoice", AutoSize = true, Tag = "Primary" };
        var btnClose = new System.Windows.Forms.Button { Text = "Close", AutoSize = true };
        panel.Controls.Add(btnCancel);
        panel.Controls.Add(btnClose);
        root.Controls.Add(panel, 1, 4);
        Controls.Add(root);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // ConfigureAwait(true) keeps the continuation on the UI thread, which the handlers need
        // because they update controls and show message boxes.
        btnLoad.Click += async (_, _) => await LoadInvoiceAsync().ConfigureAwait(true);
        _txtBillNo.TextChanged += (_, _) => _loadedInvoiceId = 0;
        btnCancel.Click += async (_, _) => await CancelAsync().ConfigureAwait(true);
        btnClose.Click += (_, _) => Close();

        // Puts a caption in column 0 and the control in column 1 of the given row. The top padding
        // of 8 moves the caption down to line up with the control.
        void AddRow(int row, string label, System.Windows.Forms.Control c)
        {
            root.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left, Padding = new System.Windows.Forms.Padding(0, 8, 0, 0) }, 0, row);
            root.Controls.Add(c, 1, row);
        }
    }

    private async Task LoadInvoiceAsync()
    {
        _loadedInvoiceId = 0;
        // When no bill matches the typed number, err holds the message shown to the user.
        var (found, id, err) = await InvoiceLookupHelper.ResolveInvoiceIdAsync(_api, _txtBillNo.Text).ConfigureAwait(true);
        if (!found)
        {
            System.Windows.Forms.MessageBox.Show(this, err, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // The token is taken from SessionContext before each request, so calls use the current
        // session's token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var det = await _api.GetAsync($"/sales/invoices/{id}").ConfigureAwait(true);
        // A response that reports success but has no "invoice" object is treated as a failure, and
        // no id stays loaded.
        if (!det.Success || det.Data is not { } data || !data.TryGetProperty("invoice", out var inv))
        {
            System.Windows.Forms.MessageBox.Show(this, det.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // The id is stored only after the details are confirmed. A failed lookup of a different
        // number leaves no bill selected.
        if (inv.TryGetProperty("InvoiceNumber", out var num))
            _txtBillNo.Text = JsonDisplayHelper.ScalarToDisplayString(num);
        // This must follow the write to the number box above. Whenever that write changes the
        // text, it raises TextChanged, which resets the id to zero. In the reverse order the id
        // would be lost, and CancelAsync would report that no bill is loaded.
        _loadedInvoiceId = id;

        // A missing property shows as an empty string. A missing IsCancelled counts as not
        // cancelled.
        var inum = inv.TryGetProperty("InvoiceNumber", out var n2) ? JsonDisplayHelper.ScalarToDisplayString(n2) : "";
        var inv2 = inv.TryGetProperty("InvoiceDate", out var d) ? JsonDisplayHelper.ScalarToDisplayString(d) : "";
        var tot = inv.TryGetProperty("GrandTotal", out var g) ? JsonDisplayHelper.ScalarToDisplayString(g) : "";
        var cancelled = inv.TryGetProperty("IsCancelled", out var c) && ReadJsonBool(c);
        // The cancelled flag only changes this label. CancelAsync does not check it, so the
        // request is still sent and the server's reply decides the outcome.
        _lblInfo.Text = $"Bill #{inum}  ·  Date {inv2}  ·  Total {tot}" + (cancelled ? "  ·  ALREADY CANCELLED" : "");
    }

    private async Task CancelAsync()
    {
        if (_loadedInvoiceId <= 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "Load a bill first.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // Trimming means a reason made only of spaces or line breaks fails the check below.
        var reason = _txtReason.Text.Trim();
        if (reason.Length == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "Reason is required.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // Any answer other than Yes returns before a request is sent.
        if (System.Windows.Forms.MessageBox.Show(this, "Create a full credit note and cancel this invoice?", Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
            != System.Windows.Forms.DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        // noteDate is today's date from IstTimeHelper, formatted as four-digit year, month and
        // day.
        var body = new Dictionary<string, object?>
        {
            ["invoiceId"] = _loadedInvoiceId,
            ["noteType"] = "CANCEL",
            ["noteDate"] = IstTimeHelper.Today.ToString("yyyy-MM-dd"),
            ["reason"] = reason
        };
        var r = await _api.PostJsonAsync("/sales/credit-notes/from-invoice", body).ConfigureAwait(true);
        if (!r.Success)
        {
            System.Windows.Forms.MessageBox.Show(this, r.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        // If the reply has no data or no creditNoteNumber, the message ends with an empty number,
        // and the form still closes.
        var num = r.Data is { } d && d.TryGetProperty("creditNoteNumber", out var n) ? JsonDisplayHelper.ScalarToDisplayString(n) : "";
        System.Windows.Forms.MessageBox.Show(this, "Invoice cancelled. Credit note: " + num, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        Close();
    }

    /// <summary>
    /// Accepts several encodings of a flag. For example, true, 2 and "TRUE" give true, while 0, 1.5
    /// (TryGetInt32 fails), "yes" and null give false.
    /// </summary>
    private static bool ReadJsonBool(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out var i) && i != 0,
        JsonValueKind.String => el.GetString() is { } s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)),
        _ => false
    };
}
