/*
 * Each test builds a StandIn from the portal seed, signs in as the seeded owner, shows one screen,
 * works its controls as a user would, and then checks two things: what the screen displays, and
 * the requests or stored documents that the StandIn's server recorded. The private helpers at the
 * top are shared by the tests. Grid, Rows, Cell, Select and Shows read grid state or move the
 * current row. Stored, Body and Sent read back what was written. AnswerMessages and ChooseFile
 * answer boxes and file dialogs, and each is set up before the click that opens them. Image and
 * workbook files go in the temp folder, and the test that writes one deletes it after its run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// E-commerce admin, B2B portal, milk module and referral coupon screens, opened with the
/// constructor calls MainForm.OpenScreen makes, against seeds/portal.json.
/// </summary>
public class PortalTests
{
    /// <summary>
    /// Every test builds its StandIn from this one seed, so the row counts, ids, names and amounts
    /// asserted below come from it: two orders, three order statuses, banner 1, coupon WELCOME10
    /// and rate 52 among them. Changing the seed means revisiting those expected values.
    /// </summary>
    private const string Seed = "seeds/portal.json";

    /// <summary>
    /// Picks a grid by its position among the grids found on the form, so index 0 or 1 follows the
    /// screen's layout rather than a name. ElementAt throws when the form has fewer grids, which
    /// fails the test at once instead of giving null.
    /// </summary>
    private static DataGridView Grid(Control form, int index = 0) => Ui.All<DataGridView>(form).ElementAt(index);

    /// <summary>
    /// Counts only data rows. A grid that lets users add rows keeps an empty new row at the end,
    /// and without this filter an empty list would count as one row.
    /// </summary>
    private static int Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// A null cell value reads as an empty string, so text comparisons never throw on blank cells.
    /// A wrong column name still throws from the Cells indexer.
    /// </summary>
    private static string Cell(DataGridView grid, int row, string column) => grid.Rows[row].Cells[column].Value?.ToString() ?? "";

    /// <summary>
    /// Setting CurrentCell to a hidden cell throws in WinForms, and screens may hide id columns, so
    /// the row's first visible cell is used. Moving the current row this way is how the tests pick
    /// a record before pressing Edit, Delete or Save.
    /// </summary>
    private static void Select(DataGridView grid, int row) =>
        grid.CurrentCell = grid.Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.Visible);

    /// <summary>
    /// The bound row has a value under exactly this column name: the stand-in keeps the casing a
    /// write sends, so a reloaded list shows an update under the writer's key.
    /// </summary>
    private static bool Shows(DataGridView grid, int row, string column, string value) =>
        grid.Rows.Count > row && Convert.ToString(grid.Rows[row].Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture) == value;

    /// <summary>
    /// Reads the JSON that the StandIn's server now holds for a route, not what a request sent, so
    /// a check through it proves the write reached storage. The cast throws if the route holds an
    /// object or nothing instead of a list.
    /// </summary>
    private static JsonArray Stored(StandIn standIn, string route) => (JsonArray)standIn.Server.Document(route)!;

    /// <summary>
    /// Signs in as the seeded owner first, optionally raises that session to power user, and only
    /// then calls make, so a screen that starts loading in its constructor or on Show does so under
    /// the intended rights. The form is returned right after Show, and nothing here waits for its
    /// data, so callers wait on their own conditions.
    /// </summary>
    private static async Task<T> Open<T>(StandIn standIn, Func<T> make, bool powerUser = false) where T : Form
    {
        await standIn.SignInAsync("owner", "pw1");
        // The admin screens for SEO access and referral coupon limits pass powerUser, and the
        // rights are granted before the form is built.
        if (powerUser)
            StandIn.MakePowerUser();
        var form = make();
        form.Show();
        return form;
    }

    /// <summary>A small picture on disk for the screens' Choose image / Upload buttons.</summary>
    private static string ImageFile()
    {
        // A GUID file name keeps repeated or parallel tests from sharing a file. Each caller
        // deletes the file once its run is over.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // A 60 by 30 solid fill is enough for a real picture file. The upload checks only need
        // more than 100 bytes sent, and they expect the screens to send the picture as JPEG under
        // the same base name.
        using var bmp = new Bitmap(60, 30);
        using (var g = Graphics.FromImage(bmp))
            g.Clear(Color.SeaGreen);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Answers the next message boxes in turn with <paramref name="answers"/> and keeps their
    /// texts (one watcher, so that each box is answered once).
    /// </summary>
    private static List<string?> AnswerMessages(params DialogResult[] answers)
    {
        // The list fills as boxes are answered, so callers check its Count in their conditions.
        // Entry i holds the text of the i-th box answered, which lets a test compare the whole
        // sequence of messages at the end.
        var texts = new List<string?>();
        // A closing box can stay in Application.OpenForms for a tick. Without this set, the next
        // tick could find the same box again and spend a second answer on it.
        var seen = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, which keeps pumping messages while a modal box
        // is up. The handler can therefore reach the box while the screen's code is still inside
        // the call that showed it.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Finds a message box by its runtime type name and takes the newest visible one not
            // yet answered, which is the box on top when one message follows another.
            var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm" && !seen.Contains(f));
            if (box == null)
                return;
            seen.Add(box);
            // The text sits in a private field of the box type and is read through reflection. If
            // that field is missing the entry is null, but the box is still answered, so the flow
            // goes on.
            texts.Add(box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string);
            // Setting DialogResult on a modal form closes it, and that result is what the screen's
            // show call returns. Example: AnswerMessages(Yes, OK) answers a confirmation with Yes
            // and the result box that follows with OK.
            box.DialogResult = answers[texts.Count - 1];
            // Once every answer is used the timer is disposed, so no later tick runs and any
            // further box in the test is left for another watcher.
            if (texts.Count == answers.Length)
                timer.Dispose();
        };
        timer.Start();
        return texts;
    }

    /// <summary>Answers the next file dialog titled <paramref name="title"/> with <paramref name="path"/>.</summary>
    private static Ui.Dialog ChooseFile(string title, string path, string button = "Open") => Ui.Expect(title, dlg =>
    {
        // In the file dialog, the editable file-name box is a ComboBox whose exact type is
        // ComboBox and whose style is DropDown. The full path is typed there, so no folder
        // navigation is needed.
        Ui.All<ComboBox>(dlg).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        // Button texts can carry an ampersand mnemonic, so it is stripped before comparing. The
        // button defaults to Open, and the import test keeps that default while matching its
        // dialog by title.
        Ui.All<Button>(dlg).First(b => b.Text.Replace("&", "") == button).PerformClick();
    });

    // ---- e-commerce -----------------------------------------------------------------------

    [Fact]
    public void EcommOrdersListFilterShowLinesAndChangeStatus()
    {
        // The using disposes the StandIn only after Ui.Run returns, so the screen's requests can
        // still reach its server for the whole test.
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommOrdersForm(standIn.Api));
            var grid = Grid(form);
            // The lines grid sits on the second tab, so that tab is selected before the test
            // checks the first order's single line in the second grid.
            Ui.Find<TabControl>(form).SelectedIndex = 1;
            await Ui.Until(() => Rows(grid) == 2 && Rows(Grid(form, 1)) == 1, "the orders and the first order's line");
            Assert.Equal("Ghee 500 ml", Cell(Grid(form, 1), 0, "productName"));
            var filter = Ui.Field<ComboBox>(form, "_cmbFilterStatus");
            // The filter lists All and then the status names from the seed. Index 2 is therefore
            // Shipped, and the reload sends that status's code, SHIPPED, as the status query
            // value.
            Assert.Equal(new[] { "All", "Pending", "Shipped" }, filter.Items.Cast<object>().Select(i => i.ToString()));

            filter.SelectedIndex = 2;
            // Setting SelectedIndex from code does not raise SelectionChangeCommitted in WinForms,
            // so the handler is invoked directly to reload the list the way a user's pick would.
            Ui.Invoke(filter, "OnSelectionChangeCommitted", EventArgs.Empty);
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/ecomm/admin/orders" && r.Query.TryGetValue("status", out var s) && s == "SHIPPED"), "the status filter");
            filter.SelectedIndex = 0;
            Ui.Invoke(filter, "OnSelectionChangeCommitted", EventArgs.Empty);
            // Going back to All must bring both orders back, which shows that the status filter is
            // dropped rather than kept.
            await Ui.Until(() => Rows(grid) == 2, "all orders");

            Select(grid, 0);
            // The header shows the selected order's number. Waiting for WEB-001 proves that row
            // 0's details have loaded before its status is edited.
            await Ui.Until(() => Ui.Field<Label>(form, "_lblHeader").Text.Contains("WEB-001"), "the order header");
            // Index 1 of this combo is Shipped, as the confirmation text checked below shows.
            Ui.Field<ComboBox>(form, "_cmbStatus").SelectedIndex = 1;
            Ui.Field<TextBox>(form, "_txtStatusNotes").Text = "Sent by courier";
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Update status").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/orders/1"), "the status change");
            // The confirmation names the chosen status by its display name, while the PUT body
            // carries its code together with the typed notes.
            Assert.Equal("Change status to \"Shipped\"?", confirm.Message);
            Assert.Equal(("SHIPPED", "Sent by courier"), (standIn.Body("PUT", "/ecomm/admin/orders/1")["statusCode"]!.GetValue<string>(), standIn.Body("PUT", "/ecomm/admin/orders/1")["notes"]!.GetValue<string>()));
            // After the PUT the list reloads, and row 0 now shows the new status code with both
            // orders still listed.
            await Ui.Until(() => Rows(grid) == 2 && Cell(grid, 0, "statusCode") == "SHIPPED", "the new status in the list");
        });
    }

    [Fact]
    public void EcommProductRequestSavesTheResponseAndKeepsTheChosenSort()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // The screen is opened through the main form by its screen code, so the sort combo
            // that path adds is present. That combo is found by its Tag rather than by a field
            // name.
            var form = MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "pw1"), "ECOMM_PRODUCT_REQUESTS");
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the requests");
            var sort = Ui.Find<ComboBox>(form, c => (string?)c.Tag == "ScreenSortCombo");
            // Choosing the high-to-low price sort puts Forest honey at ₹ 120.00 in the first row.
            sort.SelectedItem = sort.Items.Cast<ScreenSortOption>().Single(o => o.Label == "Expected price (high to low)");
            Assert.Equal(("Forest honey", "₹ 120.00"), (Cell(grid, 0, "Product"), Cell(grid, 0, "ExpectedPrice")));
            // Row 1 is Cold pressed oil, and the PUT route below shows its id is 1, so the sorted
            // grid order differs from the stored order.
            Select(grid, 1);
            Assert.Equal("Cold pressed oil", Cell(grid, 1, "Product"));
            // The reply status is picked by its label, Now available, but the grid and the body
            // both use the value Available.
            Ui.Field<ComboBox>(form, "_cmbReplyStatus").SelectedItem = "Now available";
            Ui.Field<TextBox>(form, "_txtReply").Text = "In stock from Monday";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save response").PerformClick();
            // A save shows a message and reloads. The condition checks that both requests came
            // back and that row 1 carries the new status.
            await Ui.Until(() => saved.Seen && Rows(grid) == 2 && Cell(grid, 1, "Status") == "Available", "both requests, reloaded after the save");
            // The prices still run high to low after the reload, so the chosen sort survives the
            // refresh.
            Assert.Equal(new[] { "₹ 120.00", "₹ 60.00" }, new[] { Cell(grid, 0, "ExpectedPrice"), Cell(grid, 1, "ExpectedPrice") });
            var body = standIn.Body("PUT", "/ecomm/admin/product-requests/1");
            Assert.Equal(("Available", "In stock from Monday"), (body["status"]!.GetValue<string>(), body["businessResponse"]!.GetValue<string>()));
            // The stored list keeps the seed order, with request 1 first, which is why index 0 is
            // checked here.
            Assert.Equal("Available", Stored(standIn, "/ecomm/admin/product-requests")[0]!["status"]!.GetValue<string>());
        });
    }

    [Fact]
    public void EcommOrderStatusesAddAndEdit()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommOrderStatusesForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 3, "the statuses");
            // New clears the editor, and saving it empty is refused with a message before any
            // request is sent.
            Ui.Button(form, "New").PerformClick();
            var required = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => required.Seen, "the required message");
            Assert.Equal("Status code and name are required.", required.Message);

            // The code is typed in lower case with surrounding spaces. It is trimmed and
            // upper-cased to PACKED and stored as the fourth status after the three seeded ones.
            Ui.Field<TextBox>(form, "_txtCode").Text = " packed ";
            Ui.Field<TextBox>(form, "_txtName").Text = "Packed";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 4, "the added status");
            Assert.Equal("PACKED", Stored(standIn, "/ecomm/admin/statuses")[3]!["statusCode"]!.GetValue<string>());
            // After an add the editor is cleared, so the next Save does not post the same status
            // again.
            Assert.Equal("", Ui.Field<TextBox>(form, "_txtCode").Text);

            // Row 1 is status id 2. Saving from a selected row sends a PUT to that id rather than
            // a new POST.
            Select(grid, 1);
            Ui.Field<TextBox>(form, "_txtName").Text = "Dispatched";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/statuses/2"), "the edit");
            await Ui.Until(() => Cell(grid, 1, "statusName") == "Dispatched", "the edited name in the list");
        });
    }

    [Fact]
    public void EcommBannerAddedWithItsImageUploadedAsAFileThenDeleted()
    {
        using var standIn = new StandIn(Seed);
        var image = ImageFile();
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommBannersForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the banner");

            // This is set up for the message that Save shows inside the dialog while no website
            // image has been chosen.
            var needImage = Ui.ExpectMessage();
            // The steps inside the dialog run in order. Save with only a title draws the image
            // message. Then the file answer is set up before the button tagged web opens the file
            // dialog. Finally Save goes through.
            var added = Ui.Expect("Add banner", dlg =>
            {
                Ui.AssertBodyAboveFooter(dlg);
                Ui.All<TextBox>(dlg).First().Text = "Monsoon deals";
                Ui.Button(dlg, "Save").PerformClick();
                ChooseFile("Open", image);
                Ui.Find<Button>(dlg, b => (b.Tag as string) == "web").PerformClick();
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            // The new banner is given id 2, and its image is sent in a separate POST under that id
            // once the banner exists.
            await Ui.Until(() => Rows(grid) == 2 && standIn.Sent("POST", "/ecomm/admin/banners/2/image"), "the banner and its image");
            Assert.True(added.Seen);
            Assert.Equal("Choose the website image for a new banner.", needImage.Message);
            Assert.Equal("Monsoon deals", standIn.Body("POST", "/ecomm/admin/banners")["title"]!.GetValue<string>());
            var upload = Stored(standIn, "/ecomm/admin/banners/2/image")[0]!;
            Assert.Equal("web", upload["kind"]!.GetValue<string>());
            // The PNG goes up under its base name with a .jpg extension and an image/jpeg type, so
            // the screen re-encodes it. A size above 100 bytes shows that real picture data was
            // sent.
            Assert.Equal(Path.GetFileNameWithoutExtension(image) + ".jpg", upload["file"]!["fileName"]!.GetValue<string>());
            Assert.Equal("image/jpeg", upload["file"]!["contentType"]!.GetValue<string>());
            Assert.True(upload["file"]!["size"]!.GetValue<int>() > 100);

            // Row 0 is the seeded banner 1, and the Yes answer confirms its delete.
            Select(grid, 0);
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 1 && standIn.Sent("DELETE", "/ecomm/admin/banners/1"), "the deleted banner");
        });
        File.Delete(image);
    }

    [Fact]
    public void EcommOfferAddedWithItsImagesAndEdited()
    {
        using var standIn = new StandIn(Seed);
        var image = ImageFile();
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommOffersForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the offer");
            var titleRequired = Ui.ExpectMessage();
            Ui.Expect("Add offer", dlg =>
            {
                Ui.AssertBodyAboveFooter(dlg);
                // Save before a title is typed draws Title is required. The title and the image
                // are supplied only after that message.
                Ui.Button(dlg, "Save").PerformClick();
                Ui.All<TextBox>(dlg).First().Text = "Pongal offer";
                ChooseFile("Open", image);
                // The file answer is set up before this click opens the file dialog, and the
                // button text includes the ellipsis character.
                Ui.All<Button>(dlg).First(b => b.Text == "Choose image…").PerformClick();
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the added offer");
            Assert.Equal("Title is required.", titleRequired.Message);
            var body = standIn.Body("POST", "/ecomm/admin/offers");
            Assert.Equal("Pongal offer", body["title"]!.GetValue<string>());
            Assert.Equal(Path.GetFileNameWithoutExtension(image) + ".jpg", body["fileName"]!.GetValue<string>());
            Assert.True(Convert.FromBase64String(body["contentBase64"]!.GetValue<string>()).Length > 100);
            // Only one image was chosen, so the body has no mobile image content. A missing key
            // reads as null here.
            Assert.Null(body["contentBase64Mobile"]);

            Select(grid, 0);
            Ui.Expect("Edit offer", dlg =>
            {
                Ui.All<TextBox>(dlg).First().Text = "Diwali mega offer";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Edit").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/offers/1"), "the edit");
            // An edit that picks no new image sends no contentBase64, so only the changed fields
            // travel.
            Assert.Null(standIn.Body("PUT", "/ecomm/admin/offers/1")["contentBase64"]);
            await Ui.Until(() => Cell(grid, 0, "title") == "Diwali mega offer", "the edited offer");
        });
        File.Delete(image);
    }

    [Fact]
    public void AnEditedOfferKeepsItsDates()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var offers = MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "pw1"), "ECOMM_OFFERS");
            var grid = Grid(offers);
            await Ui.Until(() => Rows(grid) == 1, "the offer");
            // The list shows dates as day, month and year.
            Assert.Equal(("01-12-2026", "31-12-2026"), (Cell(grid, 0, "startsAtUtc"), Cell(grid, 0, "endsAtUtc")));
            Select(grid, 0);
            // The dialog is saved untouched, so any change in the sent dates could only come from
            // the load and save round trip.
            Ui.Expect("Edit offer", dlg => Ui.Button(dlg, "Save").PerformClick());
            Ui.Button(offers, "Edit").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/offers/1"), "the edit");
            var body = standIn.Body("PUT", "/ecomm/admin/offers/1");
            // The same days go back as year, month and day with a midnight time, moved neither a
            // day earlier nor later.
            Assert.Equal(("2026-12-01 00:00:00", "2026-12-31 00:00:00"), (body["startsAt"]!.GetValue<string>(), body["endsAt"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void EcommCouponAddedEditedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommCouponsForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the coupon");
            Ui.Button(form, "New").PerformClick();
            Ui.Field<TextBox>(form, "_txtCode").Text = "flat50";
            Ui.Field<ComboBox>(form, "_cmbType").SelectedItem = "FLAT";
            Ui.Field<NumericUpDown>(form, "_numValue").Value = 50;
            Ui.Field<NumericUpDown>(form, "_numMinOrder").Value = 499;
            // The code was typed as flat50, and the stored coupon below has the upper-case code
            // FLAT50.
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the added coupon");
            Assert.Equal("", Ui.Field<TextBox>(form, "_txtCode").Text);
            // The new coupon is stored second, after the seeded WELCOME10, with its type, value
            // and minimum order as typed.
            var added = Stored(standIn, "/ecomm/admin/coupons")[1]!;
            Assert.Equal(("FLAT50", "FLAT", 50m, 499m), (added["couponCode"]!.GetValue<string>(), added["discountType"]!.GetValue<string>(), added["discountValue"]!.GetValue<decimal>(), added["minOrderAmount"]!.GetValue<decimal>()));

            Select(grid, 0);
            Assert.Equal("WELCOME10", Ui.Field<TextBox>(form, "_txtCode").Text);
            // The seeded coupon has an end date, so its Valid to picker is checked, and the PUT
            // sends that date back as 2030-12-31 in date-only form.
            Assert.True(Ui.Field<DateTimePicker>(form, "_validTo").Checked);
            Ui.Field<NumericUpDown>(form, "_numValue").Value = 15;
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/coupons/1"), "the edit");
            Assert.Equal(("2030-12-31", 15m), (standIn.Body("PUT", "/ecomm/admin/coupons/1")["validTo"]!.GetValue<string>(), standIn.Body("PUT", "/ecomm/admin/coupons/1")["discountValue"]!.GetValue<decimal>()));

            // The value is shown with decimals such as 15.00, so the check only needs the prefix.
            await Ui.Until(() => Cell(grid, 0, "discountValue").StartsWith("15"), "the reloaded list");
            Select(grid, 1);
            // Row 1 is the added FLAT50, and the confirmation names it.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 1, "the list without the deleted coupon");
            Assert.Equal("Delete coupon FLAT50?", confirm.Message);
        });
    }

    [Fact]
    public void EcommCouponValidityRules()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommCouponsForm(standIn.Api));
            await Ui.Until(() => Rows(Grid(form)) == 1, "the coupon");
            Ui.Button(form, "New").PerformClick();
            var messages = new List<string?>();
            // Each call sets up one message, clicks Save and records that message's text, so the
            // four calls below give the four rule messages in order.
            async Task Save()
            {
                var m = Ui.ExpectMessage();
                Ui.Button(form, "Save").PerformClick();
                await Ui.Until(() => m.Seen, "the message");
                messages.Add(m.Message);
            }

            // With nothing filled in, the empty code is reported first.
            await Save();
            Ui.Field<TextBox>(form, "_txtCode").Text = "BIG";
            // With a code but a zero value, the value rule is next.
            await Save();
            Ui.Field<NumericUpDown>(form, "_numValue").Value = 120;
            // 120 is refused as more than 100, and the message names a percent discount, although
            // no type was picked for this new coupon.
            await Save();
            Ui.Field<NumericUpDown>(form, "_numValue").Value = 20;
            var from = Ui.Field<DateTimePicker>(form, "_validFrom");
            var to = Ui.Field<DateTimePicker>(form, "_validTo");
            from.Value = new DateTime(2024, 6, 10);
            from.Checked = true;
            // Valid to at 23:00 on 9 June is before Valid from on 10 June, so the date-order rule
            // fires even though the two times are only an hour apart.
            to.Value = new DateTime(2024, 6, 9, 23, 0, 0);
            to.Checked = true;
            await Save();
            Assert.Equal(new[]
            {
                "Coupon code is required.", "Discount value must be greater than zero.",
                "A percent discount cannot exceed 100.", "Valid to must be on or after Valid from."
            }, messages);

            // Valid to equal to Valid from is allowed, which gives a coupon valid for one day, and
            // both dates are sent date-only.
            to.Value = new DateTime(2024, 6, 10);
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => standIn.Sent("POST", "/ecomm/admin/coupons"), "the coupon valid for one day");
            Assert.Equal(("2024-06-10", "2024-06-10"), (standIn.Body("POST", "/ecomm/admin/coupons")["validFrom"]!.GetValue<string>(), standIn.Body("POST", "/ecomm/admin/coupons")["validTo"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void EcommMessageRepliedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommMessagesForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the messages");
            Select(grid, 1);
            // Selecting row 1 shows that message's text in the detail label.
            Assert.Contains("Do you sell 5 kg packs?", Ui.Field<Label>(form, "_detail").Text);
            Ui.Field<TextBox>(form, "_txtReply").Text = "Yes, from next week.";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save reply").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved reply");
            // The reply is stored on the second message, and its status becomes Replied.
            Assert.Equal(("Yes, from next week.", "Replied"), (Stored(standIn, "/ecomm/admin/messages")[1]!["replyText"]!.GetValue<string>(), Stored(standIn, "/ecomm/admin/messages")[1]!["status"]!.GetValue<string>()));

            Ui.Field<TextBox>(form, "_txtSearch").Text = "Kavya";
            // Pressing Enter in the search box runs the search, and only Kavya's message matches.
            Ui.Key(Ui.Field<TextBox>(form, "_txtSearch"), Keys.Enter);
            await Ui.Until(() => Rows(grid) == 1, "the search result");
            Select(grid, 0);
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            // The match is message 1, and one message is left in storage after its delete.
            await Ui.Until(() => standIn.Sent("DELETE", "/ecomm/admin/messages/1"), "the delete");
            Assert.Single(Stored(standIn, "/ecomm/admin/messages"));
        });
    }

    [Fact]
    public void EcommDomainAddedFromAPastedAddressAndRemoved()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommDomainsForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the domain");
            Ui.Button(form, "New").PerformClick();
            // Text that is not a host name is refused with a message showing the expected form.
            Ui.Field<TextBox>(form, "_txtDomain").Text = "not a domain";
            var bad = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => bad.Seen, "the domain message");
            Assert.Equal("Enter a domain name such as shop.example.com.", bad.Message);

            // A pasted address with a scheme, mixed case and a path is cut down to its lower-case
            // host, organic.testtraders.in, before it is sent.
            Ui.Field<TextBox>(form, "_txtDomain").Text = "https://Organic.TestTraders.in/shop";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the added domain");
            Assert.Equal("", Ui.Field<TextBox>(form, "_txtDomain").Text);
            Assert.Equal("organic.testtraders.in", Stored(standIn, "/ecomm/admin/domains")[1]!["domainName"]!.GetValue<string>());

            Select(grid, 0);
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 1, "the list without the removed domain");
            // After row 0 is deleted, the remaining row is the domain that was just added.
            Assert.Equal("organic.testtraders.in", Cell(grid, 0, "domainName"));
        });
    }

    [Fact]
    public void EcommProductImagesUploadAndDelete()
    {
        using var standIn = new StandIn(Seed);
        var image = ImageFile();
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommProductImagesForm(standIn.Api));
            // The product combo fills first, and Load images then reads the images of the selected
            // product.
            await Ui.Until(() => Ui.Field<ComboBox>(form, "_cmbProduct").Items.Count == 2, "the products");
            var grid = Grid(form);
            Ui.Button(form, "Load images").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the product's images");
            Ui.AssertBodyAboveFooter(form);
            // Another product's pick clears the images, so none is moved under the wrong product.
            Ui.Field<ComboBox>(form, "_cmbProduct").SelectedIndex = 1;
            // This check runs without waiting, so the grid is cleared at the moment of the pick,
            // before any reload.
            Assert.Equal(0, Rows(grid));
            Ui.Field<ComboBox>(form, "_cmbProduct").SelectedIndex = 0;
            Ui.Button(form, "Load images").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the product's images");

            ChooseFile("Open", image);
            Ui.Button(form, "Upload").PerformClick();
            await Ui.Until(() => Rows(grid) == 3, "the uploaded image");
            // The route carries the product kind and id, here organic and 1. The file is sent as
            // base64 under its base name with .jpg.
            var upload = standIn.Body("POST", "/ecomm/admin/product-images/organic/1");
            Assert.Equal(Path.GetFileNameWithoutExtension(image) + ".jpg", upload["fileName"]!.GetValue<string>());
            Assert.True(Convert.FromBase64String(upload["contentBase64"]!.GetValue<string>()).Length > 100);

            Select(grid, 0);
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            // Row 0 is image 11, and one image is left in storage afterwards.
            await Ui.Until(() => standIn.Sent("DELETE", "/ecomm/admin/product-images/11"), "the delete");
            Assert.Single(Stored(standIn, "/ecomm/admin/product-images"));
        });
        File.Delete(image);
    }

    [Fact]
    public void EcommCustomersSearchDeactivateAndResend()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommCustomersForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the customers");
            Ui.Field<TextBox>(form, "_txtSearch").Text = "meena";
            Ui.Button(form, "Load").PerformClick();
            // The typed search text is sent as the q query value.
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/ecomm/admin/customers" && r.Query.TryGetValue("q", out var q) && q == "meena"), "the search");

            Select(grid, 0);
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Deactivate").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/customers/1/active"), "the deactivation");
            Assert.Equal("Deactivate Kavya?", confirm.Message);
            // Deactivating an active customer sends isActive false, and the confirmation names the
            // customer.
            Assert.False(standIn.Body("PUT", "/ecomm/admin/customers/1/active")["isActive"]!.GetValue<bool>());

            await Ui.Until(() => Rows(grid) == 2, "the reloaded list");
            Select(grid, 0);
            // Resend raises a confirmation and then a result box, so two answers are queued and
            // both texts are kept for the checks.
            var sent = AnswerMessages(DialogResult.Yes, DialogResult.OK);
            Ui.Button(form, "Resend code").PerformClick();
            await Ui.Until(() => sent.Count == 2, "the sent message");
            Assert.Equal("Resend verification code to Kavya?", sent[0]);
            Assert.True(standIn.Sent("POST", "/ecomm/admin/customers/1/resend-verification"));

            Select(grid, 1);
            // Row 1's email is already verified, so Resend code shows only this message.
            var verified = Ui.ExpectMessage();
            Ui.Button(form, "Resend code").PerformClick();
            await Ui.Until(() => verified.Seen, "the verified message");
            Assert.Equal("This customer email is already verified.", verified.Message);
        });
    }

    [Fact]
    public void EcommPincodeChargeAddedEditedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommPincodeChargesForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 3, "the pincode rows");
            Ui.Button(form, "New").PerformClick();
            // The space in the typed pincode is removed before sending, so 641 001 becomes 641001.
            Ui.Field<TextBox>(form, "_txtPincode").Text = "641 001";
            // Weight index 10 is sent as 5 kg, as the body check below shows.
            Ui.Field<ComboBox>(form, "_cmbWeight").SelectedIndex = 10;
            Ui.Field<TextBox>(form, "_txtArea").Text = "Coimbatore";
            Ui.Field<NumericUpDown>(form, "_numRate").Value = 60;
            Ui.Field<NumericUpDown>(form, "_numAbove5").Value = 35;
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 4, "the added row");
            // The reload selects a row; the editor is left clear for the next new row.
            Assert.Equal("", Ui.Field<TextBox>(form, "_txtPincode").Text);
            var added = standIn.Body("POST", "/ecomm/admin/pincode-charges");
            // The numbers come back as doubles: weight 5, rate 60 and the rate per kg above 5 kg,
            // 35.
            Assert.Equal(("641001", 5d, 60d, 35d), (added["pincode"]!.GetValue<string>(), added["weightKg"]!.GetValue<double>(), added["rate"]!.GetValue<double>(), added["ratePerKgAbove5Kg"]!.GetValue<double>()));

            Select(grid, 0);
            Ui.Field<NumericUpDown>(form, "_numRate").Value = 12;
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/ecomm/admin/pincode-charges/1"), "the edit");
            // Row 0 is pincode 600001 at 1 kg. Only its rate changes to 12, and the pincode and
            // weight are sent back as loaded.
            Assert.Equal(("600001", 1d, 12d), (standIn.Body("PUT", "/ecomm/admin/pincode-charges/1")["pincode"]!.GetValue<string>(), standIn.Body("PUT", "/ecomm/admin/pincode-charges/1")["weightKg"]!.GetValue<double>(), standIn.Body("PUT", "/ecomm/admin/pincode-charges/1")["rate"]!.GetValue<double>()));

            // The reloaded grid shows the rate as 12.00 under the Rate column. Shows stays false
            // until that row exists, so the condition can be checked again and again.
            await Ui.Until(() => Shows(grid, 0, "Rate", "12.00"), "the reloaded list");
            Select(grid, 2);
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 3, "the list without the deleted row");
            // The confirmation names row 2's pincode, 625001.
            Assert.Equal("Delete pincode row 625001?", confirm.Message);
        });
    }

    [Fact]
    public void EcommPincodeChargeMatchingRules()
    {
        using var standIn = new StandIn(Seed);
        // A workbook written with ClosedXML feeds the Import Excel button. Its headers differ from
        // the API field names, and one data row has a blank pincode.
        var book = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var wb = new ClosedXML.Excel.XLWorkbook())
        {
            var ws = wb.AddWorksheet("Sheet1");
            var rows = new[]
            {
                new object[] { "Pin", "Weight", "City", "Shipping charge", "Extra per kg", "Days", "Active" },
                new object[] { "600002", 0.5, "Egmore", 15, 40, 2, 1 },
                new object[] { "", 1, "blank pin", 9, 9, 9, 1 },
            };
            // ClosedXML cells are one-based, hence r + 1 and c + 1 over the zero-based arrays.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = XLValue(rows[r][c]);
            wb.SaveAs(book);
        }

        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommPincodeChargesForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 3, "the pincode rows");
            var weight = Ui.Field<ComboBox>(form, "_cmbWeight");
            // Each stored weight picks the matching combo entry, so row 1 shows 2.5 kg and row 2
            // shows 1 kg.
            Select(grid, 1);
            Assert.Equal("2.5 kg", weight.Text);
            Select(grid, 2);
            Assert.Equal("1 kg", weight.Text);

            Ui.Button(form, "New").PerformClick();
            // Five digits fail the six-digit pincode rule.
            Ui.Field<TextBox>(form, "_txtPincode").Text = "60001";
            var sixDigits = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => sixDigits.Seen, "the pincode message");
            Assert.Equal("Pincode must be 6 digits.", sixDigits.Message);

            // The file answer is set up for the dialog titled Import pincode shipping before
            // Import Excel opens it.
            ChooseFile("Import pincode shipping", book);
            var imported = Ui.ExpectMessage();
            Ui.Button(form, "Import Excel").PerformClick();
            await Ui.Until(() => imported.Seen, "the import message");
            var items = standIn.Body("POST", "/ecomm/admin/pincode-charges/import")["items"]!.AsArray();
            // The row with a blank pincode is left out, so only one item is posted.
            var row = Assert.Single(items)!.AsObject();
            // Items use these property names in this order, whatever the header labels in the
            // workbook were.
            Assert.Equal(new[] { "Pincode", "WeightKg", "AreaName", "Rate", "RatePerKgAbove5Kg", "EstimatedDeliveryDays", "IsActive" }, row.Select(p => p.Key));
            // The weight keeps its fraction, 0.5, and the whole-number charge 15 is read as an
            // integer.
            Assert.Equal(("600002", 0.5, 15L), (row["Pincode"]!.GetValue<string>(), row["WeightKg"]!.GetValue<double>(), row["Rate"]!.GetValue<long>()));
        });
        File.Delete(book);
    }

    /// <summary>
    /// Turns the row values into ClosedXML cell values: ints and doubles stay numbers, and anything
    /// else is cast to string, which throws InvalidCastException for any other type.
    /// </summary>
    private static ClosedXML.Excel.XLCellValue XLValue(object v) => v switch
    {
        int i => i,
        double d => d,
        _ => (string)v
    };

    [Fact]
    public void EcommAppearanceSelectsAThemeAndAddsOne()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommAppearanceForm(standIn.Api));
            var theme = Ui.Field<ComboBox>(form, "_theme");
            // The theme combo fills from the stored appearance and shows the current theme,
            // Forest.
            await Ui.Until(() => theme.Items.Count == 2, "the themes");
            Assert.Equal("Forest", theme.Text);
            theme.SelectedIndex = 1;
            // The preview line gives the theme's name and code and then its colours, and nothing
            // follows bar for this theme.
            Assert.Equal("Ocean (ocean)  ·  forest #103050  ·  cream #f0f6fa  ·  bar ", Ui.Field<Label>(form, "_preview").Text);
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save selection").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            // Save selection stores the chosen theme's code, ocean.
            Assert.Equal("ocean", standIn.Server.Document("/ecomm/admin/appearance")!["themeCode"]!.GetValue<string>());

            Ui.Expect("Add theme", dlg =>
            {
                Ui.AssertBodyAboveFooter(dlg);
                var boxes = Ui.All<TextBox>(dlg).ToList();
                // Only the code and the display name are typed. The body still carries a
                // browserTheme colour, so the dialog fills in a value for colours nobody typed.
                boxes[0].Text = "sunset";
                boxes[1].Text = "Sunset";
                Ui.Button(dlg, "Save").PerformClick();
            });
            var created = Ui.ExpectMessage();
            Ui.Button(form, "Add theme").PerformClick();
            await Ui.Until(() => created.Seen, "the created message");
            var body = standIn.Body("POST", "/ecomm/admin/themes");
            Assert.Equal(("sunset", "Sunset", "#1b3022"), (body["themeCode"]!.GetValue<string>(), body["displayName"]!.GetValue<string>(), body["colors"]!["browserTheme"]!.GetValue<string>()));

            // An inactive theme is edited under its stored name, and a linked bar follows Primary.
            await standIn.Api.PutJsonAsync("/ecomm/admin/appearance", new { themeCode = "forest", themes = new[] { new { themeId = 2, themeCode = "ocean", displayName = "Ocean", isActive = false, colors = new { forest = "#103050", browserTheme = "#103050" } } } });
            // Reload reads the replaced appearance, where Ocean is inactive, and the combo shows
            // it with an (inactive) suffix.
            Ui.Button(form, "Reload").PerformClick();
            await Ui.Until(() => theme.Text == "Ocean (inactive)", "the inactive theme");
            Ui.Expect("Edit theme", dlg =>
            {
                var primary = Ui.All<TextBox>(dlg).First(b => b.Text == "#103050");
                // The primary box gets the partial value #2 first and then a full colour. The bar
                // colour matched Primary, so it follows to #2233aa.
                primary.Text = "#2";
                primary.Text = "#2233aa";
                Ui.Button(dlg, "Save").PerformClick();
            });
            var updated = Ui.ExpectMessage();
            Ui.Button(form, "Edit theme").PerformClick();
            await Ui.Until(() => updated.Seen, "the updated message");
            body = standIn.Body("PUT", "/ecomm/admin/themes/2");
            // The display name is sent as Ocean, without the suffix shown in the combo.
            Assert.Equal(("Ocean", "#2233aa"), (body["displayName"]!.GetValue<string>(), body["colors"]!["browserTheme"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void EcommStorefrontContentLoadsAndSaves()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommStorefrontContentForm(standIn.Api));
            var tagline = Ui.Field<TextBox>(form, "_tagline");
            await Ui.Until(() => tagline.Text == "Pure and simple", "the tagline");
            tagline.Text = "Farm fresh, every day";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            // Fields the test left alone, such as the hero title, its first badge and the menu
            // switches, are sent back as loaded, so a save carries the whole content and not only
            // the edited tagline.
            var body = standIn.Body("PUT", "/ecomm/admin/appearance");
            Assert.Equal("Farm fresh, every day", body["tagline"]!.GetValue<string>());
            Assert.Equal(("Good food", "Healthy"), (body["homeHero"]!["title"]!.GetValue<string>(), body["homeHero"]!["badges"]![0]!["label"]!.GetValue<string>()));
            Assert.False(body["menuVisibility"]!["blog"]!.GetValue<bool>());
            Assert.True(body["menuVisibility"]!["home"]!.GetValue<bool>());
        });
    }

    [Fact]
    public void EcommSeoLoadsAndSaves()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommSeoForm(standIn.Api));
            // The screen keeps its text boxes in a dictionary keyed by field name.
            var fields = Ui.Field<Dictionary<string, TextBox>>(form, "_fields");
            await Ui.Until(() => fields["siteTitle"].Text == "Test Traders shop", "the SEO fields");
            fields["brandName"].Text = "TestTraders";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            var stored = standIn.Server.Document("/ecomm/admin/seo")!["fields"]!;
            // Keywords and the robots flag are stored as loaded, next to the edited brand name.
            Assert.Equal(("TestTraders", "ghee, honey", true), (stored["brandName"]!.GetValue<string>(), stored["keywords"]!.GetValue<string>(), stored["robotsIndex"]!.GetValue<bool>()));
        });
    }

    [Fact]
    public void EcommSeoAccessTurnedOnForABusiness()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new EcommSeoAccessForm(standIn.Api), powerUser: true);
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the businesses");
            // Changing the checkbox cell by itself sends the PUT, and no button is clicked. Row 0
            // is business 1.
            grid.Rows[0].Cells["SeoEnabled"].Value = true;
            await Ui.Until(() => standIn.Sent("PUT", "/admin/ecomm-seo-access"), "the change");
            var body = standIn.Body("PUT", "/admin/ecomm-seo-access");
            Assert.Equal((1L, true), (body["businessId"]!.GetValue<long>(), body["seoEnabled"]!.GetValue<bool>()));
        });
    }

    // ---- B2B portal -----------------------------------------------------------------------

    [Fact]
    public void B2bPortalCustomerAddedToggledAndPasswordReset()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new B2bPortalCustomersForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the portal customer");

            // Two OK answers are queued: one for the rejected username and one for the success
            // box.
            var messages = AnswerMessages(DialogResult.OK, DialogResult.OK);
            List<string>? offered = null;
            Ui.Expect("Add B2B portal customer", dlg =>
            {
                Ui.AssertBodyAboveFooter(dlg);
                // The customer list is read while the dialog is open, and only C002, Bala Mart, is
                // offered.
                offered = Ui.Find<ComboBox>(dlg).Items.Cast<object>().Select(i => i.ToString()!).ToList();
                var boxes = Ui.All<TextBox>(dlg).ToList();
                // The username b m contains a space, which the username rule refuses. Boxes 2 and
                // 3 get the same password, and box 1 is left empty.
                boxes[0].Text = "b m";
                boxes[2].Text = "secret1";
                boxes[3].Text = "secret1";
                Ui.Button(dlg, "Create login").PerformClick();
                // A dotted name passes the rule, so this second click creates the login.
                boxes[0].Text = "bala.mart";
                Ui.Button(dlg, "Create login").PerformClick();
            });
            Ui.Button(form, "Add portal customer").PerformClick();
            await Ui.Until(() => messages.Count == 2 && Rows(grid) == 2, "the new login");
            Assert.Equal(new[] { "C002 — Bala Mart  (9000000002)" }, offered);
            Assert.Equal("Username must be 3-40 characters: letters, digits, dot, underscore or hyphen.", messages[0]);
            Assert.Equal("Portal login created. The customer can sign in to the ERP app with username \"bala.mart\".", messages[1]);
            var body = standIn.Body("POST", "/b2b/portal-customers");
            // The body carries customer id 2 with the username and password as typed.
            Assert.Equal((2, "bala.mart", "secret1"), (body["customerId"]!.GetValue<int>(), body["username"]!.GetValue<string>(), body["password"]!.GetValue<string>()));

            Select(grid, 0);
            Ui.ExpectMessage(DialogResult.Yes);
            // The seeded login is active, so the toggle sends a deactivation.
            Ui.Button(form, "Activate / Deactivate").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/b2b/portal-customers/1"), "the deactivation");
            Assert.False(Stored(standIn, "/b2b/portal-customers")[0]!["isActive"]!.GetValue<bool>());

            await Ui.Until(() => Rows(grid) == 2, "the reloaded list");
            Select(grid, 0);
            // The reset dialog is matched by its full title, which names the login arun.
            Ui.Expect(f => f.Text == "Reset password — arun", dlg =>
            {
                // Every box gets the same text, so the password and its confirmation agree.
                foreach (var box in Ui.All<TextBox>(dlg))
                    box.Text = "newpass";
                Ui.Button(dlg, "Save").PerformClick();
            });
            var updated = Ui.ExpectMessage();
            Ui.Button(form, "Reset password").PerformClick();
            await Ui.Until(() => updated.Seen, "the password message");
            Assert.Equal("newpass", Stored(standIn, "/b2b/portal-customers")[0]!["password"]!.GetValue<string>());
        });
    }

    [Fact]
    public void B2bOrderStatusesAddEditAndDelete()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new B2bOrderStatusesForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the statuses");
            Ui.Button(form, "New").PerformClick();
            Ui.Field<TextBox>(form, "_txtCode").Text = "cancelled";
            Ui.Field<TextBox>(form, "_txtName").Text = "Cancelled";
            Ui.Field<CheckBox>(form, "_chkCancelled").Checked = true;
            Ui.Field<CheckBox>(form, "_chkDelivered").Checked = true;
            // A status marked both Cancelled and Delivered is refused.
            var both = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => both.Seen, "the both-flags message");
            Assert.Equal("A status cannot be both Cancelled and Delivered.", both.Message);
            Ui.Field<CheckBox>(form, "_chkDelivered").Checked = false;
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 3, "the added status");
            Assert.Equal("", Ui.Field<TextBox>(form, "_txtCode").Text);
            var added = standIn.Body("POST", "/b2b/order-statuses");
            // Cancelled alone saves as a final status, and the code is upper-cased.
            Assert.Equal(("CANCELLED", true), (added["statusCode"]!.GetValue<string>(), added["isFinal"]!.GetValue<bool>()));

            Select(grid, 0);
            Ui.Field<TextBox>(form, "_txtName").Text = "Awaiting";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/b2b/order-statuses/1"), "the edit");
            await Ui.Until(() => Cell(grid, 0, "statusName") == "Awaiting", "the edited status");

            Select(grid, 2);
            // Delete asks Yes first and then shows a result box, answered OK. Row 2 is the status
            // just added, with id 3.
            AnswerMessages(DialogResult.Yes, DialogResult.OK);
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the list without the deleted status");
            Assert.True(standIn.Sent("DELETE", "/b2b/order-statuses/3"));
        });
    }

    [Fact]
    public void B2bOrderPlacedWithLinesThenEditedFromMyOrders()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var place = await Open(standIn, () => new B2bPlaceOrderForm(standIn.Api));
            var product = Ui.Field<ComboBox>(place, "_cmbProduct");
            // The catalog combo lists two products.
            await Ui.Until(() => product.Items.Count == 2, "the catalog");
            var lines = Grid(place);
            product.SelectedIndex = 0;
            Ui.Field<NumericUpDown>(place, "_numQty").Value = 2;
            Ui.Button(place, "Add line").PerformClick();
            product.SelectedIndex = 1;
            Ui.Field<NumericUpDown>(place, "_numQty").Value = 3;
            Ui.Button(place, "Add line").PerformClick();
            // Ghee at 450 × 2 is 900 and honey at 120.5 × 3 is 361.5, so the two lines total
            // 1261.5.
            Assert.Equal($"2 line(s)  |  Total ₹{1261.5m:N2}", Ui.Field<Label>(place, "_total").Text);
            Ui.Field<TextBox>(place, "_txtNotes").Text = "Deliver before 10 am";
            var placed = Ui.ExpectMessage();
            Ui.Button(place, "Place order").PerformClick();
            // Placing the order also clears the lines grid, ready for the next order.
            await Ui.Until(() => placed.Seen && Rows(lines) == 0, "the placed order and the cleared lines");
            Assert.Equal("Order placed.", placed.Message);
            var body = standIn.Body("POST", "/b2b/portal/orders");
            Assert.Equal("Deliver before 10 am", body["notes"]!.GetValue<string>());
            // The lines are compared as exact JSON, so the property names, their order and number
            // forms such as 450 and 120.5 all matter.
            Assert.Equal("[{\"productId\":1,\"productKind\":\"Organic\",\"productName\":\"Ghee 500 ml\",\"quantity\":2,\"unitPrice\":450},{\"productId\":2,\"productKind\":\"Organic\",\"productName\":\"Honey 250 g\",\"quantity\":3,\"unitPrice\":120.5}]",
                body["lines"]!.ToJsonString());

            // The server gives a new order its default status; the stand-in keeps what it is sent.
            await standIn.Api.PutJsonAsync("/b2b/portal/orders/1", new { statusCode = "PENDING" });
            // A second order, already DELIVERED, is added so that My orders lists two rows with
            // different statuses.
            await standIn.Api.PostJsonAsync("/b2b/portal/orders", new { statusCode = "DELIVERED", notes = "old", lines = Array.Empty<object>() });

            var opened = new List<int>();
            // My orders hands the chosen order to this callback, so the test records what each
            // Edit click passes.
            var mine = new B2bMyOrdersForm(standIn.Api, opened.Add);
            mine.Show();
            var grid = Grid(mine);
            await Ui.Until(() => Rows(grid) == 2 && Rows(Grid(mine, 1)) == 2, "my orders and the first order's lines");
            Select(grid, 1);
            Ui.Button(mine, "Edit order").PerformClick();
            // opened[1] comes from row 0 and is the order placed above, as the notes loaded next
            // show.
            Select(grid, 0);
            Ui.Button(mine, "Edit order").PerformClick();
            Assert.Equal(new[] { 0, 1 }, opened);

            // Passing an order value to the constructor opens the order screen for editing, filled
            // with that order's lines and notes.
            var edit = new B2bPlaceOrderForm(standIn.Api, opened[1]);
            edit.Show();
            var editLines = Grid(edit);
            await Ui.Until(() => Rows(editLines) == 2, "the order's lines");
            Assert.Equal("Deliver before 10 am", Ui.Field<TextBox>(edit, "_txtNotes").Text);
            editLines.Rows[1].Cells["Qty"].Value = "5";
            // A cell value set from code raises no end-edit, so the handler is invoked for column
            // 3, row 1, to recompute the total: 900 + 120.5 × 5 = 1502.5.
            Ui.Invoke(editLines, "OnCellEndEdit", new DataGridViewCellEventArgs(3, 1));
            Assert.Equal($"2 line(s)  |  Total ₹{1502.5m:N2}", Ui.Field<Label>(edit, "_total").Text);
            var updated = Ui.ExpectMessage();
            Ui.Button(edit, "Save changes").PerformClick();
            await Ui.Until(() => updated.Seen, "the updated message");
            var stored = Stored(standIn, "/b2b/portal/orders")[0]!;
            // The saved order keeps status PENDING, and its second line now has quantity 5.
            Assert.Equal((5m, "PENDING"), (stored["lines"]![1]!["quantity"]!.GetValue<decimal>(), stored["statusCode"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void B2bOrderOpenedForBillingAndStatusChanged()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var billed = new List<int>();
            // Both callbacks are handed to the screen, and billing records each order id it
            // receives.
            var form = await Open(standIn, () => new B2bOrdersForm(standIn.Api, openBillingFromB2bOrder: billed.Add, openInvoice: _ => { }));
            var grid = Ui.Field<DataGridView>(form, "_grid");
            var header = Ui.Field<Label>(form, "_lblHeader");
            // Row 0 is order B2B-007, whose header loads along with the list.
            await Ui.Until(() => Rows(grid) == 2 && header.Text.Contains("B2B-007"), "the orders and the first order", 5000);
            var convert = Ui.Button(form, "Convert to bill");
            Assert.True(convert.Enabled);
            convert.PerformClick();
            // Convert to bill passes order id 7 to the billing callback.
            Assert.Equal(new[] { 7 }, billed);

            Select(grid, 1);
            // Row 1 is a cancelled order, and for it Convert to bill is disabled.
            await Ui.Until(() => !convert.Enabled, "the cancelled order's disabled button");

            await Ui.Until(() => header.Text.Contains("B2B-008"), "the cancelled order");
            Select(grid, 0);
            await Ui.Until(() => convert.Enabled && header.Text.Contains("B2B-007"), "the first order again");
            // Index 1 of the status combo is Delivered, as the confirmation text shows.
            Ui.Field<ComboBox>(form, "_cmbStatus").SelectedIndex = 1;
            // Three boxes follow in turn: the change confirmation, the result, and a question
            // about making the bill. The final Yes sends the order to billing again.
            var messages = AnswerMessages(DialogResult.Yes, DialogResult.OK, DialogResult.Yes);
            Ui.Button(form, "Update status").PerformClick();
            await Ui.Until(() => messages.Count == 3, "the generate-bill question");
            Assert.Equal("DELIVERED", standIn.Body("PUT", "/b2b/orders/7/status")["statusCode"]!.GetValue<string>());
            Assert.Equal(new[] { "Change status from \"Pending\" to \"Delivered (DELIVERED)\"?", "Status updated.", "Bill is not yet generated for this order. Do you want to generate it now?" }, messages);
            await Ui.Until(() => billed.Count == 2, "the order handed to billing");
            // The button and the bill question both passed id 7.
            Assert.Equal(new[] { 7, 7 }, billed);
        });
    }

    // ---- milk -----------------------------------------------------------------------------

    [Fact]
    public void MilkRateLoadsAndSaves()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new MilkRateForm(standIn.Api));
            var rate = Ui.Field<NumericUpDown>(form, "_rate");
            // The seeded rate, 52, loads into the box.
            await Ui.Until(() => rate.Value == 52, "the rate");
            rate.Value = 54.5m;
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            // The stored config now holds 54.5 per litre, and the status line repeats it.
            Assert.Equal(54.5m, standIn.Server.Document("/aldefen-milk/config")!["milkRatePerLitre"]!.GetValue<decimal>());
            Assert.Equal($"Saved. Current default rate is ₹{54.5m:N2} / Ltr.", Ui.Field<Label>(form, "_status").Text);
        });
    }

    [Fact]
    public void MilkPurchaseAddedEditedAndDeletedWithAReason()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new MilkPurchaseForm(standIn.Api));
            // Index 1 is the purchase list, and index 0 is the editor's lines grid.
            var grid = Grid(form, 1);
            var lines = Grid(form);
            await Ui.Until(() => Rows(grid) == 1 && Ui.Field<ComboBox>(form, "_supplier").Items.Count == 2, "the purchase and suppliers");

            Ui.Button(form, "New").PerformClick();
            // A new purchase starts with one line at the default rate, 52.
            Assert.Equal(52m, lines.Rows[0].Cells["RatePerLtr"].Value);
            Ui.Field<ComboBox>(form, "_supplier").SelectedIndex = 0;
            lines.Rows[0].Cells["QtyLtr"].Value = "20";
            lines.Rows[0].Cells["FatPercent"].Value = "4.2";
            // Values set from code raise no end-edit, so the handler is invoked to compute the
            // line: 20 litres × 52 = 1040.
            Ui.Invoke(lines, "OnCellEndEdit", new DataGridViewCellEventArgs(0, 0));
            Assert.Equal(1040m, lines.Rows[0].Cells["Amount"].Value);
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen && Rows(grid) == 2, "the saved purchase");
            var body = standIn.Body("POST", "/aldefen-milk/purchases");
            // Supplier index 0 is id 1. The fat value is sent as typed, and the line keeps its
            // rate and amount.
            Assert.Equal((1L, 20m, 4.2m, 52m, 1040m), (body["milkSupplierId"]!.GetValue<long>(), body["lines"]![0]!["qtyLtr"]!.GetValue<decimal>(),
                body["lines"]![0]!["fatPercent"]!.GetValue<decimal>(), body["lines"]![0]!["ratePerLtr"]!.GetValue<decimal>(), body["lines"]![0]!["amount"]!.GetValue<decimal>()));

            // Moving to row 1 first makes the return to row 0 a real selection change, so the
            // first purchase loads into the editor.
            Select(grid, 1);
            Select(grid, 0);
            await Ui.Until(() => Ui.Field<ComboBox>(form, "_supplier").Text == "Hill Dairy" && Rows(lines) == 1, "the first purchase in the editor");
            lines.Rows[0].Cells["QtyLtr"].Value = "12";
            // Changing the quantity recomputes the amount. The expected 600 is 12 litres at a rate
            // of 50, not at the default 52.
            Ui.Invoke(lines, "OnCellEndEdit", new DataGridViewCellEventArgs(0, 0));
            var again = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => again.Seen, "the saved edit");
            var edited = Stored(standIn, "/aldefen-milk/purchases")[0]!;
            Assert.Equal((12m, 600m), (edited["lines"]![0]!["qtyLtr"]!.GetValue<decimal>(), edited["lines"]![0]!["amount"]!.GetValue<decimal>()));

            // Delete asks for a reason in a dialog, and that reason travels in the DELETE body.
            Ui.Expect("Delete milk purchase", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Entered twice";
                Ui.Button(dlg, "OK").PerformClick();
            });
            Ui.Button(form, "Delete").PerformClick();
            await Ui.Until(() => Rows(grid) == 1, "the list without the deleted purchase");
            Assert.Equal("Entered twice", standIn.Body("DELETE", "/aldefen-milk/purchases/1")["reason"]!.GetValue<string>());
        });
    }

    [Fact]
    public void MilkAmountsFromRateAndQuantity()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new MilkPurchaseForm(standIn.Api));
            var lines = Grid(form);
            await Ui.Until(() => Ui.Field<ComboBox>(form, "_supplier").Items.Count == 2, "the lookups");
            Ui.Button(form, "New").PerformClick();
            lines.Rows[0].Cells["QtyLtr"].Value = "10.5";
            // 10.5 × 48.35 = 507.675, which is shown rounded to 507.68.
            lines.Rows[0].Cells["RatePerLtr"].Value = "48.35";
            // Two rows are added directly. The first holds 2 litres at 50, giving 100, and the
            // second holds 0 litres.
            lines.Rows.Add("2", "0", "0", "0", "50", "");
            lines.Rows.Add("0", "0", "0", "0", "50", "");
            // One end-edit recomputes every line and the totals: 10.5 + 2 = 12.5 litres, and
            // 507.68 + 100 = 607.68.
            Ui.Invoke(lines, "OnCellEndEdit", new DataGridViewCellEventArgs(0, 0));
            Assert.Equal(507.68m, lines.Rows[0].Cells["Amount"].Value);
            Assert.Equal(100m, lines.Rows[1].Cells["Amount"].Value);
            Assert.Equal($"Total {12.5m:N2} Ltr  |  ₹{607.68m:N2}", Ui.Field<Label>(form, "_totals").Text);

            var sale = new StaffMilkSaleForm(standIn.Api);
            sale.Show();
            var staff = Ui.Field<ComboBox>(sale, "_staff");
            await Ui.Until(() => staff.Items.Count == 2, "the staff");
            // The sale screen starts from the same default rate, 52.
            Assert.Equal(52m, Ui.Field<NumericUpDown>(sale, "_rate").Value);
            Ui.Field<NumericUpDown>(sale, "_qty").Value = 2.5m;
            Ui.Field<NumericUpDown>(sale, "_received").Value = 100m;
            // 2.5 × 52 = 130, so 100 received leaves a balance of 30.
            Assert.Equal($"Sale ₹{130m:N2}  |  Balance ₹{30m:N2}", Ui.Field<Label>(sale, "_amountHint").Text);
            Ui.Field<NumericUpDown>(sale, "_received").Value = 200m;
            // Receiving more than the sale shows a balance of zero rather than a negative one.
            Assert.Equal($"Sale ₹{130m:N2}  |  Balance ₹{0m:N2}", Ui.Field<Label>(sale, "_amountHint").Text);
        });
    }

    [Fact]
    public void MilkDashboardShowsTheDay()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new MilkDashboardForm(standIn.Api));
            // The KPI panel counts as loaded once it holds seven cards.
            await Ui.Until(() => Ui.Field<FlowLayoutPanel>(form, "_kpis").Controls.Count == 7, "the cards");
            var texts = Ui.All<Label>(Ui.Field<FlowLayoutPanel>(form, "_kpis")).Select(l => l.Text).ToList();
            // The expected figures use N2 in the test's current culture. The last one, 3, is a
            // plain count.
            foreach (var expected in new[] { $"{140m:N2}", $"{200m:N2}", $"{60m:N2}", $"{3120m:N2}", $"{2500m:N2}", $"{620m:N2}", "3" })
                Assert.Contains(expected, texts);
        });
    }

    [Fact]
    public void StaffHomeShowsStockAndOpensAddSales()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var opened = new List<string>();
            var form = await Open(standIn, () => new StaffHomeForm(standIn.Api, opened.Add));
            await Ui.Until(() => Ui.Field<Label>(form, "_welcome").Text == "Welcome, Ravi!", "the welcome");
            var texts = Ui.All<Label>(Ui.Field<FlowLayoutPanel>(form, "_kpis")).Select(l => l.Text).ToList();
            Assert.Contains($"{40m:N2}", texts);
            Assert.Contains($"{520m:N2}", texts);
            // For this seed the warning line is empty.
            Assert.Equal("", Ui.Field<Label>(form, "_warn").Text);
            Ui.Button(form, "Sales — Add / view milk sales").PerformClick();
            // The button hands the screen code STAFF_ADD_SALES to the callback given to the
            // constructor.
            Assert.Equal(new[] { "STAFF_ADD_SALES" }, opened);
        });
    }

    [Fact]
    public void StaffMilkSaleSaved()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new StaffMilkSaleForm(standIn.Api));
            var staff = Ui.Field<ComboBox>(form, "_staff");
            await Ui.Until(() => staff.Items.Count == 2 && Ui.Field<ComboBox>(form, "_customer").Items.Count == 2, "the lookups");
            staff.SelectedIndex = 1;
            // Picking the second staff member requests that person's stock with staffUserId 4.
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/aldefen-milk/staff-home" && r.Query.TryGetValue("staffUserId", out var u) && u == "4"), "the milkman's stock");
            await Ui.Until(() => Ui.Field<Label>(form, "_stock").Text.StartsWith("Remaining " + $"{40m:N2}"), "the stock line");

            var noCustomer = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => noCustomer.Seen, "the customer message");
            Assert.Equal("Select customer.", noCustomer.Message);

            Ui.Field<ComboBox>(form, "_customer").SelectedIndex = 1;
            // 3 litres at 52 is 156, so 200 received is more than the sale and is refused.
            Ui.Field<NumericUpDown>(form, "_qty").Value = 3;
            Ui.Field<NumericUpDown>(form, "_received").Value = 200;
            var tooMuch = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => tooMuch.Seen, "the received message");
            Assert.Equal("Received amount cannot be greater than the sale amount.", tooMuch.Message);

            Ui.Field<NumericUpDown>(form, "_received").Value = 100;
            Ui.Field<TextBox>(form, "_remarks").Text = "Evening";
            var saved = Ui.ExpectMessage();
            // A second click while the first save is pending posts nothing more.
            Ui.Button(form, "Save").PerformClick();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the saved message");
            // Exactly one POST is recorded for the two clicks.
            Assert.Single(standIn.Server.Requests, r => r.Method == "POST" && r.Route == "/aldefen-milk/staff-sales");
            var body = standIn.Body("POST", "/aldefen-milk/staff-sales");
            Assert.Equal((4L, 2L, 3m, 52m, 100m, "Evening"), (body["staffUserId"]!.GetValue<long>(), body["customerId"]!.GetValue<long>(), body["qtyLtr"]!.GetValue<decimal>(),
                body["ratePerLtr"]!.GetValue<decimal>(), body["receivedCash"]!.GetValue<decimal>(), body["remarks"]!.GetValue<string>()));
            // The remaining stock drops from 40 to 37 after the 3-litre sale.
            Assert.Equal($"Sale saved.\nRemaining {37m:N2} Ltr.", saved.Message);
        });
    }

    // ---- referral coupons -----------------------------------------------------------------

    [Fact]
    public void ReferralCouponAdminTurnsABusinessOn()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new ReferralCouponAdminForm(standIn.Api), powerUser: true);
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the businesses");
            // Editing a cell saves at once, and the limit change goes out as a PUT for business 2.
            grid.Rows[1].Cells["RedeemLimit"].Value = "250";
            await Ui.Until(() => standIn.Sent("PUT", "/admin/referral-coupons/2"), "the limit");
            // Turning on Enabled keeps the limit of 250 that was saved just before.
            grid.Rows[1].Cells["Enabled"].Value = true;
            await Ui.Until(() => Stored(standIn, "/admin/referral-coupons")[1]!["enableReferralCoupons"]!.GetValue<bool>(), "the business turned on");
            Assert.Equal(250m, Stored(standIn, "/admin/referral-coupons")[1]!["redeemLimit"]!.GetValue<decimal>());

            var bad = Ui.ExpectMessage();
            // A negative limit is refused with a message, and no PUT is sent for business 1.
            grid.Rows[0].Cells["RedeemLimit"].Value = "-5";
            await Ui.Until(() => bad.Seen, "the limit message");
            Assert.Equal("Redeem limit must be a number of zero or more.", bad.Message);
            Assert.False(standIn.Sent("PUT", "/admin/referral-coupons/1"));
        });
    }

    [Fact]
    public void ReferralCouponPlansAddUpdateAndDeactivate()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new ReferralCouponPlansForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the plans");
            Ui.Button(form, "Clear").PerformClick();
            Ui.Field<TextBox>(form, "_txtName").Text = "Ten percent";
            // Plan type index 1 is PERCENT_FIRST_BILL.
            Ui.Field<ComboBox>(form, "_cmbPlanType").SelectedIndex = 1;
            Ui.Field<NumericUpDown>(form, "_numPercent").Value = 10;
            // Checking the minimum-bill option while its amount is zero is refused.
            Ui.Field<CheckBox>(form, "_chkMinBill").Checked = true;
            var minBill = Ui.ExpectMessage();
            Ui.Button(form, "Add plan").PerformClick();
            await Ui.Until(() => minBill.Seen, "the minimum bill message");
            Assert.Equal("Enter the minimum first bill amount, or uncheck the option.", minBill.Message);
            Ui.Field<NumericUpDown>(form, "_numMinBill").Value = 2000;
            Ui.Button(form, "Add plan").PerformClick();
            await Ui.Until(() => Rows(grid) == 3, "the added plan");
            var body = standIn.Body("POST", "/referral-coupons/plans");
            // A percent plan sends planAmount 0 along with the 10 percent commission and the 2000
            // minimum.
            Assert.Equal(("PERCENT_FIRST_BILL", 0m, 10m, 2000m), (body["planType"]!.GetValue<string>(), body["planAmount"]!.GetValue<decimal>(), body["commissionPercent"]!.GetValue<decimal>(), body["minFirstBillAmount"]!.GetValue<decimal>()));

            Select(grid, 0);
            Assert.Equal("Flat 50", Ui.Field<TextBox>(form, "_txtName").Text);
            Ui.Field<TextBox>(form, "_txtName").Text = "Flat 75";
            Ui.Field<NumericUpDown>(form, "_numAmount").Value = 75;
            // Update sends a PUT for plan 1 with the new amount, 75.
            Ui.Button(form, "Update selected").PerformClick();
            await Ui.Until(() => standIn.Sent("PUT", "/referral-coupons/plans/1"), "the update");
            Assert.Equal(75m, standIn.Body("PUT", "/referral-coupons/plans/1")["planAmount"]!.GetValue<decimal>());

            // Shows compares the grid text, so the reload must carry the new name.
            await Ui.Until(() => Shows(grid, 0, "PlanName", "Flat 75"), "the renamed plan in the list");
            Select(grid, 1);
            Ui.ExpectMessage(DialogResult.Yes);
            // Deactivate is a DELETE for plan 2, and the list drops back to two plans.
            Ui.Button(form, "Deactivate").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the plans without the deactivated one");
            Assert.True(standIn.Sent("DELETE", "/referral-coupons/plans/2"));
        });
    }

    [Fact]
    public void ReferralCouponTransactionsListAndTotal()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new ReferralCouponTransactionsForm(standIn.Api));
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 3, "the transactions");
            // The three rows sum to 112.5 credited and 500 redeemed.
            Assert.Equal($"3 transaction(s)  |  Credited ₹{112.5m:N2}  |  Redeemed ₹{500m:N2}", Ui.Field<Label>(form, "_totals").Text);
            // The first load already sends a from date.
            Assert.True(standIn.Server.Requests.Last(r => r.Route == "/referral-coupons/transactions").Query.ContainsKey("from"));
            Ui.Field<TextBox>(form, "_txtSearch").Text = "Meena";
            Ui.Button(form, "Load").PerformClick();
            await Ui.Until(() => Rows(grid) == 1, "the search result");
            // Meena's single row has 62.5 credited and nothing redeemed, so the totals follow the
            // search.
            Assert.Equal($"1 transaction(s)  |  Credited ₹{62.5m:N2}  |  Redeemed ₹{0m:N2}", Ui.Field<Label>(form, "_totals").Text);
        });
    }

    [Fact]
    public void ReferralCouponRedeemedAndItsRules()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, () => new ReferralCouponRedeemForm(standIn.Api));
            var customer = Ui.Field<ComboBox>(form, "_cmbCustomer");
            await Ui.Until(() => customer.Items.Count == 2, "the redeemable customers");
            var amount = Ui.Field<NumericUpDown>(form, "_numAmount");
            // The amount starts at the redeem limit, 500, and the first customer has 750
            // available.
            Assert.Equal(500m, amount.Value);
            Assert.Equal($"Available: ₹750", Ui.Field<Label>(form, "_lblBal").Text);

            // 499 is below the limit.
            amount.Value = 499;
            var belowLimit = Ui.ExpectMessage();
            Ui.Button(form, "Redeem").PerformClick();
            await Ui.Until(() => belowLimit.Seen, "the limit message");
            Assert.Equal("Amount must be at least the redeem limit (₹500).", belowLimit.Message);

            // With no selection and a typed name that is not in the list, the screen treats it as
            // no customer.
            customer.SelectedIndex = -1;
            customer.Text = "Unknown person";
            var unknown = Ui.ExpectMessage();
            Ui.Button(form, "Redeem").PerformClick();
            await Ui.Until(() => unknown.Seen, "the unknown customer message");
            Assert.Equal("Select a customer with redeemable balance.", unknown.Message);

            customer.SelectedIndex = 0;
            // 600 is above the limit and within the 750 balance.
            amount.Value = 600;
            Ui.Field<TextBox>(form, "_txtNotes").Text = "Ghee 1 L given";
            var messages = AnswerMessages(DialogResult.Yes, DialogResult.OK);
            Ui.Button(form, "Redeem").PerformClick();
            await Ui.Until(() => messages.Count == 2, "the redeemed message");
            Assert.Equal(new[] { "Redeem ₹600 for Arun Stores?", "Coupon redeemed." }, messages);
            var body = standIn.Body("POST", "/referral-coupons/redeem");
            // Customer 1 is Arun Stores, the name given in the confirmation.
            Assert.Equal((1, 600m, "Ghee 1 L given"), (body["customerId"]!.GetValue<int>(), body["amount"]!.GetValue<decimal>(), body["notes"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void TheRedeemScreenCaptionsTheMoneyBalanceAsABalance()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var grid = Grid(MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "pw1"), "REFERRAL_COUPON_REDEEM"));
            await Ui.Until(() => Rows(grid) == 2, "the redeemable customers");
            // The Balance column is captioned Balance.
            Assert.Equal("Balance", grid.Columns["Balance"].HeaderText);
        });
    }
}
