/*
 * Issues raw materials for a planned production run and lists the issues already made through the
 * base ledger list. Issue always runs PreviewAsync first, which checks the inputs, fetches the
 * bill-of-materials lines for the product and quantity, keeps them in _lines and shows them in the
 * preview grid. IssueAsync then refuses when there are no lines or when ShortMaterials finds any
 * that would go negative, and only otherwise posts the issue and reloads the list.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Raw material issue for production: pick a finished product and the planned quantity, preview
/// the raw materials its bill of materials needs (<c>GET /inventory/production-issue-preview</c>)
/// and issue them (<c>POST /inventory/production-issues</c>). A material whose stock would go
/// below zero stops the issue. The issues made are listed below.
/// </summary>
public sealed class ProductionIssueForm : LedgerListForm
{
    private readonly ComboBox _cmbProduct = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 320, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly TextBox _txtQty = new() { Name = "PlannedQty", Width = 90 };
    private readonly TextBox _txtNotes = new() { Width = 200 };
    private readonly DataGridView _preview = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
    /// <summary>
    /// Lines from the last successful preview; they are cloned so they stay usable independently of
    /// the parsed response they came from.
    /// </summary>
    private List<JsonElement> _lines = [];

    public ProductionIssueForm(DorreViaApiClient api)
        : base(api, "RM Issue for Production", "/inventory/production-issues", "ProductionIssueId", canDelete: true)
    {
        Height = 760;
        var entry = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0), WrapContents = false };
        entry.Controls.Add(new Label { Text = "Finished product", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        entry.Controls.Add(_cmbProduct);
        entry.Controls.Add(new Label { Text = "Planned qty", AutoSize = true, Padding = new Padding(10, 6, 6, 0) });
        entry.Controls.Add(_txtQty);
        entry.Controls.Add(new Label { Text = "Notes", AutoSize = true, Padding = new Padding(10, 6, 6, 0) });
        entry.Controls.Add(_txtNotes);
        ProductStockForm.Btn(entry, "Preview", async (_, _) => await PreviewAsync().ConfigureAwait(true));
        ProductStockForm.Btn(entry, "Issue", async (_, _) => await IssueAsync().ConfigureAwait(true), primary: true);
        var previewHost = new Panel { Dock = DockStyle.Top, Height = 200, Padding = new Padding(8, 0, 8, 0) };
        previewHost.Controls.Add(_preview);
        // Docked controls added later are laid out first, so the entry row, added after the
        // preview panel, sits above it at the top.
        Controls.Add(previewHost);
        Controls.Add(entry);
        Load += async (_, _) =>
        {
            // Only active finished products are offered, added as helper entries so the preview
            // can read the selection's id.
            foreach (var fp in await FinishedProductListHelper.LoadActiveAsync(Api).ConfigureAwait(true))
                _cmbProduct.Items.Add(fp);
        };
    }

    /// <summary>Loads and shows the materials the planned quantity needs; false when the input or the request fails.</summary>
    private async Task<bool> PreviewAsync()
    {
        if (_cmbProduct.SelectedItem is not FinishedProductListHelper.Entry fp)
        {
            MessageBox.Show(this, "Select a finished product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The quantity is parsed with the invariant culture, so a decimal point is expected; for
        // example 2.5 passes, while 0 or a negative value is rejected.
        if (!decimal.TryParse(_txtQty.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            MessageBox.Show(this, "Enter a planned quantity greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        Api.SetBearerToken(SessionContext.BearerToken);
        var res = await Api.GetAsync("/inventory/production-issue-preview", query: new Dictionary<string, string>
        {
            ["finishedProductId"] = fp.FinishedProductId.ToString(CultureInfo.InvariantCulture),
            ["plannedQty"] = qty.ToString(CultureInfo.InvariantCulture)
        }).ConfigureAwait(true);
        if (!res.Success || res.Data is not { } data || !data.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            // When the server gives no message, the failure is reported as a missing bill of
            // materials.
            MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "No bill of materials for this product." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        _lines = lines.EnumerateArray().Select(l => l.Clone()).ToList();
        _preview.DataSource = JsonGridHelper.JsonArrayToDataTable(lines);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_preview);
        return true;
    }

    private async Task IssueAsync()
    {
        // Previewing again before each issue means the stock check below uses fresh figures for
        // the current product and quantity.
        if (!await PreviewAsync().ConfigureAwait(true))
            return;
        if (_lines.Count == 0)
        {
            MessageBox.Show(this, "The bill of materials has no raw materials to issue.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var short_ = ShortMaterials(_lines);
        if (short_.Count > 0)
        {
            MessageBox.Show(this, "Not enough stock to issue:\n" + string.Join("\n", short_), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // PreviewAsync has just checked both the selection and the quantity text that are read
        // again here.
        var fp = (FinishedProductListHelper.Entry)_cmbProduct.SelectedItem!;
        Api.SetBearerToken(SessionContext.BearerToken);
        var resp = await Api.PostJsonAsync("/inventory/production-issues", new
        {
            finishedProductId = fp.FinishedProductId,
            itemCode = fp.ItemCode,
            productName = fp.ProductName,
            plannedQty = decimal.Parse(_txtQty.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture),
            notes = _txtNotes.Text.Trim()
        }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // After a successful issue the quantity, notes and preview are cleared and the list of
        // issues is reloaded; the product stays selected.
        _txtQty.Clear();
        _txtNotes.Clear();
        _preview.DataSource = null;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// "CODE: needs 5 KG, has 3 KG" for every line whose stock after the issue (available minus
    /// required, or the projected balance the server gives) would be below zero.
    /// </summary>
    private static List<string> ShortMaterials(IEnumerable<JsonElement> lines)
    {
        var list = new List<string>();
        foreach (var l in lines)
        {
            // Example: required 2.5 and available 4 with no projectedBalance gives an after of
            // 1.5, so that line is not listed.
            var required = StickerTemplateUiHelper.ReadDecimal(l, "requiredQty");
            var available = StickerTemplateUiHelper.ReadDecimal(l, "availableQty");
            // A projectedBalance from the server, when present, is used as is instead of the local
            // subtraction.
            var after = l.TryGetProperty("projectedBalance", out _) ? StickerTemplateUiHelper.ReadDecimal(l, "projectedBalance") : available - required;
            // A balance of exactly zero is allowed.
            if (after >= 0)
                continue;
            var name = StickerTemplateUiHelper.ReadStr(l, "itemCode");
            // The material name stands in when itemCode is empty.
            if (name.Length == 0)
                name = StickerTemplateUiHelper.ReadStr(l, "materialName");
            var uom = StickerTemplateUiHelper.ReadStr(l, "uom");
            // Quantities print with up to three decimals and no trailing zeros, so 2.5000 shows as
            // 2.5.
            list.Add($"{name}: needs {required:0.###} {uom}, has {available:0.###} {uom}");
        }

        return list;
    }
}
