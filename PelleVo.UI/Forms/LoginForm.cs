/*
 * Collects a username and password, signs in through AuthService, and for a user with several
 * businesses runs the selection dialog to get the final result. Apply then writes the token to the
 * client and to SessionContext, along with the bootstrap and, when one is given, the user's theme.
 * Setting DialogResult to OK then closes the form. On Shown, a stored sign-in fills the fields and
 * signs in automatically. The consumed flag is set before that attempt, so a failed attempt or a
 * later return to this form does not retry it.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// The sign-in window. It closes with OK only once signed in, with the session's token and
/// bootstrap in <see cref="SessionContext"/> and the token on the client; a user with several
/// businesses chooses one first. A remembered sign-in is used once per run, so after a sign-out
/// the form waits for a fresh sign-in.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly AuthService _auth;
    private readonly TextBox _txtUser;
    private readonly TextBox _txtPassword;
    private readonly Button _btnSignIn = new() { Text = "Sign in", Width = 140 };
    /// <summary>
    /// Shows validation and sign-in messages and is cleared at the start of each attempt.
    /// </summary>
    private readonly Label _status = new()
    {
        Dock = DockStyle.Top, Height = 40, ForeColor = Color.Firebrick, BackColor = AuthUiFx.PageBg,
        TextAlign = ContentAlignment.MiddleLeft
    };

    public LoginForm(DorreViaApiClient api, AuthService auth)
    {
        _api = api;
        _auth = auth;
        Text = AppConstants.AppName + " — Sign in";
        ClientSize = new Size(460, 560);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = AuthUiFx.PageBg;

        var header = AuthUiFx.CreateAnimatedHeader(this, "🔐", AppConstants.AppName, "Sign in to continue");
        var body = AuthUiFx.MakeBody();
        var userField = AuthUiFx.MakeLabeledField("Username", "Your username", out _txtUser, icon: "👤");
        var passwordField = AuthUiFx.MakeLabeledField("Password", "Your password", out _txtPassword, password: true, icon: "🔑");
        var links = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, BackColor = AuthUiFx.PageBg };
        var register = new LinkLabel { Text = "Register new business", AutoSize = true, Margin = new Padding(0, 8, 16, 0) };
        var portal = new LinkLabel { Text = "Online license settings", AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        links.Controls.Add(register);
        links.Controls.Add(portal);
        body.Controls.Add(links);
        // Top-docked controls stack with the last one added at the top, so the order on screen is
        // username, password, status, links.
        body.Controls.Add(_status);
        body.Controls.Add(passwordField);
        body.Controls.Add(userField);

        var footer = AuthUiFx.MakeFooter();
        var cancel = new Button { Text = "Exit", Width = 110, DialogResult = DialogResult.Cancel };
        AuthUiFx.StylePrimary(_btnSignIn);
        AuthUiFx.StyleGhost(cancel);
        footer.Controls.Add(_btnSignIn);
        footer.Controls.Add(cancel);

        // The filling body is added before the header and footer, so it takes only the space left
        // between them.
        Controls.Add(body);
        Controls.Add(header);
        Controls.Add(footer);
        // Enter signs in; Esc triggers Exit, whose DialogResult is Cancel.
        AcceptButton = _btnSignIn;
        CancelButton = cancel;

        _btnSignIn.Click += async (_, _) => await SignInAsync().ConfigureAwait(true);
        register.LinkClicked += (_, _) =>
        {
            using var dlg = new BusinessRegisterForm(_api);
            dlg.ShowDialog(this);
        };
        portal.LinkClicked += (_, _) =>
        {
            using var dlg = new LoginPortalSettingsDialog(_api);
            dlg.ShowDialog(this);
        };
        AuthUiFx.FadeIn(this);
        Shown += async (_, _) =>
        {
            // Stops when the remembered sign-in was already used in this run, or when nothing is
            // stored.
            if (RememberedLoginStore.AutoLoginConsumed || RememberedLoginStore.TryLoad(out var password) is not { } entry)
                return;
            // Set before the await, so even a failed automatic attempt is not repeated.
            RememberedLoginStore.AutoLoginConsumed = true;
            _txtUser.Text = entry.UserName;
            _txtPassword.Text = password;
            await SignInAsync().ConfigureAwait(true);
        };
    }

    private async Task SignInAsync()
    {
        var user = _txtUser.Text.Trim();
        // The username is trimmed, but the password is used exactly as typed.
        if (user.Length == 0 || _txtPassword.Text.Length == 0)
        {
            _status.Text = "Enter your username and password.";
            return;
        }

        // Disabled during the call so Enter or a second click cannot start another attempt; the
        // finally block re-enables it.
        _btnSignIn.Enabled = false;
        _status.Text = "";
        UseWaitCursor = true;
        try
        {
            var (ok, message, result) = await _auth.LoginAsync(user, _txtPassword.Text).ConfigureAwait(true);
            if (!ok || result == null)
            {
                _status.Text = message;
                return;
            }

            if (result.RequiresBusinessSelection)
            {
                using var dlg = new BusinessSelectionDialog(_auth, result.SelectionToken, result.Businesses, "Choose business");
                // Cancelling business selection leaves the form open and not signed in.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedResult == null)
                    return;
                result = dlg.SelectedResult;
            }

            Apply(result);
            // Setting DialogResult on a modal form closes it with OK.
            DialogResult = DialogResult.OK;
        }
        finally
        {
            UseWaitCursor = false;
            _btnSignIn.Enabled = true;
        }
    }

    /// <summary>Keeps the session as the rest of the program reads it, with the user's theme.</summary>
    private void Apply(LoginResult result)
    {
        _api.SetBearerToken(result.Token);
        SessionContext.BearerToken = result.Token;
        SessionContext.Bootstrap = result.Bootstrap;
        // The theme is replaced only when the bootstrap's theme is a JSON object that deserializes
        // (property names matched case-insensitively); otherwise the current theme stays.
        if (result.Bootstrap?.Theme is { ValueKind: JsonValueKind.Object } theme
            && JsonSerializer.Deserialize<PelleVo.Models.Theme.AppTheme>(theme.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) is { } appTheme)
            SessionContext.CurrentTheme = appTheme;
    }
}
