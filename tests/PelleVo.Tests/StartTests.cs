/*
 * Drives the program's start: Program.Main through login, the subscription refusal and a second
 * login, then the main window's menu, favourites, shortcuts, business and branch switching,
 * impersonation, sign-out, access-denied handling, announcements and theme, and the login form's
 * remembered sign-in. OpenMainAsync repeats the login form's sign-in path, including business
 * choice and theme, and returns once the window has requested its announcements. Dialogs are
 * answered by Ui.Expect handlers that are registered before the action that opens them. Private
 * MainForm members are reached by reflection.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The program's start: Program.Main, the login form and the main window with its menus.</summary>
public class StartTests
{
    private const string Seed = "seeds/start.json";

    /// <summary>
    /// The username and password boxes are told apart only by PasswordChar: 0 means no masking.
    /// </summary>
    private static TextBox User(Form form) => Ui.Find<TextBox>(form, t => t.PasswordChar == 0);

    private static TextBox Password(Form form) => Ui.Find<TextBox>(form, t => t.PasswordChar != 0);

    /// <summary>
    /// Matches either the item's Tag or its Text, so an item can be looked up by screen code or by
    /// label; First throws when nothing matches.
    /// </summary>
    private static ToolStripMenuItem Item(MainForm main, string textOrCode) =>
        Ui.MenuItems(Ui.Field<MenuStrip>(main, "_menu").Items).First(i => Equals(i.Tag, textOrCode) || i.Text == textOrCode);

    private static Form? Screen(MainForm main) => Ui.Field<Form?>(main, "_currentScreen");

    /// <summary>
    /// Signs in as the login form does (choosing the first business where the user has several),
    /// then, behind the subscription check, opens the main window.
    /// </summary>
    private static async Task<MainForm> OpenMainAsync(StandIn standIn)
    {
        var auth = new AuthService(standIn.Api);
        var (_, _, result) = await auth.LoginAsync("multi", "pw2");
        if (result!.RequiresBusinessSelection)
            (_, _, result) = await auth.SelectBusinessAsync(result.SelectionToken, result.Businesses[0].BusinessId);
        standIn.Api.SetBearerToken(result!.Token);
        SessionContext.BearerToken = result.Token;
        SessionContext.Bootstrap = result.Bootstrap;
        // Applied only when the bootstrap holds a JSON object, so the main window starts with the
        // user's theme colours.
        if (result.Bootstrap!.Theme is { ValueKind: JsonValueKind.Object } theme)
            SessionContext.CurrentTheme = JsonSerializer.Deserialize<PelleVo.Models.Theme.AppTheme>(theme.GetRawText())!;
        StandIn.MakePowerUser();
        var main = new MainForm(standIn.Api);
        Ui.ShowMain(main);
        // Returns only after the window has asked for the active announcements, so every test
        // starts after that part of the start-up.
        await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/announcements/active"), "the first alerts and announcements");
        return main;
    }

    [Fact]
    public void ProgramStartsChecksForAnUpdateSignsInAndTheSubscriptionCheckBringsTheLoginBack()
    {
        using var standIn = new StandIn(Seed);
        // Clears any session and remembered login so Program.Main shows the login form, not an
        // automatic sign-in.
        SessionContext.Clear();
        RememberedLoginStore.Clear();
        RememberedLoginStore.AutoLoginConsumed = false;
        Ui.Dialog? subscription = null;
        var logins = 0;
        var refused = false;
        Ui.Run(async () =>
        {
            Ui.Expect(f => f is LoginForm, first =>
            {
                logins++;
                // Not awaited, so the handler returns while the sign-in steps carry on.
                _ = SignInAsync(first);
            });
            async Task SignInAsync(Form login)
            {
                User(login).Text = "multi";
                Password(login).Text = "nope";
                Ui.Button(login, "Sign in").PerformClick();
                await Ui.Until(() => Ui.All<Label>(login).Any(l => l.Text == "Invalid username or password."), "the refusal");
                refused = true;
                // These handlers are registered before the second click: the business chooser
                // opens with its default choice, the Subscription box is accepted, and the
                // LoginForm that follows, which is a new one, is closed with Exit.
                Ui.Expect("Choose business", dlg => Ui.Button(dlg, "Open").PerformClick());
                subscription = Ui.Expect(f => f.Text == "Subscription", box =>
                {
                    Ui.Close(box, DialogResult.OK);
                    Ui.Expect(f => f is LoginForm && f != login, again =>
                    {
                        logins++;
                        Ui.Button(again, "Exit").PerformClick();
                    });
                });
                Password(login).Text = "pw2";
                Ui.Button(login, "Sign in").PerformClick();
            }

            try
            {
                // Runs the non-public static Program.Main and returns once the program ends after
                // Exit.
                typeof(MainForm).Assembly.GetType("PelleVo.UI.Program", true)!
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            }
            finally
            {
                // Clears the static busy-scope hooks so later tests start without them.
                DorreViaApiClient.UiBusyScope = null;
                DorreViaApiClient.UiBusyScopeForRequest = null;
            }
            await Task.Yield();
        });
        Assert.Contains(standIn.Server.Requests, r => r.Route == "/app-update/check" && r.Query["app"] == "WINDOWS_APP");
        Assert.True(refused);
        Assert.Contains(standIn.Server.Requests, r => r.Route == "/auth/select-business");
        Assert.StartsWith("Your subscription ended on", subscription!.Message);
        Assert.Equal(2, logins);
        // The subscription refusal leaves no bootstrap behind.
        Assert.Null(SessionContext.Bootstrap);
    }

    [Fact]
    public void TheMenuIsBuiltFromTheBootstrapAndOpensItsScreens()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            var top = Ui.Field<MenuStrip>(main, "_menu").Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList();
            // Only the first seven top-level menus are checked, and in this order.
            Assert.Equal(new[] { "Business", "Favourites", "System", "Masters", "Reports", "Admin", "Help" }, top.Take(7));
            Assert.Contains("Parties & credit", Item(main, "Reports").DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));
            // Appears under Admin because OpenMainAsync made the user a power user.
            Assert.Contains(Ui.MenuItems(Item(main, "Admin").DropDownItems), i => Equals(i.Tag, "STICKER_TEMPLATE"));

            Item(main, "UOM").PerformClick();
            await Ui.Until(() => Screen(main) is UnitsForm, "the units screen");
            Item(main, "RPT_CUSTOMERS").PerformClick();
            await Ui.Until(() => Screen(main) is CustomersReportForm, "the customers report");
            // Only one screen is hosted at a time: the units screen is no longer there once the
            // report opens.
            Assert.Same(Screen(main), Ui.Field<Panel>(main, "_screenHost").Controls.OfType<Form>().Single());
        });
    }

    [Fact]
    public void FavouritesAreAddedFromTheMenuAndCleared()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            // Simulates a right-click on the UOM item by calling the protected OnMouseUp, which
            // adds the screen to the favourites.
            typeof(ToolStripItem).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(Item(main, "UOM"), new object[] { new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) });
            await Ui.Until(() => Item(main, "Favourites").DropDownItems.Count > 0 && Item(main, "Favourites").DropDownItems[0].Text.Contains("Units"), "the favourite");
            // Favourites are stored in the server's settings document as a JSON array string of
            // screen codes.
            Assert.Equal("[\"UOM\"]", standIn.Server.Document("/settings")!["settings"]!["UiFavouriteScreens"]!.GetValue<string>());

            // Registered before the click so the confirmation is answered Yes and its text can be
            // checked afterwards.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Item(main, "Clear all favourites").PerformClick();
            await Ui.Until(() => Item(main, "Favourites").DropDownItems[0].Text == "(No favourites yet)", "the cleared favourites");
            Assert.Equal("Remove all favourite screens?", confirm.Message);
            Assert.Equal("[]", standIn.Server.Document("/settings")!["settings"]!["UiFavouriteScreens"]!.GetValue<string>());
        });
    }

    [Fact]
    public void TheShortcutsPopupListsTheShortcuts()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            // The popup is built by a private method and read back from a private field.
            typeof(MainForm).GetMethod("ShowShortcutsPopup", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, null);
            var popup = Ui.Field<ContextMenuStrip>(main, "_shortcutsPopup");
            var texts = popup.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            Assert.Equal("Keyboard shortcuts", texts[0]);
            Assert.Contains("List and report screens", texts);
            Assert.Contains(texts, t => t.StartsWith("F5") && t.EndsWith("Reload"));
            popup.Close();
        });
    }

    [Fact]
    public void BusinessAndBranchAreSwitched()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            Ui.Expect("Switch Business", dlg =>
            {
                // Picks the second business in the list, which the checks below expect to have ID
                // 2.
                Ui.Find<ListBox>(dlg).SelectedIndex = 1;
                Ui.Button(dlg, "Open").PerformClick();
            });
            Item(main, "Switch business…").PerformClick();
            await Ui.Until(() => SessionContext.BusinessId == 2, "the other business");
            Assert.Equal("Test Dairy", Ui.Field<Label>(main, "_lblHeader").Text);

            Ui.Expect("Branches", dlg =>
            {
                var grid = Ui.Find<DataGridView>(dlg);
                // Making the second row's cell current is what selects the branch to switch to.
                grid.CurrentCell = grid.Rows[1].Cells["BranchName"];
                Ui.Button(dlg, "Switch to branch").PerformClick();
            });
            Item(main, "Switch branch…").PerformClick();
            await Ui.Until(() => Ui.Field<ToolStripStatusLabel>(main, "_branchLabel").Text == "Branch: Town", "the other branch");
        });
    }

    [Fact]
    public void AUserIsImpersonatedAndThePowerUserReturns()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            var acting = Ui.ExpectMessage();
            // Impersonates user ID 3 and expects a message about acting as that user.
            await main.ImpersonateUserAsync(3);
            await Ui.Until(() => acting.Seen, "the acting-as message");
            Assert.Equal("GALRANIA ERP Pro — acting as Clerk Kumar (clerk)", main.Text);
            Assert.True(Ui.Field<Panel>(main, "_impersonationBar").Visible);

            Ui.Field<Button>(main, "_btnStopImpersonation").PerformClick();
            await Ui.Until(() => !SessionContext.IsImpersonating, "the return");
            Assert.Equal("multi", SessionContext.UserName);
            Assert.Equal("GALRANIA ERP Pro", main.Text);
            Assert.False(Ui.Field<Panel>(main, "_impersonationBar").Visible);
        });
    }

    [Fact]
    public void SigningOutClosesTheMainWindowAndAsksForAFreshSignIn()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Item(main, "Log out").PerformClick();
            await Ui.Until(() => main.IsDisposed || !main.Visible, "the closed main window");
            Assert.StartsWith("Log out of GALRANIA ERP Pro?", confirm.Message);
            Assert.True(SessionContext.RequestRelogin);
            Assert.Null(SessionContext.BearerToken);
        });
    }

    [Fact]
    public void ABusinessAccessDeniedReplySignsTheSessionOut()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            // Puts a notifications reply carrying BUSINESS_ACCESS_DENIED on the server, so the
            // refresh below receives it.
            await standIn.Api.PutJsonAsync("/notifications", new { code = "BUSINESS_ACCESS_DENIED" });
            var blocked = Ui.ExpectMessage();
            Ui.Field<ToolStripStatusLabel>(main, "_notifyRefresh").PerformClick();
            await Ui.Until(() => main.IsDisposed || !main.Visible, "the signed-out main window");
            Assert.True(blocked.Seen);
            Assert.True(SessionContext.RequestRelogin);
        });
    }

    [Fact]
    public void AnnouncementsAlertsAndTheUsersThemeShowInTheMainWindow()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await OpenMainAsync(standIn);
            var banner = Ui.Find<AnnouncementBannerHost>(main);
            await Ui.Until(() => banner.Visible, "the announcement banner");
            Assert.Contains("Maintenance tonight", Ui.Find<Label>(banner).Text);
            await Ui.Until(() => Ui.Field<ToolStripStatusLabel>(main, "_notifyLabel").Text == "Unread alerts: 2", "the unread alerts");
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Alerts (2)");
            // The menu colour comes from the theme in the seed's bootstrap, which OpenMainAsync
            // applied.
            Assert.Equal(ColorTranslator.FromHtml("#7A1F5C").ToArgb(), Ui.Field<MenuStrip>(main, "_menu").BackColor.ToArgb());

            // Calls the label's protected OnClick, as a click on the banner would, which opens the
            // announcements screen.
            Ui.Invoke(Ui.Find<Label>(banner), "OnClick", EventArgs.Empty);
            await Ui.Until(() => Screen(main) is AnnouncementsListForm, "the announcements screen");
        });
    }

    [Fact]
    public void LoginRefusesAWrongPasswordThenSignsInChoosingABusiness()
    {
        using var standIn = new StandIn();
        SessionContext.Clear();
        RememberedLoginStore.Clear();
        Ui.Run(async () =>
        {
            // Shown non-modally, so the test keeps running and reads the result through
            // DialogResult.
            var login = new LoginForm(standIn.Api, new AuthService(standIn.Api));
            login.Show();
            User(login).Text = "multi";
            Password(login).Text = "nope";
            Ui.Button(login, "Sign in").PerformClick();
            await Ui.Until(() => Ui.All<Label>(login).Any(l => l.Text == "Invalid username or password."), "the refusal");
            // A refused password leaves the form open without an OK result.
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
            // The chosen business's bootstrap is refused by the license check.
            var (allow, _) = await LicenseCheckService.ValidateAsync(SessionContext.Bootstrap);
            Assert.False(allow);
        });
    }

    [Fact]
    public void ARememberedSignInIsUsedOncePerRun()
    {
        using var standIn = new StandIn();
        SessionContext.Clear();
        RememberedLoginStore.Save("owner", "pw1", 7);
        // Lets the remembered sign-in be used once in this run.
        RememberedLoginStore.AutoLoginConsumed = false;
        try
        {
            Ui.Run(async () =>
            {
                var first = new LoginForm(standIn.Api, new AuthService(standIn.Api));
                first.Show();
                await Ui.Until(() => first.DialogResult == DialogResult.OK, "the remembered sign-in");
                Assert.Equal("owner", SessionContext.UserName);

                // A forced relogin does not bring the remembered sign-in back in the same run.
                SessionContext.ForceRelogin();
                var again = new LoginForm(standIn.Api, new AuthService(standIn.Api));
                again.Show();
                // Waits 1.5 s for an automatic sign-in that should not happen.
                await Task.Delay(1500);
                Assert.Equal(DialogResult.None, again.DialogResult);
                // One login request in total: only the first form signed in.
                Assert.Equal(1, standIn.Server.Requests.Count(r => r.Route == "/auth/login"));
            });
        }
        finally
        {
            // Removes the saved sign-in so later tests start with none.
            RememberedLoginStore.Clear();
        }
    }
}
