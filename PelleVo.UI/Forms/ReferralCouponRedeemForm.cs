/*
 * Shows customers' referral coupon balances from the API and posts a redemption for one of them.
 * ReloadAsync fetches balances limited to redeemable customers. It stores the redeem limit, binds
 * every row to the grid and fills the customer combo. Choosing a customer suggests an amount from
 * the limit and that customer's balance. RedeemAsync checks the amount against the limit, asks for
 * confirmation, posts the redemption and then reloads. The shared _redeemLimit is written only by
 * ReloadAsync and read by the selection handler and RedeemAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms
{
    /// <summary>Redeem referral coupons against customer credit balance.</summary>
    public sealed class ReferralCouponRedeemForm : Form
    {
        private readonly DorreViaApiClient _api;
        private readonly ComboBox _cmbCustomer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 260, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, Margin = new Padding(0, 2, 8, 2) };
        private readonly NumericUpDown _numAmount = new NumericUpDown { DecimalPlaces = 2, Minimum = 1m, Maximum = 10000000m, Value = 1000m, Width = 120, Margin = new Padding(0, 2, 8, 2) };
        private readonly PasteableDateField _dtp = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        private readonly TextBox _txtNotes = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 420, Height = 60, Multiline = true, Margin = new Padding(0, 2, 8, 2) };
        private readonly Label _lblBal = new Label { AutoSize = true, Tag = "Welcome" };
        private readonly Label _lblLimit = new Label { AutoSize = true, Tag = "Welcome" };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        /// <summary>
        /// Stays at 1000 until a reload returns a numeric limit, and a later reload without one
        /// keeps whatever value was last stored.
        /// </summary>
        private decimal _redeemLimit = 1000m;

        public ReferralCouponRedeemForm(DorreViaApiClient api)
        {
            _api = api;
            Text = "Redeem coupons";
            Width = 1100;
            Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            _dtp.Margin = new Padding(0, 2, 8, 2);
            _dtp.Width = 152;

            var head = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6, RowCount = 3, Padding = new Padding(8) };
            // The first five columns size to their content and the sixth takes the remaining
            // width, so the header row does not stretch its controls.
            for (var i = 0; i < 5; i++)
                head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            head.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            head.Controls.Add(new Label { Text = "Customer (redeemable)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            head.Controls.Add(new Label { Text = "Amount", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0);
            head.Controls.Add(new Label { Text = "Date", AutoSize = true, Anchor = AnchorStyles.Left }, 4, 0);

            head.Controls.Add(_cmbCustomer, 0, 1);
            // Spanning the combo and the amount box over two columns each keeps the Amount and
            // Date labels, placed at columns 2 and 4, directly above their inputs.
            head.SetColumnSpan(_cmbCustomer, 2);
            head.Controls.Add(_numAmount, 2, 1);
            head.SetColumnSpan(_numAmount, 2);
            head.Controls.Add(_dtp, 4, 1);

            var btnBar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
            btnBar.Controls.Add(new Label { Text = "Notes / products given", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
            btnBar.Controls.Add(_txtNotes);
            var btnRedeem = new Button { Text = "Redeem", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            btnBar.Controls.Add(btnRedeem);
            btnBar.Controls.Add(btnReload);
            btnBar.Controls.Add(_lblLimit);
            btnBar.Controls.Add(_lblBal);
            head.Controls.Add(btnBar, 0, 2);
            head.SetColumnSpan(btnBar, 6);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(head, 0, 0);
            root.Controls.Add(_grid, 0, 1);
            Controls.Add(root);

            _cmbCustomer.SelectedIndexChanged += (_, _) =>
            {
                if (_cmbCustomer.SelectedItem is not CustItem ci) return;
                _lblBal.Text = $"Available: ₹{ci.Balance:0.####}";
                // Suggests the limit, capped at the balance. With limit 1000 and balance 5000 this
                // gives 1000. With balance 750 it gives 750. With balance 0.5 it gives 0.5, which
                // the next line raises to the minimum of 1.
                var suggested = Math.Min(ci.Balance, Math.Max(_redeemLimit, _numAmount.Minimum));
                if (suggested < _numAmount.Minimum) suggested = _numAmount.Minimum;
                if (suggested > _numAmount.Maximum) suggested = _numAmount.Maximum;
                if (suggested > ci.Balance && ci.Balance >= _numAmount.Minimum) suggested = ci.Balance;
                // Setting Value outside Minimum..Maximum throws, so a failure is swallowed and the
                // previous amount stays.
                try { _numAmount.Value = suggested; }
                catch { /* ignore */ }
            };

            // Headers are re-applied after every binding, because each reload assigns a new
            // DataSource and regenerates the columns.
            _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // ConfigureAwait(true) resumes on the UI thread, so the handlers can update controls
            // after the await.
            btnRedeem.Click += async (_, _) => await RedeemAsync().ConfigureAwait(true);
            btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            // The first fetch runs on Load instead of in the constructor, so the form is built and
            // themed before any network call.
            Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        }

        private async Task ReloadAsync()
        {
            // The token is read from the session on every call, so a token that changed since the
            // form opened is still used.
            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.GetAsync("/referral-coupons/balances", default, new Dictionary<string, string> { ["redeemableOnly"] = "1" }).ConfigureAwait(true);
            // The combo is cleared before the result is checked. A failed reload therefore leaves
            // no selectable customer, and RedeemAsync shows its warning.
            _cmbCustomer.Items.Clear();
            if (!r.Success || r.Data == null)
            {
                // On failure the server message takes the place of the limit text.
                _lblLimit.Text = r.Message;
                _grid.DataSource = null;
                return;
            }

            // The limit changes only when redeemLimit is a JSON number that fits a decimal. A
            // string or missing value leaves the previous limit.
            if (r.Data.Value.TryGetProperty("redeemLimit", out var rl) && rl.ValueKind == JsonValueKind.Number && rl.TryGetDecimal(out var lim))
                _redeemLimit = lim;
            _lblLimit.Text = $"Redeem limit: ₹{_redeemLimit:0.####} (balance must reach this amount)";

            if (r.Data.Value.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                // The grid shows every returned row, while the combo below takes only rows with a
                // positive numeric CustomerId.
                _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(rows);
                foreach (var row in rows.EnumerateArray())
                {
                    // A missing or non-numeric CustomerId becomes 0, so the row is left out of the
                    // combo.
                    var id = row.TryGetProperty("CustomerId", out var idj) && idj.ValueKind == JsonValueKind.Number ? idj.GetInt32() : 0;
                    if (id <= 0) continue;
                    var bal = 0m;
                    if (row.TryGetProperty("Balance", out var balj))
                    {
                        // Balance may arrive as a number or as text. Text is parsed with the
                        // invariant culture, and a failed parse leaves the balance at 0.
                        if (balj.ValueKind == JsonValueKind.Number)
                            bal = balj.GetDecimal();
                        else
                            decimal.TryParse(balj.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out bal);
                    }

                    // Null string values become empty strings, which keeps ToString free of "null"
                    // gaps.
                    _cmbCustomer.Items.Add(new CustItem
                    {
                        Id = id,
                        Code = row.TryGetProperty("CustomerCode", out var cc) ? cc.GetString() ?? "" : "",
                        Name = row.TryGetProperty("CustomerName", out var cn) ? cn.GetString() ?? "" : "",
                        Mobile = row.TryGetProperty("Mobile", out var mpRow) ? (mpRow.GetString() ?? "") : "",
                        Balance = bal
                    });
                }
            }
            else
                _grid.DataSource = null;

            // Selecting the first entry raises SelectedIndexChanged, which refreshes the balance
            // label and the suggested amount. With an empty list, the balance label keeps its
            // earlier text.
            if (_cmbCustomer.Items.Count > 0) _cmbCustomer.SelectedIndex = 0;
        }

        private async Task RedeemAsync()
        {
            // Relies on the selected CustItem, so text typed into the editable combo without
            // choosing an entry does not count as a selection.
            if (_cmbCustomer.SelectedItem is not CustItem ci)
            {
                MessageBox.Show(this, "Select a customer with redeemable balance.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the lower bound is checked here, and the amount is not compared with the
            // customer's balance.
            if (_numAmount.Value < _redeemLimit)
            {
                MessageBox.Show(this, $"Amount must be at least the redeem limit (₹{_redeemLimit:0.####}).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show(this, $"Redeem ₹{_numAmount.Value:0.####} for {ci.Name}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _api.SetBearerToken(SessionContext.BearerToken);
            // The date is formatted through DatePickerHelper.ToApiDate, and the notes are trimmed
            // before sending.
            var body = new { customerId = ci.Id, amount = _numAmount.Value, date = DatePickerHelper.ToApiDate(_dtp), notes = _txtNotes.Text.Trim() };
            var r = await _api.PostJsonAsync("/referral-coupons/redeem", body).ConfigureAwait(true);
            if (!r.Success)
            {
                MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(this, "Coupon redeemed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Notes are cleared only after a successful post. The reload then refreshes balances
            // and re-selects the first customer, which resets the suggested amount.
            _txtNotes.Clear();
            await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Combo entry for one customer. Its ToString text is what the dropdown displays and what
        /// SuggestAppend autocomplete matches against.
        /// </summary>
        private sealed class CustItem
        {
            public int Id { get; init; }
            public string Code { get; init; } = "";
            public string Name { get; init; } = "";
            public string Mobile { get; init; } = "";
            public decimal Balance { get; init; }

            /// <summary>Human-readable dropdown entry.</summary>
            public override string ToString()
            {
                // The mobile part is left out when blank. For example, code C1, name Asha, balance
                // 1200 shows as "C1 - Asha (₹1200)".
                if (!string.IsNullOrWhiteSpace(Mobile))
                    return $"{Code} - {Name} - {Mobile} (₹{Balance:0.##})";
                return $"{Code} - {Name} (₹{Balance:0.##})";
            }
        }
    }
}
