using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Milk allocated to staff for their sales — <c>GET /aldefen-milk/staff-stock</c>. An admin picks a
/// staff member and the litres and allocates them (<c>POST /aldefen-milk/staff-stock</c>); the
/// staff home screen shows what is left.
/// </summary>
public sealed class StaffStockForm : LedgerListForm
{
    /// <summary>
    /// DropDownList style means only staff loaded from the lookups can be picked, never typed text.
    /// </summary>
    private readonly ComboBox _staff = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// Litres go to two decimal places and up to 999999. NumericUpDown's minimum stays at its
    /// default of 0, so negatives cannot be entered.
    /// </summary>
    private readonly NumericUpDown _litres = new() { DecimalPlaces = 2, Maximum = 999999, Width = 90 };
    private readonly TextBox _remarks = new() { Width = 180 };

    public StaffStockForm(DorreViaApiClient api)
        : base(api, "Staff Stock", "/aldefen-milk/staff-stock", "StaffStockId")
    {
        Height = 720;
        var entry = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0), WrapContents = false };
        entry.Controls.Add(new Label { Text = "Staff", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        entry.Controls.Add(_staff);
        entry.Controls.Add(new Label { Text = "Litres", AutoSize = true, Padding = new Padding(10, 6, 6, 0) });
        entry.Controls.Add(_litres);
        entry.Controls.Add(new Label { Text = "Remarks", AutoSize = true, Padding = new Padding(10, 6, 6, 0) });
        entry.Controls.Add(_remarks);
        ProductStockForm.Btn(entry, "Allocate", async (_, _) => await AllocateAsync().ConfigureAwait(true), primary: true);
        Controls.Add(entry);
        Load += async (_, _) => await LoadStaffAsync().ConfigureAwait(true);
    }

    private async Task LoadStaffAsync()
    {
        Api.SetBearerToken(SessionContext.BearerToken);
        var resp = await Api.GetAsync("/aldefen-milk/lookups").ConfigureAwait(true);
        // A failed call or a missing "staff" list returns before Clear, so the staff already
        // listed stay as they were.
        if (!resp.Success || resp.Data is not { } data || !data.TryGetPropertyInsensitive("staff", out var staff))
            return;
        _staff.Items.Clear();
        foreach (var el in staff.EnumerateArray())
        {
            var id = AldefenMilkJsonHelper.Int64(el, "UserId");
            // Falls back to Username when DisplayName is absent.
            var name = AldefenMilkJsonHelper.Str(el, "DisplayName", AldefenMilkJsonHelper.Str(el, "Username"));
            // Entries without a positive UserId are skipped, so every selectable item carries a
            // real id.
            if (id > 0)
                _staff.Items.Add(new AldefenIdName { Id = id, Name = name, RemainingLtr = AldefenMilkJsonHelper.Dec(el, "RemainingLtr") });
        }
    }

    private async Task AllocateAsync()
    {
        if (_staff.SelectedItem is not AldefenIdName staff)
        {
            MessageBox.Show(this, "Select a staff member.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Zero is the only invalid value left, because the control's minimum blocks negatives.
        if (_litres.Value <= 0)
        {
            MessageBox.Show(this, "Enter the litres to allocate.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Api.SetBearerToken(SessionContext.BearerToken);
        // allocatedOn is today by IstTimeHelper, written yyyy-MM-dd in the invariant culture so
        // the machine's locale cannot change the format.
        var resp = await Api.PostJsonAsync("/aldefen-milk/staff-stock", new
        {
            staffUserId = staff.Id,
            staffName = staff.Name,
            qtyLtr = _litres.Value,
            allocatedOn = IstTimeHelper.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            remarks = _remarks.Text.Trim()
        }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The entry is reset only after a successful post, so a rejected allocation keeps its
        // values for another try.
        _litres.Value = 0;
        _remarks.Clear();
        await ReloadAsync().ConfigureAwait(true);
    }
}
