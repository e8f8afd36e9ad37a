/*
 * Shows the server's printer log entries in a read-only grid and lets the user narrow them and
 * save them as CSV. When the form first shows, it fills the business list and then runs the first
 * log query, in that order, so the business filter exists before it is read. Each refresh sends
 * the row limit and an optional business id to the server, then filters by user text and result on
 * the client before binding the rows. Export writes whatever list the grid is currently bound to,
 * so it reflects the last refresh and its filters.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Owner read-only browser over the server's printer logs, with business, user and
/// result filters and CSV export.
/// </summary>
public sealed class PrinterLogsForm : Form
{
    /// <summary>
    /// Shared client; the bearer token is set on it from the session before each request rather
    /// than once here.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new();
    private readonly ComboBox _cmbBusiness = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _txtUser = new() { Width = 120 };
    private readonly ComboBox _cmbResult = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    /// <summary>
    /// Row cap sent as the server's limit query value; the control keeps it between 50 and 1000 in
    /// steps of 50.
    /// </summary>
    private readonly NumericUpDown _numLimit = new() { Minimum = 50, Maximum = 1000, Value = 200, Increment = 50, Width = 80 };
    private readonly Button _btnRefresh = new() { Text = "Refresh", AutoSize = true };
    private readonly Button _btnExport = new() { Text = "Export CSV", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(4, 4, 4, 4) };
    /// <summary>
    /// Businesses in the same order as the combo entries after its first placeholder item, so combo
    /// index N maps to _businesses[N - 1].
    /// </summary>
    private List<(long Id, string Name)> _businesses = new();

    public PrinterLogsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Printer logs (server)";
        Width = 1180;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 6),
        };
        top.Controls.Add(new Label { Text = "Business", AutoSize = true, Margin = new Padding(4, 6, 4, 0) });
        top.Controls.Add(_cmbBusiness);
        top.Controls.Add(new Label { Text = "User contains", AutoSize = true, Margin = new Padding(12, 6, 4, 0) });
        top.Controls.Add(_txtUser);
        top.Controls.Add(new Label { Text = "Result", AutoSize = true, Margin = new Padding(12, 6, 4, 0) });
        _cmbResult.Items.AddRange(new object[] { "All", "ok", "error", "info" });
        _cmbResult.SelectedIndex = 0;
        top.Controls.Add(_cmbResult);
        top.Controls.Add(new Label { Text = "Rows", AutoSize = true, Margin = new Padding(12, 6, 4, 0) });
        top.Controls.Add(_numLimit);
        _btnRefresh.Margin = new Padding(12, 2, 0, 0);
        // ConfigureAwait(true) keeps the continuation on the UI thread, which LoadAsync needs
        // because it updates controls after each await.
        _btnRefresh.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        top.Controls.Add(_btnRefresh);
        _btnExport.Margin = new Padding(8, 2, 0, 0);
        _btnExport.Click += (_, _) => ExportCsv();
        top.Controls.Add(_btnExport);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.CreatedUtc), HeaderText = "Time (UTC)", Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.BusinessId), HeaderText = "Business", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.UserName), HeaderText = "User", Width = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.PrinterName), HeaderText = "Printer", Width = 150 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.PaperSize), HeaderText = "Paper", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.CommandMode), HeaderText = "Mode", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Result), HeaderText = "Result", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Detail), HeaderText = "Detail", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        _status.Dock = DockStyle.Bottom;
        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(top);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Shown += async (_, _) =>
        {
            // Awaited before LoadAsync so the first query sees a populated combo; if loading
            // businesses fails, the combo stays empty and the query runs without a business
            // filter.
            await LoadBusinessesAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Reads the business list from the admin endpoint and rebuilds the combo with an "(all
    /// businesses)" entry first. Any exception is swallowed, leaving the previous list and combo as
    /// they were.
    /// </summary>
    private async Task LoadBusinessesAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/admin/businesses").ConfigureAwait(true);
            var list = new List<(long, string)>();
            if (res.Success && res.Data is { } data
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    // A missing or non-integer BusinessId becomes 0, and the next line drops such
                    // entries, so only positive ids reach the combo.
                    var id = it.TryGetProperty("BusinessId", out var i) && i.TryGetInt64(out var n) ? n : 0L;
                    var name = it.TryGetProperty("BusinessName", out var nm) ? nm.GetString() ?? "" : "";
                    if (id > 0) list.Add((id, name));
                }
            }
            _businesses = list;
            _cmbBusiness.Items.Clear();
            // Placeholder at index 0 is why LoadAsync treats SelectedIndex 0 as no business filter
            // and subtracts one for the others.
            _cmbBusiness.Items.Add("(all businesses)");
            foreach (var (id, name) in list)
                _cmbBusiness.Items.Add($"{id} — {name}");
            if (_cmbBusiness.Items.Count > 0)
                _cmbBusiness.SelectedIndex = 0;
        }
        catch
        {
            // non-fatal — logs then load for all businesses
        }
    }

    /// <summary>
    /// Queries the server and binds the matching rows. The Refresh button is disabled during the
    /// call and re-enabled in finally, so repeated clicks cannot overlap and a failure still
    /// restores it.
    /// </summary>
    private async Task LoadAsync()
    {
        _btnRefresh.Enabled = false;
        _status.Text = "Loading…";
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string> { ["limit"] = ((int)_numLimit.Value).ToString() };
            // SelectedIndex is -1 when the combo is empty and 0 for the placeholder, and neither
            // sends a businessId; index 3, for example, sends _businesses[2].Id.
            if (_cmbBusiness.SelectedIndex > 0 && _businesses.Count > 0)
                q["businessId"] = _businesses[_cmbBusiness.SelectedIndex - 1].Id.ToString();
            var user = _txtUser.Text.Trim();
            // Holds "All", "ok", "error" or "info"; "All" matches none of the names checked below,
            // so it turns result filtering off.
            var resultFilter = _cmbResult.SelectedItem?.ToString();

            ApiResponseDto res = await _api.GetAsync("/printer-logs", default, q).ConfigureAwait(true);
            // Any failed call or unexpected shape shows the server message, or a generic one if it
            // is blank, and leaves the previous rows in the grid.
            if (!res.Success || res.Data is not { } data
                || data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                _status.Text = string.IsNullOrWhiteSpace(res.Message) ? "Could not load printer logs." : res.Message;
                return;
            }

            // client-side user/result filters keep the server query shape unchanged
            var rows = new List<LogRow>();
            foreach (var it in items.EnumerateArray())
            {
                var row = new LogRow
                {
                    CreatedUtc = Str(it, "CreatedUtc"),
                    BusinessId = Str(it, "BusinessId"),
                    UserName = Str(it, "UserName"),
                    PrinterName = Str(it, "PrinterName"),
                    PaperSize = Str(it, "PaperSize"),
                    CommandMode = Str(it, "CommandMode"),
                    Result = Str(it, "Result"),
                    Detail = Str(it, "Detail"),
                };
                // User filter is a case-insensitive substring match, so "ann" keeps "Joanna";
                // blank or whitespace-only input keeps every row.
                if (!string.IsNullOrWhiteSpace(user)
                    && !row.UserName.Contains(user, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Matching ignores case, so a server value "OK" still passes the "ok" filter.
                if (resultFilter is ("ok" or "error" or "info")
                    && !string.Equals(row.Result, resultFilter, StringComparison.OrdinalIgnoreCase))
                    continue;
                rows.Add(row);
            }
            // The grid is bound to this List<LogRow>, and ExportCsv relies on that type to find
            // the rows to write.
            _grid.DataSource = rows;
            // Compares the count after client filtering with the limit; with limit 200 and 200
            // rows kept, the status reads "200 rows (limit reached — increase Rows)".
            _status.Text = $"{rows.Count} rows" + (rows.Count >= (int)_numLimit.Value ? " (limit reached — increase Rows)" : "");
        }
        catch (Exception ex)
        {
            _status.Text = "Error: " + ex.Message;
        }
        finally
        {
            _btnRefresh.Enabled = true;
        }
    }

    /// <summary>
    /// Writes the bound rows to a user-chosen file with a header line and one CSV line per row. A
    /// cancelled dialog writes nothing, and a write error is shown in a message box instead of
    /// being thrown.
    /// </summary>
    private void ExportCsv()
    {
        // A null DataSource, a different type or an empty list all count as nothing to export.
        if (_grid.DataSource is not List<LogRow> rows || rows.Count == 0)
        {
            MessageBox.Show(this, "Nothing to export — load logs first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The suggested file name uses local time, while the Time column holds the server's UTC
        // text unchanged.
        using var sfd = new SaveFileDialog
        {
            Title = "Export printer logs",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"printer_logs_{DateTime.Now:yyyyMMdd_HHmm}.csv",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Time (UTC),BusinessId,User,Printer,Paper,Mode,Result,Detail");
            foreach (var r in rows)
                sb.AppendLine(string.Join(',', Csv(r.CreatedUtc), Csv(r.BusinessId), Csv(r.UserName), Csv(r.PrinterName), Csv(r.PaperSize), Csv(r.CommandMode), Csv(r.Result), Csv(r.Detail)));
            File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            _status.Text = "Exported to " + sfd.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not write the file: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a quote or a line break, and doubles any inner
    /// quotes; for example, a"b,c becomes "a""b,c" and plain text passes through as it is.
    /// </summary>
    private static string Csv(string v)
    {
        // Null becomes an empty field so the Contains checks below cannot throw.
        v ??= "";
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }

    /// <summary>
    /// Returns a property as display text: strings give their value and numbers or other kinds give
    /// their raw JSON text. A missing or null property, or a non-object element, gives "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind != JsonValueKind.Null
            ? p.ToString() ?? ""
            : "";

    /// <summary>
    /// Row shape bound to the grid by DataPropertyName; every field is text so Str output and Csv
    /// input need no conversion, and the "" defaults keep the filters and export free of nulls.
    /// </summary>
    private sealed class LogRow
    {
        public string CreatedUtc { get; init; } = "";
        public string BusinessId { get; init; } = "";
        public string UserName { get; init; } = "";
        public string PrinterName { get; init; } = "";
        public string PaperSize { get; init; } = "";
        public string CommandMode { get; init; } = "";
        public string Result { get; init; } = "";
        public string Detail { get; init; } = "";
    }
}
