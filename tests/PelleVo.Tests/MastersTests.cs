/*
 * Drives the master screens against a StandIn fake server and checks two things: the rows each
 * grid shows and the JSON the server ends up storing. Each test creates and disposes its own
 * StandIn and signs in. It then opens a form directly, through MainForm's screen codes, or through
 * a menu item. For every dialog or message box, the test registers its handler with Ui.Expect or
 * Ui.ExpectMessage before the click or key that shows it, then waits with Ui.Until for rows or
 * requests to appear. The Masters table feeds one loop that adds a record on every generic master
 * screen.
 */
using System.Text.Json.Nodes;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The master screens, opened from MainForm's menu items or with the constructor calls MainForm.OpenScreen makes.</summary>
public class MastersTests
{
    /// <summary>A business whose master lists start empty, but the units, a category, a payment mode and the business list.</summary>
    private const string Seed = "seeds/masters.json";

    /// <summary>
    /// Each master code of MasterCrudForm, its list's route, its add dialog and the values given to
    /// the fields that the rest of the program reads (a combo's value is picked).
    /// </summary>
    private static readonly (string Code, string Route, string Dialog, (string Key, string Value)[] Fields)[] Masters =
    {
        ("EXPENSE_MASTER", "/masters/expense-heads", "Add — Expense Master", [("ExpenseName", "Rent")]),
        ("INCOME_MASTER", "/masters/income-heads", "Add — Income", [("IncomeName", "Client advance")]),
        ("PROJECT_MANAGE", "/masters/construction-projects", "Add — Manage Projects", [("ProjectName", "Anna Nagar villa")]),
        ("PROJECT_EMPLOYEE", "/masters/construction-employees", "Add — Employees", [("EmployeeName", "Murugan")]),
        ("TRANSPORT_MATERIAL", "/masters/construction-materials", "Add — Material", [("MaterialName", "River sand")]),
        ("HSN_GST", "/masters/hsn-gst-rates", "Add — HSN GST %", [("HsnCode", "1905"), ("SgstPercent", "2.5"), ("CgstPercent", "2.5"), ("IgstPercent", "5")]),
        ("UOM_MAPPING", "/masters/uom-mappings", "Add — UOM Mapping", [("BaseUomCode", "KG"), ("RelatedUomCode", "GM"), ("FactorToBase", "1000")]),
        ("CUSTOMER", "/masters/customers", "Add — Customer Master", [("CustomerName", "Arun Stores"), ("Mobile", "9000000001")]),
        ("DEALER", "/masters/dealers", "Add — Dealer Master", [("DealerName", "Kovai Agencies"), ("PaymentMode", "Cash")]),
        ("RAW_MATERIAL", "/masters/raw-materials", "Add — Raw Material Master", [("MaterialName", "Rice flour"), ("DefaultUom", "KG"), ("HsnCode", "1102")]),
        ("FINISHED_PRODUCT", "/masters/finished-products", "Add finished product", [("ProductName", "Murukku 200g"), ("Mrp", "60"), ("CategoryId", "1"), ("DefaultUom", "NOS")]),
        ("PRODUCT_MASTER", "/masters/products", "Add organic product", [("ProductName", "Rice 1kg"), ("Mrp", "70"), ("CategoryId", "1"), ("DefaultUom", "KG")]),
        ("COMBO_MASTER", "/masters/combo-masters", "Add — Combo Master", [("ComboName", "Festival Pack")]),
        ("SUPPLIER", "/masters/suppliers", "Add — Suppliers", [("SupplierName", "Salem Mills"), ("Mobile", "9000000021")]),
        ("MILK_SUPPLIER", "/masters/milk-suppliers", "Add — Suppliers", [("Name", "Green Farm")]),
    };

    /// <summary>
    /// All the helpers below read the grid found here, so each screen is assumed to have one grid
    /// that holds its list.
    /// </summary>
    private static DataGridView Grid(Form form) => Ui.Find<DataGridView>(form);

    /// <summary>
    /// Counts real records only, leaving out the trailing new-row placeholder. Without this, an
    /// empty editable grid would count as one row and the "before" counts in the loop test would be
    /// off by one.
    /// </summary>
    private static int Rows(Form form) => Grid(form).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// A null cell reads as "" so text comparisons never fail on null. The column is looked up by
    /// name, for example "CustomerName".
    /// </summary>
    private static string Cell(Form form, int row, string column) => Grid(form).Rows[row].Cells[column].Value?.ToString() ?? "";

    /// <summary>
    /// Reads what the fake server holds for a route. Tests call it after a save, so Last() is the
    /// record just added and an index is a seeded row.
    /// </summary>
    private static JsonArray Stored(StandIn standIn, string route) => (JsonArray)standIn.Server.Document(route)!;

    /// <summary>
    /// The code is a MainForm screen code such as "EXPENSE_MASTER" or "EXPENSE_ENTRY".
    /// </summary>
    private static Form Open(MainForm main, string code) => MainFormScreensTests.Open(main, code);

    /// <summary>Signs in, sets the session behind the subscription check as a power user's and opens the main window.</summary>
    private static async Task<MainForm> MainAsync(StandIn standIn)
    {
        var main = await MainFormScreensTests.MainAsync(standIn, "owner", "pw1", powerUser: true);
        // Waiting for the announcements request means the main window has finished its first round
        // of requests before any screen is opened and checked with Sent.
        await Ui.Until(() => standIn.Sent("GET", "/announcements/active"), "the main window's first requests");
        return main;
    }

    /// <summary>Types the values into an add dialog: a product's own dialog once its lists have loaded, else the generic one's editors.</summary>
    private static async Task FillAsync(Form dlg, (string Key, string Value)[] fields)
    {
        // ToDictionary would throw on a repeated key; no Masters entry repeats one.
        var value = fields.ToDictionary(f => f.Key, f => f.Value);
        // Only the two product masters pass CategoryId. Their dialog is filled through its private
        // fields, not through controls named after the keys.
        if (value.ContainsKey("CategoryId"))
        {
            var category = Ui.Field<ComboBox>(dlg, "_cmbCategory");
            // Its lists load behind a busy window; it saves once they are in.
            await Ui.Until(() => category.FindString("SNK") >= 0
                && !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "LogoBusyWindow" && f.Visible), "the product dialog's lists");
            // FindString matches a prefix, so this picks the seed's category whose text starts
            // with "SNK". The loop test then expects CategoryId "1" to be stored.
            category.SelectedIndex = category.FindString("SNK");
            // The layout check runs only after the lists have loaded, since loading can change the
            // dialog's content.
            Ui.AssertBodyAboveFooter(dlg);
            Ui.Field<ComboBox>(dlg, "_cmbUom").SelectedItem = value["DefaultUom"];
            Ui.Field<TextBox>(dlg, "_txtName").Text = value["ProductName"];
            // Mrp goes in as text, for example "60", and the loop test compares the stored value
            // as text.
            Ui.Field<TextBox>(dlg, "_txtMrp").Text = value["Mrp"];
        }
        else
        {
            // Each key is a control name. A ComboBox gets the value as its selected item (for
            // example PaymentMode "Cash"); any other control gets it as Text.
            foreach (var (key, text) in fields)
                if (Ui.Find<Control>(dlg, c => c.Name == key) is ComboBox combo)
                    combo.SelectedItem = text;
                else
                    Ui.Find<Control>(dlg, c => c.Name == key).Text = text;
        }
        // Save is clicked once, after every field is set, in both branches.
        Ui.Button(dlg, "Save").PerformClick();
    }

    [Fact]
    public void CustomerMasterListsSearchesPagesAddsEditsAndDeletes()
    {
        using var standIn = new StandIn();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new MasterCrudForm(standIn.Api, "customers", "Customer Master");
            form.Show();
            // With no seed path, StandIn starts with six customers.
            await Ui.Until(() => Rows(form) == 6, "the six customers");

            // The search box is found by its Tag, not its Name.
            var search = Ui.Find<TextBox>(form, t => (t.Tag as string) == "SearchTextBox");
            search.Text = "bala";
            await Ui.Until(() => Rows(form) == 1, "the search result");
            Assert.Equal("Bala Mart", Cell(form, 0, "CustomerName"));
            // The search term must reach the server as the "search" query parameter, so filtering
            // is done by the server, not the grid.
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/masters/customers" && r.Query.TryGetValue("search", out var q) && q == "bala");
            Ui.Button(form, AppShortcuts.ClearLabel).PerformClick();
            await Ui.Until(() => Rows(form) == 6, "the cleared list");

            // A page size of 5 splits the six customers into pages of 5 and 1, so "Next >" shows
            // only the sixth, Fathima Stores.
            Ui.Find<ComboBox>(Ui.Find<GridPaginationBar>(form)).SelectedItem = 5;
            await Ui.Until(() => Rows(form) == 5, "a page of five");
            Ui.Button(form, "Next >").PerformClick();
            await Ui.Until(() => Rows(form) == 1, "the second page");
            Assert.Equal("Fathima Stores", Cell(form, 0, "CustomerName"));
            // The last request is the page fetch, so it must ask for page 2 with pageSize 5.
            Assert.Equal(("2", "5"), (standIn.Server.Requests.Last().Query["page"], standIn.Server.Requests.Last().Query["pageSize"]));
            Ui.Find<ComboBox>(Ui.Find<GridPaginationBar>(form)).SelectedItem = 50;
            await Ui.Until(() => Rows(form) == 6, "all customers again");

            // The first Save, with the name still empty, raises the required-name message captured
            // here. The second Save adds the customer.
            var required = Ui.ExpectMessage();
            var code = "";
            var added = Ui.Expect("Add — Customer Master", dlg =>
            {
                // The code shown before saving is a preview: six customers exist, so the test
                // expects C007.
                code = Ui.Find<TextBox>(dlg, t => t.Name == "CustomerCode").Text;
                Ui.Button(dlg, "Save").PerformClick();
                Ui.Find<TextBox>(dlg, t => t.Name == "CustomerName").Text = "Gokul Mart";
                Ui.Find<TextBox>(dlg, t => t.Name == "CreditDays").Text = "15";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            await Ui.Until(() => Rows(form) == 7, "the added customer");
            Assert.True(added.Seen);
            Assert.Equal(("Customer name is required.", "C007"), (required.Message, code));
            var customer = Stored(standIn, "/masters/customers").Last()!;
            // CreditDays typed as "15" must be stored as the number 15, and the new id follows the
            // six seeded ones as 7.
            Assert.Equal(("Gokul Mart", 15m, 7L), (customer["CustomerName"]!.GetValue<string>(), customer["CreditDays"]!.GetValue<decimal>(), customer["CustomerId"]!.GetValue<long>()));

            var grid = Grid(form);
            // Row 1 is Bala Mart. F2 opens the edit dialog for the current row.
            grid.CurrentCell = grid.Rows[1].Cells["CustomerName"];
            Ui.Expect("Edit — Customer Master", dlg =>
            {
                Ui.Find<TextBox>(dlg, t => t.Name == "Mobile").Text = "9111111111";
                Ui.Find<CheckBox>(dlg, c => c.Name == "IsActive").Checked = false;
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            await Ui.Until(() => Cell(form, 1, "Mobile") == "9111111111", "the updated row");
            var edited = Stored(standIn, "/masters/customers")[1]!;
            Assert.Equal(("9111111111", false, "Bala Mart"), (edited["Mobile"]!.GetValue<string>(), edited["IsActive"]!.GetValue<bool>(), edited["CustomerName"]!.GetValue<string>()));
            // The PUT body must leave out CustomerId, while the stored name stays Bala Mart.
            Assert.DoesNotContain("CustomerId", standIn.Server.Requests.Last(r => r.Method == "PUT").Body);

            grid.CurrentCell = grid.Rows[0].Cells["CustomerName"];
            var requests = standIn.Server.Requests.Count;
            // Answering No must change nothing: the row count, the first row and the number of
            // requests are all checked unchanged.
            var kept = Ui.ExpectMessage(DialogResult.No);
            Ui.Key(grid, Keys.Delete);
            await Ui.Until(() => kept.Seen, "the question");
            Assert.Equal((7, "Arun Stores", requests), (Rows(form), Cell(form, 0, "CustomerName"), standIn.Server.Requests.Count));
            // Answering Yes deactivates the record. The list drops back to six, and Arun Stores is
            // gone from the stored array.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Key(grid, Keys.Delete);
            await Ui.Until(() => Rows(form) == 6, "the list without the deleted customer");
            Assert.Equal("Deactivate this record?", confirm.Message);
            Assert.DoesNotContain(Stored(standIn, "/masters/customers"), c => c!["CustomerName"]!.GetValue<string>() == "Arun Stores");
        });
    }

    [Fact]
    public void UnitsAddedWithThePreviewCodeAndANumberIsChecked()
    {
        using var standIn = new StandIn();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new UnitsForm(standIn.Api);
            form.Show();
            // The default seed holds two units.
            await Ui.Until(() => Rows(form) == 2, "the units");

            // A SortOrder of "x" fails the number check and is captured here. Changing it to "4"
            // lets the same dialog save.
            var notNumber = Ui.ExpectMessage();
            Ui.Expect("Add — units", dlg =>
            {
                Ui.Find<TextBox>(dlg, t => t.Name == "DisplayName").Text = "Box";
                Ui.Find<TextBox>(dlg, t => t.Name == "SortOrder").Text = "x";
                Ui.Button(dlg, "Save").PerformClick();
                Ui.Find<TextBox>(dlg, t => t.Name == "SortOrder").Text = "4";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            await Ui.Until(() => Rows(form) == 3, "the added unit");
            Assert.Equal("Sort order must be a number.", notNumber.Message);
            var unit = Stored(standIn, "/masters/uoms").Last()!;
            Assert.Equal(("Box", 4m), (unit["DisplayName"]!.GetValue<string>(), unit["SortOrder"]!.GetValue<decimal>()));
            // A request carrying a previewCode query shows that the add dialog asked the server
            // for the code it displays.
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/masters/uoms" && r.Query.ContainsKey("previewCode"));
        });
    }

    [Fact]
    public void CategoryMasterSavesTheCategoryThenItsImageChange()
    {
        using var standIn = new StandIn();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new CategoryMasterForm(standIn.Api);
            form.Show();
            await Ui.Until(() => Rows(form) == 1, "the category");

            var grid = Grid(form);
            grid.CurrentCell = grid.Rows[0].Cells["CategoryName"];
            Ui.Expect("Edit — Category Master", dlg =>
            {
                Ui.Find<TextBox>(dlg, t => t.Name == "CategoryName").Text = "Groceries";
                // Remove clears the category image in the dialog. Saving must then send the
                // category update and the image clear as two separate requests.
                Ui.Button(dlg, "Remove").PerformClick();
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/media/categories/1/image/clear"), "the image removal");
            var put = standIn.Server.Requests.FindIndex(r => r.Method == "PUT" && r.Route == "/masters/categories/1");
            // The range 0 to the clear's index proves the PUT was sent, since FindIndex gives -1
            // when nothing matches, and that it came before the image clear.
            Assert.InRange(put, 0, standIn.Server.Requests.FindIndex(r => r.Route == "/media/categories/1/image/clear"));
            Assert.Equal("Groceries", Stored(standIn, "/masters/categories")[0]!["CategoryName"]!.GetValue<string>());
        });
    }

    [Fact]
    public void EveryMasterOfANewBusinessAddsARecordWithItsOwnFields()
    {
        // The masters seed starts most lists empty, so each loop pass adds the first or next
        // record.
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await MainAsync(standIn);
            foreach (var (code, route, dialog, fields) in Masters)
            {
                // A route with no stored document counts as zero records.
                var before = (standIn.Server.Document(route) as JsonArray)?.Count ?? 0;
                var screen = Open(main, code);
                // Waiting for both the GET and the matching row count means the grid is showing
                // the server's list before Add is pressed.
                await Ui.Until(() => standIn.Sent("GET", route) && Rows(screen) == before, code + "'s list");
                // FillAsync is started and not awaited, so the handler returns at once while the
                // product dialog waits for its lists in the background.
                Ui.Expect(dialog, dlg => _ = FillAsync(dlg, fields));
                Ui.Button(screen, AppShortcuts.AddLabel).PerformClick();
                await Ui.Until(() => Rows(screen) == before + 1, code + "'s added record");
                var stored = Stored(standIn, route).Last()!;
                // The master's code is part of each tuple, so a failing field names its master.
                // Stored values compare as text, for example "2.5" and "1000".
                Assert.Equal(fields.Select(f => (code, f.Key, f.Value)), fields.Select(f => (code, f.Key, stored[f.Key]?.ToString())));
                // The added record is the last row, at index "before", and its first field must
                // show in the grid.
                Assert.Equal(fields[0].Value, Cell(screen, before, fields[0].Key));
            }
        }, timeoutSeconds: 300);
    }

    [Fact]
    public void AnExpenseHeadAddedInExpenseMasterIsOfferedInExpenseEntry()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await MainAsync(standIn);
            var master = Open(main, "EXPENSE_MASTER");
            await Ui.Until(() => standIn.Sent("GET", "/masters/expense-heads"), "the empty list");
            Ui.Expect("Add — Expense Master", dlg => _ = FillAsync(dlg, [("ExpenseName", "Rent")]));
            Ui.Button(master, AppShortcuts.AddLabel).PerformClick();
            // The head is added on the master screen, and Expense Entry is opened only after that.
            await Ui.Until(() => Rows(master) == 1, "the added head");

            var heads = Ui.Find<ComboBox>(Open(main, "EXPENSE_ENTRY")); // the entry row's head box
            // Expense Entry must load its heads again when opened, so the new head "Rent" shows up
            // among the items.
            await Ui.Until(() => heads.Items.Contains("Rent"), "the head offered in Expense Entry");
        });
    }

    [Fact]
    public void AnEditSendsTheUntouchedDatesAndIdsAsTheServerSentThem()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var main = await MainAsync(standIn);
            // The handler for the businesses window is registered before the menu click that opens
            // it. EditAsync runs inside that handler and closes the window when done.
            Ui.Expect("Manage businesses", form => _ = EditAsync(form));
            async Task EditAsync(Form form)
            {
                await Ui.Until(() => Rows(form) == 1, "the business");
                var grid = Grid(form);
                grid.CurrentCell = grid.Rows[0].Cells["BusinessName"];
                // City has no special key, so the generic branch of FillAsync types it into the
                // control named "City".
                Ui.Expect("Edit — Manage businesses", dlg => _ = FillAsync(dlg, [("City", "Madurai")]));
                Ui.Key(grid, Keys.F2);
                await Ui.Until(() => standIn.Sent("PUT", "/admin/businesses/1") && Cell(form, 0, "City") == "Madurai", "the updated business");
                form.Close();
            }
            Ui.MenuItems(main.MainMenuStrip!.Items).First(i => i.Text == "Manage businesses…").PerformClick();

            var sent = standIn.Body("PUT", "/admin/businesses/1");
            // Only City was changed. ValidFrom, ValidTo, CreatedByUserId and IsActive must go back
            // in the PUT with the values the seed holds for the business.
            Assert.Equal(("Madurai", "2024-04-01", "2099-12-31", 1, true),
                ((string)sent["City"]!, (string)sent["ValidFrom"]!, (string)sent["ValidTo"]!, (int)sent["CreatedByUserId"]!, (bool)sent["IsActive"]!));
        });
    }

    [Fact]
    public void ShortcutsWindowShowsEveryGroup()
    {
        // The shortcuts window needs no server or sign-in. The delegate awaits nothing, so it
        // returns a completed task.
        Ui.Run(() =>
        {
            var form = new ShortcutsForm();
            form.Show();
            // Group headings are plain labels, so the test checks label texts, including a heading
            // from the billing group.
            var labels = Ui.All<Label>(form).Select(l => l.Text).ToList();
            Assert.Contains("Billing", labels);
            Assert.Contains("List and report screens", labels);
            Assert.Contains("Save, print and start a new bill", labels);
            return Task.CompletedTask;
        });
    }
}
