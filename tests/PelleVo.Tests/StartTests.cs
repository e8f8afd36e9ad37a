using PelleVo.Services;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The program's start: the login form, as Program.Main shows it.</summary>
public class StartTests
{
    private static TextBox User(Form form) => Ui.Find<TextBox>(form, t => t.PasswordChar == 0);

    private static TextBox Password(Form form) => Ui.Find<TextBox>(form, t => t.PasswordChar != 0);

    [Fact]
    public void LoginRefusesAWrongPasswordThenSignsInChoosingABusiness()
    {
        using var standIn = new StandIn();
        SessionContext.Clear();
        RememberedLoginStore.Clear();
        Ui.Run(async () =>
        {
            var login = new LoginForm(standIn.Api, new AuthService(standIn.Api));
            login.Show();
            User(login).Text = "multi";
            Password(login).Text = "nope";
            Ui.Button(login, "Sign in").PerformClick();
            await Ui.Until(() => Ui.All<Label>(login).Any(l => l.Text == "Invalid username or password."), "the refusal");
            Assert.NotEqual(DialogResult.OK, login.DialogResult);

            var chooser = Ui.Expect("Choose business", dlg =>
            {
                Ui.Find<ListBox>(dlg).SelectedIndex = 1;
                Ui.Button(dlg, "Open").PerformClick();
            });
            Password(login).Text = "pw2";
            Ui.Button(login, "Sign in").PerformClick();
            await Ui.Until(() => login.DialogResult == DialogResult.OK, "the sign-in");
            Assert.True(chooser.Seen);
            Assert.Equal(2, SessionContext.BusinessId);
            Assert.Equal("Test Dairy", SessionContext.BusinessName);
            Assert.False(string.IsNullOrEmpty(SessionContext.BearerToken));
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/auth/select-business");
            var (allow, _) = await LicenseCheckService.ValidateAsync(SessionContext.Bootstrap);
            Assert.False(allow);
        });
    }
}
