/*
 * Drives the billing form and the sales screens around it (bill list, order book, credit and debit
 * notes, invoice cancellation, note reports, invoice summary, credit management and payments in)
 * against a StandIn built from a seed file. It also checks the GST, rounding and product-count
 * helpers directly. Each screen test signs in, opens a form and acts on its private controls
 * reached through Ui.Field, then waits with Ui.Until for the form to catch up. Dialogs are
 * answered by expectations armed before the click that raises them. Results are checked both on
 * what the form shows and on the JSON body the StandIn recorded for the request. Print tests
 * snapshot the cups-pdf output folder first and read only files that appear after that.
 */
using System.Drawing.Printing;
using System.Reflection;
using System.Text.Json.Nodes;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The billing screen and the sales screens around it, against the API stand-in.</summary>
public class BillingTests
{
    private const string Seed = "seeds/billing.json";

    /// <summary>
    /// Bill lines as a user sees them. The grid's new row and any row without a product name are
    /// dropped, so counts and indexes here refer only to real lines and not to empty rows the grid
    /// keeps.
    /// </summary>
    private static List<DataGridViewRow> Lines(BillingFormErp form) =>
        Ui.Field<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && !string.IsNullOrEmpty(r.Cells["ProductName"].Value?.ToString())).ToList();

    /// <summary>
    /// A line counts as priced only when its UnitRate cell parses as a decimal above zero. A
    /// missing or unparsable rate gives false rather than throwing.
    /// </summary>
    private static bool Priced(DataGridViewRow row) => decimal.TryParse(row.Cells["UnitRate"].Value?.ToString(), out var rate) && rate > 0;

    /// <summary>
    /// Signs in as owner and shows the form, built by the given factory or as a plain new bill. It
    /// returns only once the customer combo has both seeded parties and the product list has all
    /// three seeded products, so callers can search and select at once.
    /// </summary>
    private static async Task<BillingFormErp> OpenBillingAsync(StandIn standIn, Func<BillingFormErp>? create = null)
    {
        await standIn.SignInAsync("owner", "pw1");
        var form = create?.Invoke() ?? new BillingFormErp(standIn.Api);
        form.Show();
        // Exact counts tie this wait to the billing seed; the menu variant below waits for at
        // least three products instead.
        await Ui.Until(() => Ui.Field<ComboBox>(form, "_cmbCustomer").Items.Count == 2 && Ui.Field<System.Collections.IList>(form, "_productAll").Count == 3, "the parties and products");
        return form;
    }

    /// <summary>
    /// Picks the first combo item whose text contains the name, so a part such as "Arun" or "UPI"
    /// is enough. First throws when nothing matches, which fails the test at this call rather than
    /// later.
    /// </summary>
    private static void SelectParty(ComboBox combo, string name) =>
        combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString()!.Contains(name));

    /// <summary>
    /// Adds a product the way a cashier scans it: text into the search box, then Enter. The line
    /// count is taken first so the wait can tell that a new line arrived.
    /// </summary>
    private static async Task AddBySearchAsync(BillingFormErp form, string text)
    {
        var before = Lines(form).Count;
        var search = Ui.Field<TextBox>(form, "_txtItemSearch");
        search.Text = text;
        Ui.Key(search, Keys.Enter);
        // Both conditions are needed: the new line can show up before its rate is filled in, and
        // later steps read the rate.
        await Ui.Until(() => Lines(form).Count > before && Priced(Lines(form).Last()), "the priced line for " + text);
    }

    /// <summary>
    /// Replaces the pricing options with a single Standard option at the given price. In the tests
    /// that call it, each line added afterwards is asserted at the price put just before it was
    /// added.
    /// </summary>
    private static Task SetPriceAsync(StandIn standIn, decimal price) =>
        standIn.Api.PutJsonAsync("/pricing/options", new { options = new[] { new { key = "std", label = "Standard", price } } });

    private static string Label(BillingFormErp form, string field) => Ui.Field<Label>(form, field).Text;

    /// <summary>Moves focus off the search box and lets the form settle, as a user clicking the grid does.</summary>
    private static async Task SettleAsync(BillingFormErp form)
    {
        // Focus moves to the grid so edits made next to grid cells are not mixed with a pending
        // search-box action; the short delay lets queued UI work run first.
        Ui.Field<DataGridView>(form, "_grid").Focus();
        await Task.Delay(200);
    }

    /// <summary>
    /// One bill carries three lines from three entry paths (code search, barcode search and a
    /// catalog tile), a 10% bill discount, Card payment and a shipping charge. It is checked in
    /// both GST modes, then saved, and the posted body is compared with what the screen showed.
    /// </summary>
    [Fact]
    public void ASaleWithSeveralLinesGstDiscountAndChargesIsSavedWithTheShownTotals()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Arun");
            await AddBySearchAsync(form, "RICE1");
            // Rice was added at the seeded 50, so the price set here applies to the Oil line added
            // next; the 40 below does the same for the catalog line.
            await SetPriceAsync(standIn, 180m);
            await AddBySearchAsync(form, "8901000000028");
            await SetPriceAsync(standIn, 40m);
            // Typing in the search box filters the category catalog; the tile is then clicked.
            Ui.Field<TextBox>(form, "_txtItemSearch").Text = "Neem";
            Panel? tile = null;
            // The assignment inside the condition keeps the found tile, so the click below needs
            // no second search. The tile is matched by its ProductTile tag and not by its text.
            await Ui.Until(() => (tile = Ui.All<Panel>(form).FirstOrDefault(p => p.Tag is BillingCategoryCatalogHost.ProductTile t && t.ProductName == "Neem Soap")) != null, "the catalog tile");
            // OnClick is raised through Ui.Invoke and not a real mouse click, so only the tile's
            // click handler runs.
            Ui.Invoke(tile!, "OnClick", EventArgs.Empty);
            await Ui.Until(() => Lines(form).Count == 3 && Priced(Lines(form)[2]), "the catalog line");
            await SettleAsync(form);
            // Rice becomes two units: 2 × 50 + 180 + 40 = 320, which is the total the later
            // asserts start from.
            Lines(form)[0].Cells["Qty"].Value = "2";
            // Each string is name:qty:rate. The qty reads "2" because the cell was given the
            // string just above.
            Assert.Equal(new[] { "Rice 1kg:2:50", "Oil 1L:1:180", "Neem Soap:1:40" },
                Lines(form).Select(r => $"{r.Cells["ProductName"].Value}:{r.Cells["Qty"].Value}:{r.Cells["UnitRate"].Value}"));

            Ui.Field<ComboBox>(form, "_cmbDiscountMode").SelectedItem = "%";
            Ui.Field<NumericUpDown>(form, "_numDiscount").Value = 10;
            // Index 1 of the payment combo is Card here, as the posted body's "payment" field
            // confirms below; the fee worked in the next comment comes from it.
            Ui.Field<ComboBox>(form, "_cmbPay").SelectedIndex = 1;
            // Index 1 of the shipping mode is posted as "Charge", so the 30 below is added to the
            // bill and not deducted.
            Ui.Field<ComboBox>(form, "_cmbShippingMode").SelectedIndex = 1;
            Ui.Field<NumericUpDown>(form, "_numShippingAmount").Value = 30;
            // Inclusive: 320 less 10% = 288, Card fee 2% = 5.76, shipping 30.
            Assert.Equal(("320.00", "288.00", "323.76"), (Label(form, "_lblTotal"), Label(form, "_lblAfterDiscount"), Label(form, "_lblGrandTotal")));
            // Switching to exclusive GST recomputes the same lines: tax is now added on top of the
            // discounted taxable amounts instead of being taken out of them.
            Ui.Field<RadioButton>(form, "_rbGstExclusive").Checked = true;
            // Exclusive: taxable 320 less 32 = 288, tax 4.50 + 29.16 + 6.48, fee 2% of 328.14, shipping 30.
            Assert.Equal(("288.00", "20.07", "328.14", "364.70"), (Label(form, "_lblTaxable"), Label(form, "_lblCgst"), Label(form, "_lblAfterDiscount"), Label(form, "_lblGrandTotal")));

            // Paid is set to the full grand total, so the bill is saved as settled and the body's
            // isCredit is false.
            Ui.Field<NumericUpDown>(form, "_numPaid").Value = 364.70m;
            // The message expectation is armed before the click because the save shows its message
            // box while the click is being handled.
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => saved.Seen, "the save message");
            Assert.Equal("Saved.", saved.Message);
            // Body fetches the JSON the StandIn recorded for this method and route, so the
            // assertions check what the form actually sent.
            var body = standIn.Body("POST", "/sales/invoices");
            Assert.Equal((364.70m, false), (body["paid"]!.GetValue<decimal>(), body["isCredit"]!.GetValue<bool>()));
            // billDiscount is posted as the amount, 10% of 320 = 32, and not as the percentage
            // typed. Customer 1 is Arun.
            Assert.Equal((1, "Card", "Exclusive", "Charge", 30m, 32m),
                (body["customerId"]!.GetValue<int>(), body["payment"]!.GetValue<string>(), body["gstCalculationMode"]!.GetValue<string>(),
                 body["shippingChargeMode"]!.GetValue<string>(), body["shippingChargeAmount"]!.GetValue<decimal>(), body["billDiscount"]!.GetValue<decimal>()));
            // Fields are finishedProductId:resaleProductId:qty:unitRate:sgstPercent. The catalog's
            // Neem Soap goes out as resale product 1 with no finished id, while the searched lines
            // are finished products 1 and 2; Rice carries 2.5% SGST and the others 9%.
            Assert.Equal(new[] { "1:0:2:50:2.5", "2:0:1:180:9", "0:1:1:40:9" },
                body["items"]!.AsArray().Select(i => $"{i!["finishedProductId"]}:{i["resaleProductId"]}:{i["qty"]}:{i["unitRate"]}:{i["sgstPercent"]}"));
            // A successful save empties the grid, ready for the next bill.
            await Ui.Until(() => Lines(form).Count == 0, "the cleared bill");
        });
    }

    private static string Names(BillingFormErp form) => string.Join(",", Lines(form).Select(r => r.Cells["ProductName"].Value));

    /// <summary>
    /// With the image setting on, a catalog card for the searched product must lay out its picture
    /// above the price and quantity footer.
    /// </summary>
    [Fact]
    public void ACatalogCardShowsItsPictureAbovePriceAndQuantity()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // The setting is stored before the form opens, so the form sees it while loading.
            // OpenBillingAsync signs in again, which does not undo it.
            await standIn.Api.PutJsonAsync("/settings", new { settings = new { UiShowProductImageBillingDesktop = "true" } });
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api));
            Ui.Field<TextBox>(form, "_txtItemSearch").Text = "Neem";
            Panel? tile = null;
            await Ui.Until(() => (tile = Ui.All<Panel>(form).FirstOrDefault(p => p.Tag is BillingCategoryCatalogHost.ProductTile t && t.ProductName == "Neem Soap")) != null, "the catalog card");
            Ui.AssertBodyAboveFooter(tile!);
        });
    }

    /// <summary>
    /// Covers several bills open at once in tabs: each tab keeps its own lines and customer. A held
    /// bill leaves its tab empty and, when recalled, comes back in a new tab.
    /// </summary>
    [Fact]
    public void BillsWaitInWorkspaceTabsAndAHeldBillIsRecalledIntoANewTab()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            var tabs = Ui.Field<TabControl>(form, "_tabsBills");
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Bala");
            await AddBySearchAsync(form, "RICE1");
            Ui.Field<Button>(form, "_btnNewBill").PerformClick();
            // The new bill is a second tab that starts empty, while the first tab still holds Rice
            // for Bala.
            Assert.Equal((2, ""), (tabs.TabCount, Names(form)));
            await AddBySearchAsync(form, "OIL1");
            // Going back to tab 0 must bring back both its lines and its customer, so each tab
            // keeps its own state.
            tabs.SelectedIndex = 0;
            Assert.Equal("Rice 1kg", Names(form));
            Assert.Contains("Bala", Ui.Field<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());
            tabs.SelectedIndex = 1;
            Assert.Equal("Oil 1L", Names(form));

            // Hold acts on the selected tab (tab 1, Oil); the wait needs both the POST to
            // /sales/holds and that tab's grid becoming empty.
            Ui.Field<Button>(form, "_btnBillHold").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Method == "POST" && r.Route == "/sales/holds") && Names(form) == "", "the hold");
            var hold = standIn.Body("POST", "/sales/holds");
            // The hold payload stores the lines with their product names, which is what a recall
            // later rebuilds the bill from.
            Assert.Equal("Oil 1L", hold["payload"]!["lines"]![0]!["productName"]!.GetValue<string>());

            // The recall dialog is answered by double-clicking the first row of its grid, i.e. the
            // hold just made.
            var recall = Ui.Expect("Recall hold bill", dlg =>
            {
                var grid = Ui.Find<DataGridView>(dlg);
                Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));
            });
            Ui.Field<Button>(form, "_btnRecall").PerformClick();
            // Recall does not overwrite the current tab; it adds a third tab, so the count is 3
            // and the selection moves to index 2.
            await Ui.Until(() => recall.Seen && tabs.TabCount == 3 && Names(form) == "Oil 1L", "the recalled bill in a new tab");
            Assert.Equal(2, tabs.SelectedIndex);
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// Saving is refused twice, first for a missing customer and then for a bill with no lines.
    /// Neither case sends an invoice to the server.
    /// </summary>
    [Fact]
    public void ABillWithoutACustomerOrWithoutLinesGetsTheScreensMessage()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            await AddBySearchAsync(form, "RICE1");
            // Index -1 clears the customer while the line stays, so only the customer check can
            // stop this save.
            Ui.Field<ComboBox>(form, "_cmbCustomer").SelectedIndex = -1;
            var noParty = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => noParty.Seen, "the party message");
            Assert.Equal("Select a valid customer.", noParty.Message);

            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Arun");
            // The only line is removed directly from the grid rows, leaving the customer valid, so
            // the second refusal comes from the empty-bill check.
            Ui.Field<DataGridView>(form, "_grid").Rows.Remove(Lines(form)[0]);
            await Task.Delay(800);
            var noLines = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => noLines.Seen, "the empty bill message");
            Assert.Equal("Add at least one product before saving.", noLines.Message);
            // Checked over all recorded requests, so neither refused save reached the invoices
            // route.
            Assert.DoesNotContain(standIn.Server.Requests, r => r.Route == "/sales/invoices");
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// Lines as name:qty:rate joined with commas, for comparing a whole bill in one assertion.
    /// </summary>
    private static string Rows(BillingFormErp form) =>
        string.Join(",", Lines(form).Select(r => $"{r.Cells["ProductName"].Value}:{r.Cells["Qty"].Value}:{r.Cells["UnitRate"].Value}"));

    /// <summary>Answers the reason prompt (ReasonPromptDialog) with the given text.</summary>
    private static Ui.Dialog ExpectReason(string title, string reason) => Ui.Expect(title, dlg =>
    {
        // The dialog is expected to hold one text box; Ui.Find is used to locate it.
        Ui.Find<TextBox>(dlg).Text = reason;
        Ui.Button(dlg, "OK").PerformClick();
    });

    /// <summary>
    /// Opening BillingFormErp with invoice id 1 loads it for editing. After changing a quantity, a
    /// save asks for a reason and posts a new invoice that names the one it replaces.
    /// </summary>
    [Fact]
    public void ASavedInvoiceOpensForEditAndIsSavedAgainWithTheReason()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, 1));
            // Two waits in one: the lines arrive and the payment is filled from the saved invoice,
            // 280 = 2 × 50 + 180.
            await Ui.Until(() => Lines(form).Count == 2 && Ui.Field<NumericUpDown>(form, "_numPaid").Value == 280, "the invoice lines and payment");
            Assert.Equal(("Billing (Edit INV-0001)", "Rice 1kg:2:50,Oil 1L:1:180", "280.00", "280.00"),
                (form.Text, Rows(form), Label(form, "_lblGrandTotal"), Ui.Field<NumericUpDown>(form, "_numPaid").Value.ToString("0.00")));
            Assert.Contains("Arun", Ui.Field<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());

            // Oil goes from 1 to 2: 100 + 2 × 180 = 460, which the grand-total label shows before
            // any save.
            Lines(form)[1].Cells["Qty"].Value = "2";
            Ui.Field<NumericUpDown>(form, "_numPaid").Value = 460;
            Assert.Equal("460.00", Label(form, "_lblGrandTotal"));
            var reason = ExpectReason("Reason to update bill", "One more oil");
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => reason.Seen && saved.Seen, "the reason and the save");
            var body = standIn.Body("POST", "/sales/invoices");
            // The edit is posted to the same create route with convertFromInvoiceId set, carrying
            // the reason typed into the prompt.
            Assert.Equal((1, "One more oil", 460m), (body["convertFromInvoiceId"]!.GetValue<int>(), body["updateReason"]!.GetValue<string>(), body["paid"]!.GetValue<decimal>()));
            Assert.Equal(new[] { "1:2:50", "2:2:180" }, body["items"]!.AsArray().Select(i => $"{i!["finishedProductId"]}:{i["qty"]}:{i["unitRate"]}"));
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// In partial-return mode the bill's lines open at zero quantity, and a return cannot exceed
    /// what was sold. The save confirms the credit, asks for a reason and posts a RETURN credit
    /// note.
    /// </summary>
    [Fact]
    public void APartialReturnCreditsTheReturnedQuantityOfTheBill()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, 1, isPartialReturn: true));
            await Ui.Until(() => Lines(form).Count == 2, "the returnable lines");
            Assert.Equal(("Partial return — bill INV-0001", "Save return"), (form.Text, Ui.Field<Button>(form, "_btnSave").Text));
            // Every returnable line starts at 0, so only what the user types is returned.
            Assert.Equal(new[] { "0", "0" }, Lines(form).Select(r => r.Cells["Qty"].Value?.ToString()));

            // Rice was sold at 2, so asking to return 5 is cut back to 2, as the next assertion
            // shows.
            Lines(form)[0].Cells["Qty"].Value = "5";
            Assert.Equal("2", Lines(form)[0].Cells["Qty"].Value?.ToString());
            // One Rice at 50 makes the 50.00 credit that the confirmation must show.
            Lines(form)[0].Cells["Qty"].Value = "1";
            // Answering Yes lets the save go on to the reason prompt, armed next.
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            var reason = ExpectReason("Partial return — enter reason", "Damaged pack");
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => confirm.Seen && reason.Seen, "the confirmation and the reason");
            Assert.Contains("Total credit: 50.00", confirm.Message);
            // The final message comes after the reason, so it is armed only after that wait; the
            // first message expectation was already used by the confirmation.
            var done = Ui.ExpectMessage();
            await Ui.Until(() => done.Seen, "the return message");
            Assert.Equal("Sales return saved for bill INV-0001.", done.Message);
            var body = standIn.Body("POST", "/sales/credit-notes/from-invoice");
            Assert.Equal((1, "RETURN", "Damaged pack"), (body["invoiceId"]!.GetValue<int>(), body["noteType"]!.GetValue<string>(), body["reason"]!.GetValue<string>()));
            Assert.Equal("11:1:50", $"{body["lines"]![0]!["invoiceLineId"]}:{body["lines"]![0]!["qty"]}:{body["lines"]![0]!["unitRate"]}");
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// Billing from sales order 1 loads the order's customer and its remaining quantity. The saved
    /// invoice points back to the order.
    /// </summary>
    [Fact]
    public void ASalesOrderBecomesABillForItsRemainingQuantity()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, orderMode: false, fromSalesOrderId: 1));
            // The title check makes the wait see the loaded order and not just a line count.
            await Ui.Until(() => Lines(form).Count == 1 && form.Text != "Billing", "the order line");
            Assert.Equal(("Billing (from order SO-0001)", "Rice 1kg:2:50"), (form.Text, Rows(form)));
            Assert.Contains("Bala", Ui.Field<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());
            Ui.Field<NumericUpDown>(form, "_numPaid").Value = 100;
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => saved.Seen, "the save");
            var body = standIn.Body("POST", "/sales/invoices");
            // convertSalesOrderId links the bill to the order; customer 2 is Bala and the qty is
            // the order's remaining 2.
            Assert.Equal((1, 2, 2m), (body["convertSalesOrderId"]!.GetValue<int>(), body["customerId"]!.GetValue<int>(), body["items"]![0]!["qty"]!.GetValue<decimal>()));
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// A B2B order turns into a bill with its remarks and the credit box already ticked. Saving
    /// asks about credit and posts the bill with sale source B2B.
    /// </summary>
    [Fact]
    public void AB2bOrderBecomesACreditBillMarkedAsB2b()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, orderMode: false, fromB2bOrderId: 1));
            await Ui.Until(() => Lines(form).Count == 1 && form.Text != "Billing", "the B2B order line");
            // The B2B order's own rate (170) and remark come over, not the product's Standard
            // price.
            Assert.Equal(("Billing (from B2B order B2B-0001)", "Oil 1L:4:170", "Deliver Monday"), (form.Text, Rows(form), Ui.Field<TextBox>(form, "_txtRemarks").Text));
            Assert.True(Ui.Field<CheckBox>(form, "_chkCredit").Checked);
            // The credit question appears while the save click is handled, so it is armed before
            // the click; the Saved message is armed afterwards.
            var credit = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => credit.Seen, "the credit question");
            var saved = Ui.ExpectMessage();
            await Ui.Until(() => saved.Seen, "the save");
            var body = standIn.Body("POST", "/sales/invoices");
            // isCredit true means the sale is recorded on credit; no paid amount is set in this
            // test.
            Assert.Equal((1, "B2B", true, 1), (body["convertB2bOrderId"]!.GetValue<int>(), body["saleSource"]!.GetValue<string>(), body["isCredit"]!.GetValue<bool>(), body["customerId"]!.GetValue<int>()));
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// Folder the cups-pdf queue writes its PDFs into; every print test reads its output from here.
    /// </summary>
    private const string PrinterOutput = "/var/spool/cups-pdf/out";

    /// <summary>
    /// A missing folder reads as no files, so the snapshot taken before a test does not throw on a
    /// machine that has printed nothing yet.
    /// </summary>
    private static List<string> PrintedFiles() => Directory.Exists(PrinterOutput) ? Directory.GetFiles(PrinterOutput).ToList() : new List<string>();

    /// <summary>
    /// Waits, with the screens still running, for the first PDF the CUPS queue writes after
    /// <paramref name="before"/> that holds <paramref name="marker"/> (the queue is shared, other
    /// jobs may land meanwhile), and answers its text.
    /// </summary>
    private static async Task<string> PrintedTextAsync(List<string> before, string marker)
    {
        // Starts from the files that existed before the test, and grows as each new PDF is read,
        // so no file is converted twice across polls.
        var seen = new HashSet<string>(before);
        var found = "";
        await Ui.Until(() =>
        {
            // A file counts only when it is non-empty and was last written more than 300 ms ago,
            // so a PDF still being written is not read half-finished.
            foreach (var pdf in Directory.GetFiles(PrinterOutput).Where(f => !seen.Contains(f) && new FileInfo(f).Length > 0 && File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMilliseconds(-300)))
            {
                seen.Add(pdf);
                // pdftotext with -layout writes the page text to standard output (the trailing
                // "-"), which is read to the end here.
                var text = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!.StandardOutput.ReadToEnd();
                // Other jobs can land in the shared queue, so a page is accepted only when its
                // text holds the marker, such as the invoice or note number.
                if (text.Contains(marker)) { found = text; return true; }
            }
            return false;
        }, "a printed page holding " + marker, 60000);
        return found;
    }

    /// <summary>Waits for a page that chromium printed to the CUPS queue after <paramref name="before"/>: cups-pdf names it after chromium's file.</summary>
    private static Task ChromiumPrintedAsync(List<string> before, string what, int timeoutMs) =>
        Ui.Until(() => Directory.GetFiles(PrinterOutput).Except(before).Any(f => f.Contains(".pdf__generated_files") && new FileInfo(f).Length > 0), what, timeoutMs);

    /// <summary>Answers the next print preview by printing it once it has drawn its pages, as the user does with its Print button.</summary>
    private static Ui.Dialog ExpectPreviewPrinted() => Ui.Expect(f => f is PrintPreviewDialog, f =>
    {
        // The 800 ms delay gives the preview time to draw its pages before printing; the handler
        // disposes the timer first, so it runs once.
        var timer = new System.Windows.Forms.Timer { Interval = 800 };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            if (!f.Visible)
                return; // closed meanwhile by a test that failed
            var document = ((PrintPreviewDialog)f).Document;
            // Mono's preview leaves its own preview controller on the document once it has drawn.
            document.PrintController = new StandardPrintController();
            // The document is printed directly to its printer, then the preview closes as if the
            // user had finished with it.
            document.Print();
            f.Close();
        };
        timer.Start();
    });

    /// <summary>
    /// Unlike Lines, this counts every row but the new row, whatever its content, for list screens
    /// that have no product name column.
    /// </summary>
    private static int BillRows(Form form) => Ui.Field<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// Opens the bill list with an optional callback that receives the invoice id a double-click
    /// asks to open. It returns once the InvoiceNumber column exists and the one seeded bill is
    /// listed.
    /// </summary>
    private static async Task<SalesInvoiceListForm> OpenBillListAsync(StandIn standIn, Action<int>? openBilling = null)
    {
        await standIn.SignInAsync("owner", "pw1");
        var form = new SalesInvoiceListForm(standIn.Api, openBilling: openBilling, openBillingPartialReturn: null);
        form.Show();
        await Ui.Until(() => Ui.Field<DataGridView>(form, "_grid").Columns.Contains("InvoiceNumber") && BillRows(form) == 1, "the bill list");
        return form;
    }

    /// <summary>
    /// Under de-DE the list and its totals use comma decimals. The totals must still add the listed
    /// amounts correctly, giving 280,00 for bill and paid.
    /// </summary>
    [Fact]
    public void TheBillListTotalsReadTheListedAmountsInTheUsersCulture()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await Ui.InCultureAsync("de-DE", async () =>
            {
                var form = await OpenBillListAsync(standIn);
                Assert.Equal(("₹ 280,00", "₹ 280,00"), (Ui.Field<Label>(form, "_lblTotBill").Text, Ui.Field<Label>(form, "_lblTotPaid").Text));
                var grid = Ui.Field<DataGridView>(form, "_grid");
                // Selecting the bill loads its lines into the second grid, where quantities are
                // also shown in the user's culture.
                grid.CurrentCell = grid.Rows[0].Cells["InvoiceNumber"];
                var lines = Ui.Field<DataGridView>(form, "_lines");
                await Ui.Until(() => DataRows(lines).Count == 2, "the bill's lines");
                Assert.Equal(new[] { "2,00", "1,00" }, DataRows(lines).Select(r => r.Cells["Qty"].Value?.ToString()));
            });
        });
    }

    /// <summary>
    /// Covers the bill list's three actions: a bill-number search sent as a query, a double-click
    /// that hands the id to the opening callback, and a delete that asks for a reason and a
    /// confirmation.
    /// </summary>
    [Fact]
    public void TheBillListSearchesOpensABillForEditAndDeletesItWithAReason()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var opened = 0;
            var form = await OpenBillListAsync(standIn, id => opened = id);
            var grid = Ui.Field<DataGridView>(form, "_grid");
            Assert.Equal("INV-0001", grid.Rows[0].Cells["InvoiceNumber"].Value?.ToString());
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "INV-0001";
            // The search click waits until the first load has finished, so it is not mixed up with
            // the load still running.
            await Ui.Until(() => !Ui.Field<bool>(form, "_reloadInFlight"), "the first load to finish");
            Ui.Button(form, "Load").PerformClick();
            // The search is checked on the recorded request, as a billNo query parameter.
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/sales/invoices" && r.Query.TryGetValue("billNo", out var b) && b == "INV-0001"), "the bill number search");

            grid.CurrentCell = grid.Rows[0].Cells["PartyName"];
            // The double-click is raised on the PartyName column, so any cell of the row opens the
            // bill and not only the number.
            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(grid.Columns["PartyName"].Index, 0));
            Assert.Equal(1, opened);

            // Both prompts are armed before the delete click; the reason is asked first and then
            // the Yes confirmation.
            var reason = ExpectReason("Delete bill — enter reason", "Entered twice");
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Field<Button>(form, "_btnDelete").PerformClick();
            await Ui.Until(() => BillRows(form) == 0, "the list without the deleted bill");
            Assert.True(reason.Seen && confirm.Seen);
            // The delete reason travels in the DELETE request's JSON body, and the route carries
            // the bill id.
            Assert.Equal("Entered twice", JsonNode.Parse(standIn.Server.Requests.Last(r => r.Method == "DELETE").Body)!["reason"]!.GetValue<string>());
            Assert.Equal("/sales/invoices/1", standIn.Server.Requests.Last(r => r.Method == "DELETE").Route);
        });
    }

    /// <summary>
    /// Printing the selected bill from the list sends the classic invoice to the PDF printer; the
    /// text read back must name the party and both lines.
    /// </summary>
    [Fact]
    public void TheBillListPrintsTheClassicInvoiceToThePrinter()
    {
        using var standIn = new StandIn(Seed);
        // Snapshot taken outside Ui.Run, before any form exists, so every PDF from this test
        // counts as new.
        var before = PrintedFiles();
        var text = "";
        Ui.Run(async () =>
        {
            var form = await OpenBillListAsync(standIn);
            var grid = Ui.Field<DataGridView>(form, "_grid");
            grid.CurrentCell = grid.Rows[0].Cells["InvoiceNumber"];
            var print = Ui.Field<Button>(form, "_btnPrint");
            await Ui.Until(() => print.Enabled && print.Visible, "the print button for the selected bill");
            print.PerformClick();
            text = await PrintedTextAsync(before, "INV-0001");
        });
        // Mono's print surface is drawn 100/72 larger than the page, so only the left part of the
        // page is read back.
        Assert.Contains("Bill to: Arun Stores", text);
        Assert.Contains("Rice 1kg", text);
        Assert.Contains("Oil 1L", text);
    }

    /// <summary>
    /// Signs in to the program's seed, keeps the given settings (signing in again for a bootstrap
    /// that holds them) and opens BILLING from MainForm's menu item.
    /// </summary>
    private static async Task<BillingFormErp> OpenBillingFromMenuAsync(StandIn standIn, object? settings = null)
    {
        // Settings are stored only when given, after signing in with the program seed's password;
        // the menu sign-in that follows then loads them.
        if (settings != null)
        {
            await standIn.SignInAsync("owner", "owner123");
            await standIn.Api.PutJsonAsync("/settings", new { settings });
        }
        // MainFormScreensTests opens the main window signed in as owner and clicks its BILLING
        // item; the cast fails if that item opens some other form.
        var form = (BillingFormErp)MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "owner123"), "BILLING");
        // At least three products here, because the program seed may list more than the billing
        // seed's three.
        await Ui.Until(() => Ui.Field<ComboBox>(form, "_cmbCustomer").Items.Count == 2 && Ui.Field<System.Collections.IList>(form, "_productAll").Count >= 3, "the parties and products");
        return form;
    }

    /// <summary>
    /// With Save + Print on and the PDF printer as default, one save both stores the bill and
    /// prints it. The print carries the new number (INV-0002, after the seeded INV-0001), the party
    /// and the line.
    /// </summary>
    [Fact]
    public void ABillSavedWithSaveAndPrintIsPrintedWithItsNewNumberPartyAndLines()
    {
        using var standIn = new StandIn("seeds/program.json");
        var before = PrintedFiles();
        var text = "";
        Ui.Run(async () =>
        {
            var form = await OpenBillingFromMenuAsync(standIn, new { BillingSaveAction = "Save + Print", BillingDefaultPrinter = "PDF" });
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Bala");
            await AddBySearchAsync(form, "FP001");
            // Paid is read from the grand-total label, so the bill is fully paid whatever the
            // product's price and tax.
            Ui.Field<NumericUpDown>(form, "_numPaid").Value = decimal.Parse(Label(form, "_lblGrandTotal"));
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            // The Saved message is checked after the print, since the print is waited for first.
            text = await PrintedTextAsync(before, "INV-0002");
            Assert.Equal("Saved.", saved.Message);
        });
        Assert.Contains("Bill to: Bala Mart", text);
        Assert.Contains("Murukku 200g", text);
    }

    /// <summary>
    /// With a bill design chosen for customers, Save + Print goes through the design page, which
    /// chromium prints. The design's input data is checked on the preview request.
    /// </summary>
    [Fact]
    public void ABillSavedWithSaveAndPrintAndABillDesignIsPrintedThroughTheDesignsPage()
    {
        using var standIn = new StandIn("seeds/program.json");
        var before = PrintedFiles();
        Ui.Run(async () =>
        {
            var form = await OpenBillingFromMenuAsync(standIn, new { BillingSaveAction = "Save + Print", BillingDefaultPrinter = "PDF", InvoiceTemplateIdCustomer = "1" });
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Bala");
            await AddBySearchAsync(form, "FP001");
            Ui.Field<NumericUpDown>(form, "_numPaid").Value = decimal.Parse(Label(form, "_lblGrandTotal"));
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            // chromium's page comes back through the PDF queue without extractable text, so the job
            // is recognised by its title (the file chromium printed) and the page by what it was made of.
            await ChromiumPrintedAsync(before, "the printed design", 90000);
            // The page itself has no readable text, so the bill's number, party and item are
            // checked in the data posted for the design preview.
            var data = standIn.Body("POST", "/invoice-templates/preview")["data"]!;
            Assert.Equal(("Saved.", "INV-0002", "Bala Mart", "Murukku 200g"), (saved.Message, data["invoiceNo"]!.GetValue<string>(),
                data["customer"]!["name"]!.GetValue<string>(), data["items"]![0]!["description"]!.GetValue<string>()));
        }, 180);
    }

    /// <summary>
    /// A hold keeps more than the lines: exclusive GST, UPI payment and the 10 discount must all
    /// come back on recall, with the same grand total.
    /// </summary>
    [Fact]
    public void AHeldExclusiveGstUpiBillWithADiscountIsRecalledWithItsSettingsAndTotal()
    {
        using var standIn = new StandIn("seeds/program.json");
        Ui.Run(async () =>
        {
            var form = await OpenBillingFromMenuAsync(standIn);
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Arun");
            await AddBySearchAsync(form, "FP001");
            await SettleAsync(form);
            Lines(form)[0].Cells["Qty"].Value = "4";
            Ui.Field<RadioButton>(form, "_rbGstExclusive").Checked = true;
            // SelectParty simply picks the first item containing the text, so it also selects UPI
            // in the payment combo.
            SelectParty(Ui.Field<ComboBox>(form, "_cmbPay"), "UPI");
            Ui.Field<NumericUpDown>(form, "_numDiscount").Value = 10;
            // The grand total is read before the hold, so the recalled bill is compared with what
            // the user saw.
            var held = Label(form, "_lblGrandTotal");
            Ui.Field<Button>(form, "_btnBillHold").PerformClick();
            await Ui.Until(() => standIn.Sent("POST", "/sales/holds") && Names(form) == "", "the hold");

            var recall = Ui.Expect("Recall hold bill", dlg => Ui.Invoke(Ui.Find<DataGridView>(dlg), "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0)));
            Ui.Field<Button>(form, "_btnRecall").PerformClick();
            // Only one tab was open, and recall adds a new one; Names reads the selected tab,
            // which must hold the recalled line.
            await Ui.Until(() => recall.Seen && Names(form) == "Murukku 200g", "the recalled bill");
            await SettleAsync(form);
            Assert.Equal((true, "UPI", 10m, held), (Ui.Field<RadioButton>(form, "_rbGstExclusive").Checked, Ui.Field<ComboBox>(form, "_cmbPay").SelectedItem!.ToString(),
                Ui.Field<NumericUpDown>(form, "_numDiscount").Value, Label(form, "_lblGrandTotal")));
        });
    }

    /// <summary>
    /// An HTML invoice template shown in InvoiceHtmlPreviewForm is printed to the PDF printer with
    /// the A5 size, and the test passes once chromium's page lands in the queue.
    /// </summary>
    [Fact]
    public void ARenderedInvoiceTemplatePrintsThroughWebView2()
    {
        using var standIn = new StandIn(Seed);
        var before = PrintedFiles();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var html = "<html><head><style>@page{size:148mm;margin:5mm 5mm 5mm 5mm}</style></head><body><div class='wrap'><h2>Test Traders</h2><p>Invoice INV-0001 for Arun Stores</p><p>Grand total 280.00</p></div></body></html>";
            var preview = new InvoiceHtmlPreviewForm("Invoice Preview #1", html, "PDF", "A5");
            preview.Show();
            // The half-second wait lets the preview load its HTML before the Print button is
            // pressed.
            await Task.Delay(500);
            Ui.Button(preview, "Print").PerformClick();
            // The page comes back from chromium through the PDF queue; its text is not
            // extractable, so the job is recognised by its title (the file chromium printed).
            await ChromiumPrintedAsync(before, "the printed template", 60000);
        });
    }

    /// <summary>
    /// Rows of any grid other than its new row; used for list screens whose rows have no product
    /// name.
    /// </summary>
    private static List<DataGridViewRow> DataRows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();

    /// <summary>
    /// In order mode the billing screen saves a sales order instead of a bill: collected amount in
    /// place of paid, posted to the orders route.
    /// </summary>
    [Fact]
    public void ASalesOrderIsSavedFromTheSameScreenInOrderMode()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, orderMode: true));
            Assert.Equal("Sales Order", form.Text);
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Bala");
            await AddBySearchAsync(form, "RICE1");
            Ui.Field<NumericUpDown>(form, "_numCollected").Value = 20;
            var saved = Ui.ExpectMessage();
            Ui.Field<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => saved.Seen, "the order save");
            var body = standIn.Body("POST", "/sales/orders");
            // The order is posted with both the customer id and party name, the amount collected
            // up front and one unit of Rice.
            Assert.Equal((2, "Bala Mart", 20m, 1m), (body["customerId"]!.GetValue<int>(), body["partyName"]!.GetValue<string>(), body["collectedAmount"]!.GetValue<decimal>(), body["lines"]![0]!["qty"]!.GetValue<decimal>()));
            await SettleAsync(form);
        });
    }

    /// <summary>
    /// The order book lists pending orders. From one order it opens billing or editing, prints a
    /// preview and cancels with a reason and a confirmation.
    /// </summary>
    [Fact]
    public void TheOrderBookOpensAnOrderToBillOrEditPrintsItAndCancelsItWithAReason()
    {
        using var standIn = new StandIn(Seed);
        var before = PrintedFiles();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var opened = new List<(int, bool)>();
            var form = new SalesOrderListForm(standIn.Api, openOrder: (id, orderMode) => opened.Add((id, orderMode)));
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "_grid");
            await Ui.Until(() => grid.Columns.Contains("SalesOrderNumber") && DataRows(grid).Count == 1, "the order book");
            Assert.Equal("SO-0001", grid.Rows[0].Cells["SalesOrderNumber"].Value?.ToString());
            // The list asks only for Pending orders, as the recorded query shows.
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/sales/orders" && r.Query.TryGetValue("status", out var st) && st == "Pending");
            grid.CurrentCell = grid.Rows[0].Cells["SalesOrderNumber"];
            // Convert and the other actions are enabled only once an open order is selected, so
            // the clicks wait for that.
            await Ui.Until(() => Ui.Field<Button>(form, "_btnConvert").Enabled, "the actions for the open order");
            Ui.Field<Button>(form, "_btnConvert").PerformClick();
            Ui.Field<Button>(form, "_btnEdit").PerformClick();
            // Each pair is (order id, order mode): convert opens the order for billing (false),
            // edit opens it in order mode (true).
            Assert.Equal(new[] { (1, false), (1, true) }, opened);

            // The preview is printed by ExpectPreviewPrinted, so the order's page reaches the PDF
            // queue and its text can be checked.
            var preview = ExpectPreviewPrinted();
            Ui.Field<Button>(form, "_btnPrint").PerformClick();
            await Ui.Until(() => preview.Seen, "the order preview");
            Assert.Contains("Bill to: Bala Mart", await PrintedTextAsync(before, "SO-0001"));

            var reason = ExpectReason("Reason to cancel sales order", "Customer called off");
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Field<Button>(form, "_btnCancel").PerformClick();
            // Any DELETE at all ends the wait; the route and reason are checked afterwards on the
            // last one.
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Method == "DELETE"), "the cancel");
            Assert.True(reason.Seen && confirm.Seen);
            var delete = standIn.Server.Requests.Last(r => r.Method == "DELETE");
            Assert.Equal(("/sales/orders/1", "Customer called off"), (delete.Route, JsonNode.Parse(delete.Body)!["reason"]!.GetValue<string>()));
        });
    }

    /// <summary>
    /// A credit note looks up a bill by number without caring about case, lists its lines and
    /// returns the ticked quantities as a RETURN note with a reason.
    /// </summary>
    [Fact]
    public void ACreditNoteReturnsTheTickedQuantityOfABillFoundByItsNumber()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new CreditNoteForm(standIn.Api);
            form.Show();
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "inv-0001";
            Ui.Button(form, "Load bill lines").PerformClick();
            var grid = Ui.Field<DataGridView>(form, "_lines");
            await Ui.Until(() => grid.DataSource is System.Data.DataTable { Rows.Count: 2 }, "the bill lines");
            // The lowercase number typed is replaced with the bill's own INV-0001, and the party
            // is shown.
            Assert.Equal(("INV-0001", "Party: Arun Stores"), (Ui.Field<TextBox>(form, "_txtBillNo").Text, Ui.Field<Label>(form, "_lblParty").Text));
            var table = (System.Data.DataTable)grid.DataSource;
            // After sorting, Oil 1L comes above Rice 1kg, so the grid's first row and the table's
            // first row need not be the same line; the posted body then holds both lines, 11 and
            // 12, one unit each.
            grid.Sort(grid.Columns["Description"], System.ComponentModel.ListSortDirection.Ascending);
            grid.Rows[0].Cells["Include"].Value = true;
            table.Rows[0]["Include"] = true;
            table.Rows[0]["ReturnQty"] = 1m;
            Ui.Field<TextBox>(form, "_txtReason").Text = "Damaged pack";
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Save credit note").PerformClick();
            await Ui.Until(() => done.Seen, "the credit note message");
            Assert.StartsWith("Credit note saved:", done.Message);
            // The saved message lists each returned line with quantity and rate to two decimals.
            Assert.Contains("Rice 1kg: return 1.00 @ 50.00", done.Message);
            var body = standIn.Body("POST", "/sales/credit-notes/from-invoice");
            Assert.Equal((1, "RETURN", "Damaged pack", "11:1:50"), (body["invoiceId"]!.GetValue<int>(), body["noteType"]!.GetValue<string>(), body["reason"]!.GetValue<string>(),
                $"{body["lines"]![0]!["invoiceLineId"]}:{body["lines"]![0]!["qty"]}:{body["lines"]![0]!["unitRate"]}"));
            Assert.Equal("12:1:180", $"{body["lines"]![1]!["invoiceLineId"]}:{body["lines"]![1]!["qty"]}:{body["lines"]![1]!["unitRate"]}");
        });
    }

    /// <summary>
    /// A debit note loaded by a plain invoice id adds billed quantity to a line, and it is refused
    /// until a reason is given.
    /// </summary>
    [Fact]
    public void ADebitNoteAddsQuantityToABillLine()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new DebitNoteForm(standIn.Api);
            form.Show();
            // "1" is the invoice id, not a bill number; the lines still load.
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "1";
            var reasonMissing = Ui.ExpectMessage();
            Ui.Button(form, "Load bill lines").PerformClick();
            var grid = Ui.Field<DataGridView>(form, "_lines");
            await Ui.Until(() => grid.DataSource is System.Data.DataTable { Rows.Count: 2 }, "the bill lines");
            // The first save has no reason, so it is refused before any quantity matters.
            Ui.Button(form, "Save debit note").PerformClick();
            await Ui.Until(() => reasonMissing.Seen, "the reason message");
            Assert.Equal("Reason required.", reasonMissing.Message);
            ((System.Data.DataTable)grid.DataSource).Rows[1]["AdditionalQty"] = 2m;
            Ui.Field<TextBox>(form, "_txtReason").Text = "Short billed";
            var done = Ui.ExpectMessage();
            Ui.Button(form, "Save debit note").PerformClick();
            await Ui.Until(() => done.Seen, "the debit note message");
            Assert.Equal("Debit note saved.", done.Message);
            var line = standIn.Body("POST", "/sales/debit-notes")["lines"]![0]!;
            // Fields are originalInvoiceLineId:qty:unitRate:finishedProductId; the Oil line (12,
            // product 2) gets 2 more units at its billed rate of 180.
            Assert.Equal("12:2:180:2", $"{line["originalInvoiceLineId"]}:{line["qty"]}:{line["unitRate"]}:{line["finishedProductId"]}");
        });
    }

    /// <summary>
    /// Cancelling an invoice needs it loaded first. It then asks to confirm and posts a full CANCEL
    /// credit note with the reason.
    /// </summary>
    [Fact]
    public void AnInvoiceIsCancelledWithAFullCreditNote()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new CancelInvoiceForm(standIn.Api);
            form.Show();
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "INV-0001";
            Ui.Button(form, "Load bill").PerformClick();
            await Ui.Until(() => Ui.Field<Label>(form, "_lblInfo").Text.StartsWith("Bill #INV-0001"), "the bill");
            Assert.Contains("Total 280", Ui.Field<Label>(form, "_lblInfo").Text);
            Ui.Field<TextBox>(form, "_txtReason").Text = "Wrong party";
            // Changing the number after loading drops the loaded bill, so the cancel below is
            // refused with the load-first message.
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "INV-0002";
            var notLoaded = Ui.ExpectMessage();
            Ui.Button(form, "Cancel invoice").PerformClick();
            await Ui.Until(() => notLoaded.Seen, "the load-first message");
            Assert.Equal("Load a bill first.", notLoaded.Message);
            Ui.Field<TextBox>(form, "_txtBillNo").Text = "INV-0001";
            // The label is cleared so the next wait sees the freshly loaded text and not the old
            // one.
            Ui.Field<Label>(form, "_lblInfo").Text = "";
            Ui.Button(form, "Load bill").PerformClick();
            await Ui.Until(() => Ui.Field<Label>(form, "_lblInfo").Text.StartsWith("Bill #INV-0001"), "the bill again");
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            Ui.Button(form, "Cancel invoice").PerformClick();
            await Ui.Until(() => confirm.Seen, "the confirmation");
            // The result message comes after the confirmation is answered, so it is armed only
            // once that has been seen.
            var done = Ui.ExpectMessage();
            await Ui.Until(() => done.Seen, "the cancel message");
            Assert.StartsWith("Invoice cancelled. Credit note:", done.Message);
            var body = standIn.Body("POST", "/sales/credit-notes/from-invoice");
            Assert.Equal((1, "CANCEL", "Wrong party"), (body["invoiceId"]!.GetValue<int>(), body["noteType"]!.GetValue<string>(), body["reason"]!.GetValue<string>()));
        });
    }

    /// <summary>
    /// Runs once for credit notes and once for debit notes. Each list shows one seeded note, whose
    /// lines load on selection and whose printed preview must name its product.
    /// </summary>
    [Theory]
    [InlineData(true, "CN-0001", "Rice 1kg")]
    [InlineData(false, "DN-0001", "Oil 1L")]
    public void TheNoteReportListsTheNotesAndPrintsTheSelectedOne(bool creditNotes, string number, string product)
    {
        using var standIn = new StandIn(Seed);
        var before = PrintedFiles();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new SalesNoteReportForm(standIn.Api, creditNotes);
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "_grid");
            // The two reports name their number column differently, so the column is picked by the
            // case.
            var numberColumn = creditNotes ? "CreditNoteNumber" : "DebitNoteNumber";
            await Ui.Until(() => grid.Columns.Contains(numberColumn) && DataRows(grid).Count == 1, "the notes");
            Assert.Equal(number, grid.Rows[0].Cells[numberColumn].Value?.ToString());
            grid.CurrentCell = grid.Rows[0].Cells[numberColumn];
            var lines = Ui.Field<DataGridView>(form, "_lines");
            await Ui.Until(() => DataRows(lines).Count == 1, "the note lines");
            var print = Ui.Field<Button>(form, "_btnPrint");
            await Ui.Until(() => print.Enabled && print.Visible, "the print button for the selected note");
            // Armed before the click that opens the preview; it then prints the page to the queue.
            var preview = ExpectPreviewPrinted();
            print.PerformClick();
            await Ui.Until(() => preview.Seen, "the note preview");
            Assert.Contains(product, await PrintedTextAsync(before, number));
        });
    }

    /// <summary>
    /// The invoice summary loads a from–to range, shows sale types with every row visible, and
    /// lists the parties of the selected type. Under de-DE it must still total the listed amounts.
    /// </summary>
    [Fact]
    public void TheInvoiceSummaryShowsSaleTypesAndThePartiesOfTheChosenOne()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "pw1"), "INVOICE_SUMMARY");
            var grids = Ui.All<DataGridView>(form).ToList();
            await Ui.Until(() => grids.All(g => DataRows(g).Count > 0), "the summary grids");
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/sales/invoice-summary" && r.Query.ContainsKey("from") && r.Query.ContainsKey("to"));
            // The type grid is the one with SaleType but no PartyName, because the party grid may
            // also have a SaleType column.
            var (typeGrid, partyGrid) = (grids.First(g => g.Columns.Contains("SaleType") && !g.Columns.Contains("PartyName")), grids.First(g => g.Columns.Contains("PartyName")));
            // The "Total" row is left out and names are sorted, so the comparison ignores the
            // grid's order.
            string[] Parties() => DataRows(partyGrid).Select(r => r.Cells["PartyName"].Value?.ToString() ?? "").Where(n => n != "Total").OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Arun Stores", "Bala Mart" }, Parties());
            // DisplayedRowCount(false) counts only fully visible rows, so all sale types must fit
            // without scrolling.
            Assert.Equal(typeGrid.Rows.Count, typeGrid.DisplayedRowCount(false));
            // Row 1 is the Dealer type; selecting it narrows the parties to the one dealer.
            typeGrid.CurrentCell = typeGrid.Rows[1].Cells["SaleType"];
            Assert.Equal("Dealer", typeGrid.CurrentRow!.Cells["SaleType"].Value);
            Assert.Equal(new[] { "Kumar Distributors" }, Parties());

            // Under a comma-decimal culture the totals read the listed amounts with it.
            await Ui.InCultureAsync("de-DE", async () =>
            {
                // The request count is taken first, so the wait can see that Load sent a new
                // request and not just the first load.
                var requests = standIn.Server.Requests.Count;
                Ui.Button(form, "Load").PerformClick();
                await Ui.Until(() => standIn.Server.Requests.Count > requests && grids.All(g => DataRows(g).Count > 0), "the reloaded summary");
                Assert.Equal("Bill amount: ₹ 280,00", Ui.Field<Label>(form, "lblSaleTotBill").Text);
            });
        });
    }

    /// <summary>
    /// Recording a payment against a customer credit opens a dialog limited to the outstanding
    /// amount, and the part paid is sent as a PUT with its reason.
    /// </summary>
    [Fact]
    public void CreditManagementRecordsAPaymentAgainstACustomersCredit()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // Under a comma-decimal culture the listed credit, "120,00", is still 120.
            await Ui.InCultureAsync("de-DE", async () =>
            {
                await standIn.SignInAsync("owner", "pw1");
                var form = new CreditManagementForm(standIn.Api);
                form.Show();
                DataGridView? grid = null;
                // The grid is found by its CreditEntryId column and one data row; the assignment
                // inside the condition keeps it.
                await Ui.Until(() => (grid = Ui.All<DataGridView>(form).FirstOrDefault(g => g.Columns.Contains("CreditEntryId") && DataRows(g).Count == 1)) != null, "the customer credit");
                // The first visible cell is selected, since some columns may be hidden and a
                // hidden cell cannot be current.
                grid!.CurrentCell = grid.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                var dialog = Ui.Expect("Record payment — customer", dlg =>
                {
                    var amount = Ui.Find<NumericUpDown>(dlg);
                    // Both the starting value and the maximum equal the 120 outstanding, so no
                    // more than the credit can be collected.
                    Assert.Equal((120m, 120m), (amount.Value, amount.Maximum));
                    amount.Value = 70;
                    // The reason box is the multiline text box, which tells it apart from other
                    // text boxes in the dialog.
                    Ui.Find<TextBox>(dlg, t => t.Multiline).Text = "Part payment";
                    Ui.Button(dlg, "OK").PerformClick();
                });
                var saved = Ui.ExpectMessage();
                Ui.All<Button>(form).First(b => b.Text == "Edit").PerformClick();
                await Ui.Until(() => dialog.Seen && saved.Seen, "the payment");
                var put = standIn.Server.Requests.Last(r => r.Method == "PUT");
                Assert.Equal("/finance/customer-credits/1", put.Route);
                var body = JsonNode.Parse(put.Body)!;
                Assert.Equal((70m, "Part payment"), (body["collectAmount"]!.GetValue<decimal>(), body["reason"]!.GetValue<string>()));
            });
        });
    }

    /// <summary>
    /// The Payment In list shows payments, sends a search as a query parameter, and hands the
    /// record button's click to the callback passed in.
    /// </summary>
    [Fact]
    public void PaymentInListsPaymentsAndOpensTheRecordScreen()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var adds = 0;
            var form = new PaymentInListForm(standIn.Api, openAdd: () => adds++);
            form.Show();
            var grid = Ui.Find<DataGridView>(form);
            await Ui.Until(() => grid.Columns.Contains("PaymentNumber") && DataRows(grid).Count == 1, "the payments");
            Assert.Equal("PI-0001", grid.Rows[0].Cells["PaymentNumber"].Value?.ToString());
            Ui.Field<TextBox>(form, "_txtSearch").Text = "Kumar";
            Ui.Button(form, "Load").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/sales/payment-ins" && r.Query.TryGetValue("search", out var q) && q == "Kumar"), "the search");
            Ui.Button(form, "Record Payment In").PerformClick();
            Assert.Equal(1, adds);
        });
    }

    /// <summary>
    /// A dealer payment is spread over the outstanding bills, oldest first, after the discount is
    /// taken off the amount received.
    /// </summary>
    [Fact]
    public void APaymentInIsRecordedAgainstTheDealersOldestBillsFirst()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new RecordPaymentInForm(standIn.Api);
            form.Show();
            var party = Ui.Field<ComboBox>(form, "_cmbParty");
            await Ui.Until(() => party.Items.Cast<object>().Any(i => i.ToString()!.Contains("Kumar")), "the dealers");
            SelectParty(party, "Kumar");
            var grid = Ui.Field<DataGridView>(form, "_grid");
            await Ui.Until(() => DataRows(grid).Count == 2, "the outstanding bills");
            Ui.Field<NumericUpDown>(form, "_numReceived").Value = 1000;
            Ui.Field<NumericUpDown>(form, "_numDiscount").Value = 100;
            // The rows are read by reflection because their type is used only through its
            // InvoiceNumber and AllocatedAmount properties; they are sorted so the order does not
            // matter.
            var rows = Ui.Field<System.Collections.IEnumerable>(form, "_billRows").Cast<object>()
                .Select(r => (string)r.GetType().GetProperty("InvoiceNumber")!.GetValue(r)! + ":" + r.GetType().GetProperty("AllocatedAmount")!.GetValue(r)).OrderBy(x => x);
            // 900 net: the older bill (INV-0021, 500) is settled first, the rest goes to INV-0022.
            Assert.Equal(new[] { "INV-0021:500", "INV-0022:400" }, rows);
            var saved = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => saved.Seen, "the payment save");
            var body = standIn.Body("POST", "/sales/payment-ins");
            // Both received amount and discount are posted as typed; the server gets the gross
            // 1000 and not the 900 net.
            Assert.Equal((1, 1000m, 100m), (body["partyId"]!.GetValue<int>(), body["amountReceived"]!.GetValue<decimal>(), body["discount"]!.GetValue<decimal>()));
        });
    }

    /// <summary>
    /// The settled-bills list selects a bill and opens its print preview. The preview is closed at
    /// once and its document's name is checked.
    /// </summary>
    [Fact]
    public void PaymentInBillsListTheSettledInvoicesAndPreviewOne()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PaymentInInvoicesForm(standIn.Api);
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "_grid");
            await Ui.Until(() => grid.Columns.Contains("PartyName") && DataRows(grid).Count == 1, "the settled bills");
            Assert.Equal("Kumar Distributors", grid.Rows[0].Cells["PartyName"].Value?.ToString());
            grid.CurrentCell = grid.Rows[0].Cells["PartyName"];
            PrintDocument? document = null;
            var previewButton = Ui.Field<Button>(form, "_btnPreview");
            await Ui.Until(() => previewButton.Enabled && previewButton.Visible, "the preview button for the selected bill");
            // Unlike ExpectPreviewPrinted, this only keeps the document and closes the preview, so
            // nothing is printed.
            var preview = Ui.Expect(f => f is PrintPreviewDialog, f => { document = ((PrintPreviewDialog)f).Document; f.Close(); });
            previewButton.PerformClick();
            await Ui.Until(() => preview.Seen, "the invoice preview");
            Assert.Equal("Invoice INV-0001", document!.DocumentName);
        });
    }

    // ---- Rules the jobs rest on ----

    [Fact]
    public void GstIsSplitAndRoundedWithoutDrift()
    {
        // 118 inclusive at 18%: 118 / 1.18 = 100 taxable and 9 + 9 tax. The values are rounded to
        // four places because the division need not come out exact.
        var inclusive = GstCalculationHelper.CalculateLine(118m, 9m, 9m, 18m, GstCalculationMode.Inclusive, true);
        Assert.Equal((100m, 9m, 9m, 118m), (decimal.Round(inclusive.Taxable, 4), decimal.Round(inclusive.Cgst, 4), decimal.Round(inclusive.Sgst, 4), inclusive.LineTotal));
        var exclusive = GstCalculationHelper.CalculateLine(100m, 9m, 9m, 18m, GstCalculationMode.Exclusive, true);
        Assert.Equal((100m, 9m, 9m, 118m), (exclusive.Taxable, exclusive.Cgst, exclusive.Sgst, exclusive.LineTotal));
        // With useIgstAmounts the whole 18% goes to IGST: 180 on 1000, and CGST is zero.
        var interstate = GstCalculationHelper.CalculateLine(1000m, 9m, 9m, 18m, GstCalculationMode.Exclusive, true, useIgstAmounts: true);
        Assert.Equal((0m, 180m, 1180m), (interstate.Cgst, interstate.Igst, interstate.LineTotal));
        // WithoutGst keeps the amount as it is and charges no tax of any kind.
        var untaxed = GstCalculationHelper.CalculateLine(100m, 9m, 9m, 18m, GstCalculationMode.WithoutGst, true);
        Assert.Equal((100m, 0m, 100m), (untaxed.Taxable, untaxed.Cgst + untaxed.Sgst + untaxed.Igst, untaxed.LineTotal));
        // The last argument off means no tax even in Exclusive mode, so 100 stays 100.
        var gstOff = GstCalculationHelper.CalculateLine(100m, 9m, 9m, 18m, GstCalculationMode.Exclusive, false);
        Assert.Equal(100m, gstOff.LineTotal);
        // 100 inclusive of 5%: 95.2381 taxable and 4.7619 GST split 2.3810 / 2.3809, adding back to 100.
        var net = GstCalculationHelper.CalculateFromInclusiveNet(100m, 2.5m, 2.5m, true);
        // Equal rates split 4.7619 unevenly because each half is rounded to four places; the check
        // below shows the parts still add up to 100 exactly.
        Assert.Equal((95.2381m, 2.3810m, 2.3809m), (net.Taxable, net.Cgst, net.Sgst));
        Assert.Equal(100m, net.Taxable + net.Cgst + net.Sgst);
        // Parse accepts the label with a space and any case; ToApiValue gives the single word the
        // API uses.
        Assert.Equal((GstCalculationMode.WithoutGst, "WithoutGst"), (GstCalculationHelper.Parse("Without GST"), GstCalculationHelper.ToApiValue(GstCalculationHelper.Parse("withoutgst"))));
        Assert.Equal(GstCalculationMode.Inclusive, GstCalculationHelper.Parse(null));
    }

    /// <summary>
    /// With round-off on, the grand total goes to the nearest whole amount and the difference is
    /// shown. The count label gives distinct products over total quantity.
    /// </summary>
    [Fact]
    public void TheScreenRoundsTheGrandTotalAndCountsDistinctProducts()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            await standIn.Api.PutJsonAsync("/settings", new { settings = new { BillingRoundOffGrandTotal = "true" } });
            // Both products are then added at 50.5, so a fractional total arises.
            await SetPriceAsync(standIn, 50.5m);
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api));
            SelectParty(Ui.Field<ComboBox>(form, "_cmbCustomer"), "Arun");
            await AddBySearchAsync(form, "RICE1");
            await AddBySearchAsync(form, "OIL1");
            await SettleAsync(form);
            Lines(form)[0].Cells["Qty"].Value = "2";
            Lines(form)[1].Cells["Qty"].Value = "2.5";
            // Two Rice (101.00) and 2.5 Oil (126.25): 227.25 rounds to 227 with -0.25.
            Assert.Equal(("227.25", "227.00", "-0.25"), (Label(form, "_lblTotal"), Label(form, "_lblGrandTotal"), Label(form, "_lblRoundOff")));
            // Two distinct products, 2 + 2.5 = 4.5 units in all.
            Assert.Equal("2/4.5", Label(form, "_lblProductCountSummary"));
        });
    }

    [Fact]
    public void ProductCountsTakeDistinctProductsAndCombosAndSkipEmptyLines()
    {
        // Each tuple is (product id, finished product id, qty); a negative product id is a combo,
        // as the comment below reads them. The quantities that count add to 2 + 1 + 1 + 2 + 1.25 =
        // 7.25.
        var (count, qty) = BillProductCountHelper.Compute(new[] { (0, 1, 2m), (0, 1, 1m), (5, 0, 1m), (-3, 0, 2m), (0, 0, 4m), (0, 2, 0m), (0, 5, 1.25m) });
        // Finished 1 (twice), product 5, combo 3 and finished 5 are four; the line with no product
        // and the zero quantity line count for nothing.
        Assert.Equal((4, 7.25m), (count, qty));
        Assert.Equal("Product count/total: 4/7.25", BillProductCountHelper.FormatDisplay(count, qty));
        // Whole quantities drop their decimals, and others are rounded to four places: 1.23456
        // shows as 1.2346.
        Assert.Equal(("3", "1.2346"), (BillProductCountHelper.FormatQty(3.000m), BillProductCountHelper.FormatQty(1.23456m)));
    }

    /// <summary>
    /// A bill is looked up by number in any case or by plain invoice id. A number matching several
    /// bills is refused, and blank input is refused.
    /// </summary>
    [Fact]
    public void ABillIsFoundByIdOrExactNumberAndAnUnclearNumberIsRefused()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            // A second invoice is added, so "INV" matches two bills and the ambiguity message can
            // appear.
            await standIn.Api.PostJsonAsync("/sales/invoices", new { InvoiceNumber = "INV-0002", GrandTotal = 90, invoice = new { InvoiceNumber = "INV-0002", InvoiceDate = "2025-02-01", GrandTotal = 90 } });
            var form = new CancelInvoiceForm(standIn.Api);
            form.Show();
            var info = Ui.Field<Label>(form, "_lblInfo");
            var billNo = Ui.Field<TextBox>(form, "_txtBillNo");
            Ui.Dialog? message = null;
            // Each lookup returns either the info label's text or the message box's text,
            // whichever comes first.
            async Task<string> Load(string text)
            {
                billNo.Text = text;
                // The label is cleared so the wait can tell a fresh result from the previous one.
                info.Text = "";
                // One message expectation stays armed until a message box uses it.
                message ??= Ui.ExpectMessage();
                Ui.Button(form, "Load bill").PerformClick();
                await Ui.Until(() => info.Text.Length > 0 || message.Seen, "the lookup of " + text);
                // No message seen means the lookup filled the label; the armed expectation is kept
                // for the next call.
                if (!message.Seen) return info.Text;
                var shown = message.Message!;
                // The used expectation is dropped, so the next lookup arms a fresh one.
                message = null;
                return shown;
            }
            Assert.StartsWith("Bill #INV-0002", await Load("inv-0002"));
            Assert.StartsWith("Bill #INV-0001", await Load("1"));
            Assert.Equal("Multiple bills match. Use the exact bill number (e.g. INV-0001).", await Load("INV"));
            Assert.Equal("Enter a bill number or invoice ID.", await Load("  "));
        });
    }

    /// <summary>
    /// Only ticked bills take a payment, and each is capped at its outstanding amount. A payment
    /// whose discount uses up the whole amount received is refused before anything is posted.
    /// </summary>
    [Fact]
    public void APaymentSettlesOnlyTheTickedBillsAndNeedsAPositiveNetAmount()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new RecordPaymentInForm(standIn.Api);
            form.Show();
            var party = Ui.Field<ComboBox>(form, "_cmbParty");
            await Ui.Until(() => party.Items.Cast<object>().Any(i => i.ToString()!.Contains("Kumar")), "the dealers");
            SelectParty(party, "Kumar");
            var grid = Ui.Field<DataGridView>(form, "_grid");
            await Ui.Until(() => DataRows(grid).Count == 2, "the outstanding bills");
            var bills = Ui.Field<System.Collections.IEnumerable>(form, "_billRows").Cast<RecordPaymentInForm.OutstandingBillRow>().ToList();
            var newer = DataRows(grid).First(r => ((RecordPaymentInForm.OutstandingBillRow)r.DataBoundItem).InvoiceNumber == "INV-0022");
            // Ticking only the newer bill leaves the older one out, even though the allocation
            // otherwise goes oldest first.
            newer.Cells["Select"].Value = true;
            Ui.Field<NumericUpDown>(form, "_numReceived").Value = 700;
            // 700 received goes only to INV-0022, which takes 600 and has nothing pending after;
            // the unticked INV-0021 gets nothing.
            Assert.Equal((0m, 600m, 0m), (bills.Single(b => b.InvoiceNumber == "INV-0021").AllocatedAmount, bills.Single(b => b.InvoiceNumber == "INV-0022").AllocatedAmount, bills.Single(b => b.InvoiceNumber == "INV-0022").PendingAfter));

            Ui.Field<NumericUpDown>(form, "_numReceived").Value = 100;
            // 100 received less 100 discount nets to zero, which is not positive, so the save is
            // refused.
            Ui.Field<NumericUpDown>(form, "_numDiscount").Value = 100;
            var refused = Ui.ExpectMessage();
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => refused.Seen, "the refusal");
            Assert.Equal("Applied amount after discount must be positive.", refused.Message);
            // The refusal happens before any request, so no payment-in POST was recorded.
            Assert.DoesNotContain(standIn.Server.Requests, r => r.Method == "POST" && r.Route == "/sales/payment-ins");
        });
    }
}
