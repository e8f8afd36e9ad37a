using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Lists the businesses a user may open; the chosen one is opened through
/// <see cref="AuthService.SelectBusinessAsync"/> and its session comes back in <see cref="SelectedResult"/>.
/// </summary>
public sealed class BusinessSelectionDialog : Form
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 10f) };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.Firebrick };

    public LoginResult? SelectedResult { get; private set; }

    public BusinessSelectionDialog(AuthService auth, string token, IReadOnlyList<BusinessSummary> businesses, string title)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 360);
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = AuthUiFx.PageBg;
        Padding = new Padding(12);
        foreach (var b in businesses)
            _list.Items.Add(b);
        if (_list.Items.Count > 0)
            _list.SelectedIndex = 0;

        var footer = AuthUiFx.MakeFooter();
        var open = new Button { Text = "Open", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        AuthUiFx.StylePrimary(open);
        AuthUiFx.StyleGhost(cancel);
        footer.Controls.Add(open);
        footer.Controls.Add(cancel);

        open.Click += async (_, _) =>
        {
            if (_list.SelectedItem is not BusinessSummary chosen)
            {
                _status.Text = "Select a business.";
                return;
            }
            open.Enabled = false;
            try
            {
                var (ok, message, result) = await auth.SelectBusinessAsync(token, chosen.BusinessId).ConfigureAwait(true);
                if (!ok || result == null)
                {
                    _status.Text = string.IsNullOrWhiteSpace(message) ? "The selected business could not be opened." : message;
                    return;
                }
                SelectedResult = result;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                _status.Text = PelleVo.ApiClient.ApiUserMessages.ForLogin(null, null, ex);
            }
            finally
            {
                open.Enabled = true;
            }
        };
        _list.DoubleClick += (_, _) => open.PerformClick();

        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(footer);
        AcceptButton = open;
        CancelButton = cancel;
    }
}
