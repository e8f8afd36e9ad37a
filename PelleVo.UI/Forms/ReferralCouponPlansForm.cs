/*
 * Edits referral coupon plans through an API: plans load into a read-only grid, choosing a row
 * copies it into the editor fields, and the buttons send create, update or deactivate requests.
 * The selected plan type decides which inputs are shown: fixed plans use an amount, percent plans
 * use a percentage and an optional minimum first bill. The nullable _editingId is the shared state
 * between these steps: loading a row sets it, ClearEditor clears it, and it picks PUT over POST
 * and targets DELETE. Each request first sets the bearer token from SessionContext, and each
 * successful save or deactivation clears the editor and then reloads the grid.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class ReferralCouponPlansForm : Form
{
    /// <summary>
    /// These wire values are sent as planType and compared against the value NormalizePlanType
    /// derives from grid rows.
    /// </summary>
    private const string PlanTypeFixed = "FIXED";
    private const string PlanTypePercentFirstBill = "PERCENT_FIRST_BILL";

    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid;
    private readonly TextBox _txtName;
    private readonly ComboBox _cmbPlanType;
    private readonly NumericUpDown _numAmount;
    private readonly NumericUpDown _numPercent;
    private readonly CheckBox _chkMinBill;
    private readonly NumericUpDown _numMinBill;
    private readonly NumericUpDown _numSort;
    private readonly Label _lblAmount;
    private readonly Label _lblPercent;
    private readonly Label _status;
    /// <summary>
    /// Id of the plan loaded from the grid, or null after ClearEditor; SaveAsync and
    /// DeactivateAsync treat null, zero or negative as no selection.
    /// </summary>
    private int? _editingId;

    public ReferralCouponPlansForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Coupon details";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        _txtName = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 220, Height = 34 };

        _cmbPlanType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _cmbPlanType.Items.Add(new PlanTypeItem { Id = PlanTypeFixed, Label = "Fixed commission" });
        _cmbPlanType.Items.Add(new PlanTypeItem { Id = PlanTypePercentFirstBill, Label = "% commission on first bill of new customer" });
        // The index is set before the handler is attached, so UpdatePlanTypeUi does not run while
        // the labels and number boxes it touches are still unassigned; it runs explicitly once
        // everything exists.
        _cmbPlanType.SelectedIndex = 0;
        _cmbPlanType.SelectedIndexChanged += (_, _) => UpdatePlanTypeUi();

        _numAmount = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 10000000, Value = 50, Width = 120 };

        _numPercent = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 100, Value = 5, Width = 100 };

        _chkMinBill = new CheckBox { Text = "Minimum first bill amount?", AutoSize = true, Padding = new Padding(12, 8, 6, 0) };
        // The lambda reads _numMinBill, which is assigned further down; that works because the
        // handler only runs on later clicks, after construction has finished.
        _chkMinBill.CheckedChanged += (_, _) =>
        {
            _numMinBill.Enabled = IsPercentPlan() && _chkMinBill.Checked;
            if (!_chkMinBill.Checked)
                _numMinBill.Value = 0;
        };

        _numMinBill = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 10000000, Value = 0, Width = 120, Enabled = false };
        _numSort = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = 0, Width = 80 };

        _lblAmount = new Label { Text = "Fixed amount", AutoSize = true, Padding = new Padding(12, 8, 6, 0) };
        _lblPercent = new Label { Text = "Commission %", AutoSize = true, Padding = new Padding(12, 8, 6, 0) };
        _status = new Label { AutoSize = true, Tag = "Welcome" };

        var editorRow1 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        editorRow1.Controls.Add(new Label { Text = "Plan name", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        editorRow1.Controls.Add(_txtName);
        editorRow1.Controls.Add(new Label { Text = "Plan type", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        editorRow1.Controls.Add(_cmbPlanType);
        editorRow1.Controls.Add(_lblAmount);
        editorRow1.Controls.Add(_numAmount);
        editorRow1.Controls.Add(_lblPercent);
        editorRow1.Controls.Add(_numPercent);
        editorRow1.Controls.Add(_chkMinBill);
        editorRow1.Controls.Add(_numMinBill);
        editorRow1.Controls.Add(new Label { Text = "Sort", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        editorRow1.Controls.Add(_numSort);

        var addButton = new Button { Text = "Add plan", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var updateButton = new Button { Text = "Update selected", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var deactivateButton = new Button { Text = "Deactivate", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var clearButton = new Button { Text = "Clear", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var reloadButton = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        editorRow1.Controls.AddRange(new Control[] { addButton, updateButton, deactivateButton, clearButton, reloadButton });

        addButton.Click += async (_, _) => await SaveAsync(true);
        // Update falls back to POST inside SaveAsync when no row is loaded.
        updateButton.Click += async (_, _) => await SaveAsync(false);
        deactivateButton.Click += async (_, _) => await DeactivateAsync();
        clearButton.Click += (_, _) => ClearEditor();
        reloadButton.Click += async (_, _) => await ReloadAsync();
        _grid.SelectionChanged += (_, _) => LoadSelectedIntoEditor();
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.Controls.Add(editorRow1, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Syncs visibility with the initial Fixed selection, and the first fetch waits until the
        // form is loaded.
        UpdatePlanTypeUi();
        Load += async (_, _) => await ReloadAsync();
    }

    private bool IsPercentPlan() =>
        _cmbPlanType.SelectedItem is PlanTypeItem i && i.Id == PlanTypePercentFirstBill;

    /// <summary>
    /// Falls back to FIXED when nothing is selected.
    /// </summary>
    private string CurrentPlanType() =>
        _cmbPlanType.SelectedItem is PlanTypeItem i ? i.Id : PlanTypeFixed;

    /// <summary>
    /// Switching to fixed also clears the minimum bill and restores the default amount. For
    /// example, if the amount is 0 and the user switches to percent and back, the amount returns to
    /// 50; a percent of 0 likewise becomes 5.
    /// </summary>
    private void UpdatePlanTypeUi()
    {
        var percent = IsPercentPlan();
        _lblAmount.Visible = !percent;
        _numAmount.Visible = !percent;
        _lblPercent.Visible = percent;
        _numPercent.Visible = percent;
        _chkMinBill.Visible = percent;
        _numMinBill.Visible = percent;
        _numMinBill.Enabled = percent && _chkMinBill.Checked;
        if (!percent)
        {
            _chkMinBill.Checked = false;
            _numMinBill.Value = 0;
            if (_numAmount.Value < 0.01m)
                _numAmount.Value = 50;
        }
        else if (_numPercent.Value <= 0)
        {
            _numPercent.Value = 5;
        }
    }

    /// <summary>
    /// Expects a data object with an "items" array and turns each element into a grid row; a failed
    /// call shows the API message, and a missing array shows "No plans", both with an empty grid.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var rsp = await _api.GetAsync("/referral-coupons/plans");
        if (!rsp.Success || !rsp.Data.HasValue)
        {
            _status.Text = rsp.Message;
            _grid.DataSource = null;
            return;
        }

        var d = rsp.Data.Value;
        if (d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
            // For example, three elements show "3 plan(s)".
            _status.Text = $"{items.GetArrayLength()} plan(s)";
        }
        else
        {
            _grid.DataSource = null;
            _status.Text = "No plans";
        }
    }

    private void ClearEditor()
    {
        // Clearing the id first makes a later Update click create a new plan instead of
        // overwriting the last one.
        _editingId = null;
        _txtName.Clear();
        _cmbPlanType.SelectedIndex = 0;
        _numAmount.Value = 50;
        _numPercent.Value = 5;
        _chkMinBill.Checked = false;
        _numMinBill.Value = 0;
        _numSort.Value = 0;
        // The index change above may already fire UpdatePlanTypeUi before the amounts are reset,
        // so it runs again once all defaults are in place.
        UpdatePlanTypeUi();
    }

    private void LoadSelectedIntoEditor()
    {
        if (_grid.CurrentRow?.DataBoundItem is System.Data.DataRowView row)
        {
            // An id cell that is empty or not an integer gives 0, which counts as no selection.
            _editingId = ToInt(row["ReferralCouponPlanId"]);
            _txtName.Text = row["PlanName"]?.ToString() ?? "";
            // A table without a PlanType column is treated as fixed.
            var planType = NormalizePlanType(row.Row.Table.Columns.Contains("PlanType") ? row["PlanType"]?.ToString() : null);
            // Selecting the item fires SelectedIndexChanged, whose UpdatePlanTypeUi may reset
            // values; the final call at the end settles visibility after every value is loaded.
            for (var i = 0; i < _cmbPlanType.Items.Count; i++)
            {
                if (_cmbPlanType.Items[i] is PlanTypeItem pt && pt.Id == planType)
                {
                    _cmbPlanType.SelectedIndex = i;
                    break;
                }
            }

            // Out-of-range values are skipped because NumericUpDown.Value rejects anything outside
            // Minimum..Maximum. For example, "12.5" loads 12.5, "0" loads the default 50, and "-3"
            // leaves the previous amount.
            if (decimal.TryParse(row["PlanAmount"]?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount) &&
                amount >= _numAmount.Minimum && amount <= _numAmount.Maximum)
                _numAmount.Value = amount > 0 ? amount : 50;

            // Same pattern: 0 becomes the default 5, values above 100 leave the current percent.
            if (row.Row.Table.Columns.Contains("CommissionPercent") &&
                decimal.TryParse(row["CommissionPercent"]?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var pct) &&
                pct >= _numPercent.Minimum && pct <= _numPercent.Maximum)
                _numPercent.Value = pct > 0 ? pct : 5;

            var minBill = 0m;
            if (row.Row.Table.Columns.Contains("MinFirstBillAmount") &&
                decimal.TryParse(row["MinFirstBillAmount"]?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var mb) && mb >= 0)
                minBill = mb;

            // The checkbox is ticked only for a percent plan with a positive minimum. For example,
            // a percent plan with 250 shows the box ticked and 250; a fixed plan with 250 leaves
            // it unticked, and UpdatePlanTypeUi then zeroes the field.
            _chkMinBill.Checked = planType == PlanTypePercentFirstBill && minBill > 0;
            // A minimum above the control's maximum is shown as 0.
            _numMinBill.Value = minBill <= _numMinBill.Maximum ? minBill : 0;

            // Parsed with the current culture; a negative or unparsable sort order keeps the
            // previous value.
            if (int.TryParse(row["SortOrder"]?.ToString(), out var s) && s >= 0)
                _numSort.Value = s;

            UpdatePlanTypeUi();
        }
    }

    private async Task SaveAsync(bool create)
    {
        // The checks run in order, and the first failure shows a warning and returns before any
        // request is sent.
        var name = _txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Enter a plan name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var planType = CurrentPlanType();
        if (planType == PlanTypeFixed && _numAmount.Value <= 0)
        {
            MessageBox.Show(this, "Fixed amount must be greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (planType == PlanTypePercentFirstBill && _numPercent.Value <= 0)
        {
            MessageBox.Show(this, "Commission percent must be greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (planType == PlanTypePercentFirstBill && _chkMinBill.Checked && _numMinBill.Value <= 0)
        {
            MessageBox.Show(this, "Enter the minimum first bill amount, or uncheck the option.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // Fields that do not belong to the chosen type are sent as 0, and isActive is sent as true
        // on both create and update.
        var body = new
        {
            planName = name,
            planType,
            planAmount = planType == PlanTypeFixed ? _numAmount.Value : 0m,
            commissionPercent = planType == PlanTypePercentFirstBill ? _numPercent.Value : 0m,
            minFirstBillAmount = (planType == PlanTypePercentFirstBill && _chkMinBill.Checked) ? _numMinBill.Value : 0m,
            sortOrder = (int)_numSort.Value,
            isActive = true
        };

        // POST is used when create is true or no positive id is loaded, so "Update selected" with
        // nothing loaded creates a new plan.
        var rsp = create || _editingId is not > 0
            ? await _api.PostJsonAsync("/referral-coupons/plans", body)
            : await _api.PutJsonAsync($"/referral-coupons/plans/{_editingId.Value}", body);

        if (!rsp.Success)
        {
            // On failure the editor keeps its values so the user can correct them and retry.
            MessageBox.Show(this, rsp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ClearEditor();
        await ReloadAsync();
    }

    private async Task DeactivateAsync()
    {
        // Needs a plan loaded from the grid and a Yes answer before the DELETE request is sent.
        if (_editingId is not > 0)
        {
            MessageBox.Show(this, "Select a plan first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this, "Deactivate this plan?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var rsp = await _api.DeleteAsync($"/referral-coupons/plans/{_editingId.Value}");
        if (!rsp.Success)
        {
            MessageBox.Show(this, rsp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ClearEditor();
        await ReloadAsync();
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and several aliases count as percent. For
    /// example, " percentage " gives PERCENT_FIRST_BILL, while null, empty or anything unknown
    /// gives FIXED.
    /// </summary>
    private static string NormalizePlanType(string? raw)
    {
        var u = (raw ?? "").Trim().ToUpperInvariant();
        return u is PlanTypePercentFirstBill or "PERCENT" or "PERCENTAGE" or "FIRST_BILL_PERCENT" or "COMMISSION_PERCENT"
            ? PlanTypePercentFirstBill
            : PlanTypeFixed;
    }

    /// <summary>
    /// Null, DBNull or text that is not an integer gives 0. For example, "42" gives 42 and "4.2"
    /// gives 0.
    /// </summary>
    private static int ToInt(object? v) =>
        v is null or DBNull ? 0 : int.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), out var i) ? i : 0;

    /// <summary>
    /// ToString returns Label, so the combo box shows the label while the code compares Id.
    /// </summary>
    private sealed class PlanTypeItem
    {
        public string Id { get; init; } = PlanTypeFixed;
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }
}
