/*
 * xUnit tests that open the configuration screens against a StandIn built from one seed file,
 * drive their controls, and check both the requests the server received and what the screens show
 * afterwards. Each test signs in first, then creates and shows a form inside Ui.Run, and waits on
 * Ui.Until for asynchronous loads and saves. The private helpers find editors by the setting key
 * in their Tag, find a field by the caption of its label, and read the HTML last handed to a
 * WebView2. Message boxes and child dialogs are answered by handlers armed with Ui.Expect before
 * the click that opens them. Assertions read request bodies and queries through StandIn.Body,
 * StandIn.Sent and Server.Requests, and read stored state through Server.Document.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.Services;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// The configuration screens (settings, theme, dashboard, bill designs, card layouts, billing
/// columns), opened with the constructor calls MainForm.OpenScreen makes.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Every test builds its own StandIn from this file, so the values the tests assert (prefixes,
    /// printer width, colours, designs, layouts, columns) all come from it.
    /// </summary>
    private const string Seed = "seeds/settings.json";

    /// <summary>
    /// Settings editors carry their setting key as a string Tag, so lookup goes by key rather than
    /// by control name or caption; this fails if no control of type T carries the key.
    /// </summary>
    private static T Editor<T>(Control root, string key) where T : Control =>
        Ui.Find<T>(root, c => (c.Tag as string) == key);

    /// <summary>
    /// Non-throwing form of Editor, used as a wait condition while a tab is still building its
    /// editors.
    /// </summary>
    private static bool Has<T>(Control root, string key) where T : Control =>
        Ui.All<T>(root).Any(c => (c.Tag as string) == key);

    /// <summary>The page the WebView2 stand-in was last given.</summary>
    private static string Page(WebView2 web) =>
        web.CoreWebView2 == null ? "" : typeof(CoreWebView2).GetField("_html", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(web.CoreWebView2) as string ?? "";

    /// <summary>Answers the next message boxes in turn and keeps their texts.</summary>
    private static List<string> Messages(params DialogResult[] answers)
    {
        // The list is returned at once and keeps growing as boxes appear, so callers wait on its
        // Count rather than reading it right away.
        var texts = new List<string>();
        // Each handler arms the next one only after it has answered its own box, so the answers
        // are used strictly in order and at most answers.Length boxes are handled.
        void Next(int i)
        {
            if (i >= answers.Length)
                return;
            // d is declared before Ui.Expect so the handler can read the Message of the very
            // dialog it answers; it is set before any box can show.
            Ui.Dialog? d = null;
            d = Ui.Expect(f => f.GetType().Name == "MessageBoxForm", f =>
            {
                texts.Add(d!.Message ?? "");
                Ui.Close(f, answers[i]);
                Next(i + 1);
            });
        }

        Next(0);
        return texts;
    }

    /// <summary>The editor laid out beside the label with that caption.</summary>
    private static Control Beside(Control root, string caption)
    {
        // Two layouts are handled: in a TableLayoutPanel the editor sits in column 1 of the
        // label's row, otherwise it is the next control after the label in the parent's Controls
        // order.
        var label = Ui.Find<Label>(root, l => l.Text == caption);
        if (label.Parent is TableLayoutPanel t)
            return t.GetControlFromPosition(1, t.GetRow(label))!;
        var siblings = label.Parent!.Controls.Cast<Control>().ToList();
        return siblings[siblings.IndexOf(label) + 1];
    }

    /// <summary>
    /// Lets a caller ask for a TextBox or ComboBox when the control beside a label is either the
    /// editor itself or a panel that holds it; First throws when the panel has none.
    /// </summary>
    private static T Inside<T>(Control c) where T : Control => c as T ?? Ui.All<T>(c).First();

    private static async Task OpenTab(SettingsFormErp form, string title, string key)
    {
        // Clicking the tab button builds that tab, and the wait ends once a control tagged with
        // the given key exists, so later Editor calls on that tab can find it.
        Ui.Button(form, title).PerformClick();
        await Ui.Until(() => Has<Control>(form, key), "the " + title + " tab");
    }

    [Fact]
    public void SettingsLoadChangeEachKindOfSectionAndSave()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new SettingsFormErp(standIn.Api);
            form.Show();
            // The tab buttons appear only after the settings load, so the test waits for one of
            // them before clicking any.
            await Ui.Until(() => Ui.All<Button>(form).Any(b => b.Text == "Tax"), "the settings tabs");

            await OpenTab(form, "Tax", "EnableIgst");
            Assert.False(Editor<CheckBox>(form, "EnableIgst").Checked);
            Editor<CheckBox>(form, "EnableIgst").Checked = true;
            await OpenTab(form, "Party Codes", "CustomerCodePrefix");
            Assert.Equal("CU", Editor<TextBox>(form, "CustomerCodePrefix").Text);
            Editor<TextBox>(form, "CustomerCodePrefix").Text = "CX";
            await OpenTab(form, "Number Format", "NumberFractionDigits");
            Editor<NumericUpDown>(form, "NumberFractionDigits").Value = 3;
            await OpenTab(form, "Company profile", "City");
            // The profile fields fill from a separate request, so the City text is awaited rather
            // than read straight away.
            await Ui.Until(() => Editor<TextBox>(form, "City").Text == "Chennai", "the business profile");
            Assert.Equal(400, Editor<NumericUpDown>(form, "InvoiceLogoWidthPx").Value);
            Editor<TextBox>(form, "City").Text = "Coimbatore";

            // Armed before Save so the single confirmation box is answered with OK and its text
            // kept.
            var texts = Messages(DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            // The wait needs both the profile PUT and a third request on the /settings route,
            // which it names the save and the reload, so the later body reads have something to
            // find.
            await Ui.Until(() => standIn.Sent("PUT", "/business/profile") && standIn.Server.Requests.Count(r => r.Route == "/settings") == 3, "the save and the reload");
            Assert.StartsWith("Settings saved.", texts.Single());
            // Every entry is sent as a string: the checked box goes out as "true" and the numeric
            // value 3 as "3".
            var entries = standIn.Body("PUT", "/settings")["entries"]!.AsObject();
            Assert.Equal(("true", "CX", "3"), (entries["EnableIgst"]!.GetValue<string>(), entries["CustomerCodePrefix"]!.GetValue<string>(), entries["NumberFractionDigits"]!.GetValue<string>()));
            Assert.Equal("Coimbatore", standIn.Body("PUT", "/business/profile")["City"]!.GetValue<string>());
            // The bank accounts are written in the same save even though none were edited here, so
            // the body still carries the seeded account as active.
            var bank = standIn.Body("PUT", "/business/bank-accounts")["items"]![0]!;
            Assert.Equal(("CITY0000123", true), (bank["bankIfsc"]!.GetValue<string>(), bank["isActive"]!.GetValue<bool>()));
            // Reading the server's stored document shows the prefix was kept, not only sent.
            Assert.Equal("CX", standIn.Server.Document("/settings")!["settings"]!["CustomerCodePrefix"]!.GetValue<string>());
        });
    }

    [Fact]
    public void RememberedLoginIsKeptOnlyAfterASignInWithThePassword()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // Clears any entry left on this computer by an earlier run, so the TryLoad null check
            // below tests this run alone.
            RememberedLoginStore.Clear();
            await standIn.SignInAsync("owner", "pw1");
            var form = new SettingsFormErp(standIn.Api);
            form.Show();
            await Ui.Until(() => Ui.All<Button>(form).Any(b => b.Text == "Security"), "the Security tab");
            Ui.Button(form, "Security").PerformClick();
            var remember = Ui.Find<CheckBox>(form, c => c.Text.StartsWith("Remember my login"));
            var status = Ui.Find<Label>(form, l => l.Text.StartsWith("Not enabled"));

            // Arms a handler for the password dialog that the checkbox opens; it must be armed
            // before each Checked = true, since checking is what opens the dialog.
            void Setup(string password) => Ui.Expect("Remember login", dlg =>
            {
                Ui.Find<TextBox>(dlg, t => t.UseSystemPasswordChar).Text = password;
                Ui.Button(dlg, "Remember").PerformClick();
            });

            // Five OKs cover the flow: warning and failure on the wrong password, warning and
            // success on the right one, then the removal notice.
            var texts = Messages(DialogResult.OK, DialogResult.OK, DialogResult.OK, DialogResult.OK, DialogResult.OK);
            Setup("wrong");
            remember.Checked = true;
            // A failed sign-in unchecks the box again and stores nothing, which the wait and the
            // TryLoad null check confirm.
            await Ui.Until(() => texts.Count == 2 && !remember.Checked, "the failed sign-in");
            Assert.Null(RememberedLoginStore.TryLoad(out _));
            Setup("pw1");
            remember.Checked = true;
            await Ui.Until(() => texts.Count == 4, "the remembered login");
            Assert.StartsWith("Your login password will be stored", texts[0]);
            Assert.StartsWith("Password not saved — sign-in failed: ", texts[1]);
            // texts[2] is the repeated storage warning for the second attempt and is not checked
            // here.
            Assert.Equal("Login will be remembered on this computer for 30 days. It is removed automatically when the period ends.", texts[3]);
            var entry = RememberedLoginStore.TryLoad(out var password);
            Assert.Equal(("owner", "pw1", 30), (entry!.UserName, password, entry.Days));
            Assert.StartsWith("Remembered for owner until ", status.Text);
            // Three logins: the test's own sign-in plus one for each password tried in the dialog.
            Assert.Equal(3, standIn.Server.Requests.Count(r => r.Route == "/auth/login"));

            // Unchecking removes the stored entry and shows the fifth box.
            remember.Checked = false;
            await Ui.Until(() => texts.Count == 5, "the removal");
            Assert.Equal("Remembered login removed from this computer.", texts[4]);
            Assert.Null(RememberedLoginStore.TryLoad(out _));
        });
    }

    [Fact]
    public void PrinterSettingsAreSavedAndPrinterLogsFiltered()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // Done before the form is created, presumably so the Printer tab and its log button
            // are offered.
            StandIn.MakePowerUser();
            var form = new SettingsFormErp(standIn.Api);
            form.Show();
            await Ui.Until(() => Ui.All<Button>(form).Any(b => b.Text == "Printer"), "the Printer tab");
            await OpenTab(form, "Printer", "PrinterThermalWidthDots");
            Assert.Equal(576, Editor<NumericUpDown>(form, "PrinterThermalWidthDots").Value);
            Editor<NumericUpDown>(form, "PrinterThermalWidthDots").Value = 384;
            var mode = Editor<ComboBox>(form, "PrinterThermalCommandMode");
            // The mode is picked by its display text, but the saved value asserted below is the
            // lower-case "tspl".
            mode.SelectedItem = mode.Items.Cast<object>().First(o => o.ToString()!.StartsWith("TSPL"));
            var standard = Editor<ComboBox>(form, "PrinterBillStandardPrinter");
            standard.SelectedItem = "PDF";

            Exception? failed = null;
            var seen = new List<int>();
            // The log viewer is shown modally from the button click, so this handler does all its
            // checks inside the dialog; exceptions are caught and kept because they would
            // otherwise be raised inside the dialog rather than in the test, and the dialog is
            // closed either way so the click returns.
            Ui.Expect("Printer logs (server)", async logs =>
            {
                try
                {
                    var grid = Ui.Find<DataGridView>(logs);
                    await Ui.Until(() => grid.Rows.Count == 3, "the printer logs");
                    var combos = Ui.All<ComboBox>(logs).ToList();
                    // Choosing "error" in the second filter and refreshing narrows the three
                    // seeded log rows to one.
                    combos[1].SelectedItem = "error";
                    Ui.Button(logs, "Refresh").PerformClick();
                    await Ui.Until(() => grid.Rows.Count == 1, "the error rows");
                    seen.Add(grid.Rows.Count);
                    combos[1].SelectedItem = "All";
                    // Resetting the second filter, then choosing index 2 in the first and typing
                    // "own", leaves two rows.
                    combos[0].SelectedIndex = 2;
                    Ui.All<TextBox>(logs).First().Text = "own";
                    Ui.Button(logs, "Refresh").PerformClick();
                    await Ui.Until(() => grid.Rows.Count == 2, "the owner's rows");
                    seen.Add(grid.Rows.Count);
                }
                catch (Exception ex)
                {
                    failed = ex;
                }

                logs.Close();
            });
            Ui.Button(form, "View printer logs (server)").PerformClick();
            // By the time PerformClick returns the modal dialog has closed, so the handler's
            // results can be checked right away.
            Assert.Null(failed);
            Assert.Equal(new[] { 1, 2 }, seen);
            var query = standIn.Server.Requests.Last(r => r.Route == "/printer-logs").Query;
            // The last log request carries a limit of 200 and the business id 2.
            Assert.Equal(("200", "2"), (query["limit"], query["businessId"]));

            var texts = Messages(DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => texts.Count == 1, "the save");
            var entries = standIn.Body("PUT", "/settings")["entries"]!.AsObject();
            // BillingDefaultPrinter is saved with the same value as the standard bill printer even
            // though only the latter was set.
            Assert.Equal(("384", "tspl", "PDF", "PDF"), (entries["PrinterThermalWidthDots"]!.GetValue<string>(), entries["PrinterThermalCommandMode"]!.GetValue<string>(),
                entries["PrinterBillStandardPrinter"]!.GetValue<string>(), entries["BillingDefaultPrinter"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void ThemeIsLoadedChangedSavedAndResetThroughThemeService()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // The fetched theme becomes SessionContext.CurrentTheme first, since the theme form
            // and its colour fields start from it.
            var (ok, _, theme) = await new ThemeService(standIn.Api).FetchThemeAsync();
            Assert.True(ok);
            SessionContext.CurrentTheme = theme!;
            var main = new Form();
            main.Show();
            // The theme form is owned by a plain form so the test can see the saved theme applied
            // to its owner.
            var form = new ThemeSettingsForm(standIn.Api) { Owner = main };
            form.Show();
            var background = Inside<TextBox>(Beside(form, "Screen / workspace background"));
            Assert.Equal("#F4F6FA", background.Text);
            background.Text = "#203040";

            var texts = Messages(DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            // A successful save closes and disposes the form, which is what the wait watches for.
            await Ui.Until(() => form.IsDisposed, "the saved theme");
            Assert.Equal("Theme saved for your user on this business.", texts.Single());
            Assert.Equal("#203040", standIn.Body("PUT", "/theme")["theme"]!["BackgroundColor"]!.GetValue<string>());
            // The save is followed by a GET on /auth/me, and the new colour reaches both the
            // session theme and the owner form.
            Assert.True(standIn.Sent("GET", "/auth/me"));
            Assert.Equal("#203040", SessionContext.CurrentTheme.BackgroundColor);
            // Worked case: "#203040" gives red 0x20, green 0x30, blue 0x40.
            Assert.Equal(Color.FromArgb(0x20, 0x30, 0x40), main.BackColor);

            var again = new ThemeSettingsForm(standIn.Api) { Owner = main };
            again.Show();
            texts = Messages(DialogResult.OK);
            // The reset posts to /theme/reset and brings the session theme, the open form's field
            // and the owner's background back to the seeded "#F4F6FA".
            Ui.Button(again, "Reset to business default").PerformClick();
            await Ui.Until(() => texts.Count == 1, "the reset");
            Assert.Equal("Your theme was reset to the business default.", texts[0]);
            Assert.True(standIn.Sent("POST", "/theme/reset"));
            Assert.Equal("#F4F6FA", SessionContext.CurrentTheme.BackgroundColor);
            Assert.Equal("#F4F6FA", Inside<TextBox>(Beside(again, "Screen / workspace background")).Text);
            Assert.Equal(Color.FromArgb(0xF4, 0xF6, 0xFA), main.BackColor);
        });
    }

    [Fact]
    public void DashboardShowsTheFiguresAndHandsTheChartPageToTheBrowser()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new DashboardForm(standIn.Api);
            form.Show();
            var web = Ui.Find<WebView2>(form);
            // The chart page is built after the figures load, so the wait is for its HTML to
            // contain a known heading.
            await Ui.Until(() => Page(web).Contains("Payment modes"), "the chart page");
            var data = standIn.Server.Requests.Last(r => r.Route == "/dashboard/data").Query;
            Assert.Equal(("2026-01-01", "2026-01-03"), (data["from"], data["to"]));
            // Each KPI title label is paired with the value label that shares its parent, giving
            // "Title=Value" strings in layout order.
            var kpis = Ui.All<Label>(form).Where(l => (l.Tag as string) == "DashboardKpiTitle").Select(l => l.Text + "=" + l.Parent!.Controls.OfType<Label>().First(v => (v.Tag as string) == "DashboardKpiValue").Text);
            // The sales figure goes through NumberDisplayHelper so the expectation follows the
            // current number format rather than a fixed string.
            Assert.Equal(new[] { "Sales=" + NumberDisplayHelper.FormatDecimal(15250.5m), "Bills=42" }, kpis);
            var page = Page(web);
            Assert.Contains("<h3>Sales trend</h3>", page);
            // The largest day gets a bar width of 100% and the other bars are scaled against it.
            Assert.Contains("2026-01-02</div><div class='track'><div class='fill' style='width:100%'></div></div><div class='val'>10,250.50", page);
            Assert.Contains("UPI</div><div class='track'><div class='fill' style='width:69%'>", page);
            Assert.Contains("Max range: 7 day(s)", Ui.All<Label>(form).Select(l => l.Text));

            var requests = standIn.Server.Requests.Count;
            // Moving the start date back far enough exceeds the seven-day limit shown on the form.
            Ui.All<PasteableDateField>(form).First().Value = new DateTime(2025, 12, 1);
            Ui.Button(form, "Apply").PerformClick();
            // The range check runs inside the click, so the message is asserted straight after it
            // and no request is sent, as the unchanged request count shows.
            Assert.Contains("Date range cannot exceed 7 day(s).", Ui.All<Label>(form).Select(l => l.Text));
            Assert.Equal(requests, standIn.Server.Requests.Count);
        });
    }

    [Fact]
    public void DashboardSettingsSaveTheRangeOrderAndRoleFeatures()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            StandIn.MakePowerUser();
            var form = new DashboardSettingsForm(standIn.Api);
            form.Show();
            var grid = Ui.Find<DataGridView>(form);
            await Ui.Until(() => grid.Rows.Count == 2, "the role's features");
            // The second combo box holds the maximum range, which is seeded as "7 days".
            var max = Ui.All<ComboBox>(form).ElementAt(1);
            Assert.Equal("7 days", max.Text);
            max.SelectedItem = max.Items.Cast<object>().First(o => o.ToString() == "30 days");
            Ui.Find<ListBox>(form).SelectedIndex = 0;
            // Moving the first feature down swaps the order, so the saved order becomes STOCK then
            // SALES.
            Ui.Button(form, "Move down").PerformClick();
            grid.Rows[0].Cells["Enabled"].Value = false;
            // After the move row 1 is STOCK; a Valid To earlier than its Valid From fails
            // validation.
            grid.Rows[1].Cells["ValidTo"].Value = "2025-12-31";

            var texts = Messages(DialogResult.OK, DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            // Validation runs inside the click, so the message is already recorded and nothing is
            // sent.
            Assert.Equal("STOCK: Valid From cannot be after Valid To.", texts.Single());
            grid.Rows[1].Cells["ValidTo"].Value = "2026-12-31";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => texts.Count == 2, "the save");
            Assert.Equal("Dashboard settings saved.", texts[1]);
            var put = standIn.Server.Requests.Last(r => r.Method == "PUT" && r.Route == "/dashboard/settings");
            Assert.Equal("1", put.Query["businessId"]);
            var body = JsonNode.Parse(put.Body)!;
            Assert.Equal(30, body["maxRangeDays"]!.GetValue<int>());
            // featureOrder follows the list box, while the roles' features keep the grid's edits.
            Assert.Equal(new[] { "STOCK", "SALES" }, body["featureOrder"]!.AsArray().Select(f => f!["code"]!.GetValue<string>()));
            var features = body["roles"]![0]!["features"]!.AsArray();
            Assert.False(features[0]!["enabled"]!.GetValue<bool>());
            // Valid From is unchanged from the seed; only Valid To was edited.
            Assert.Equal(("2026-01-01", "2026-12-31"), (features[1]!["validFrom"]!.GetValue<string>(), features[1]!["validTo"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void InvoiceTemplatesAreListedCreatedEditedPreviewedAndTheirPrintLayoutOpened()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new InvoiceTemplatesForm(standIn.Api);
            form.Show();
            var grid = Ui.Find<DataGridView>(form);
            // On load the form lists the designs and posts a preview for the selected one; both
            // are awaited together.
            await Ui.Until(() => grid.Rows.Count == 1 && standIn.Sent("POST", "/invoice-templates/preview"), "the designs and the preview");
            Assert.Equal(("Classic A5", "A5"), (grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value));
            var preview = standIn.Body("POST", "/invoice-templates/preview");
            Assert.Equal(("A5", "modern"), (preview["paperSize"]!.GetValue<string>(), preview["bodyJson"]!["print"]!["layoutStyle"]!.GetValue<string>()));
            // The stand-in's plain page for the design shows in the preview pane.
            await Ui.Until(() => Page(Ui.Find<WebView2>(form)).Contains("<table><tr><th>#</th><th>Item</th>"), "the preview pane");

            // Two OKs: one for the missing-name message and one for the saved message.
            var texts = Messages(DialogResult.OK, DialogResult.OK);
            Ui.Expect("Add Bill design (Sales Invoice)", async dlg =>
            {
                var name = Inside<TextBox>(Beside(dlg, "Design name"));
                // The add dialog fills a default name, which is cleared to show the required-name
                // check before a real name is given.
                await Ui.Until(() => name.Text == "New Bill design", "the new design");
                name.Text = "";
                Ui.Button(dlg, "Save Bill design").PerformClick();
                name.Text = "Thermal 80";
                Inside<ComboBox>(Beside(dlg, "Page size")).SelectedItem = "80mm";
                Ui.Button(dlg, "Save Bill design").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            await Ui.Until(() => grid.Rows.Count == 2, "the added design");
            Assert.Equal("Thermal 80", grid.Rows[1].Cells[0].Value);
            Assert.Equal("Design name is required.", texts[0]);
            Assert.StartsWith("Bill design (Sales Invoice) saved.", texts[1]);
            var added = standIn.Body("POST", "/invoice-templates");
            // A new design gets the "classic" layout style, unlike the seeded "modern" one.
            Assert.Equal(("Thermal 80", "80mm", "classic"), (added["templateName"]!.GetValue<string>(), added["paperSize"]!.GetValue<string>(), added["bodyJson"]!["print"]!["layoutStyle"]!.GetValue<string>()));

            // Selecting the first row makes Edit open that design.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            texts = Messages(DialogResult.OK);
            Ui.Expect("Edit Bill design (Sales Invoice)", async dlg =>
            {
                var desc = Inside<TextBox>(Beside(dlg, "Description (optional)"));
                await Ui.Until(() => desc.Text == "Counter bill", "the saved design");
                desc.Text = "Counter bill, two copies";
                Ui.Button(dlg, "Save Bill design").PerformClick();
            });
            Ui.Button(form, "Edit").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/invoice-templates/1"), "the edited design");
            var edited = standIn.Server.Document("/invoice-templates")![0]!;
            // Editing only the description keeps the rest of the body, such as the layout style
            // and the table border colour, in the stored document.
            Assert.Equal(("Counter bill, two copies", "modern"), (edited["Description"]!.GetValue<string>(), edited["BodyJson"]!["print"]!["layoutStyle"]!.GetValue<string>()));
            Assert.Equal("#AA0000", edited["BodyJson"]!["colors"]!["tableBorder"]!.GetValue<string>());

            // The preview count before opening the layout editor lets the handler tell when the
            // editor has requested its own page.
            var before = standIn.Server.Requests.Count(r => r.Route == "/invoice-templates/preview");
            Ui.Expect("Print layout editor — Classic A5", async editor =>
            {
                await Ui.Until(() => standIn.Server.Requests.Count(r => r.Route == "/invoice-templates/preview") > before, "the layout page request");
                editor.Close();
            });
            // The editor is shown modally and closed by the handler, so the last preview body can
            // be read as soon as the click returns.
            Ui.Button(form, "Print layout…").PerformClick();
            var layout = standIn.Body("POST", "/invoice-templates/preview");
            Assert.Equal(("A5", "modern"), (layout["paperSize"]!.GetValue<string>(), layout["bodyJson"]!["print"]!["layoutStyle"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void CardLayoutsArePreviewedCreatedAndAssignedToABusiness()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            StandIn.MakePowerUser();
            var form = new BillingCardLayoutsForm(standIn.Api);
            form.Show();
            var grid = Ui.Find<DataGridView>(form);
            var web = Ui.Find<WebView2>(form);
            // The card preview page is awaited by a style fragment it contains, which also means
            // the layouts have loaded.
            await Ui.Until(() => Page(web).Contains("height:150px"), "the card preview");
            Assert.Equal(("Mobile grid", "Mobile"), (grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value));

            var texts = Messages(DialogResult.OK);
            Ui.Expect("Add billing card layout", dlg =>
            {
                // Checks that the dialog's body sits above its footer before any input.
                Ui.AssertBodyAboveFooter(dlg);
                // Saving with an empty name shows the one message kept in texts; the dialog stays
                // open for the next attempt.
                Ui.Button(dlg, "Save").PerformClick();
                Inside<TextBox>(Beside(dlg, "Template name")).Text = "Tablet cards";
                Inside<ComboBox>(Beside(dlg, "Device")).SelectedItem = "Tablet";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            await Ui.Until(() => standIn.Sent("POST", "/billing-card-layouts/create"), "the new layout");
            Assert.Equal("Template name is required.", texts.Single());
            var created = standIn.Body("POST", "/billing-card-layouts/create");
            // The created layout is sent with a JSON object body even though only name and device
            // were chosen.
            Assert.Equal(("Tablet cards", "Tablet", true), (created["templateName"]!.GetValue<string>(), created["deviceTarget"]!.GetValue<string>(), created["bodyJson"] is JsonObject));
            await Ui.Until(() => grid.Rows.Count == 2, "the added layout");
            Assert.Equal("Tablet cards", grid.Rows[1].Cells[0].Value);
            grid.CurrentCell = grid.Rows[1].Cells[0];
            // Duplicate copies the selected layout under the same name, adding a third row.
            Ui.Button(form, "Duplicate").PerformClick();
            await Ui.Until(() => grid.Rows.Count == 3, "the copy");
            Assert.Equal("Tablet cards", grid.Rows[2].Cells[0].Value);
            grid.CurrentCell = grid.Rows[0].Cells[0];

            Ui.Expect("Assign card layout", dlg =>
            {
                var business = Inside<ComboBox>(Beside(dlg, "Business"));
                // Index 1 in the business list is sent as businessId 2, according to the assertion
                // below.
                business.SelectedIndex = 1;
                Inside<ComboBox>(Beside(dlg, "Use for")).SelectedItem = "Billing";
                Ui.Button(dlg, "Assign").PerformClick();
            });
            Ui.Button(form, "Assign to business…").PerformClick();
            await Ui.Until(() => standIn.Sent("POST", "/billing-card-layouts/1/assign"), "the assignment");
            var assigned = standIn.Body("POST", "/billing-card-layouts/1/assign");
            // The device target comes from the selected layout in the first row, not from anything
            // chosen in the dialog.
            Assert.Equal((2L, "Billing", "Mobile"), (assigned["businessId"]!.GetValue<long>(), assigned["usage"]!.GetValue<string>(), assigned["deviceTarget"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void BillingColumnsAreAddedShownAndHidden()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            StandIn.MakePowerUser();
            var form = new BillingColumnsForm(standIn.Api);
            form.Show();
            var grid = Ui.Find<DataGridView>(form);
            await Ui.Until(() => grid.Rows.Count == 1, "the columns");
            Assert.Equal(("Batch No", "cx_batch_no", true), (grid.Rows[0].Cells["Label"].Value, grid.Rows[0].Cells["Id"].Value, grid.Rows[0].Cells["Shown"].Value));

            var texts = Messages(DialogResult.OK);
            // The match against existing columns ignores case, so "batch no" is found as the
            // seeded "Batch No" and refused.
            Ui.Find<TextBox>(form).Text = "batch no";
            Ui.Button(form, "Add column").PerformClick();
            await Ui.Until(() => texts.Count == 1, "the duplicate message");
            Assert.Equal("That column is already in the list.", texts[0]);
            Ui.Find<TextBox>(form).Text = "Colour / Shade";
            // Worked case: "Colour / Shade" gets the id "cx_colour_shade" and is shown at once, so
            // both ids appear in shownIds.
            Ui.Button(form, "Add column").PerformClick();
            await Ui.Until(() => grid.Rows.Count == 2, "the added column");
            var put = standIn.Body("PUT", "/billing/custom-columns");
            Assert.Equal(new[] { "cx_batch_no", "cx_colour_shade" }, put["shownIds"]!.AsArray().Select(n => n!.GetValue<string>()));
            Assert.Equal("Colour / Shade", put["columns"]![1]!["label"]!.GetValue<string>());

            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            // Hiding drops the id from shownIds but keeps the column in the list, so the stored
            // columns still number two.
            Ui.Button(form, "Hide from grid").PerformClick();
            await Ui.Until(() => grid.Rows[0].Cells["Shown"].Value is false, "the hidden column");
            var stored = standIn.Server.Document("/billing/custom-columns")!;
            Assert.Equal(new[] { "cx_colour_shade" }, stored["shownIds"]!.AsArray().Select(n => n!.GetValue<string>()));
            Assert.Equal(2, stored["columns"]!.AsArray().Count);

            // The first row stays selected, so Show puts its id back into shownIds.
            Ui.Button(form, "Show on grid").PerformClick();
            await Ui.Until(() => grid.Rows[0].Cells["Shown"].Value is true, "the shown column");
            Assert.Equal(2, standIn.Server.Document("/billing/custom-columns")!["shownIds"]!.AsArray().Count);
        });
    }

    [Fact]
    public void SettingsAreReadWithTheirDefaultsAndWrittenBackAsText()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new SettingsFormErp(standIn.Api);
            form.Show();
            await Ui.Until(() => Ui.All<Button>(form).Any(b => b.Text == "Tax"), "the settings tabs");
            // Opening the form fills the session's bootstrap settings, including values the seed
            // leaves blank, which are read here with their defaults.
            var read = SessionContext.Bootstrap!.Settings!;
            Assert.Equal(("CU", "D", "", "2", "A5"), (read["CustomerCodePrefix"], read["DealerCodePrefix"], read["InvoiceNumberPrefix"], read["NumberFractionDigits"], read["BillingPaperSize"]));
            Assert.Equal(("Counter", "1", "1"), (read["PrinterBillStandardPrinter"], read["InvoiceTemplateIdCustomer"], read["InvoiceThermalTemplateIdDealer"]));
            Assert.Equal(("true", "true", "true"), (read["ReuseCancelledBillNumbers"], read["ReuseFullyReturnedBillNumbers"], read["PrinterBarcodeShowProductCode"]));

            // A search builds every tab, so every editor is saved.
            Ui.Find<TextBox>(form).Text = "a";
            // The wait also covers the bill designs loading into the template combo, so the saved
            // ids come from a filled list.
            await Ui.Until(() => Has<ComboBox>(form, "InvoiceTemplateIdCustomer") && Editor<ComboBox>(form, "InvoiceTemplateIdCustomer").Items.Count == 2, "every tab and the bill designs");
            var texts = Messages(DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => texts.Count == 1, "the save");
            var entries = standIn.Body("PUT", "/settings")["entries"]!.AsObject();
            // Every value is read as a string, since settings are written back as text.
            string E(string key) => entries[key]!.GetValue<string>();
            Assert.Equal(("false", "true", "2", "576"), (E("EnableIgst"), E("BillingShowPdfButton"), E("NumberFractionDigits"), E("PrinterThermalWidthDots")));
            Assert.Equal(("CU", "D", "", "A5"), (E("CustomerCodePrefix"), E("DealerCodePrefix"), E("InvoiceNumberPrefix"), E("BillingPaperSize")));
            Assert.Equal(("1", "1", "Counter", "Counter"), (E("InvoiceTemplateIdCustomer"), E("InvoiceTemplateId"), E("PrinterBillStandardPrinter"), E("BillingDefaultPrinter")));
            Assert.Equal("true", E("ReuseCancelledBillNumbers"));
            Assert.Equal("UTC", E("BusinessTimeZone"));
            // These keys are not written back even though every tab was built.
            Assert.False(entries.ContainsKey("ReuseCancelledReturnedBillNumbers"));
            Assert.False(entries.ContainsKey("InvoiceSequenceScope"));
        });
    }

    [Fact]
    public void ThemeColoursAreSavedWithDefaultsForBlanksAndAppliedFromHex()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            SessionContext.CurrentTheme = (await new ThemeService(standIn.Api).FetchThemeAsync()).Theme!;
            var main = new Form();
            var label = new Label { Text = "Total" };
            main.Controls.Add(label);
            main.Show();
            var form = new ThemeSettingsForm(standIn.Api) { Owner = main };
            form.Show();
            // Blank and whitespace-only fields are saved as the AppTheme defaults, as the
            // assertions below compare.
            Inside<TextBox>(Beside(form, "Standard button color")).Text = "";
            Inside<TextBox>(Beside(form, "Body text color")).Text = "  ";
            // Worked case: the short form "#F0A" is stored as typed but applied as red 0xFF, green
            // 0x00, blue 0xAA, each digit doubled.
            Inside<TextBox>(Beside(form, "Label text color")).Text = "#F0A";
            // A value without "#" is also accepted: "1C3A70" applies as 28, 58, 112.
            Inside<TextBox>(Beside(form, "Screen / workspace background")).Text = "1C3A70";

            var texts = Messages(DialogResult.OK);
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => texts.Count == 1, "the saved theme");
            var saved = standIn.Body("PUT", "/theme")["theme"]!;
            var defaults = new PelleVo.Models.Theme.AppTheme();
            Assert.Equal((defaults.ButtonColor, defaults.FontColor), (saved["ButtonColor"]!.GetValue<string>(), saved["FontColor"]!.GetValue<string>()));
            Assert.Equal(("#F0A", "1C3A70"), (saved["LabelColor"]!.GetValue<string>(), saved["BackgroundColor"]!.GetValue<string>()));
            Assert.Equal(Color.FromArgb(0xFF, 0x00, 0xAA), label.ForeColor);
            Assert.Equal(Color.FromArgb(28, 58, 112), main.BackColor);
            // With the body text colour left blank, the owner's ForeColor takes the default font
            // colour.
            Assert.Equal(PelleVo.UI.Theming.ThemeEngine.FromHex(defaults.FontColor), main.ForeColor);
        });
    }



}
