using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>Assigns one billing card layout to a business for Billing, Sales Order or both.</summary>
public sealed class BillingCardLayoutAssignDialog : Form
{
    private readonly DorreViaApiClient _api;
    private readonly long _templateId;
    private readonly string _deviceTarget;
    private readonly ComboBox _cmbBusiness = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly ComboBox _cmbUsage = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };

    public static bool Show(IWin32Window owner, DorreViaApiClient api, long templateId, string templateName, string deviceTarget)
    {
        using var dlg = new BillingCardLayoutAssignDialog(api, templateId, templateName, deviceTarget);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private BillingCardLayoutAssignDialog(DorreViaApiClient api, long templateId, string templateName, string deviceTarget)
    {
        _api = api;
        _templateId = templateId;
        _deviceTarget = deviceTarget;
        Text = "Assign card layout";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(500, 230);

        _cmbUsage.Items.AddRange(new object[] { "Billing", "Order", "Both" });
        _cmbUsage.SelectedIndex = 2;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label { Text = "Layout", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
        table.Controls.Add(new Label { Text = $"{templateName} ({deviceTarget})", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 1, 0);
        table.Controls.Add(new Label { Text = "Business", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
        table.Controls.Add(_cmbBusiness, 1, 1);
        table.Controls.Add(new Label { Text = "Use for", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
        table.Controls.Add(_cmbUsage, 1, 2);

        var btnAssign = new Button { Text = "Assign", Tag = "KeepTextDialogButton" };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Tag = "KeepTextDialogButton" };
        btnAssign.Click += async (_, _) => await AssignAsync().ConfigureAwait(true);

        Controls.Add(table);
        Controls.Add(DialogChromeHelper.BuildStandardFooter(btnAssign, btnCancel));
        CancelButton = btnCancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadBusinessesAsync().ConfigureAwait(true);
    }

    private async Task LoadBusinessesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/businesses").ConfigureAwait(true);
        if (!res.Success || res.Data is not { } root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "Failed to load businesses." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        foreach (var el in items.EnumerateArray())
        {
            var id = BillingCardLayoutUiHelper.ReadLong(el, "BusinessId");
            if (id > 0)
                _cmbBusiness.Items.Add(new BizItem(id, BillingCardLayoutUiHelper.ReadStr(el, "BusinessName", $"Business #{id}")));
        }

        // The current business is preselected when it is in the list.
        _cmbBusiness.SelectedItem = _cmbBusiness.Items.OfType<BizItem>().FirstOrDefault(b => b.Id == SessionContext.BusinessId);
    }

    private async Task AssignAsync()
    {
        if (_cmbBusiness.SelectedItem is not BizItem biz)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.PostJsonAsync($"/billing-card-layouts/{_templateId}/assign", new
        {
            businessId = biz.Id,
            usage = _cmbUsage.SelectedItem?.ToString() ?? "Both",
            deviceTarget = _deviceTarget,
        }).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed record BizItem(long Id, string Name)
    {
        public override string ToString() => Name;
    }
}
