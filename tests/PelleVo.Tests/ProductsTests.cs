/*
 * Drives the product, stock, production, label and admin screens end to end. Each test builds a
 * StandIn from a JSON seed, signs in, shows a form against standIn.Api, and then sets controls,
 * clicks buttons and presses keys as a user would. Dialogs and message boxes are answered by
 * handlers registered through Ui.Expect and Ui.ExpectMessage before the click that opens them, and
 * the test then waits with Until for a row count, a request or a seen message. Handlers wrapped in
 * Async report a failure through the shared _failure field, which Until turns into a test failure.
 * Results are checked against the requests logged by standIn.Server, their JSON bodies, the stored
 * documents and, for the print tests, the PDFs found by Printer.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The product, stock, production and label screens, opened as MainForm.OpenScreen opens them.</summary>
public class ProductsTests
{
    /// <summary>
    /// Relative path to the seed. The availability test resolves it against
    /// AppContext.BaseDirectory to read and alter it. Every other test hands it to StandIn as it
    /// is.
    /// </summary>
    private const string Seed = "seeds/products.json";

    /// <summary>
    /// Holds the exception of a faulted Async dialog body; it is set on the UI thread and read by
    /// Until. Being static, it is shared by every test in the class. Only Async clears it, so a
    /// failure left over from one dialog run fails every later Until until the next Async handler
    /// starts.
    /// </summary>
    private static Exception? _failure;

    /// <summary>Answers a dialog with an async body; a failure in it closes the dialog and fails the test.</summary>
    private static Action<Form> Async(Func<Form, Task> body) => f =>
    {
        // Cleared when the dialog appears, so a failure from an earlier dialog does not fail this
        // dialog's waits.
        _failure = null;
        // The body runs up to its first await and then returns. The continuation runs only if the
        // body faults, and it runs on the synchronization context current when the handler starts,
        // so the form is closed on the thread that owns it.
        body(f).ContinueWith(t =>
        {
            // The body is async, so its exception arrives wrapped in an AggregateException; the
            // inner exception is the one the failed step threw.
            _failure = t.Exception!.InnerException;
            // Closing the dialog keeps the form under test from waiting on a window nobody will
            // answer, so the test reaches its next Until and reports the failure.
            f.Close();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    };

    /// <summary>
    /// Polls condition through Ui.Until and ends early when a dialog body has faulted. The what
    /// argument names the awaited state in the failure message, and timeoutMs defaults to 20 000
    /// ms.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what, int timeoutMs = 20000)
    {
        try
        {
            // The fault check runs before condition on every poll, so a faulted dialog ends the
            // wait at once, with the failed step's message in the thrown exception.
            await Ui.Until(() => _failure is { } e ? throw new Exception("Dialog step failed: " + e.Message, e) : condition(), what, timeoutMs);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // The windows left open say what the screen was waiting for.
            var open = string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f =>
                f.Text + ":" + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f)));
            // An InvalidOperationException passes through unchanged. Any other failure is rethrown
            // as one that lists each open window's title and its private msgbox_text, read by
            // reflection. Where a form has no such field, the null value leaves nothing after the
            // colon.
            throw new InvalidOperationException(ex.Message + " — open: " + open, ex);
        }
    }

    /// <summary>
    /// Returns the form's grid. Where a form holds several grids, tests use Ui.All instead and pick
    /// one by its columns.
    /// </summary>
    private static DataGridView Grid(Control root) => Ui.Find<DataGridView>(root);

    /// <summary>
    /// Counts data rows only. A grid that lets users add rows keeps a trailing new-row placeholder,
    /// which would make every count one too high.
    /// </summary>
    private static int Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>The input beside a label in a two-column table (the edit dialogs' layout).</summary>
    private static Control Field(Control root, string label)
    {
        // The label must match exactly and sit directly in a TableLayoutPanel, so a Label with the
        // same text elsewhere is not taken.
        var lbl = Ui.Find<Label>(root, l => l.Text == label && l.Parent is TableLayoutPanel);
        var table = (TableLayoutPanel)lbl.Parent!;
        // Column 1 of the label's row holds its input; for example, a label at (0, 3) gives the
        // control at (1, 3). Callers cast the result to ComboBox or use its Text.
        return table.GetControlFromPosition(1, table.GetPositionFromControl(lbl).Row)!;
    }

    /// <summary>
    /// Starts from two seeded entries. Adding one checks the zero-quantity message and the derived
    /// unit price. Editing entry 1 sends the new quantity, deleting entry 2 needs a Yes and a
    /// reason, and editing an entry that was already deleted through the Api posts nothing.
    /// </summary>
    [Fact]
    public void RawMaterialStockIsAddedEditedAndDeletedWithAReason()
    {
        // Disposed when the test method ends, after Ui.Run has returned.
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new RmStockForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            // The screen loads its list after Show returns, so the test waits for both seeded rows
            // instead of reading the grid at once.
            await Until(() => Rows(grid) == 2, "the RM stock entries");

            // Armed before the Add click. The first message box shown while the dialog is open,
            // the zero-quantity one, is recorded together with its text.
            var zero = Ui.ExpectMessage();
            // Registered by title before the button that opens the dialog is clicked, because the
            // dialog appears during that click.
            Ui.Expect("Add — Raw material stock", Async(AddAsync));
            async Task AddAsync(Form dlg)
            {
                var rm = (ComboBox)Field(dlg, "Raw material");
                // The dialog loads its raw materials asynchronously; index 1 below is the second
                // of the two.
                await Until(() => rm.Items.Count == 2, "the raw materials");
                Ui.AssertBodyAboveFooter(dlg);
                // Index 1 is the material that is sent as rawMaterialId 2.
                rm.SelectedIndex = 1;
                Field(dlg, "Purchase amount (₹)").Text = "600";
                // Quantity 0 is refused on Save. The test waits for the message, and the dialog
                // stays open for the retry with 2.
                Field(dlg, "Quantity").Text = "0";
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => zero.Seen, "the quantity message");
                Field(dlg, "Quantity").Text = "2";
                // Derived from the entries: 600 ÷ 2 = 300, shown per the material's unit, KG.
                Assert.Equal("₹ 300 / KG", Field(dlg, "Unit price (per UoM)").Text);
                Ui.Button(dlg, "Save").PerformClick();
            }

            // Opens the Add dialog; the handler above runs while this click is in progress.
            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            // A third row means the entry was saved and the list reloaded.
            await Until(() => Rows(grid) == 3, "the added entry");
            Assert.Equal("Enter a valid quantity greater than zero.", zero.Message);
            // Quantity and price travel as strings in the POST body.
            var added = standIn.Body("POST", "/inventory/rm-stock");
            Assert.Equal((2, "2", "600", "KG"), ((int)added["rawMaterialId"]!, (string)added["enteredQuantity"]!, (string)added["unitPriceInDefaultUom"]!, (string)added["enteredUom"]!));

            // The current cell picks the entry that F2 edits. Row 0 is entry 1, which loads with
            // quantity 25.
            grid.CurrentCell = grid.Rows[0].Cells["MaterialName"];
            Ui.Expect("Edit — Raw material stock", Async(EditAsync));
            async Task EditAsync(Form dlg)
            {
                // Waiting for the loaded 25 makes sure the typed 30 is entered after the load and
                // is not replaced by it.
                await Until(() => Field(dlg, "Quantity").Text == "25", "the loaded entry");
                Field(dlg, "Quantity").Text = "30";
                Ui.Button(dlg, "Save").PerformClick();
            }

            // F2 on the grid opens the edit dialog for the current row.
            Ui.Key(grid, Keys.F2);
            // The row count does not change on an edit, so the wait is for the PUT request itself.
            await Until(() => standIn.Sent("PUT", "/inventory/rm-stock/1"), "the update");
            Assert.Equal("30", (string)standIn.Body("PUT", "/inventory/rm-stock/1")["enteredQuantity"]!);

            grid.CurrentCell = grid.Rows[1].Cells["MaterialName"];
            // Yes answers the delete confirmation; the reason dialog follows it.
            Ui.ExpectMessage(DialogResult.Yes);
            Ui.Expect(f => f.Text == "Delete reason", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Wrong entry";
                Ui.Button(dlg, "OK").PerformClick();
            });
            // Delete on row 1 removes entry 2 and sends the typed reason in the DELETE body.
            Ui.Key(grid, Keys.Delete);
            await Until(() => standIn.Sent("DELETE", "/inventory/rm-stock/2"), "the delete");
            Assert.Equal("Wrong entry", (string)standIn.Body("DELETE", "/inventory/rm-stock/2")["reason"]!);

            // An entry removed elsewhere fails to load: the dialog closes and posts no new entry.
            await standIn.Api.DeleteAsync("/inventory/rm-stock/1");
            // Row 0 still holds entry 1 here, though it has just been deleted through the Api.
            grid.CurrentCell = grid.Rows[0].Cells["MaterialName"];
            // This message reports the failed load. The handler still types a quantity and clicks
            // Save.
            var gone = Ui.ExpectMessage();
            Ui.Expect("Edit — Raw material stock", dlg =>
            {
                Field(dlg, "Quantity").Text = "5";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            // The wait ends only once the message has been seen and no edit dialog is left open.
            await Until(() => gone.Seen && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Edit — Raw material stock"), "the closed dialog");
            // The single POST is the one from the Add step. A second would mean the failed edit
            // was saved as a new entry.
            Assert.Single(standIn.Server.Requests, r => r.Method == "POST" && r.Route == "/inventory/rm-stock");
        });
    }

    /// <summary>
    /// Picks 1500 GM of the first raw material for the first finished product. The equivalents
    /// dialog lists KG=1.5 and GM=1500, and the saved line is converted to 1.5 KG.
    /// </summary>
    [Fact]
    public void BillOfMaterialsIsSavedWithItsLinesInTheBaseUnit()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new BomForm(standIn.Api);
            form.Show();
            // The finished-product box is told apart from the others only by its width of 420.
            var fp = Ui.Find<ComboBox>(form, c => c.Width == 420);
            await Until(() => fp.Items.Count == 2, "the finished products");
            fp.SelectedIndex = 0;
            // The raw-material box is the one whose items are RawMaterialListHelper.Entry values.
            var rm = Ui.Find<ComboBox>(form, c => c.Items.OfType<RawMaterialListHelper.Entry>().Any());
            rm.SelectedIndex = 0;
            // The unit box is the other combo in the raw material's row panel. Its units are
            // filled only after a material is picked, hence the wait for GM.
            var uom = Ui.Find<ComboBox>(rm.Parent!, c => c != rm);
            await Until(() => uom.Items.Contains("GM"), "the related units");
            // Takes the first TextBox in that row panel that is 100 wide or a direct child of the
            // panel, and types the quantity into it.
            Ui.Find<TextBox>(rm.Parent!, t => t.Width == 100 || t.Parent == rm.Parent).Text = "1500";
            uom.SelectedItem = "GM";

            // The dialog shows the typed 1500 GM in each related unit: 1500 ÷ 1000 = 1.5 KG.
            var shown = Ui.Expect("Unit equivalents", dlg =>
            {
                var eq = Grid(dlg);
                Assert.Equal(new[] { "KG=1.5", "GM=1500" }, eq.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}={r.Cells[1].Value}"));
                dlg.Close();
            });
            // UOMs opens that dialog. The handler closes it, so the wait for shown.Seen can
            // finish.
            Ui.Button(rm.Parent!, "UOMs").PerformClick();
            await Until(() => shown.Seen, "the unit equivalents");

            var saved = Ui.ExpectMessage();
            // The button's text carries its shortcut in the form that AppShortcuts.WithShortcut
            // builds.
            Ui.Button(form, AppShortcuts.WithShortcut("Save", "Ctrl+S")).PerformClick();
            await Until(() => saved.Seen, "the save message");
            var bom = standIn.Body("POST", "/inventory/bom");
            Assert.Equal(1, (int)bom["finishedProductId"]!);
            // The line is stored in the base unit: quantity 1.5 in KG, not the 1500 GM that was
            // typed.
            Assert.Equal(("1.5", "KG", 1), ((string)bom["lines"]![0]!["quantity"]!, (string)bom["lines"]![0]!["uom"]!, (int)bom["lines"]![0]!["rawMaterialId"]!));
        });
    }

    /// <summary>
    /// Issuing needs a planned quantity and, per the preview, enough stock of every material. A
    /// shortfall shows a message and no issue is posted.
    /// </summary>
    [Fact]
    public void RawMaterialsAreIssuedOnlyWhenEveryMaterialHasStock()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProductionIssueForm(standIn.Api);
            form.Show();
            // The product box is told apart by its width of 320.
            var product = Ui.Find<ComboBox>(form, c => c.Width == 320);
            // One existing issue is listed before anything is sent.
            await Until(() => product.Items.Count == 2 && Rows(Grid(form)) == 1, "the products and issues");

            var noQty = Ui.ExpectMessage();
            product.SelectedIndex = 1;
            Ui.Button(form, "Issue").PerformClick();
            await Until(() => noQty.Seen, "the quantity message");
            Assert.Equal("Enter a planned quantity greater than zero.", noQty.Message);

            // The planned-quantity box is found by its Name.
            Ui.Find<TextBox>(form, t => t.Name == "PlannedQty").Text = "2";
            var shortStock = Ui.ExpectMessage();
            Ui.Button(form, "Issue").PerformClick();
            await Until(() => shortStock.Seen, "the stock message");
            // For 2 planned units the preview requires 10 KG of RM002 against the 8 KG held, so
            // the issue is refused with that line.
            Assert.Equal("Not enough stock to issue:\nRM002: needs 10 KG, has 8 KG", shortStock.Message);
            Assert.False(standIn.Sent("POST", "/inventory/production-issues"));
            // Read from the last preview request: product 2 (index 1) and the planned 2, both
            // passed as query values.
            var preview = standIn.Server.Requests.Last(r => r.Route == "/inventory/production-issue-preview");
            Assert.Equal(("2", "2"), (preview.Query["finishedProductId"], preview.Query["plannedQty"]));
            // The form's last grid holds two rows after the preview.
            Assert.Equal(2, Rows(Ui.All<DataGridView>(form).Last()));
        });
    }

    /// <summary>
    /// Replaces the seed's preview response with four chosen lines to show which of them count as
    /// short.
    /// </summary>
    [Fact]
    public void StockAvailabilityCountsProjectedBalancesAndAvailableLessRequired()
    {
        // A line short by its projected balance, one short by available − required, one exactly
        // used up (allowed) and one with stock left.
        var seed = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Seed));
        // The seed is parsed as JSON so that one route's response can be replaced while the rest
        // is kept.
        var root = JsonNode.Parse(seed)!;
        // Salt has no itemCode, so the message below names it by its materialName.
        root["routes"]!["/inventory/production-issue-preview"] = JsonNode.Parse("""
            {"lines": [
              {"itemCode": "RM001", "uom": "KG", "requiredQty": 5, "availableQty": 5},
              {"itemCode": "RM002", "uom": "KG", "requiredQty": 1.5, "availableQty": 1.25},
              {"materialName": "Salt", "uom": "GM", "requiredQty": 40, "availableQty": 100, "projectedBalance": -1},
              {"itemCode": "RM004", "uom": "LTR", "requiredQty": 1, "availableQty": 9}
            ]}
            """);
        // The altered seed goes to a fixed temp file, which StandIn loads in place of Seed.
        var path = Path.Combine(Path.GetTempPath(), "products-availability.json");
        File.WriteAllText(path, root.ToJsonString());
        using var standIn = new StandIn(path);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProductionIssueForm(standIn.Api);
            form.Show();
            var product = Ui.Find<ComboBox>(form, c => c.Width == 320);
            await Until(() => product.Items.Count == 2, "the products");
            product.SelectedIndex = 0;
            Ui.Find<TextBox>(form, t => t.Name == "PlannedQty").Text = "1";
            var msg = Ui.ExpectMessage();
            Ui.Button(form, "Issue").PerformClick();
            await Until(() => msg.Seen, "the stock message");
            // Two lines are short: RM002 because 1.25 < 1.5, and Salt because of its −1 projected
            // balance, although 100 ≥ 40. RM001 at 5 = 5 and RM004 at 9 ≥ 1 are left out.
            Assert.Equal("Not enough stock to issue:\nRM002: needs 1.5 KG, has 1.25 KG\nSalt: needs 40 GM, has 100 GM", msg.Message);
        });
    }

    /// <summary>
    /// Lists two stock movements. The kind filter is sent to the server as a query value, and the
    /// search then narrows the list to Rice Flour.
    /// </summary>
    [Fact]
    public void StockHistoryListsAndFiltersByKind()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new StockHistoryForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 2, "the stock movements");
            // The form's first combo is the kind filter.
            Ui.Find<ComboBox>(form).SelectedItem = "RawMaterial";
            // Picking the kind requests /inventory/stock-history again with kind=RawMaterial.
            await Until(() => standIn.Server.Requests.Any(r => r.Route == "/inventory/stock-history" && r.Query.TryGetValue("kind", out var k) && k == "RawMaterial"), "the kind filter");
            // The search box is recognised by its Tag, not by its Name.
            Ui.Find<TextBox>(form, t => (t.Tag as string) == "SearchTextBox").Text = "rice";
            // The lower-case "rice" matches "Rice Flour", so the search ignores case.
            await Until(() => Rows(grid) == 1, "the search result");
            Assert.Equal("Rice Flour", grid.Rows[0].Cells["ProductName"].Value);
        });
    }

    /// <summary>
    /// Allocating with no litres gives a message. Allocating 25.5 L to the first staff member then
    /// posts staff id 7 with the name Ravi and adds a second row.
    /// </summary>
    [Fact]
    public void StaffStockAllocatesLitresToAStaffMember()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new StaffStockForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            // The staff box is told apart by its width of 220.
            var staff = Ui.Find<ComboBox>(form, c => c.Width == 220);
            await Until(() => Rows(grid) == 1 && staff.Items.Count == 2, "the allocations and staff");
            staff.SelectedIndex = 0;
            var noLitres = Ui.ExpectMessage();
            Ui.Button(form, "Allocate").PerformClick();
            await Until(() => noLitres.Seen, "the litres message");
            Assert.Equal("Enter the litres to allocate.", noLitres.Message);
            // The litres control is the NumericUpDown with two decimal places.
            Ui.Find<NumericUpDown>(form, n => n.DecimalPlaces == 2).Value = 25.5m;
            Ui.Button(form, "Allocate").PerformClick();
            await Until(() => Rows(grid) == 2, "the new allocation");
            var body = standIn.Body("POST", "/aldefen-milk/staff-stock");
            // qtyLtr arrives as 25.5 with both decimals kept, together with the staff member's id
            // and name.
            Assert.Equal((7L, 25.5m, "Ravi"), ((long)body["staffUserId"]!, (decimal)body["qtyLtr"]!, (string)body["staffName"]!));
        });
    }

    /// <summary>
    /// Saving with no counts is refused. Counts of 18.5 and 8 then yield a single adjustment, for
    /// material 1, saved with a reason.
    /// </summary>
    [Fact]
    public void RawMaterialStockReconcilePostsTheDifferences()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new RmStockReconcileForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 2, "the raw materials");
            // Nothing has been typed yet, so the first save shows the nothing-counted message.
            var nothing = Ui.ExpectMessage();
            Ui.Button(form, "Save adjustments").PerformClick();
            await Until(() => nothing.Seen, "the nothing-counted message");
            Assert.Equal("Enter a physical count that differs from the system stock for at least one material.", nothing.Message);

            // Counts typed into the grid's Physical qty cells, as a user types them.
            foreach (var (row, count) in new[] { (0, "18.5"), (1, "8") })
            {
                // Moving CurrentCell to the next row ends the previous cell's edit and commits its
                // text.
                grid.CurrentCell = grid.Rows[row].Cells["PhysicalQty"];
                // BeginEdit(true) returns true only when the cell enters edit mode, so a cell that
                // refuses editing fails the test here.
                Assert.True(grid.BeginEdit(true));
                grid.EditingControl!.Text = count;
            }
            // The reason dialog is answered on the save click that follows.
            Ui.Expect(f => f.Text == "Reconcile reason", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Monthly count";
                Ui.Button(dlg, "OK").PerformClick();
            });
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save adjustments").PerformClick();
            await Until(() => saved.Seen, "the saved message");
            // Only one adjustment is saved: row 1's count of 8 adds no item, leaving material 1 as
            // the only change.
            Assert.Equal("1 adjustment(s) saved.", saved.Message);
            var body = standIn.Body("POST", "/inventory/rm-stock-adjustments");
            Assert.Equal("Monthly count", (string)body["reason"]!);
            var item = body["items"]!.AsArray().Single()!;
            // The difference is physical minus system: 18.5 − 20 = −1.5.
            Assert.Equal((1, 20m, 18.5m, -1.5m), ((int)item["rawMaterialId"]!, (decimal)item["systemQty"]!, (decimal)item["physicalQty"]!, (decimal)item["difference"]!));
        });
    }

    /// <summary>
    /// Prints the FP001 barcode sticker and checks both the label reservation and the PDF that
    /// reaches the printer queue.
    /// </summary>
    [Fact]
    public void BarcodeStickersForAChosenProductPrintOnThePdfPrinter()
    {
        // Taken before the test starts, so Printer.Printed looks only at PDFs that appear
        // afterwards.
        var before = Printer.Files();
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new BarcodeForm(standIn.Api);
            form.Show();
            // The product box is the editable one (DropDown style); the message below shows that a
            // barcode can also be typed there.
            var product = Ui.Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown);
            await Until(() => product.Items.Count == 3, "the products");
            var noCode = Ui.ExpectMessage();
            Ui.Button(form, "Print Stickers").PerformClick();
            await Until(() => noCode.Seen, "the barcode message");
            // Neither a barcode nor a product was given.
            Assert.Equal("Enter a barcode (or select a product).", noCode.Message);

            // FindString picks the first item whose text starts with "FP: FP001".
            product.SelectedIndex = product.FindString("FP: FP001");
            // An image wider than 100 pixels is taken as the drawn preview of the chosen product.
            await Until(() => Ui.All<PictureBox>(form).Any(p => p.Image != null && p.Image.Width > 100), "the preview");
            // The control with maximum 999 is set to 2. With two stickers per row, the reservation
            // below counts 2 × 2 = 4.
            Ui.Find<NumericUpDown>(form, n => n.Maximum == 999).Value = 2;
            Ui.Button(form, "Print Stickers").PerformClick();
            // The wait is for the reservation request sent by the print click.
            await Until(() => standIn.Sent("POST", "/label-prints"), "the print reservation");
            var reserve = standIn.Body("POST", "/label-prints");
            Assert.Equal(("Barcode", 4), ((string)reserve["labelKind"]!, (int)reserve["quantity"]!));
        });
        // Runs after Ui.Run has returned and polls for up to three minutes for a new PDF whose
        // text holds Murukku.
        var text = Printer.Printed(before, "Murukku", out var pdf);
        Assert.Contains("FP001", text);
        // Two rows of two 40 × 30 mm stickers: two pages, each 80 mm (227 pt) wide.
        Assert.Matches(@"Pages:\s+2\s", Printer.Run("pdfinfo", $"\"{pdf}\""));
        // 80 × 30 mm is 226.8 × 85.0 pt at 72 pt per inch, so 226 or 227 and 84 or 85 are accepted
        // to allow for rounding.
        Assert.Matches(@"Page size:\s+22[67](\.\d+)? x 8[45](\.\d+)? pts", Printer.Run("pdfinfo", $"\"{pdf}\""));
    }

    /// <summary>
    /// Prints a 50 × 25 mm QR label for product index 2 and checks it both in the preview and on
    /// the printed page.
    /// </summary>
    [Fact]
    public void QrStickersPrintAtTheChosenLabelSize()
    {
        var before = Printer.Files();
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new QrCodeForm(standIn.Api);
            form.Show();
            var product = Ui.Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown);
            await Until(() => product.Items.Count == 3, "the products");
            product.SelectedIndex = 2;
            // The size box holds QrLabelSizePreset items; QrLabelSizes.Find looks up the preset
            // for the string given.
            Ui.Find<ComboBox>(form, c => c.Items.OfType<QrLabelSizePreset>().Any()).SelectedItem = QrLabelSizes.Find("50x25");
            // Choosing the size redraws the preview.
            await Until(() => Ui.Find<PictureBox>(form).Image != null, "the preview");
            // One row of one 50 × 25 mm label at 8 px per mm.
            Assert.Equal(new Size(400, 200), Ui.Find<PictureBox>(form).Image!.Size);
            Ui.Button(form, "Print Stickers").PerformClick();
            await Until(() => standIn.Sent("POST", "/label-prints"), "the print reservation");
            Assert.Equal("QR", (string)standIn.Body("POST", "/label-prints")["labelKind"]!);
        });
        // The PDF is matched by the product name Jaggery; only its page size is checked.
        Printer.Printed(before, "Jaggery", out var pdf);
        // 50 × 25 mm is 141.7 × 70.9 pt.
        Assert.Matches(@"Page size:\s+141(\.\d+)? x 70(\.\d+)? pts", Printer.Run("pdfinfo", $"\"{pdf}\""));
    }

    /// <summary>
    /// The preview's pixel size follows the label size at 8 px per mm, times the labels per row:
    /// first from settings, then from a preset, then from a custom size.
    /// </summary>
    [Fact]
    public void LabelSizesFollowTheChosenPresetCustomSizeAndSettings()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new QrCodeForm(standIn.Api);
            form.Show();
            var product = Ui.Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown);
            await Until(() => product.Items.Count == 3, "the products");
            product.SelectedIndex = 0;
            var sizes = Ui.Find<ComboBox>(form, c => c.Items.OfType<QrLabelSizePreset>().Any());
            // The per-row control is the one whose maximum is QrLabelSizes.MaxLabelsPerRow.
            var perRow = Ui.Find<NumericUpDown>(form, n => n.Maximum == QrLabelSizes.MaxLabelsPerRow);
            // Read again on every call, as each preview puts a new image in the PictureBox.
            Size Preview() => Ui.Find<PictureBox>(form).Image!.Size;

            // From settings: 40 × 40 mm (the QR defaults), one per row.
            Assert.Equal(new Size(320, 320), Preview());
            // 3x2in is 76.2 × 50.8 mm.
            sizes.SelectedItem = QrLabelSizes.Find("3x2in");
            perRow.Value = 3;
            // Clicked after both changes so the preview uses both. At 8 px per mm, 228.6 × 8 =
            // 1828.8 becomes 1829 and 50.8 × 8 = 406.4 becomes 407, so both sizes round up.
            Ui.Button(form, "Generate Preview").PerformClick();
            // 76.2 × 50.8 mm, three across: 228.6 mm → 1829 px by 407 px.
            Assert.Equal(new Size(1829, 407), Preview());
            sizes.SelectedItem = QrLabelSizes.Find("custom");
            // The first enabled one-decimal box holding 40 is taken. The 1200 × 320 result shows
            // that it is the width: 150 × 8 by 40 × 8.
            Ui.Find<NumericUpDown>(form, n => n.DecimalPlaces == 1 && n.Value == 40 && n.Enabled).Value = 150;
            perRow.Value = 1;
            Ui.Button(form, "Generate Preview").PerformClick();
            // The custom 150 × 40 mm label.
            Assert.Equal(new Size(1200, 320), Preview());
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Adds a template, first refused without a name, with an MRP field. Then it renames template 1
    /// and makes it 40 mm tall.
    /// </summary>
    [Fact]
    public void StickerTemplateIsCreatedThenEdited()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new StickerTemplatesForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 1, "the template");

            var noName = Ui.ExpectMessage();
            Ui.Expect("Add sticker template", Async(AddAsync));
            async Task AddAsync(Form dlg)
            {
                // Saving with an empty name shows the name message, and the dialog stays open.
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => noName.Seen, "the name message");
                Ui.Find<TextBox>(dlg, t => t.Name == "TemplateName").Text = "Price tag";
                // "+ field" adds a field element whose key comes from the editable combo.
                Ui.Button(dlg, "+ field").PerformClick();
                // Typed as "key — label"; the saved element's fieldKey is mrp, the part before the
                // dash.
                Ui.All<ComboBox>(dlg).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "mrp — MRP";
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Button(form, "Add").PerformClick();
            await Until(() => Rows(grid) == 2, "the new template");
            Assert.Equal("Enter a template name.", noName.Message);
            var added = standIn.Body("POST", "/sticker-templates");
            // Kind and size were left at their defaults: BARCODE, 50 × 30 mm.
            Assert.Equal(("Price tag", "BARCODE", 50m, 30m), ((string)added["TemplateName"]!, (string)added["Kind"]!, (decimal)added["WidthMm"]!, (decimal)added["HeightMm"]!));
            // BodyJson is indexed as an object, so it is sent as a JSON object holding the
            // elements array, not as a string.
            Assert.Contains(added["BodyJson"]!["elements"]!.AsArray(), e => (string)e!["fieldKey"]! == "mrp" && (string)e["type"]! == "field");

            grid.CurrentCell = grid.Rows[0].Cells[0];
            Ui.Expect("Edit sticker template", Async(EditAsync));
            async Task EditAsync(Form dlg)
            {
                var name = Ui.Find<TextBox>(dlg, t => t.Name == "TemplateName");
                // Template 1 loads with the name Shelf 50x30.
                await Until(() => name.Text == "Shelf 50x30", "the loaded template");
                name.Text = "Shelf tag";
                // The height box is the NumericUpDown that holds 30.
                Ui.Find<NumericUpDown>(dlg, n => n.Value == 30).Value = 40;
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Button(form, "Edit").PerformClick();
            await Until(() => standIn.Sent("PUT", "/sticker-templates/1"), "the update");
            // Reads the server's stored template list rather than the request, so the edit is
            // checked as it was kept.
            var stored = standIn.Server.Document("/sticker-templates")![0]!;
            Assert.Equal(("Shelf tag", 40m), (stored["TemplateName"]!.GetValue<string>(), stored["HeightMm"]!.GetValue<decimal>()));
        });
    }

    /// <summary>
    /// Template 2 starts ticked. Ticking template 1 as well saves both ids.
    /// </summary>
    [Fact]
    public void StickerTemplateAccessSavesTheTickedTemplates()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new StickerTemplateAccessForm(standIn.Api);
            form.Show();
            var list = Ui.Find<CheckedListBox>(form);
            await Until(() => list.Items.Count == 2, "the templates");
            Assert.Equal(new[] { false, true }, Enumerable.Range(0, 2).Select(list.GetItemChecked));
            list.SetItemChecked(0, true);
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Until(() => saved.Seen, "the saved message");
            var body = standIn.Body("PUT", "/sticker-templates/access");
            // The ids are sent as a JSON array in list order.
            Assert.Equal("[1,2]", body["stickerTemplateIds"]!.ToJsonString());
        });
    }

    /// <summary>
    /// For the second business, an empty key is refused first. Then fssaiNo is saved as a mandatory
    /// numeric field with businessId 2.
    /// </summary>
    [Fact]
    public void DynamicFieldIsAddedForTheChosenBusiness()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new DynamicFieldAdminForm(standIn.Api);
            form.Show();
            var business = Ui.Find<ComboBox>(form);
            await Until(() => business.Items.Count == 2, "the businesses");
            // Index 1 is business 2; picking it loads that business's one field.
            business.SelectedIndex = 1;
            var grid = Grid(form);
            await Until(() => Rows(grid) == 1, "the existing field");
            Assert.Equal(("batchNo", "Batch no"), ((string)grid.Rows[0].Cells[0].Value, (string)grid.Rows[0].Cells[1].Value));
            var noKey = Ui.ExpectMessage();
            Ui.Expect("Add dynamic field", dlg =>
            {
                // This first Save has no key. The message goes to the handler armed above, and the
                // dialog stays open for the filled-in Save.
                Ui.Button(dlg, "Save").PerformClick();
                Ui.Find<TextBox>(dlg, t => t.Name == "fieldKey").Text = "fssaiNo";
                Ui.Find<TextBox>(dlg, t => t.Name == "label").Text = "FSSAI no";
                Ui.Find<ComboBox>(dlg, c => c.Name == "allowedChars").SelectedItem = "numeric";
                Ui.Find<CheckBox>(dlg, c => c.Name == "isMandatory").Checked = true;
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add field").PerformClick();
            await Until(() => Rows(grid) == 2, "the new field in the list");
            Assert.Equal("Field key is required: letters, digits and underscores only.", noKey.Message);
            var field = standIn.Body("POST", "/dynamic-fields/definitions");
            Assert.Equal(("fssaiNo", "FSSAI no", "numeric", true, 2L), ((string)field["fieldKey"]!, (string)field["label"]!, (string)field["allowedChars"]!, (bool)field["isMandatory"]!, (long)field["businessId"]!));
        });
    }

    /// <summary>
    /// Builds a two-row workbook, uploads it for business 1, and checks the rows sent and the
    /// summary shown.
    /// </summary>
    [Fact]
    public void BulkUploadSendsTheWorkbookRowsAndReportsTheTotals()
    {
        var xlsx = Path.Combine(Path.GetTempPath(), "bulk-products-test.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Products");
            // The row objects sent later are keyed by these header texts, which is why the check
            // below matches on the "Product Name" prefix.
            string[] headers = { "Item Code (O)", "Product Name (M)", "Category (M)", "MRP (M)", "UOM (O)" };
            for (var c = 0; c < headers.Length; c++)
                ws.Cell(1, c + 1).Value = headers[c];
            ws.Cell(2, 1).Value = "FP010"; ws.Cell(2, 2).Value = "Kara Boondi"; ws.Cell(2, 3).Value = "Snacks"; ws.Cell(2, 4).Value = 35; ws.Cell(2, 5).Value = "PCS";
            // Row 3 leaves the optional item code and UOM empty.
            ws.Cell(3, 2).Value = "Til Oil 500ml"; ws.Cell(3, 3).Value = "Oils"; ws.Cell(3, 4).Value = 120;
            wb.SaveAs(xlsx);
        }

        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new BulkProductUploadForm(standIn.Api);
            form.Show();
            var business = Ui.Find<ComboBox>(form);
            await Until(() => business.Items.Count == 2, "the businesses");
            business.SelectedIndex = 0;
            var noFile = Ui.ExpectMessage();
            Ui.Button(form, "Upload").PerformClick();
            await Until(() => noFile.Seen, "the file message");
            Assert.Equal("Choose a valid Excel file.", noFile.Message);
            // The file path is typed into the form's first text box.
            Ui.All<TextBox>(form).First().Text = xlsx;
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Upload").PerformClick();
            await Until(() => done.Seen, "the upload summary");
            // Only the start of the summary is fixed: both rows are counted, but the success
            // figure is not pinned.
            Assert.StartsWith("Total 2 · Success", done.Message);
            var body = standIn.Body("POST", "/admin/bulk-products/import");
            Assert.Equal(1L, (long)body["businessId"]!);
            var rows = body["rows"]!.AsArray();
            // Each row is sent as an object keyed by header, and the name is found by its key's
            // prefix.
            Assert.Equal(("Kara Boondi", "Til Oil 500ml"), (rows[0]!.AsObject().First(p => p.Key.StartsWith("Product Name")).Value!.ToString(), rows[1]!.AsObject().First(p => p.Key.StartsWith("Product Name")).Value!.ToString()));
        });
    }

    /// <summary>
    /// Creates a combo pack of two catalog products, checking the totals line before saving and the
    /// line prices after.
    /// </summary>
    [Fact]
    public void ComboPackIsCreatedWithLinesPricesAndCost()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ComboPackForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 1, "the combo pack");

            string totals = "";
            var none = Ui.ExpectMessage();
            // The edit dialog is recognised by its type, not by its title.
            Ui.Expect(f => f is ComboPackEditDialog, Async(PickAsync));
            async Task PickAsync(Form dlg)
            {
                // The catalog grid is the one with the sno column; the dialog's other grid lacks
                // it.
                var catalog = Ui.All<DataGridView>(dlg).First(g => g.Columns.Contains("sno"));
                await Until(() => Rows(catalog) == 3, "the catalog");
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => none.Seen, "the no-product message");
                // Ticks and the quantity are set through cell values, and the totals label follows
                // these edits.
                catalog.Rows[0].Cells["chk"].Value = true;
                catalog.Rows[1].Cells["chk"].Value = true;
                catalog.Rows[1].Cells["qty"].Value = "2";
                // Read here, before Save, while the dialog still shows it.
                totals = Ui.All<Label>(dlg).First(l => l.Text.StartsWith("Items:")).Text;
                // The summary appears on Save and lists the two picked lines; Submit goes on with
                // the save.
                Ui.Expect("Combo pack summary", s =>
                {
                    Assert.Equal(2, Ui.Find<ListView>(s).Items.Count);
                    Ui.Button(s, "Submit").PerformClick();
                });
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Button(form, "Add").PerformClick();
            await Until(() => Rows(grid) == 2, "the new pack in the list");
            Assert.Equal("Pick at least one product.", none.Message);
            // Combo 50 + 2 × 190 = 430, actual 60 + 2 × 210 = 480, cost 30 + 2 × 150 = 330.
            Assert.Equal("Items: 2   Combo: 430   Actual: 480   Saving: 50   Cost: 330", totals);
            // Saving is 480 − 430 = 50.
            var pack = standIn.Body("POST", "/combos/packs");
            Assert.Equal(1, (int)pack["comboMasterId"]!);
            var lines = pack["lines"]!.AsArray().Select(l => $"{l!["productKind"]}:{l["productId"]} x{l["qty"]} @{l["comboPackPrice"]}");
            // Each line is priced at its product's combo price, 50 and 190, with quantities 1 and
            // 2.
            Assert.Equal(new[] { "Finished:1 x1 @50", "Finished:2 x2 @190" }, lines);
        });
    }

    /// <summary>
    /// A user of two businesses copies one finished product from business 1 to business 2 under an
    /// existing category.
    /// </summary>
    [Fact]
    public void ProductsAreCopiedToAnotherBusiness()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // A user of both businesses signs in and chooses the first, as the login form does.
            var selection = await standIn.SignInAsync("admin", "pw2");
            // The sign-in returns a selection token, and choosing business 1 with it yields the
            // session.
            var (ok, message, session) = await new PelleVo.Services.AuthService(standIn.Api).SelectBusinessAsync(selection.SelectionToken, 1);
            Assert.True(ok, message);
            // The session token goes to both the Api client and SessionContext, and the bootstrap
            // goes to SessionContext.
            standIn.Api.SetBearerToken(session!.Token);
            PelleVo.Services.SessionContext.BearerToken = session.Token;
            PelleVo.Services.SessionContext.Bootstrap = session.Bootstrap;
            // Opened as MainForm's account menu opens it: new ProductCopyDialog(_api).
            var dlg = (Form)Activator.CreateInstance(typeof(ComboPackEditDialog).Assembly.GetType("PelleVo.UI.Dialogs.ProductCopyDialog")!, standIn.Api)!;
            // The dialog type is looked up by its name in the UI assembly and created with the Api
            // as its only argument.
            dlg.Show();
            var dest = (ComboBox)Field(dlg, "Destination business");
            var category = (ComboBox)Field(dlg, "Dest. category");
            // The businesses and the destination categories load asynchronously; the destination
            // has one category.
            await Until(() => dest.Items.Count == 2 && category.Items.Count == 1, "the businesses and destination categories");
            // The source is business 1, chosen at sign-in, and the destination box starts on
            // business 2.
            Assert.Equal(("Test Traders — Chennai, Tamil Nadu (ID 1)", "Test Dairy — Madurai, Tamil Nadu (ID 2)"), (Field(dlg, "Source business").Text, dest.Text));
            ((ComboBox)Field(dlg, "Source product type")).SelectedIndex = 2;
            ((ComboBox)Field(dlg, "Dest. product type")).SelectedIndex = 1;
            ((ComboBox)Field(dlg, "Category mapping")).SelectedIndex = 1;
            // Source type index 2 and destination type index 1 both mean finished, and mapping
            // index 1 means existing, with category 7, as the body checked below shows.
            Ui.Button(dlg, "Load").PerformClick();
            var products = Ui.Find<CheckedListBox>(dlg);
            await Until(() => products.Items.Count == 2, "the source products");
            Assert.Equal("Murukku 200g (finished · FP001 · Snacks · img)", products.Items[0].ToString());
            // The list takes the dialog's remaining height, not one 34-pixel row.
            Assert.InRange(products.Height, 100, dlg.ClientSize.Height);

            var none = Ui.ExpectMessage();
            // With nothing ticked, the copy is refused before any confirmation.
            Ui.Button(dlg, "Copy selected products").PerformClick();
            await Until(() => none.Seen, "the no-selection message");
            products.SetItemChecked(0, true);
            // The confirmation is answered Yes. The copy then runs and shows its summary without
            // another click.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(dlg, "Copy selected products").PerformClick();
            await Until(() => confirm.Seen, "the confirmation");
            var done = Ui.ExpectMessage();
            await Until(() => done.Seen, "the copy summary");
            Assert.Equal("Select at least one product.", none.Message);
            Assert.Equal("Copy 1 product(s)\nFrom \"Test Traders\" (finished)\nto \"Test Dairy\" as finished?", confirm.Message);
            var source = standIn.Server.Requests.Last(r => r.Route == "/admin/copy-products/source");
            Assert.Equal(("1", "finished"), (source.Query["sourceBusinessId"], source.Query["kind"]));
            var body = standIn.Body("POST", "/admin/copy-products");
            Assert.Equal((1L, 2L, "finished", "existing", 7L), ((long)body["sourceBusinessId"]!, (long)body["destBusinessId"]!, (string)body["destKind"]!, (string)body["categoryMapping"]!, (long)body["destCategoryId"]!));
            // Each product id is sent together with its source kind.
            Assert.Equal("[{\"id\":1,\"sourceKind\":\"finished\"}]", body["productIds"]!.ToJsonString());
        });
    }

    /// <summary>
    /// Opens pack 1 directly. One line's product has no combo price, so its stored line price is
    /// used and the line is counted as having no combo price.
    /// </summary>
    [Fact]
    public void ComboTotalsUseTheStoredLinePriceWhereTheProductHasNoComboPrice()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // Created with the pack id, so the dialog loads the stored pack.
            using var dlg = new ComboPackEditDialog(standIn.Api, 1);
            dlg.Show();
            await Until(() => Ui.All<Label>(dlg).Any(l => l.Text.StartsWith("Items: 2")), "the loaded pack");
            var totals = Ui.All<Label>(dlg).First(l => l.Text.StartsWith("Items: 2"));
            Ui.AssertBodyAboveFooter(dlg);
            // 2 × 50 (master price) + 3 × 80 (stored line price: the jaggery has none) = 340;
            // actual 2 × 60 + 3 × 90 = 390; cost 2 × 30 + 3 × 60 = 240.
            Assert.Equal("Items: 2   Combo: 340   Actual: 390   Saving: 50   Cost: 240   No combo price: 1", totals.Text);
            // The selected-lines grid has lineTotal but no sno column, which sets it apart from
            // the catalog.
            var selected = Ui.All<DataGridView>(dlg).First(g => g.Columns.Contains("lineTotal") && !g.Columns.Contains("sno"));
            // Line totals: 2 × 50 = 100 and 3 × 80 = 240.
            Assert.Equal(new[] { "100", "240" }, selected.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["lineTotal"].Value?.ToString()));
        });
    }

    /// <summary>
    /// Adds a finished product with a required dynamic field and a wholesale special price. Then it
    /// edits product 1 to MRP 65 and removes its image.
    /// </summary>
    [Fact]
    public void ManageProductsListsAddsAndEditsAFinishedProductWithPricesFieldsAndImage()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProductManageForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 2, "the two finished products");

            var required = Ui.ExpectMessage();
            Ui.Expect("Add finished product", Async(FillAsync));
            async Task FillAsync(Form dlg)
            {
                // Dynamic fields and special-price rows appear only after the dialog has loaded
                // them.
                await Until(() => Ui.All<Label>(dlg).Any(l => l.Text == "Cert no") && Ui.All<Label>(dlg).Any(l => l.Text == "Wholesale"), "the dynamic field and special price rows");
                // The first Save fails on the required Cert no before the name is checked.
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => required.Seen, "the dynamic field message");
                Field(dlg, "Cert no").Text = "C-99";
                var noName = Ui.ExpectMessage();
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => noName.Seen, "the name message");
                Assert.Equal("Product name is required.", noName.Message);
                Field(dlg, "Item code").Text = "FP003";
                Field(dlg, "Product name").Text = "Ribbon Pakoda";
                Field(dlg, "MRP").Text = "45";
                var category = (ComboBox)Field(dlg, "Category (required)");
                // FindString picks the first category whose text starts with SNK; it is sent as
                // CategoryId 1.
                category.SelectedIndex = category.FindString("SNK");
                var uom = (ComboBox)Field(dlg, "Default UoM");
                uom.SelectedItem = "PCS";
                // Each special price sits in a panel with its label. The text box in the Wholesale
                // panel gets 40.
                var sp = Ui.Find<Label>(dlg, l => l.Text == "Wholesale").Parent!;
                Ui.Find<TextBox>(sp).Text = "40";
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            // The dynamic values are PUT for the new product's id, 3, which exists only once the
            // product has been created.
            await Until(() => standIn.Sent("PUT", "/dynamic-fields/values/finished/3") && Rows(grid) == 3, "the saved product");
            Assert.Equal("Cert no is required.", required.Message);
            var added = standIn.Body("POST", "/masters/finished-products");
            Assert.Equal(("Ribbon Pakoda", "FP003", 45m, "PCS", 1), ((string)added["ProductName"]!, (string)added["ItemCode"]!, (decimal)added["Mrp"]!, (string)added["DefaultUom"]!, (int)added["CategoryId"]!));
            var prices = standIn.Body("PUT", "/pricing/product-special-prices/3");
            // The special price is sent as master id 1 with amount 40.
            Assert.Equal((1L, 40m), ((long)prices["items"]![0]!["FinishedProductsSpMasterId"]!, (decimal)prices["items"]![0]!["Amount"]!));
            Assert.Equal("C-99", (string)standIn.Body("PUT", "/dynamic-fields/values/finished/3")["certNo"]!);
            // A date-time field left empty is saved empty, not as the time the dialog opened.
            Assert.Equal("", (string)standIn.Body("PUT", "/dynamic-fields/values/finished/3")["packedOn"]!);

            grid.CurrentCell = grid.Rows[0].Cells["ProductName"];
            Ui.Expect("Edit finished product", Async(EditAsync));
            async Task EditAsync(Form dlg)
            {
                // An enabled Remove button shows that the stored image has loaded.
                await Until(() => Ui.Find<Button>(dlg, b => b.Text == "Remove").Enabled && Ui.All<Label>(dlg).Any(l => l.Text == "Cert no"), "the stored image and fields");
                Assert.Equal("C-17", Field(dlg, "Cert no").Text);
                Field(dlg, "MRP").Text = "65";
                Ui.Button(dlg, "Remove").PerformClick();
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Key(grid, Keys.F2);
            // The removal is sent on Save as an image clear request for product 1.
            await Until(() => standIn.Sent("POST", "/media/finished-products/1/image/clear"), "the image removal");
            Assert.Equal(65m, (decimal)standIn.Body("PUT", "/masters/finished-products/1")["Mrp"]!);
            // The stored product document holds MRP 65 as well.
            Assert.Equal(65m, standIn.Server.Document("/masters/finished-products")![0]!["Mrp"]!.GetValue<decimal>());
        });
    }

    /// <summary>
    /// With ecommerce on in settings, editing product 1 in the generic master screen saves its
    /// ecommerce price pick and its dynamic fields.
    /// </summary>
    [Fact]
    public void FinishedProductMasterSavesAnEditedProductsEcommercePriceAndDynamicFields()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // Replaces the session's settings with a dictionary holding only EcommEnabled, with
            // keys compared case-insensitively.
            PelleVo.Services.SessionContext.Bootstrap!.Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["EcommEnabled"] = "true" };
            // Opened as MainForm opens FINISHED_PRODUCT.
            var form = new MasterCrudForm(standIn.Api, "finished-products", "Finished Product Master");
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 2, "the two finished products");
            grid.CurrentCell = grid.Rows[0].Cells["ProductName"];
            Ui.Expect("Edit finished product", Async(EditAsync));
            async Task EditAsync(Form dlg)
            {
                // Both the Cert no row and the Ecommerce box appear only after the dialog has
                // loaded.
                await Until(() => Ui.All<Label>(dlg).Any(l => l.Text == "Cert no") && Ui.All<CheckBox>(dlg).Any(c => c.Text == "Ecommerce"), "the dynamic field and the ecommerce pick");
                Field(dlg, "Cert no").Text = "C-18";
                Ui.Find<CheckBox>(dlg, c => c.Text == "Ecommerce").Checked = true;
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Key(grid, Keys.F2);
            await Until(() => standIn.Sent("PUT", "/pricing/product-special-prices/1") && standIn.Sent("PUT", "/dynamic-fields/values/finished/1"), "the prices and fields");
            // Ticking Ecommerce sends ecommSpMasterId 1.
            Assert.Equal(1L, (long)standIn.Body("PUT", "/pricing/product-special-prices/1")["ecommSpMasterId"]!);
            Assert.Equal("C-18", (string)standIn.Body("PUT", "/dynamic-fields/values/finished/1")["certNo"]!);
        });
    }

    /// <summary>
    /// Receives stock for one product, edits entry 1, and then picks a product by its exact name.
    /// </summary>
    [Fact]
    public void ProductStockIsReceivedAndAnEntryEdited()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProductStockForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 1, "the stock entry");

            var none = Ui.ExpectMessage();
            Ui.Expect("Receive stock", Async(ReceiveAsync));
            async Task ReceiveAsync(Form dlg)
            {
                var rg = Grid(dlg);
                // One product is offered for receipt.
                await Until(() => Rows(rg) == 1, "the products to receive");
                Ui.Button(dlg, "Save All (Ctrl+S)").PerformClick();
                await Until(() => none.Seen, "the no-quantity message");
                // Values are written to the grid's bound DataTable rather than typed into its
                // cells.
                var row = ((DataTable)rg.DataSource!).Rows[0];
                row["Quantity"] = "6";
                row["Price"] = "72";
                var saved = Ui.ExpectMessage();
                Ui.Button(dlg, "Save All (Ctrl+S)").PerformClick();
                await Until(() => saved.Seen, "the receipt");
                Assert.Equal("Saved stock for 1 product.", saved.Message);
                // Closed by the test once the receipt message has been seen.
                dlg.Close();
            }

            Ui.Button(form, "Receive stock").PerformClick();
            await Until(() => Rows(grid) == 2, "the received entry");
            Assert.Equal("Enter a quantity greater than zero for at least one product.", none.Message);
            var received = standIn.Body("POST", "/inventory/product-stock");
            // Quantity and Price are sent as strings.
            Assert.Equal((1, "6", "72"), ((int)received["ProductId"]!, (string)received["Quantity"]!, (string)received["Price"]!));

            grid.CurrentCell = grid.Rows[0].Cells["ProductName"];
            Ui.Expect(f => f is ProductStockEditDialog, Async(EditAsync));
            async Task EditAsync(Form dlg)
            {
                // Entry 1 loads with quantity 10.
                await Until(() => Field(dlg, "Quantity").Text == "10", "the loaded entry");
                Ui.AssertBodyAboveFooter(dlg);
                Field(dlg, "Quantity").Text = "12";
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Key(grid, Keys.F2);
            await Until(() => standIn.Sent("PUT", "/inventory/product-stock/1"), "the update");
            var edited = standIn.Body("PUT", "/inventory/product-stock/1");
            // The unit NOS is kept from the entry when only the quantity changes.
            Assert.Equal(("12", "NOS"), ((string)edited["Quantity"]!, (string)edited["Uom"]!));

            // A typed name that one product has exactly picks that product, not an earlier one
            // whose name starts with it.
            await standIn.Api.PostJsonAsync("/masters/products", new { ItemCode = "PR002", ProductName = "Organic", DefaultUom = "KG", IsActive = true });
            // The wait still expects two rows, since adding the product Organic brings no new
            // stock entry.
            await Until(() => Rows(grid) == 2, "the reloaded entries");
            grid.CurrentCell = grid.Rows[0].Cells["ProductName"];
            Ui.Expect(f => f is ProductStockEditDialog, Async(RetypeAsync));
            async Task RetypeAsync(Form dlg)
            {
                await Until(() => Field(dlg, "Quantity").Text == "12", "the edited entry");
                var product = (ComboBox)Field(dlg, "Product");
                // Clearing the selection before typing leaves only the text to decide the product.
                product.SelectedIndex = -1;
                product.Text = "Organic";
                // On Save, "Organic" must resolve to product 2, whose name is exactly that text.
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Key(grid, Keys.F2);
            // Counted rather than checked with Sent, because the first edit's PUT is already in
            // the log.
            await Until(() => standIn.Server.Requests.Count(r => r.Method == "PUT" && r.Route == "/inventory/product-stock/1") == 2, "the second update");
            Assert.Equal(2, (int)standIn.Body("PUT", "/inventory/product-stock/1")["ProductId"]!);
        });
    }

    /// <summary>
    /// Adds a production entry for the first finished product. The entry is checked against
    /// raw-material stock and refused while it has no category.
    /// </summary>
    [Fact]
    public void ProductionEntryIsAddedForAFinishedProduct()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProductionEntryForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 1, "the production entry");

            var noCategory = Ui.ExpectMessage();
            Ui.Expect("Add — Production Entry", Async(AddAsync));
            async Task AddAsync(Form dlg)
            {
                var item = (ComboBox)Field(dlg, "Item code");
                var category = (ComboBox)Field(dlg, "Category (required)");
                // Products and categories load asynchronously, two of each.
                await Until(() => item.Items.Count == 2 && category.Items.Count == 2, "the products and categories");
                Ui.AssertBodyAboveFooter(dlg);
                item.SelectedIndex = 0;
                Field(dlg, "Qty").Text = "24";
                // The raw materials this batch consumes are checked against their stock.
                await Until(() => standIn.Server.Requests.Any(r => r.Route == "/inventory/production-issue-preview" && r.Query["plannedQty"] == "24"), "the raw-material check");
                // Clearing both the index and the text empties the category, so Save shows the
                // message.
                category.SelectedIndex = -1;
                category.Text = "";
                Ui.Button(dlg, "Save").PerformClick();
                await Until(() => noCategory.Seen, "the category message");
                category.SelectedIndex = 0;
                Ui.Button(dlg, "Save").PerformClick();
            }

            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            await Until(() => Rows(grid) == 2, "the new entry in the list");
            Assert.Equal("Select a category.", noCategory.Message);
            var entry = standIn.Body("POST", "/inventory/production-entry");
            // The MRP of 60 comes from the chosen product; the test types none.
            Assert.Equal((1, 24m, 60m, 1), ((int)entry["finishedProductId"]!, (decimal)entry["qty"]!, (decimal)entry["mrp"]!, (int)entry["categoryId"]!));
            var preview = standIn.Server.Requests.Last(r => r.Route == "/inventory/production-issue-preview");
            // The stock preview was requested for product 1, the one chosen.
            Assert.Equal("1", preview.Query["finishedProductId"]);
        });
    }

    /// <summary>
    /// Enables the 50x50 size for the first role with 40 per row; the save sends both sizes.
    /// </summary>
    [Fact]
    public void QrLabelSizeAccessSavesEachRolesSizes()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new QrLabelSizeAccessForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Until(() => Rows(grid) == 2, "the sizes");
            // Cells are set through their values: Enabled as a boolean and PerRow as text.
            grid.Rows[1].Cells["Enabled"].Value = true;
            grid.Rows[1].Cells["PerRow"].Value = "40";
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Until(() => saved.Seen, "the saved message");
            var sizes = standIn.Body("PUT", "/qr-label-sizes/access")["items"]![0]!["sizes"]!.AsArray();
            // The typed 40 is sent as 20, while 40x30 keeps its seeded 2 per row.
            Assert.Equal(new[] { "40x30:true:2", "50x50:true:20" }, sizes.Select(s => $"{s!["sizeId"]}:{s["enabled"]}:{s["defaultLabelsPerRow"]}"));
        });
    }
}
