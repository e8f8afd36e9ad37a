/*
 * Drives the administration, account and power-user WinForms screens end to end against a StandIn
 * loaded from a JSON seed. Each test disposes its StandIn after Ui.Run, signs in (as a power user
 * where the screen needs it) and builds the form with standIn.Api or through MainForm. It waits
 * with Ui.Until for data to appear, and arms Ui.Expect or Ui.ExpectMessage before the click that
 * opens a dialog. It then checks the request bodies the StandIn recorded or the documents its
 * server now holds. Sign-in results live in the static SessionContext, so screens built afterwards
 * read the session from there rather than from the test.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// The administration screens and the account / power-user menus' screens, opened with the
/// constructor calls MainForm makes, against the stand-in with seeds/admin.json.
/// </summary>
public class AdminTests
{
    /// <summary>
    /// Most tests load this seed; the role and menu-name tests use seeds/program.json, which holds
    /// three roles instead of two.
    /// </summary>
    private const string Seed = "seeds/admin.json";

    /// <summary>
    /// Takes the one DataGridView Ui.Find returns; the report test, whose form has two grids, uses
    /// Ui.All and indexes them instead.
    /// </summary>
    private static DataGridView Grid(Form form) => Ui.Find<DataGridView>(form);

    /// <summary>
    /// Leaves out the placeholder row an editable grid shows for typing a new record, so the count
    /// is the number of data rows only.
    /// </summary>
    private static int Rows(Form form) => Grid(form).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// True once any recorded request matches method and route; it checks neither the body nor how
    /// many times the call was made.
    /// </summary>
    private static bool Got(StandIn standIn, string method, string route) =>
        standIn.Server.Requests.Any(r => r.Method == method && r.Route == route);

    /// <summary>Signs in and makes the session user a power user, as the power-user menus need.</summary>
    private static async Task SignInAsPowerUserAsync(StandIn standIn)
    {
        // These credentials must match a user in the seed the StandIn was created with.
        await standIn.SignInAsync("owner", "pw1");
        // Runs after the sign-in has filled the session, as both helpers here do.
        StandIn.MakePowerUser();
    }

    /// <summary>Signs in a user of several businesses and opens the first, as the login form does.</summary>
    private static async Task SignInToFirstBusinessAsync(StandIn standIn)
    {
        var auth = new AuthService(standIn.Api);
        // The third item of the result carries the selection token used to choose one of the
        // user's businesses.
        var (_, _, login) = await auth.LoginAsync("multi", "pw2");
        // Business 1 is chosen, so later copy dialogs start with it as the source.
        var (ok, message, result) = await auth.SelectBusinessAsync(login!.SelectionToken, 1);
        // On failure the server's message becomes the assertion text.
        Assert.True(ok, message);
        // The token and bootstrap are copied into the static session by hand, the same two values
        // the login form stores.
        SessionContext.BearerToken = result!.Token;
        SessionContext.Bootstrap = result.Bootstrap;
        StandIn.MakePowerUser();
    }

    /// <summary>
    /// Finds the type by full name in the assembly that defines MasterCrudForm, so dialogs the
    /// tests cannot name directly can still be built; GetType with true throws on a wrong name, and
    /// the constructor taking the API client is chosen.
    /// </summary>
    private static Form Internal(string typeName, DorreViaApiClient api) =>
        (Form)Activator.CreateInstance(typeof(MasterCrudForm).Assembly.GetType(typeName, true)!, api)!;

    /// <summary>
    /// Calls the grid's protected OnCellContentClick by name, which raises CellContentClick as a
    /// click on a button cell would; a wrong column name fails on the null column.
    /// </summary>
    private static void ClickCell(DataGridView grid, string column, int row) =>
        Ui.Invoke(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns[column]!.Index, row));

    [Fact]
    public void UsersAreListedAddedAndEdited()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new UsersFormErp(standIn.Api);
            form.Show();
            // The seed holds two users; the grid loads asynchronously, so the test waits rather
            // than reading it at once.
            await Ui.Until(() => Rows(form) == 2, "the two users");

            // Armed first, this catches the "Username is required." box raised by the empty first
            // Create inside FillNewUser.
            var required = Ui.ExpectMessage();
            // The handler's task is discarded; FillNewUser carries on by itself once the dialog
            // opens.
            Ui.Expect("New user", dlg => _ = FillNewUser(dlg));
            Ui.Button(form, "Add user...").PerformClick();
            await Ui.Until(() => Rows(form) == 3, "the added user");
            Assert.Equal("Username is required.", required.Message);
            // The new user is appended after the two seeded ones, at row index 2.
            Assert.Equal("ravi", Grid(form).Rows[2].Cells["Username"].Value);
            // Both the add and the edit post to the same route, and the later check gets the
            // edit's body, so the test relies on Body returning the most recent match.
            var added = standIn.Body("POST", "/admin/users");
            // An id of 0 marks a new user, while the edit below sends the existing id 3; role
            // index 1 in the dialog becomes roleId 2.
            Assert.Equal(("ravi", "ravi@example.com", 2, "secret1", 0),
                (added["username"]!.GetValue<string>(), added["email"]!.GetValue<string>(), added["roleId"]!.GetValue<int>(), added["password"]!.GetValue<string>(), added["id"]!.GetValue<int>()));

            var grid = Grid(form);
            // Row 1 holds the seeded user with id 3, which F2 then edits.
            grid.CurrentCell = grid.Rows[1].Cells["Username"];
            Ui.Dialog? saved = null;
            // The success message is armed inside EditUser only after the roles have loaded, so
            // its handle is passed out through this callback.
            Ui.Expect("Edit user", dlg => _ = EditUser(dlg, d => saved = d));
            Ui.Key(grid, Keys.F2);
            // Seen turns true only after the Save click in EditUser has produced the message, so
            // the body read next is the edit's.
            await Ui.Until(() => saved?.Seen == true, "the saved edit");
            var edited = standIn.Body("POST", "/admin/users");
            Assert.Equal((3, "clerk", "Kumar K", 2), (edited["id"]!.GetValue<int>(), edited["username"]!.GetValue<string>(), edited["displayName"]!.GetValue<string>(), edited["roleId"]!.GetValue<int>()));
            // An edit without a new password sends no password key at all.
            Assert.Null(edited["password"]);
            // Cell values are objects, so Equals compares the strings by value where == would
            // compare references.
            await Ui.Until(() => Equals(Grid(form).Rows[1].Cells["DisplayName"].Value, "Kumar K"), "the edited user in the list");
            // The edit replaces the row in place, so the count stays at three.
            Assert.Equal(3, Rows(form));
        });

        // The dialog loads its roles when it opens; it is answered once they are there.
        static async Task<ComboBox> Roles(Form dlg)
        {
            // The roles arrive after the dialog opens; the combo is recognised by holding a
            // Cashier item, not by its position.
            await Ui.Until(() => Ui.All<ComboBox>(dlg).Any(c => c.Items.Cast<object>().Any(i => i.ToString() == "Cashier")), "the roles");
            return Ui.All<ComboBox>(dlg).First(c => c.Items.Cast<object>().Any(i => i.ToString() == "Cashier"));
        }

        static async Task EditUser(Form dlg, Action<Ui.Dialog> saved)
        {
            // The edited user already has the Cashier role, so the combo must open with it
            // selected.
            Assert.Equal("Cashier", (await Roles(dlg)).SelectedItem!.ToString());
            saved(Ui.ExpectMessage());
            // The second text box holds the display name.
            Ui.All<TextBox>(dlg).ElementAt(1).Text = "Kumar K";
            Ui.Button(dlg, "Save").PerformClick();
        }

        static async Task FillNewUser(Form dlg)
        {
            var role = await Roles(dlg);
            // Pressed while every field is empty, so it raises the required message armed in the
            // test body.
            Ui.Button(dlg, "Create").PerformClick();
            var boxes = Ui.All<TextBox>(dlg).ToList();
            boxes[0].Text = "ravi";
            boxes[1].Text = "Ravi";
            boxes[2].Text = "ravi@example.com";
            // The fourth box is the password, which a new user must send.
            boxes[3].Text = "secret1";
            // Index 1 is the second role in the list, sent as roleId 2.
            role.SelectedIndex = 1;
            // Swallows the success message of the second Create, which the test does not read.
            Ui.ExpectMessage();
            Ui.Button(dlg, "Create").PerformClick();
        }
    }

    [Fact]
    public void TheUsersScreenActsAsTheSelectedUserAndTheBarReturns()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var main = new MainForm(standIn.Api);
            Ui.ShowMain(main);
            // The screen is opened the way the menu opens it, so MainForm owns it and can show the
            // acting-as bar.
            var form = MainFormScreensTests.Open(main, "USERS");
            await Ui.Until(() => Rows(form) == 2, "the two users");
            // Row 1 is the clerk account the test then acts as.
            Grid(form).CurrentCell = Grid(form).Rows[1].Cells["Username"];

            var acting = Ui.ExpectMessage();
            Ui.Button(form, "Login as user").PerformClick();
            await Ui.Until(() => acting.Seen, "the acting-as message");
            // Acting as another user changes both the session user name and the main window title.
            Assert.Equal(("clerk", "GALRANIA ERP Pro — acting as Clerk Kumar (clerk)"), (SessionContext.UserName, main.Text));

            // The return button is a private field of MainForm, read through Ui.Field.
            Ui.Field<Button>(main, "_btnStopImpersonation").PerformClick();
            // Impersonation ends asynchronously, so the test waits for the flag before checking
            // the restored owner name.
            await Ui.Until(() => !SessionContext.IsImpersonating, "the return");
            Assert.Equal("owner", SessionContext.UserName);
        });
    }

    [Fact]
    public void RoleScreenAndSettingPermissionsAreSavedFromTheRolesScreen()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var roles = new RolesForm(standIn.Api);
            roles.Show();
            await Ui.Until(() => Rows(roles) == 2, "the roles");

            Ui.Button(roles, "Screen permissions...").PerformClick();
            // The button opens the screen as a separate open form; Single fails if none or more
            // than one is open.
            var screens = Application.OpenForms.OfType<RolePermissionsForm>().Single();
            await SaveCashierAccess(screens, "USERS", "permissions");
            // The PUT carries the whole list for role 2, not only the changed row.
            var saved = standIn.Body("PUT", "/admin/roles/2/permissions")["items"]!.AsArray();
            // Item 1 is the screen just granted read access; write stays false because only
            // CanRead was ticked.
            Assert.Equal(("USERS", true, false), (saved[1]!["ScreenCode"]!.GetValue<string>(), saved[1]!["CanRead"]!.GetValue<bool>(), saved[1]!["CanWrite"]!.GetValue<bool>()));
            // Item 0 keeps the write access it already had, showing that untouched rows are sent
            // unchanged.
            Assert.True(saved[0]!["CanWrite"]!.GetValue<bool>());

            Ui.Button(roles, "Setting permissions...").PerformClick();
            var settings = Application.OpenForms.OfType<RoleSettingPermissionsForm>().Single();
            await SaveCashierAccess(settings, "SalesOrderShowAmounts", "setting-permissions");
            // This checks what the server now stores for the role rather than the request body.
            var stored = standIn.Server.Document("/admin/roles/2/setting-permissions")!["items"]!.AsArray();
            Assert.Equal(("SalesOrderShowAmounts", true), (stored[1]!["SettingKey"]!.GetValue<string>(), stored[1]!["CanRead"]!.GetValue<bool>()));
            // The first stored setting has no write access, unchanged by the save.
            Assert.False(stored[0]!["CanWrite"]!.GetValue<bool>());
        });

        // Not static because it reads standIn; both permission screens share a role combo, a grid
        // keyed by the "key" column and a save button.
        async Task SaveCashierAccess(Form form, string key, string section)
        {
            var role = Ui.Find<ComboBox>(form);
            // Two roles load; index 1 is the cashier, role 2 in the routes.
            await Ui.Until(() => role.Items.Count == 2, "the roles to choose");
            role.SelectedIndex = 1;
            var grid = Grid(form);
            // Choosing the role loads its two rows, which the test waits for.
            await Ui.Until(() => Rows(form) == 2, "the cashier's rows");
            // The "key" column holds a screen code on one form and a setting key on the other;
            // Single fails unless exactly one row matches.
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["key"].Value == key);
            row.Cells["CanRead"].Value = true;
            // Armed before the click, so the saved message is caught and can be waited for.
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Save permissions").PerformClick();
            await Ui.Until(() => done.Seen, "the saved message");
            // The section tells the two forms' routes apart.
            Assert.True(Got(standIn, "PUT", $"/admin/roles/2/{section}"));
        }
    }

    [Fact]
    public void ARoleAddedOnTheRolesScreenIsRenamedAndDeleted()
    {
        using var standIn = new StandIn("seeds/program.json");
        Ui.Run(async () =>
        {
            // Builds the main form signed in as a power user so the ROLES screen can be opened
            // through it.
            var main = await MainFormScreensTests.MainAsync(standIn, "owner", "owner123", powerUser: true);
            var roles = MainFormScreensTests.Open(main, "ROLES");
            // The program seed has three roles; the added one becomes the fourth.
            await Ui.Until(() => Rows(roles) == 3, "the roles");
            Ui.Expect("New role", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Stock clerk";
                Ui.Button(dlg, "Create").PerformClick();
            });
            var added = Ui.ExpectMessage();
            // The button is matched only by the start of its text.
            Ui.Find<Button>(roles, b => b.Text.StartsWith("Add role", StringComparison.Ordinal)).PerformClick();
            // Both the message and the reloaded row are awaited, since either can come first.
            await Ui.Until(() => added.Seen && Rows(roles) == 4, "the added role");
            Assert.Equal("Stock clerk", Grid(roles).Rows[3].Cells["RoleName"].Value);

            // Selecting a cell in row 3 makes the added role the one the edit and delete buttons
            // act on.
            Grid(roles).CurrentCell = Grid(roles).Rows[3].Cells["RoleId"];
            Ui.Expect("Edit role", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Stock keeper";
                Ui.Button(dlg, "Update").PerformClick();
            });
            var renamed = Ui.ExpectMessage();
            Ui.Button(roles, "Edit role...").PerformClick();
            await Ui.Until(() => renamed.Seen && Equals(Grid(roles).Rows[3].Cells["RoleName"].Value, "Stock keeper"), "the renamed role");
            Assert.Equal(4, Rows(roles));

            Grid(roles).CurrentCell = Grid(roles).Rows[3].Cells["RoleId"];
            // Answers the delete question with Yes so the delete goes ahead.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(roles, "Delete role").PerformClick();
            await Ui.Until(() => confirm.Seen, "the question");
            // Armed only once the question has been seen, so it catches the next box, the result.
            var deleted = Ui.ExpectMessage();
            await Ui.Until(() => deleted.Seen && Rows(roles) == 3, "the list without the added role");
            Assert.Equal("Deleted.", deleted.Message);
            // The query value is a string; the added role got id 4, one past the three seeded
            // roles.
            Assert.Equal("4", standIn.Server.Requests.Last(r => r.Method == "DELETE").Query["id"]);
        });
    }

    [Fact]
    public void MenuDisplayNamesSaveTheChangedNameAndRenameTheMenuItem()
    {
        using var standIn = new StandIn("seeds/program.json");
        Ui.Run(async () =>
        {
            var main = await MainFormScreensTests.MainAsync(standIn, "owner", "owner123", powerUser: true);
            var form = MainFormScreensTests.Open(main, "MENU_DISPLAY_NAMES");
            await Ui.Until(() => Rows(form) == 2, "the screens");

            // The name is typed straight into the grid cell, as an in-grid edit would leave it.
            Grid(form).Rows[0].Cells["name"].Value = "Units of measure";
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Save names").PerformClick();
            await Ui.Until(() => done.Seen, "the saved message");
            Assert.Equal("Menu names saved.", done.Message);
            // All changed names go in one PUT, and no other PUT is made.
            Assert.Single(standIn.Server.Requests, r => r.Method == "PUT");
            // The main form's menu item takes the new name at once, without reopening the main
            // form.
            Assert.Equal("Units of measure", MainFormScreensTests.MenuItem(main, "UOM")!.Text);
        });
    }

    [Fact]
    public void UserRegistrationsAreApprovedWithARoleAndRejected()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new RegistrationApprovalForm(standIn.Api);
            form.Show();
            await Ui.Until(() => Rows(form) == 2, "the requests");

            Ui.Dialog? approvedMessage = null;
            Ui.Expect("Approve registration", dlg =>
            {
                // Index 1 in the role combo is sent as roleId 2.
                Ui.Find<ComboBox>(dlg).SelectedIndex = 1;
                // Armed inside the dialog handler, just before Approve, so it catches the approval
                // result; it stays null until the dialog has opened.
                approvedMessage = Ui.ExpectMessage();
                Ui.Button(dlg, "Approve").PerformClick();
            });
            // The action column is found by the name the helper defines, so a change there does
            // not break the test.
            ClickCell(Grid(form), GridActionColumnHelper.ColApprove, 0);
            await Ui.Until(() => approvedMessage?.Seen == true, "the approval");
            var approved = standIn.Body("POST", "/admin/registration-resolve");
            Assert.Equal((1, true, 2), (approved["registrationRequestId"]!.GetValue<int>(), approved["approve"]!.GetValue<bool>(), approved["roleId"]!.GetValue<int>()));

            // The Yes answer is queued before the click that asks the question.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            ClickCell(Grid(form), GridActionColumnHelper.ColReject, 1);
            var rejectedMessage = Ui.ExpectMessage();
            await Ui.Until(() => rejectedMessage.Seen, "the rejection");
            // The question quotes the requester's user name in typographic quotes.
            Assert.Equal("Reject “meena”?", confirm.Message);
            var rejected = standIn.Body("POST", "/admin/registration-resolve");
            // A rejection sends approve false and no role.
            Assert.Equal((2, false), (rejected["registrationRequestId"]!.GetValue<int>(), rejected["approve"]!.GetValue<bool>()));
        });
    }

    [Fact]
    public void BusinessRegistrationsAreApprovedWithLimitsAndRejected()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BusinessRegistrationApprovalForm(standIn.Api);
            form.Show();
            await Ui.Until(() => Rows(form) == 2, "the requests");

            Ui.Expect("Approve business", dlg =>
            {
                // The second combo is set to index 1 and the last numeric box to 5; the body then
                // shows maxUsers 5, sourceBusinessRoleId 1 and sourceUserRoleId 2.
                Ui.All<ComboBox>(dlg).ElementAt(1).SelectedIndex = 1;
                Ui.All<NumericUpDown>(dlg).Last().Value = 5;
                Ui.Button(dlg, "Approve").PerformClick();
            });
            var approvedMessage = Ui.ExpectMessage();
            ClickCell(Grid(form), GridActionColumnHelper.ColApprove, 0);
            await Ui.Until(() => approvedMessage.Seen, "the approval");
            var approved = standIn.Body("POST", "/admin/business-registration-resolve");
            Assert.Equal((1, true, 5, 1, 2), (approved["registrationRequestId"]!.GetValue<int>(), approved["approve"]!.GetValue<bool>(),
                approved["maxUsers"]!.GetValue<int>(), approved["sourceBusinessRoleId"]!.GetValue<int>(), approved["sourceUserRoleId"]!.GetValue<int>()));

            // Yes answers the reject question; its message handle is not needed.
            Ui.ExpectMessage(DialogResult.Yes);
            ClickCell(Grid(form), GridActionColumnHelper.ColReject, 1);
            var rejectedMessage = Ui.ExpectMessage();
            await Ui.Until(() => rejectedMessage.Seen, "the rejection");
            // Body now returns the rejection, the latest post to this route.
            Assert.False(standIn.Body("POST", "/admin/business-registration-resolve")["approve"]!.GetValue<bool>());
        });
    }

    [Fact]
    public void AnnouncementsAreListedDismissedAndAddedByTheAdmin()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var list = new AnnouncementsListForm(standIn.Api);
            list.Show();
            // The count label shows the seeded announcements once they load.
            await Ui.Until(() => Ui.All<Label>(list).Any(l => l.Text == "2 active announcement(s)"), "the announcements");
            // With nothing dismissed yet the Dismissed button starts disabled.
            Assert.False(Ui.Button(list, "Dismissed").Enabled);
            Ui.Button(list, "Dismiss").PerformClick();
            // The first announcement shown is dismissed through its own id in the route.
            await Ui.Until(() => Got(standIn, "POST", "/announcements/1/dismiss"), "the dismissal");

            var admin = new AnnouncementsAdminForm(standIn.Api);
            admin.Show();
            await Ui.Until(() => Rows(admin) == 1, "the admin list");
            // The add dialog's title combines the action and the screen name.
            Ui.Expect("Add — Announcements (admin)", dlg =>
            {
                Ui.Find<TextBox>(dlg, t => t.Name == "Title").Text = "Stock taking";
                Ui.Find<TextBox>(dlg, t => t.Name == "MessageType").Text = "WARNING";
                Ui.Button(dlg, "Save").PerformClick();
            });
            // The add button's text comes from AppShortcuts, so the test follows any change to it.
            Ui.Button(admin, AppShortcuts.AddLabel).PerformClick();
            await Ui.Until(() => Rows(admin) == 2, "the added announcement");
            // The added announcement is the second stored item and is active without the test
            // ticking anything.
            var added = standIn.Server.Document("/admin/announcements")![1]!;
            Assert.Equal(("Stock taking", "WARNING", true), (added["Title"]!.GetValue<string>(), added["MessageType"]!.GetValue<string>(), added["IsActive"]!.GetValue<bool>()));
        });
    }

    [Fact]
    public void AppUpdateNoticeNeedsAVersionAndIsSaved()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new AppUpdateNoticeForm(standIn.Api);
            form.Show();
            var boxes = Ui.All<TextBox>(form).ToList();
            // The text boxes are captured before the notice loads; the first box holds the version
            // once it arrives.
            await Ui.Until(() => boxes[0].Text == "1.0.0", "the notice");

            Ui.Find<CheckBox>(form, c => c.Text == "Show the notice").Checked = true;
            // Showing the notice with no version raises the message during the click, so it is
            // checked without waiting and nothing is saved.
            boxes[0].Text = "";
            var missing = Ui.ExpectMessage();
            Ui.Button(form, "Save notice").PerformClick();
            Assert.Equal("Enter the latest version to show the notice.", missing.Message);

            boxes[0].Text = "2.1.0";
            // The fourth box is the download link.
            boxes[3].Text = "https://downloads.example/Setup-2.1.0.exe";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save notice").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            var stored = standIn.Server.Document("/admin/app-update-notice")!;
            // The title keeps the value loaded from the seed, since the test leaves it alone.
            Assert.Equal((true, "2.1.0", "https://downloads.example/Setup-2.1.0.exe", "Update"),
                (stored["show"]!.GetValue<bool>(), stored["latestVersion"]!.GetValue<string>(), stored["updateUrl"]!.GetValue<string>(), stored["title"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void SupportRequestNeedsASubjectAndIsSent()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // Support needs only a signed-in user, not a power user.
            await standIn.SignInAsync("owner", "pw1");
            var form = new SupportForm(standIn.Api);
            form.Show();
            // The seed already holds one earlier request in the list.
            await Ui.Until(() => Rows(form) == 1, "the earlier request");

            var missing = Ui.ExpectMessage();
            Ui.Button(form, "Send request").PerformClick();
            // Raised during the click while both fields are empty, so no request is sent.
            Assert.Equal("Enter a subject and a message.", missing.Message);

            var boxes = Ui.All<TextBox>(form).ToList();
            boxes[0].Text = "GST report";
            boxes[1].Text = "The HSN summary is empty.";
            var sentMessage = Ui.ExpectMessage();
            Ui.Button(form, "Send request").PerformClick();
            // The sent request is added to the list, making two rows.
            await Ui.Until(() => sentMessage.Seen && Rows(form) == 2, "the new request in the list");
            // The new ticket is stored after the seeded one, at index 1.
            var sent = standIn.Server.Document("/support/tickets")![1]!;
            Assert.Equal(("GST report", "The HSN summary is empty."), (sent["Subject"]!.GetValue<string>(), sent["Message"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void SubscriptionValidityShowsTheDatesAndTheTimeLeft()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // One year, two months and five days ahead, so the years part is always 1 and the
            // total is the plain day difference.
            var validTo = DateTime.Today.AddYears(1).AddMonths(2).AddDays(5);
            // The form reads the business from the session bootstrap, so replacing that JSON
            // element decides what it shows.
            SessionContext.Bootstrap!.Business = JsonDocument.Parse(
                $"{{\"BusinessId\":1,\"BusinessName\":\"Test Traders\",\"ValidFrom\":\"2024-04-01\",\"ValidTo\":\"{validTo:yyyy-MM-dd}\"}}").RootElement;
            var form = new SubscriptionValidityForm();
            form.Show();
            string Value(string name) => Ui.Find<Label>(form, l => l.Name == name).Text;
            Assert.Equal("Test Traders", Value("Business"));
            Assert.Equal(validTo.ToString("dd MMM yyyy"), Value("Valid to"));
            // The expected text is built from the service's own breakdown, so this checks the
            // wording; the next assert pins the years and total.
            var (years, months, days, total, _) = BusinessValidityService.RemainingBreakdown(validTo);
            Assert.Equal($"{years} year(s), {months} month(s), {days} day(s) ({total} days)", Value("Remaining"));
            Assert.Equal((1, (validTo - DateTime.Today).Days), (years, total));
            form.Dispose();

            // A business without a BusinessId whose ValidTo has passed shows Expired.
            SessionContext.Bootstrap.Business = JsonDocument.Parse("{\"BusinessName\":\"Test Traders\",\"ValidTo\":\"2020-01-31\"}").RootElement;
            var ended = new SubscriptionValidityForm();
            // Checked without Show, so the label is filled when the form is constructed.
            Assert.Equal("Expired", Ui.Find<Label>(ended, l => l.Name == "Remaining").Text);
        });
    }

    [Fact]
    public void AppVersionShowsTheProgramVersionAndServer()
    {
        using var standIn = new StandIn(Seed);
        // No sign-in is needed; the lambda returns a finished task because nothing is awaited.
        Ui.Run(() =>
        {
            var form = new AppVersionForm();
            form.Show();
            // ToString(3) keeps major, minor and build, dropping the revision.
            Assert.Equal(typeof(AppVersionForm).Assembly.GetName().Version!.ToString(3), Ui.Find<Label>(form, l => l.Name == "Version").Text);
            // The form shows the base address the StandIn listens on, the one the program is set
            // to use.
            Assert.Equal(standIn.BaseUrl, Ui.Find<Label>(form, l => l.Name == "API server").Text);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The setting sends the catalogue request to this machine, which answers it without a token;
    /// the products show as cards in their display order.
    /// </summary>
    [Fact]
    public void SoftwareProductsReadTheCatalogueFromTheConfiguredServer()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = new SoftwareProductsForm();
            form.Show();
            // The label gives the product count and the catalogue's host.
            await Ui.Until(() => Ui.All<Label>(form).Any(l => l.Text == "2 products from storefront.example"), "the catalogue");
            var names = Ui.All<Label>(form).Select(l => l.Text).Where(t => t is "Storefront" or "Billing Mobile").ToList();
            // The names must appear in this order, the catalogue's display order.
            Assert.Equal(new[] { "Storefront", "Billing Mobile" }, names);

            // The cards follow the window's width when it narrows.
            var card = Ui.Field<List<Panel>>(form, "_cards")[0];
            form.Width = 1600;
            // Layout runs after the resize, so the width is awaited rather than read straight
            // away.
            await Ui.Until(() => card.Width > 1300, "the wide cards");
            form.Width = 1100;
            await Ui.Until(() => card.Width < 1100, "the narrowed cards");
        });
    }

    [Fact]
    public void LicenseShowsTheSubscriptionDates()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new LicenseFormErp(standIn.Api);
            form.Show();
            // Each caption label is followed by its value label, which the checks below read by
            // index plus one.
            await Ui.Until(() => Ui.All<Label>(form).Any(l => l.Text == "Valid To"), "the licence rows");
            var texts = Ui.All<Label>(form).Select(l => l.Text).ToList();
            Assert.Equal("31-03-2025", texts[texts.IndexOf("Valid To") + 1]);
            Assert.Equal("Standard", texts[texts.IndexOf("Plan") + 1]);
            // No reminder row is shown for this business.
            Assert.DoesNotContain("Reminder Message", texts);
        });
    }

    [Fact]
    public void BackupExportIsSavedToTheChosenFile()
    {
        using var standIn = new StandIn(Seed);
        // A GUID in "N" form, 32 hex digits with no dashes, keeps the file name unique per run;
        // the file is deleted after the checks.
        var path = Path.Combine(Path.GetTempPath(), "admin-backup-" + Guid.NewGuid().ToString("N") + ".json");
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BackupFormErp(standIn.Api);
            form.Show();
            var saved = Ui.ExpectMessage();
            // The save dialog is recognised either by its type name or by its "Save As" title.
            Ui.Expect(f => f.GetType().Name == "FileDialogForm" || f.Text == "Save As", dlg =>
            {
                // The editable combo, when there is one, is the file-name box; otherwise the first
                // text box takes the path.
                var name = Ui.All<ComboBox>(dlg).FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) as Control ?? Ui.All<TextBox>(dlg).First();
                name.Text = path;
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Export to file…").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            Assert.Equal("Saved.", saved.Message);
        });
        try
        {
            // Read after Ui.Run returns, so the export has been written; the first UOM row must
            // come from the seed.
            Assert.Equal("NOS", JsonNode.Parse(File.ReadAllText(path))!["tables"]!["uoms"]![0]!["UomCode"]!.GetValue<string>());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void NotificationsAreMarkedRead()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new NotificationsForm(standIn.Api);
            form.Show();
            // Three notifications are listed.
            await Ui.Until(() => Rows(form) == 3, "the alerts");
            Ui.Button(form, "Mark all as read").PerformClick();
            await Ui.Until(() => Got(standIn, "POST", "/notifications/mark-read"), "the mark-read call");
            // Only ids 1 and 3 are sent, not every listed notification.
            Assert.Equal(new[] { 1L, 3L }, standIn.Body("POST", "/notifications/mark-read")["notificationIds"]!.AsArray().Select(n => n!.GetValue<long>()));
        });
    }

    [Fact]
    public void ProfileIsSavedAndThePasswordChanged()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var profile = new UserProfileForm(standIn.Api);
            profile.Show();
            var boxes = Ui.All<TextBox>(profile).ToList();
            // The first box holds the user name and the third the email.
            Assert.Equal(("owner", "owner@example.com"), (boxes[0].Text, boxes[2].Text));
            boxes[2].Text = "";
            var required = Ui.ExpectMessage();
            Ui.Button(profile, "Save").PerformClick();
            // Raised during the click with the email empty, so nothing is saved.
            Assert.Equal("Email is required.", required.Message);
            boxes[2].Text = "boss@example.com";
            boxes[3].Text = "9000000009";
            var saved = Ui.ExpectMessage();
            Ui.Button(profile, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved profile");
            var put = standIn.Body("PUT", "/auth/profile");
            Assert.Equal(("owner", "boss@example.com", "9000000009"), (put["Username"]!.GetValue<string>(), put["Email"]!.GetValue<string>(), put["Mobile"]!.GetValue<string>()));
            // After saving, the profile is fetched again from /auth/me.
            Assert.True(Got(standIn, "GET", "/auth/me"));

            var password = new ChangePasswordForm(standIn.Api);
            password.Show();
            var fields = Ui.All<TextBox>(password).ToList();
            fields[0].Text = "pw1";
            fields[1].Text = "newpass1";
            // The confirmation differs from the new password on purpose.
            fields[2].Text = "newpass2";
            var differ = Ui.ExpectMessage();
            Ui.Button(password, "Update password").PerformClick();
            Assert.Equal("New password and confirmation do not match.", differ.Message);
            // The mismatch stops the form before any change-password request.
            Assert.False(Got(standIn, "POST", "/auth/change-password"));
            fields[2].Text = "newpass1";
            var changed = Ui.ExpectMessage();
            Ui.Button(password, "Update password").PerformClick();
            await Ui.Until(() => changed.Seen, "the change");
            var sent = standIn.Body("POST", "/auth/change-password");
            Assert.Equal(("pw1", "newpass1"), (sent["currentPassword"]!.GetValue<string>(), sent["newPassword"]!.GetValue<string>()));
        });
    }

    /// <summary>
    /// Records what BranchManageForm hands back when the session changes, so the test can check the
    /// new token and bootstrap without a main form.
    /// </summary>
    private sealed class SessionHost : ISessionHost
    {
        public string? Token { get; private set; }
        public BootstrapPayload? Bootstrap { get; private set; }

        /// <summary>
        /// Stores both values together; the test waits for the token to turn non-null as the sign
        /// that a switch happened.
        /// </summary>
        public void ApplySession(string token, BootstrapPayload bootstrap) => (Token, Bootstrap) = (token, bootstrap);
    }

    [Fact]
    public void BranchesAreAddedAndTheSessionSwitchesBranch()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var host = new SessionHost();
            var form = new BranchManageForm(standIn.Api, host);
            form.Show();
            await Ui.Until(() => Rows(form) == 2, "the branches");

            var required = Ui.ExpectMessage();
            Ui.Expect("Add branch", dlg =>
            {
                // The first Save with an empty name raises the required message armed above; the
                // second saves.
                Ui.Button(dlg, "Save").PerformClick();
                Ui.Find<TextBox>(dlg, t => t.Name == "BranchName").Text = "Harbour";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add branch...").PerformClick();
            await Ui.Until(() => Rows(form) == 3, "the added branch");
            // Only the ending is fixed, since the message starts with the field's label.
            Assert.EndsWith("is required.", required.Message);
            // The new branch is stored third, after the two seeded ones.
            Assert.Equal("Harbour", standIn.Server.Document("/admin/branches")![2]!["BranchName"]!.GetValue<string>());

            var grid = Grid(form);
            // Row 1 is branch 2, the one switched to.
            grid.CurrentCell = grid.Rows[1].Cells["BranchName"];
            Ui.Button(form, "Switch to branch").PerformClick();
            await Ui.Until(() => host.Token != null, "the new session");
            // The switch sends the chosen branch id to select-branch.
            Assert.Equal(2, standIn.Body("POST", "/auth/select-branch")["BranchId"]!.GetValue<int>());
            // Branch is a nullable JsonElement, hence Value; the new bootstrap names the chosen
            // branch.
            Assert.Equal("Town", host.Bootstrap!.Branch!.Value.GetProperty("BranchName").GetString());
        });
    }

    [Fact]
    public void UserBranchAccessIsSaved()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new UserBranchAccessForm(standIn.Api);
            form.Show();
            var users = Ui.Find<ComboBox>(form);
            var branches = Ui.Find<CheckedListBox>(form);
            // Users and branches load separately, so both counts are awaited.
            await Ui.Until(() => users.Items.Count == 2 && branches.Items.Count == 2, "the users and branches");
            // Choosing user index 1 loads that user's branches, user 3 in the stored route.
            users.SelectedIndex = 1;
            // The clerk starts with only the first branch ticked.
            await Ui.Until(() => branches.GetItemChecked(0), "the clerk's branch");
            Assert.False(branches.GetItemChecked(1));

            branches.SetItemChecked(1, true);
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save access").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            // Both branch ids are stored for user 3 once the second box is ticked.
            Assert.Equal(new[] { 1L, 2L }, standIn.Server.Document("/admin/users/3/branches")!["branchIds"]!.AsArray().Select(n => n!.GetValue<long>()));
        });
    }

    [Fact]
    public void BusinessesAreEditedAndANameIsRequired()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BusinessManageForm(standIn.Api);
            form.Show();
            await Ui.Until(() => Rows(form) == 2, "the businesses");

            var grid = Grid(form);
            // Row 1 is business 2, whose update route is checked below.
            grid.CurrentCell = grid.Rows[1].Cells["BusinessName"];
            var required = Ui.ExpectMessage();
            Ui.Expect("Edit — Manage businesses", dlg =>
            {
                var name = Ui.Find<TextBox>(dlg, t => t.Name == "BusinessName");
                // Emptying the name and saving raises the required message; the dialog stays open
                // for the second Save.
                name.Text = "";
                Ui.Button(dlg, "Save").PerformClick();
                name.Text = "Test Dairy Farm";
                // The validity end date is typed as text in ISO form and stored the same way.
                Ui.Find<TextBox>(dlg, t => t.Name == "ValidTo").Text = "2026-03-31";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            await Ui.Until(() => Got(standIn, "PUT", "/admin/businesses/2"), "the update");
            Assert.EndsWith("is required.", required.Message);
            var stored = standIn.Server.Document("/admin/businesses")![1]!;
            Assert.Equal(("Test Dairy Farm", "2026-03-31"), (stored["BusinessName"]!.GetValue<string>(), stored["ValidTo"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void ConfigurationIsCopiedBetweenTwoDifferentBusinesses()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInToFirstBusinessAsync(standIn);
            var form = Internal("PelleVo.UI.Dialogs.BusinessConfigurationCopyDialog", standIn.Api);
            form.Show();
            var combos = Ui.All<ComboBox>(form).ToList();
            // Once the businesses load, the destination is preset to the second and the source to
            // the first.
            await Ui.Until(() => combos[1].SelectedIndex == 1, "the two businesses");
            Assert.Equal(0, combos[0].SelectedIndex);

            // Setting both to the same business makes the copy refuse before asking anything.
            combos[1].SelectedIndex = 0;
            var same = Ui.ExpectMessage();
            Ui.Button(form, "Copy configuration").PerformClick();
            Assert.Equal("Source and destination must be different.", same.Message);

            combos[1].SelectedIndex = 1;
            Ui.Find<CheckBox>(form, c => c.Text == "Themes").Checked = false;
            // Themes are unticked and roles ticked; settings stay at their starting tick, sent as
            // copySettings true.
            Ui.Find<CheckBox>(form, c => c.Text == "Roles and permissions").Checked = true;
            // Answers the confirmation with Yes so the copy runs.
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Copy configuration").PerformClick();
            var done = Ui.ExpectMessage();
            await Ui.Until(() => done.Seen, "the copy result");
            var body = standIn.Body("POST", "/admin/copy-business-configuration");
            Assert.Equal((1, 2, true, false, true), (body["sourceBusinessId"]!.GetValue<int>(), body["destBusinessId"]!.GetValue<int>(),
                body["copySettings"]!.GetValue<bool>(), body["copyThemes"]!.GetValue<bool>(), body["copyRoles"]!.GetValue<bool>()));
        });
    }

    [Fact]
    public void ProductsAreCopiedToAnotherBusiness()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInToFirstBusinessAsync(standIn);
            var form = Internal("PelleVo.UI.Dialogs.ProductCopyDialog", standIn.Api);
            form.Show();
            var copy = Ui.Button(form, "Copy selected products");
            // The copy button is enabled only once the businesses have loaded.
            await Ui.Until(() => copy.Enabled, "the businesses");
            Ui.Button(form, "Load").PerformClick();
            var products = Ui.Find<CheckedListBox>(form);
            // Load fills the source business's products; the button is awaited again because it
            // can change while they load.
            await Ui.Until(() => products.Items.Count == 2 && copy.Enabled, "the source products");
            // Only the second product is ticked, so the body holds one entry with id 2.
            products.SetItemChecked(1, true);

            Ui.ExpectMessage(DialogResult.Yes);
            copy.PerformClick();
            var done = Ui.ExpectMessage();
            await Ui.Until(() => done.Seen, "the copy result");
            var body = standIn.Body("POST", "/admin/copy-products");
            // The category mapping is sent as match_source without the test choosing it.
            Assert.Equal((1, 2, "match_source"), (body["sourceBusinessId"]!.GetValue<int>(), body["destBusinessId"]!.GetValue<int>(), body["categoryMapping"]!.GetValue<string>()));
            var product = body["productIds"]!.AsArray().Single()!;
            // Each product id carries its kind, here a finished product.
            Assert.Equal((2, "finished"), (product["id"]!.GetValue<int>(), product["sourceKind"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void BillChargeRatesAreCheckedAndSaved()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BillChargeRatesForm(standIn.Api);
            form.Show();
            await Ui.Until(() => Rows(form) == 2, "the rates");
            var grid = Grid(form);
            // Rates are shown as text with two decimal places.
            Assert.Equal("0.25", grid.Rows[1].Cells["rate"].Value);

            grid.Rows[1].Cells["rate"].Value = "x";
            var invalid = Ui.ExpectMessage();
            Ui.Button(form, "Save rates").PerformClick();
            // An unparsable rate is reported by business name and nothing is sent.
            Assert.Equal("Enter a valid charge per bill for Test Dairy.", invalid.Message);

            grid.Rows[1].Cells["rate"].Value = "0.75";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save rates").PerformClick();
            // A save is followed by a reload, so the test waits for the second GET of the rates.
            await Ui.Until(() => saved.Seen && standIn.Server.Requests.Count(r => r.Route == "/admin/bill-charges/rates" && r.Method == "GET") == 2, "the reload");
            await Ui.Until(() => Rows(form) == 2, "the saved rates");
            // The untouched rate stays as loaded, and the edited one is shown with two decimals.
            Assert.Equal(("0.50", "0.75"), (Grid(form).Rows[0].Cells["rate"].Value, Grid(form).Rows[1].Cells["rate"].Value));
            // The server stores the rate as a number for the second business.
            Assert.Equal(0.75m, standIn.Server.Document("/admin/bill-charges/rates")!["businesses"]![1]!["ChargePerBill"]!.GetValue<decimal>());
        });
    }

    [Fact]
    public void BillChargeInvoiceIsGeneratedForThePeriod()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BillChargeInvoiceForm(standIn.Api);
            form.Show();
            var business = Ui.Find<ComboBox>(form);
            await Ui.Until(() => business.Items.Count == 2, "the businesses");
            business.SelectedIndex = 1;
            var dates = Ui.All<PasteableDateField>(form).ToList();
            dates[0].Value = new DateTime(2024, 6, 30);
            // The To date is set earlier than the From date, which stops the form during the
            // click.
            dates[1].Value = new DateTime(2024, 6, 1);
            var order = Ui.ExpectMessage();
            Ui.Button(form, "Generate invoice").PerformClick();
            Assert.Equal("From date must be on or before To date.", order.Message);

            dates[1].Value = new DateTime(2024, 7, 31);
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Generate invoice").PerformClick();
            await Ui.Until(() => done.Seen, "the generated invoice");
            var body = standIn.Body("POST", "/admin/bill-charges/invoices");
            // The period is sent in ISO date form for business 2.
            Assert.Equal((2, "2024-06-30", "2024-07-31"), (body["businessId"]!.GetValue<int>(), body["periodFrom"]!.GetValue<string>(), body["periodTo"]!.GetValue<string>()));
            // The success message starts with the word Invoice followed by the invoice details.
            Assert.StartsWith("Invoice ", done.Message);
        });
    }

    [Fact]
    public void BillChargeInvoiceIsMarkedPaid()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BillChargePaymentForm(standIn.Api);
            form.Show();
            var business = Ui.Find<ComboBox>(form);
            await Ui.Until(() => business.Items.Count == 2, "the businesses");
            business.SelectedIndex = 1;
            // Reads the query of the latest invoices request each time it is called.
            var invoices = () => standIn.Server.Requests.Last(r => r.Route == "/admin/bill-charges/invoices").Query;
            // Choosing the business reloads the invoices, so the test waits for a request with
            // businessId 2 and one row.
            await Ui.Until(() => Rows(form) == 1 && Got(standIn, "GET", "/admin/bill-charges/invoices") && invoices()["businessId"] == "2", "the open invoice");
            // Only invoices in the Generated status are asked for.
            Assert.Equal("Generated", invoices()["status"]);
            Assert.Equal(("BC-0007", "0.50"), (Grid(form).Rows[0].Cells["no"].Value, Grid(form).Rows[0].Cells["amt"].Value));

            Ui.All<PasteableDateField>(form).Single().Value = new DateTime(2024, 6, 10);
            // The reference box has no name, so it is found by its FlowLayoutPanel parent and its
            // width of 200.
            Ui.Find<TextBox>(form, t => t.Parent is FlowLayoutPanel && t.Width == 200).Text = "UTR 5521";
            var paid = Ui.ExpectMessage();
            Ui.Button(form, "Mark paid").PerformClick();
            await Ui.Until(() => paid.Seen, "the payment");
            // The grid is reloaded after the payment and shows the invoice as Paid.
            await Ui.Until(() => (string)Grid(form).Rows[0].Cells["status"].Value == "Paid", "the paid invoice");
            var stored = standIn.Server.Document("/admin/bill-charges/invoices")![0]!;
            // The payment date is stored in ISO form next to the typed reference.
            Assert.Equal(("2024-06-10", "UTR 5521"), (stored["PaidOn"]!.GetValue<string>(), stored["PaymentReference"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void BillChargeReportShowsEachInvoiceWithItsBills()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await SignInAsPowerUserAsync(standIn);
            var form = new BillChargeReportForm(standIn.Api);
            form.Show();
            var combos = Ui.All<ComboBox>(form).ToList();
            // The first combo lists an all-businesses entry plus the two businesses.
            await Ui.Until(() => combos[0].Items.Count == 3, "all businesses and the two businesses");
            // Index 2 is the second business, sent as businessId 2.
            combos[0].SelectedIndex = 2;
            combos[1].SelectedItem = "Generated";
            Ui.Button(form, "Show report").PerformClick();
            var grids = Ui.All<DataGridView>(form).ToList();
            // The first grid holds the invoices and the second the bills of the current invoice.
            await Ui.Until(() => grids[0].Rows.Count == 2, "the invoices");
            var query = standIn.Server.Requests.Last(r => r.Route == "/admin/bill-charges/report").Query;
            Assert.Equal(("2", "Generated"), (query["businessId"], query["status"]));
            // Dates and periods are shown in day-month-year form with dashes.
            Assert.Equal(("Test Dairy", "01-05-2024 to 31-05-2024", "0.50"), (grids[0].Rows[0].Cells["biz"].Value, grids[0].Rows[0].Cells["period"].Value, grids[0].Rows[0].Cells["amt"].Value));

            // The second grid starts with the bills of the first invoice.
            Assert.Equal(new[] { "INV-1", "INV-2" }, grids[1].Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["no"].Value));
            // Moving to the second invoice refills the bill grid at once, so it is read without
            // waiting.
            grids[0].CurrentCell = grids[0].Rows[1].Cells["no"];
            Assert.Equal(("INV-9", "04-05-2024", "0.50"), (grids[1].Rows[0].Cells["no"].Value, grids[1].Rows[0].Cells["date"].Value, grids[1].Rows[0].Cells["amt"].Value));
        });
    }
}
