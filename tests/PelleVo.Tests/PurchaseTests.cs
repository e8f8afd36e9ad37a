/*
 * Runs the purchase, payments out, finance and construction screens against seeded data and checks
 * both what each screen shows and what requests it sent. Each test builds a StandIn from a seed
 * file, signs in (or opens the screen through the main form), fills controls, clicks buttons and
 * then reads the recorded request bodies. Modal windows are answered by WinForms timers that tick
 * on the UI thread: CloseWith keeps setting a result, ExpectMessages answers message boxes in
 * order, and Answer/Answered handle titled dialogs. The answer must be registered before the click
 * that opens the window, and the test must then wait for it to close before its next step.
 */
using System.Text.Json.Nodes;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace PelleVo.Tests;

/// <summary>Purchase, payments out, finance and construction screens, opened as MainForm.OpenScreen opens them.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Seed file for most tests; the expected counts below (two suppliers, three orders, three
    /// bills) depend on its contents.
    /// </summary>
    private const string Seed = "seeds/purchase.json";

    /// <summary>
    /// First grid on the form, for screens that have only one.
    /// </summary>
    private static DataGridView Grid(Form form) => Ui.Find<DataGridView>(form);

    /// <summary>The grid of a list screen with two grids (list and lines), told apart by a column.</summary>
    private static async Task<DataGridView> Grid(Form form, string column)
    {
        // The condition holds once any grid on the form has the named column; the second lookup
        // then returns that same grid.
        await Ui.Until(() => Ui.All<DataGridView>(form).Any(g => g.Columns.Contains(column)), "the grid with " + column);
        return Ui.Find<DataGridView>(form, g => g.Columns.Contains(column));
    }

    /// <summary>
    /// Leaves out the grid's placeholder row for new entries, so the count matches the data rows
    /// even when adding rows is allowed.
    /// </summary>
    private static int Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// A null cell value reads as an empty string, so checks compare text without null handling.
    /// </summary>
    private static string Cell(DataGridView grid, int row, string column) => grid.Rows[row].Cells[column].Value?.ToString() ?? "";

    /// <summary>
    /// Returns the index of the first row whose cell text matches exactly; First throws if no row
    /// matches, which fails the test at once.
    /// </summary>
    private static int RowWhere(DataGridView grid, string column, string value) =>
        grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells[column].Value?.ToString() == value).Index;

    /// <summary>The list was read again after the write (so the window that made it has returned).</summary>
    private static bool ReloadedAfter(StandIn standIn, string method, string listRoute)
    {
        // Request list in the order received; both searches run from the end so only the most
        // recent write counts.
        var requests = standIn.Server.Requests;
        // The write route is matched by prefix so that "/finance/fixed-assets/1" counts as a write
        // to "/finance/fixed-assets". Example: [GET list, PUT list/1, GET list] gives write = 1.
        var write = requests.FindLastIndex(r => r.Method == method && r.Route.StartsWith(listRoute, StringComparison.Ordinal));
        // No write gives -1 and false; otherwise a GET of exactly the list route must come later.
        // In the example above it is at index 2, so 2 > 1 is true.
        return write >= 0 && requests.FindLastIndex(r => r.Method == "GET" && r.Route == listRoute) > write;
    }

    /// <summary>
    /// Clicks a row's delete icon. (Mono's grid also removes the row itself on the Delete key when
    /// its screen leaves AllowUserToDeleteRows on, whatever the screen's own handler did.)
    /// </summary>
    private static void ClickDelete(DataGridView grid, int row) =>
        Ui.Invoke(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns[GridActionColumnHelper.ColDelete].Index, row));

    /// <summary>
    /// The null-forgiving operator makes a missing field throw here, failing the assertion instead
    /// of comparing against a default value.
    /// </summary>
    private static decimal Dec(JsonNode? node) => node!.GetValue<decimal>();

    /// <summary>
    /// Ordinal comparison, so the rupee sign and separators in the label text are matched byte for
    /// byte.
    /// </summary>
    private static Label LabelStarting(Form form, string start) => Ui.Find<Label>(form, l => l.Text.StartsWith(start, StringComparison.Ordinal));

    /// <summary>A dialog's own text boxes, in order (not those inside its date fields).</summary>
    private static List<TextBox> Boxes(Form dlg) => Ui.All<TextBox>(dlg).Where(t => t.Parent?.Parent == dlg).ToList();

    /// <summary>
    /// Sets the item object itself rather than the text, so the combo's selection-changed handling
    /// runs; First throws if no item has that text.
    /// </summary>
    private static void Pick(ComboBox combo, string text) => combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString() == text);

    private static void AddLine(DataGridView lines, params string[] cells)
    {
        // Rows.Add returns the index of the new row, which then receives the cell values.
        var i = lines.Rows.Add();
        // Fixed column order for the values passed in; passing fewer values leaves the later
        // columns empty, and passing more than seven throws.
        string[] columns = ["ItemCode", "Description", "Uom", "Qty", "UnitRate", "CgstPercent", "SgstPercent"];
        for (var c = 0; c < cells.Length; c++)
            lines.Rows[i].Cells[columns[c]].Value = cells[c];
    }

    /// <summary>
    /// Gives a modal window its result on every tick until it has closed: under Mono a result set
    /// while the window is still being shown is dropped when its loop starts.
    /// </summary>
    private static void CloseWith(Form form, DialogResult result, Action? closed = null)
    {
        // A WinForms timer ticks on the UI thread, so setting DialogResult from the tick does not
        // cross threads.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // A disposed or hidden form means its ShowDialog has returned; the timer stops and the
            // optional callback reports the close.
            if (form.IsDisposed || !form.Visible)
            {
                timer.Dispose();
                closed?.Invoke();
                return;
            }
            // Set again on every tick, because a result set before the modal loop starts is
            // dropped.
            form.DialogResult = result;
        };
        // Also set at once, so a window whose loop is already running closes without waiting for
        // the first tick.
        form.DialogResult = result;
        timer.Start();
    }

    /// <summary>
    /// Returns to the message loop so a window that has just closed leaves its ShowDialog before
    /// the next step (a check that passes runs inside that window's loop).
    /// </summary>
    private static Task Unwind() => Task.Delay(150);

    /// <summary>
    /// State shared between the timer and the test: message texts in the order the boxes appeared,
    /// and how many of those boxes have closed so far.
    /// </summary>
    private sealed class Replies
    {
        public readonly List<string?> Messages = new();
        /// <summary>
        /// Incremented by the CloseWith callback, so callers wait on this count instead of on the
        /// texts.
        /// </summary>
        public int Closed;
    }

    /// <summary>
    /// Answers the next message boxes in turn with <paramref name="results"/>, keeping their texts.
    /// Registered before the action, since a quick reply can show the second box before the action
    /// returns.
    /// </summary>
    private static Replies ExpectMessages(params DialogResult[] results)
    {
        var replies = new Replies();
        // Boxes already handled; without this list, a box still open while CloseWith works on it
        // would be answered twice.
        var answered = new List<Form>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Looks for the newest visible message box that has not been answered yet; a tick that
            // finds none does nothing.
            var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm" && !answered.Contains(f));
            if (box == null)
                return;
            answered.Add(box);
            // Reads the box's text from a non-public instance field by reflection; if the field is
            // absent, the null-conditional operator records null instead of throwing.
            replies.Messages.Add(box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string);
            // The answered count picks the matching result: the first box gets results[0], the
            // second gets results[1].
            CloseWith(box, results[answered.Count - 1], () => replies.Closed++);
            // Stops once every result has been handed out, so a later box is never answered with
            // an index past the array.
            if (answered.Count == results.Length)
                timer.Dispose();
        };
        timer.Start();
        return replies;
    }

    /// <summary>Answers the next message box and waits until it has closed; its text.</summary>
    private static async Task<string?> Message(Action act, DialogResult result = DialogResult.OK)
    {
        // Registered before act runs, so the box is caught even if it appears while act is still
        // executing.
        var box = ExpectMessages(result);
        act();
        // Waits for the close rather than for the text, because the text is recorded before the
        // box has returned from its modal loop.
        await Ui.Until(() => box.Closed == 1, "a message");
        await Unwind();
        return box.Messages[0];
    }

    /// <summary>
    /// Shared between the dialog handler and Answered: the window once it opens, and any exception
    /// thrown inside the answer.
    /// </summary>
    private sealed class Answering
    {
        public Form? Window;
        public Exception? Failure;
    }

    /// <summary>
    /// Answers the next window titled <paramref name="title"/>; a failure inside the answer closes
    /// that window and is thrown again by <see cref="Answered"/>.
    /// </summary>
    private static Answering Answer(string title, Func<Form, Task> answer)
    {
        var answering = new Answering();
        Ui.Expect(title, async dlg =>
        {
            // Recorded first, so Answered can check this window's disposal even if the answer
            // fails afterwards.
            answering.Window = dlg;
            try
            {
                await answer(dlg);
            }
            catch (Exception ex)
            {
                // Closing the window lets its ShowDialog return, so the test is not left blocked
                // inside a modal loop; Answered then rethrows the stored exception.
                answering.Failure = ex;
                dlg.Close();
            }
        });
        return answering;
    }

    /// <summary>
    /// Waits until the answered window is disposed (its ShowDialog has returned, so the next step
    /// does not open a window inside its loop) and <paramref name="done"/> holds.
    /// </summary>
    private static async Task Answered(Answering answer, Func<bool> done, string what)
    {
        // Finishes either on failure or once the window is disposed and the caller's condition
        // holds. The caller's condition is only checked after disposal, so a reload triggered by
        // the closing window is awaited too.
        await Ui.Until(() => answer.Failure != null || (answer.Window?.IsDisposed == true && done()), what);
        // Wraps the stored exception, keeping the original as the inner exception so its stack
        // trace survives.
        if (answer.Failure is { } ex)
            throw new Exception("The answer to the window failed.", ex);
    }

    /// <summary>Answers a Yes/No question with Yes, then the message that follows; both texts.</summary>
    private static async Task<(string? Question, string? Result)> Confirmed(Action act)
    {
        // Two answers in order: Yes for the confirmation, then OK for the result message that
        // follows it.
        var boxes = ExpectMessages(DialogResult.Yes, DialogResult.OK);
        act();
        // Both boxes must have closed; the texts are taken afterwards in the order they appeared.
        await Ui.Until(() => boxes.Closed == 2, "the question and the message after it");
        await Unwind();
        return (boxes.Messages[0], boxes.Messages[1]);
    }

    /// <summary>
    /// Covers one order end to end: validation, save with GST totals, the list with its lines,
    /// reopening and editing, then receiving and cancelling from the list.
    /// </summary>
    [Fact]
    public void APurchaseOrderIsSavedListedOpenedAgainReceivedAndCancelled()
    {
        // The using declaration disposes the StandIn when the test method ends, after Ui.Run has
        // returned.
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PurchaseOrderForm(standIn.Api);
            form.Show();
            var supplier = Ui.Find<ComboBox>(form);
            // The seed has two active suppliers; saving before they load would test nothing.
            await Ui.Until(() => supplier.Items.Count == 2, "the active suppliers");
            // No supplier is picked, so the first save is refused with a message.
            Assert.Equal("Select a supplier.", await Message(() => Ui.Button(form, "Save").PerformClick()));

            Pick(supplier, "Salem Mills");
            // Worked totals for this line: 10 × 100 = 1000 subtotal; 9% CGST + 9% SGST = 180 tax;
            // grand total 1180 in Exclusive mode.
            AddLine(Grid(form), "RM01", "Rice bag 25kg", "BAG", "10", "100", "9", "9");
            Assert.Equal("Saved.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            var body = standIn.Body("POST", "/purchase/orders");
            Assert.Equal((1, "Exclusive", 1000m, 180m, 1180m), (body["SupplierId"]!.GetValue<int>(), body["GstCalculationMode"]!.GetValue<string>(), Dec(body["SubTotal"]), Dec(body["TaxTotal"]), Dec(body["GrandTotal"])));
            // LineTotal includes the tax (1000 + 180), not only quantity times rate.
            Assert.Equal(("Rice bag 25kg", 1180m), (body["lines"]![0]!["Description"]!.GetValue<string>(), Dec(body["lines"]![0]!["LineTotal"])));

            // Receives the id the list passes to its openOrder callback, so the double-click can
            // be checked without a real main form.
            var opened = 0;
            var list = new PurchaseOrderListForm(standIn.Api, openOrder: id => opened = id);
            list.Show();
            var grid = await Grid(list, "PurchaseOrderNumber");
            // Three rows in total, one of them the order just saved; at this point the top row is
            // the new order with id 1, as the next steps rely on.
            await Ui.Until(() => Rows(grid) == 3, "the saved order in the list");
            // Moving the current cell selects the order, which makes the list load that order's
            // lines into the second grid.
            grid.CurrentCell = grid.Rows[0].Cells["PurchaseOrderNumber"];
            var lines = await Grid(list, "Description");
            await Ui.Until(() => Rows(lines) == 1 && Cell(lines, 0, "Description") == "Rice bag 25kg", "the order's line");
            // Double-clicking column 1 of row 0 must pass that row's order id to the callback.
            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
            Assert.Equal(1, opened);

            // Passing the id opens the order for editing; the title check shows when it has
            // loaded.
            var again = new PurchaseOrderForm(standIn.Api, opened);
            again.Show();
            await Ui.Until(() => again.Text == "Purchase Order — PO-2026-000001", "the order opened again");
            var reopened = Grid(again);
            // The line is found by description rather than by position, so the check does not
            // depend on the order of the lines.
            Assert.Equal(("Salem Mills", "10"), (Ui.Find<ComboBox>(again).Text, Cell(reopened, RowWhere(reopened, "Description", "Rice bag 25kg"), "Qty")));
            Assert.Contains("Total ₹1,180.00", LabelStarting(again, "Subtotal").Text);
            // Moving to the quantity leaves the code cell the grid was editing, as a click does.
            reopened.CurrentCell = reopened.Rows[0].Cells["Qty"];
            // 10 → 12 changes only the quantity; the PUT below must still carry the item code that
            // was being edited.
            reopened.Rows[0].Cells["Qty"].Value = "12";
            Assert.Equal("Saved.", await Message(() => Ui.Button(again, "Save").PerformClick()));
            // The PUT goes to the order's own route with the id that the list passed back.
            var put = standIn.Body("PUT", "/purchase/orders/1");
            Assert.Equal(("RM01", 12m), (put["lines"]![0]!["ItemCode"]!.GetValue<string>(), Dec(put["lines"]![0]!["Qty"])));

            // Receive acts on the list's current row, which is still the saved order, and asks for
            // confirmation first.
            Assert.Equal(("Mark the remaining quantity of this order as received?", "Saved."), await Confirmed(() => Ui.Button(list, "Receive").PerformClick()));
            Assert.Contains(standIn.Server.Requests, r => r.Method == "POST" && r.Route == "/purchase/orders/1/receive");

            // Registered before the click so the reason dialog is answered when it opens;
            // CloseWith is needed because a result set while the dialog is being shown is dropped.
            Ui.Expect("Reason to cancel purchase order", dlg =>
            {
                Ui.Find<TextBox>(dlg).Text = "Rate changed";
                CloseWith(dlg, DialogResult.OK);
            });
            Ui.Button(list, "Cancel Order").PerformClick();
            // There is no message box to wait on here, so the test waits for the cancel request
            // itself.
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/purchase/orders/1/cancel"), "the cancellation");
            // The typed reason reaches the server in the request body's reason field.
            Assert.Equal("Rate changed", standIn.Body("POST", "/purchase/orders/1/cancel")["reason"]!.GetValue<string>());

            // The order that was just received now shows status Received; cancelling it is refused
            // with a message naming that status.
            grid.CurrentCell = grid.Rows[RowWhere(grid, "Status", "Received")].Cells["PurchaseOrderNumber"];
            Assert.Equal("Order status \"Received\" cannot be cancelled.", await Message(() => Ui.Button(list, "Cancel Order").PerformClick()));
        });
    }

    /// <summary>
    /// Creates an order through the main form, then exports it as a PDF from the list and checks
    /// the text of the file.
    /// </summary>
    [Fact]
    public void APurchaseOrderMadeOnItsScreenGivesItsPdfFromTheList()
    {
        // A new GUID makes the path unique, so parallel or repeated runs never read an old file.
        var path = Path.Combine(Path.GetTempPath(), "po-" + Guid.NewGuid().ToString("N") + ".pdf");
        // This seed has one supplier and one existing order, so the new order is numbered
        // PO-2026-000002.
        using var standIn = new StandIn("seeds/program.json");
        Ui.Run(async () =>
        {
            var main = await MainFormScreensTests.MainAsync(standIn, "owner", "owner123");
            var form = MainFormScreensTests.Open(main, "PURCHASE_ORDER");
            var supplier = Ui.Find<ComboBox>(form);
            // One supplier with this seed, unlike the purchase seed.
            await Ui.Until(() => supplier.Items.Count == 1, "the suppliers");
            Pick(supplier, "Salem Mills");
            AddLine(Grid(form), "RM01", "Rice bag 25kg", "BAG", "10", "100", "9", "9");
            Assert.Equal("Saved.", await Message(() => Ui.Button(form, "Save").PerformClick()));

            var list = MainFormScreensTests.Open(main, "PURCHASE_ORDER_LIST");
            var grid = await Grid(list, "PurchaseOrderNumber");
            await Ui.Until(() => Rows(grid) == 2, "the saved order in the list");
            // Found by number rather than position, because the list also holds the seed's order.
            grid.CurrentCell = grid.Rows[RowWhere(grid, "PurchaseOrderNumber", "PO-2026-000002")].Cells["PurchaseOrderNumber"];
            string? suggested = null;
            // Registered before the PDF click; the file dialog's name box is the combo whose text
            // ends in ".pdf".
            var save = Answer("Save purchase order PDF", dlg =>
            {
                var name = Ui.Find<ComboBox>(dlg, c => c.Text.EndsWith(".pdf", StringComparison.Ordinal));
                // Keeps the suggested file name for the assertion below before replacing it with
                // the temporary path.
                suggested = name.Text;
                name.Text = path;
                Ui.Button(dlg, "Save").PerformClick();
                return Task.CompletedTask;
            });
            // The confirmation message that follows the save is registered before the click as
            // well.
            var done = ExpectMessages(DialogResult.OK);
            Ui.Button(list, "PDF").PerformClick();
            // Ends early if the save answer failed, so that failure is reported instead of a
            // timeout; PDF rendering gets a longer limit.
            await Ui.Until(() => save.Failure != null || done.Closed == 1, "the saved PDF", 90000);
            // Checked first, so a broken dialog answer is reported before the name assertions.
            Assert.Null(save.Failure);
            Assert.Equal("PO-2026-000002.pdf", suggested);
            Assert.StartsWith("PDF saved to:", done.Messages[0]);
        }, 180);
        // Runs after Ui.Run has returned; pdftotext with "-" as its output writes the extracted
        // text to standard output.
        var text = Printer.Run("pdftotext", $"\"{path}\" -");
        Assert.Contains("PO-2026-000002", text);
        Assert.Contains("Salem Mills", text);
        Assert.Contains("Rice bag 25kg", text);
    }

    /// <summary>
    /// A bill with 5% GST is saved, then the list refuses to delete a bill with payments applied
    /// and deletes an unpaid one.
    /// </summary>
    [Fact]
    public void APurchaseBillWithGstIsSavedListedAndAnUnpaidOneDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PurchaseBillForm(standIn.Api);
            form.Show();
            var supplier = Ui.Find<ComboBox>(form);
            await Ui.Until(() => supplier.Items.Count == 2, "the suppliers");
            Pick(supplier, "Erode Oils");
            // Worked totals: 4 × 2500 = 10000 subtotal; 2.5% CGST = 250 and 2.5% SGST = 250; grand
            // total 10500.
            AddLine(Grid(form), "OIL1", "Groundnut oil 15L", "TIN", "4", "2500", "2.5", "2.5");
            // The supplier and line are in place, so the missing invoice number is the only thing
            // that blocks this save.
            Assert.Equal("Enter the supplier's invoice number.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            Ui.Find<TextBox>(form).Text = "EO-31";
            Assert.Equal("Saved.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            var body = standIn.Body("POST", "/purchase/bills");
            Assert.Equal((2, "EO-31", 10000m, 250m, 250m, 10500m),
                (body["SupplierId"]!.GetValue<int>(), body["SupplierInvoiceNumber"]!.GetValue<string>(), Dec(body["SubTotal"]), Dec(body["CgstTotal"]), Dec(body["SgstTotal"]), Dec(body["GrandTotal"])));
            // After a save the entry grid is emptied, ready for the next bill.
            Assert.Equal(0, Rows(Grid(form)));

            var list = new PurchaseBillListForm(standIn.Api);
            list.Show();
            var grid = await Grid(list, "BillNumber");
            await Ui.Until(() => Rows(grid) == 3, "the bills");
            grid.CurrentCell = grid.Rows[RowWhere(grid, "BillNumber", "PB-0002")].Cells["BillNumber"];
            // PB-0002 has payments applied, so it is refused with a message and no confirmation is
            // asked.
            Assert.Equal("This bill has payments applied. Only an unpaid bill can be deleted.", await Message(() => Ui.Button(list, "Delete Bill").PerformClick()));

            grid.CurrentCell = grid.Rows[RowWhere(grid, "BillNumber", "PB-0001")].Cells["BillNumber"];
            // PB-0001 is unpaid, so the question is answered Yes and the result message follows.
            Assert.Equal(("Delete this purchase bill?", "Deleted."), await Confirmed(() => Ui.Button(list, "Delete Bill").PerformClick()));
            await Ui.Until(() => Rows(grid) == 2, "the list without the deleted bill");
            // Checks the server's stored bills as well, not just the grid, for the deleted id 1.
            Assert.DoesNotContain(((JsonArray)standIn.Server.Document("/purchase/bills")!), b => b!["PurchaseBillId"]!.ToString() == "1");
        });
    }

    /// <summary>The same lines in the three GST modes: taxable, CGST, SGST and total, rounded to paise.</summary>
    [Fact]
    public void PurchaseBillTotalsFollowTheGstMode()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PurchaseBillForm(standIn.Api);
            form.Show();
            var combos = Ui.All<ComboBox>(form).ToList();
            // The first combo holds the suppliers and the second the GST mode; the totals are read
            // before any supplier is chosen.
            await Ui.Until(() => combos[0].Items.Count == 2, "the suppliers");
            var lines = Grid(form);
            AddLine(lines, "A", "Dal", "KG", "3", "99.99", "9", "9");
            AddLine(lines, "B", "Tea", "PKT", "2", "52.50", "2.5", "2.5");
            AddLine(lines, "C", "Salt", "KG", "1", "40", "0", "0");
            var gst = combos[1];

            Pick(gst, "Exclusive");
            // The sums of the rounded lines: CGST 27.00 + 2.63 (2.625), not 26.9973 + 2.625 rounded.
            Assert.Equal("Taxable ₹444.97   CGST ₹29.63   SGST ₹29.63   Total ₹504.23", LabelStarting(form, "Taxable").Text);
            // Without GST the tax is zero and the total equals the taxable sum 444.97.
            Pick(gst, "Without GST");
            Assert.Equal("Taxable ₹444.97   CGST ₹0.00   SGST ₹0.00   Total ₹444.97", LabelStarting(form, "Taxable").Text);
            // Inclusive treats each line total as tax-included: Dal 299.97 / 1.18 = 254.21 taxable
            // with 45.76 GST; Tea 105 / 1.05 = 100 with 5; Salt stays 40. Taxable 394.21, CGST
            // 22.88 + 2.50 = 25.38.
            Pick(gst, "Inclusive");
            Assert.Equal("Taxable ₹394.21   CGST ₹25.38   SGST ₹25.38   Total ₹444.97", LabelStarting(form, "Taxable").Text);
            var dal = RowWhere(lines, "Description", "Dal");
            // GstAmount is the combined 45.76; the saved body splits it into 22.88 CGST and 22.88
            // SGST.
            Assert.Equal(("254.21", "45.76", "299.97"), (Cell(lines, dal, "TaxableAmount"), Cell(lines, dal, "GstAmount"), Cell(lines, dal, "LineTotal")));

            Pick(combos[0], "Salem Mills");
            Ui.Find<TextBox>(form).Text = "SM-9";
            // The message text is not checked; awaiting it makes sure the POST has been sent
            // before its body is read.
            await Message(() => Ui.Button(form, "Save").PerformClick());
            var body = standIn.Body("POST", "/purchase/bills");
            Assert.Equal(("Inclusive", 394.21m, 25.38m, 444.97m), (body["GstCalculationMode"]!.GetValue<string>(), Dec(body["SubTotal"]), Dec(body["CgstTotal"]), Dec(body["GrandTotal"])));
            Assert.Equal((254.21m, 22.88m, 299.97m), (Dec(body["lines"]![0]!["TaxableAmount"]), Dec(body["lines"]![0]!["CgstAmount"]), Dec(body["lines"]![0]!["LineTotal"])));
        });
    }

    /// <summary>
    /// A payment larger than the open bills covers them and keeps the remainder as an advance.
    /// </summary>
    [Fact]
    public void APaymentOutIsAppliedToOpenBillsWithTheRestAsAdvance()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PaymentOutForm(standIn.Api);
            form.Show();
            var supplier = Ui.Find<ComboBox>(form);
            await Ui.Until(() => supplier.Items.Count == 2, "the suppliers");
            Assert.Equal("Select a supplier.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            Pick(supplier, "Salem Mills");
            var grid = Grid(form);
            // Picking the supplier loads that supplier's two open bills into the grid.
            await Ui.Until(() => Rows(grid) == 2, "the open bills");
            // The outstanding query carries the picked supplier's id, 1 for Salem Mills.
            Assert.Equal("1", standIn.Server.Requests.Last(r => r.Route == "/purchase/payment-outs/supplier-outstanding").Query["supplierId"]);
            Assert.Equal("Enter the amount paid.", await Message(() => Ui.Button(form, "Save").PerformClick()));

            Ui.Find<NumericUpDown>(form).Value = 2500;
            // Open bills pending 1000 and 800, so 2500 covers 1800 of bills and leaves 700 as
            // advance.
            Assert.Equal("Applied to bills ₹1,800.00   Advance ₹700.00", LabelStarting(form, "Applied").Text);
            Assert.Equal("Saved.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            var body = standIn.Body("POST", "/purchase/payment-outs");
            // Payment mode defaults to Cash when it is left untouched.
            Assert.Equal((1, 2500m, 700m, "Cash"), (body["SupplierId"]!.GetValue<int>(), Dec(body["Amount"]), Dec(body["AdvanceAmount"]), body["PaymentMode"]!.GetValue<string>()));
            var applied = body["allocations"]!.AsArray().Select(a => (a!["PurchaseBillId"]!.GetValue<int>(), Dec(a["Amount"]))).ToList();
            // Sorted by bill id before comparing, so the check does not depend on the order in
            // which allocations were sent.
            Assert.Equal([(4, 1000m), (7, 800m)], applied.OrderBy(a => a.Item1));
        });
    }

    /// <summary>Oldest bill first, never above a bill's pending amount, only ticked bills when any is ticked, the rest advance.</summary>
    [Fact]
    public void PaymentOutAllocationTakesOldestBillsFirstAndOnlyTickedOnes()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new PaymentOutForm(standIn.Api);
            form.Show();
            var supplier = Ui.Find<ComboBox>(form);
            await Ui.Until(() => supplier.Items.Count == 2, "the suppliers");
            Pick(supplier, "Salem Mills");
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the open bills");
            var amount = Ui.Find<NumericUpDown>(form);
            // PB-0004 is the older bill pending 1000 and PB-0007 the newer one pending 800; their
            // rows are found by number.
            int older = RowWhere(grid, "BillNumber", "PB-0004"), newer = RowWhere(grid, "BillNumber", "PB-0007");
            (string, string, string) State() => (Cell(grid, older, "AllocatedAmount"), Cell(grid, newer, "AllocatedAmount"), LabelStarting(form, "Applied").Text);

            // 600 fits inside the older bill, so the newer bill gets nothing.
            amount.Value = 600;
            Assert.Equal(("600", "0", "Applied to bills ₹600.00   Advance ₹0.00"), State());
            // 1000 exactly fills the older bill.
            amount.Value = 1000;
            Assert.Equal(("1000", "0", "Applied to bills ₹1,000.00   Advance ₹0.00"), State());
            // 1801 fills both bills (1000 + 800) and leaves 1 as advance.
            amount.Value = 1801;
            Assert.Equal(("1000", "800", "Applied to bills ₹1,800.00   Advance ₹1.00"), State());
            // Once any bill is ticked, only ticked bills are paid: the newer bill takes 800, and
            // 1801 − 800 = 1001 becomes advance.
            grid.Rows[newer].Cells["Select"].Value = true;
            Assert.Equal(("0", "800", "Applied to bills ₹800.00   Advance ₹1,001.00"), State());
            // PendingAfter is the pending amount minus the allocation: 800 − 800 = 0 for the newer
            // bill, while the older one keeps its full 1000.
            Assert.Equal("0", Cell(grid, newer, "PendingAfter"));
            Assert.Equal("1000", Cell(grid, older, "PendingAfter"));
        });
    }

    /// <summary>
    /// The ledger for one supplier keeps a running balance per row, and the summary shows the
    /// advance.
    /// </summary>
    [Fact]
    public void TheSupplierLedgerRunsTheBalanceAndShowsTheAdvance()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new SupplierLedgerForm(standIn.Api);
            form.Show();
            var supplier = Ui.Find<ComboBox>(form);
            await Ui.Until(() => supplier.Items.Count == 2, "the suppliers");
            Pick(supplier, "Salem Mills");
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 3, "the ledger rows");
            // The ledger request carries the picked supplier's id.
            Assert.Equal("1", standIn.Server.Requests.Last(r => r.Route == "/purchase/supplier-ledger").Query["supplierId"]);
            // Balances in row order; the last row goes negative when payments exceed bills.
            Assert.Equal(["1,380.00", "380.00", "-220.00"], Enumerable.Range(0, 3).Select(i => Cell(grid, i, "Balance")));
            // Paid 1600 against billed 1180 leaves an advance of 1600 − 1180 = 220 and nothing
            // pending.
            Assert.Equal("Billed ₹1,180.00   Paid ₹1,600.00   Advance ₹220.00   Pending ₹0.00", LabelStarting(form, "Billed").Text);
        });
    }

    /// <summary>
    /// Opened through the main form, so the check covers the caption as the real screen sets it.
    /// </summary>
    [Fact]
    public void TheSupplierLedgerCaptionsItsRunningBalanceAsABalance()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "pw1"), "SUPPLIER_LEDGER");
            var supplier = Ui.Find<ComboBox>(form);
            await Ui.Until(() => supplier.Items.Count == 2, "the suppliers");
            Pick(supplier, "Salem Mills");
            await Ui.Until(() => Rows(Grid(form)) == 3, "the ledger rows");
            Assert.Equal("Balance", Grid(form).Columns["Balance"].HeaderText);
        });
    }

    /// <summary>
    /// The seed's two investments are listed; the second row's investor is checked.
    /// </summary>
    [Fact]
    public void InvestmentsAreListed()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new InvestmentFormErp(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the investments");
            Assert.Equal("Partner", Cell(grid, 1, "InvestorName"));
        });
    }

    /// <summary>
    /// Double-clicking a balance sheet line opens a window of the entries behind that line.
    /// </summary>
    [Fact]
    public void TheBalanceSheetOpensTheEntriesBehindALine()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new BalanceSheetForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            // Seven rows, among them the supplier payable line checked next.
            await Ui.Until(() => Rows(grid) == 7, "the balance sheet");
            var payable = RowWhere(grid, "Particulars", "Supplier payable");
            Assert.Equal("1,480.00", Cell(grid, payable, "Amount"));

            var rows = 0;
            // The drill-down window is titled with the line's name; its row count is read before
            // it is closed.
            var dialog = Answer("Supplier payable", dlg =>
            {
                Ui.AssertBodyAboveFooter(dlg);
                rows = Rows(Ui.Find<DataGridView>(dlg));
                CloseWith(dlg, DialogResult.OK);
                return Task.CompletedTask;
            });
            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, payable));
            // No further condition is needed; the window only has to have been disposed.
            await Answered(dialog, () => true, "the drill-down");
            Assert.Equal(2, rows);
            var asked = standIn.Server.Requests.Last(r => r.Route == "/finance/balance-sheet/drill-down").Query;
            // The drill-down request sends the line's key and an as-on date.
            Assert.Equal("supplier_payable", asked["key"]);
            Assert.True(asked.ContainsKey("asOn"));
        });
    }

    /// <summary>
    /// Adds an asset through its dialog after a refused empty save, edits another with F2, and
    /// deletes one with the row's delete icon.
    /// </summary>
    [Fact]
    public void FixedAssetsAreAddedEditedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new FixedAssetsMasterForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 2, "the assets");

            string? missing = null;
            var add = Answer("Add — Fixed asset", async dlg =>
            {
                // An empty save first, which must be refused with the name message while the
                // dialog stays open.
                missing = await Message(() => Ui.Button(dlg, "Save").PerformClick());
                var boxes = Boxes(dlg);
                // Boxes[0] is the name and boxes[2] the purchase amount, in the dialog's own box
                // order.
                boxes[0].Text = "Billing computer";
                boxes[2].Text = "45000";
                Ui.Find<ComboBox>(dlg).SelectedItem = "UPI";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            // Waits for the dialog to close and for the list to show a third row.
            await Answered(add, () => Rows(grid) == 3, "the added asset");
            Assert.Equal("Enter the asset name.", missing);
            var added = standIn.Body("POST", "/finance/fixed-assets");
            // Quantity was never typed, so 1 is its default.
            Assert.Equal(("Billing computer", 45000m, 1m, "UPI"), (added["AssetName"]!.GetValue<string>(), Dec(added["PurchaseAmount"]), Dec(added["Quantity"]), added["PaymentMode"]!.GetValue<string>()));

            grid.CurrentCell = grid.Rows[0].Cells["AssetName"];
            var edit = Answer("Edit — Fixed asset", dlg =>
            {
                // Boxes[4] is the vendor; the other fields keep the values the edit dialog loaded
                // from row 0.
                Boxes(dlg)[4].Text = "Salem Motors Ltd";
                Ui.Button(dlg, "Save").PerformClick();
                return Task.CompletedTask;
            });
            Ui.Key(grid, Keys.F2);
            // Waits until the list has been read again after the PUT, so the closed dialog has
            // returned.
            await Answered(edit, () => ReloadedAfter(standIn, "PUT", "/finance/fixed-assets"), "the update");
            var edited = standIn.Body("PUT", "/finance/fixed-assets/1");
            // Row 0's name, amount and date reach the PUT unchanged; only the vendor differs.
            Assert.Equal(("Salem Motors Ltd", "Delivery van", 650000m, "2026-01-10"), (edited["VendorName"]!.GetValue<string>(), edited["AssetName"]!.GetValue<string>(), Dec(edited["PurchaseAmount"]), edited["PurchaseDate"]!.GetValue<string>()));

            grid.CurrentCell = grid.Rows[1].Cells["AssetName"];
            // The icon click asks for confirmation; Yes deletes the asset and a result message
            // follows.
            Assert.Equal(("Delete this fixed asset?", "Deleted."), await Confirmed(() => ClickDelete(grid, 1)));
            await Ui.Until(() => Rows(grid) == 2, "the list without the deleted asset");
        });
    }

    /// <summary>
    /// Checks the expense heads and both validation messages, saves one expense and deletes
    /// another.
    /// </summary>
    [Fact]
    public void AnExpenseIsEnteredAndOneDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ExpenseEntryForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the expenses");
            var head = Ui.Find<ComboBox>(form);
            // The head combo offers the heads in this order.
            Assert.Equal(["Electricity", "Rent"], head.Items.Cast<string>());
            // The head is checked before the amount, so an empty form reports the head first.
            Assert.Equal("Enter the expense head.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            head.Text = "Electricity";
            Assert.Equal("Enter the amount.", await Message(() => Ui.Button(form, "Save").PerformClick()));
            // The amount box is picked out by its width of 110.
            Ui.All<TextBox>(form).First(t => t.Width == 110).Text = "2300";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the new expense");
            var body = standIn.Body("POST", "/finance/expenses");
            // Payment mode defaults to Cash.
            Assert.Equal(("Electricity", 2300m, "Cash"), (body["ExpenseName"]!.GetValue<string>(), Dec(body["Amount"]), body["PaymentMode"]!.GetValue<string>()));

            grid.CurrentCell = grid.Rows[0].Cells["ExpenseName"];
            Assert.Equal(("Delete this entry?", "Deleted."), await Confirmed(() => Ui.Button(form, "Delete").PerformClick()));
            await Ui.Until(() => Rows(grid) == 1, "the list without the deleted expense");
            // The expense still listed after the delete is an Electricity one.
            Assert.Equal("Electricity", Cell(grid, 0, "ExpenseName"));
        });
    }

    /// <summary>
    /// Saves a new current asset, then loads the first row into the editor by double-click and
    /// updates it.
    /// </summary>
    [Fact]
    public void ACurrentAssetIsAddedAndChanged()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new CurrentAssetsForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the current assets");
            // The amount box is picked out by its width of 110 and is reused for the update below.
            var amount = Ui.All<TextBox>(form).First(t => t.Width == 110);
            Pick(Ui.Find<ComboBox>(form), "Cash in hand");
            amount.Text = "5000";
            Ui.Button(form, "Save").PerformClick();
            await Ui.Until(() => Rows(grid) == 2, "the new asset");
            // Both the name and the amount come from the same POST body.
            Assert.Equal(("Cash in hand", 5000m), (standIn.Body("POST", "/finance/current-assets")["AssetName"]!.GetValue<string>(), Dec(standIn.Body("POST", "/finance/current-assets")["Amount"])));

            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
            // The double-click loads row 0 (Bank balance) into the editor and relabels the save
            // button as Update.
            Assert.Equal(("Bank balance", "Update"), (Ui.Find<ComboBox>(form).Text, Ui.Button(form, "Update").Text));
            amount.Text = "91000";
            Ui.Button(form, "Update").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Method == "PUT"), "the update");
            var edited = standIn.Body("PUT", "/finance/current-assets/1");
            // The as-on date is kept from the loaded row; only the amount changes.
            Assert.Equal(("Bank balance", 91000m, "2026-03-31"), (edited["AssetName"]!.GetValue<string>(), Dec(edited["Amount"]), edited["AsOnDate"]!.GetValue<string>()));
            // Checks only for "91", so the formatting of the amount cell does not matter.
            await Ui.Until(() => Cell(grid, 0, "Amount").Contains("91"), "the changed amount in the list");
        });
    }

    /// <summary>
    /// Opens a line's entries, then the source transactions, then reloads with branch figures.
    /// </summary>
    [Fact]
    public void ProfitAndLossOpensALinesEntriesAndTheSourceTransactions()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProfitLossForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 6, "the statement");
            // The drill-down title and key follow this line: title "Sales", key "sales".
            var sales = RowWhere(grid, "Particulars", "Sales");

            var rows = 0;
            var lineDialog = Answer("Sales", dlg => { Ui.AssertBodyAboveFooter(dlg); rows = Rows(Ui.Find<DataGridView>(dlg)); CloseWith(dlg, DialogResult.OK); return Task.CompletedTask; });
            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, sales));
            await Answered(lineDialog, () => true, "the line's entries");
            Assert.Equal(2, rows);
            Assert.Equal("sales", standIn.Server.Requests.Last(r => r.Route == "/finance/profit-loss/drill-down").Query["key"]);

            // The source-transactions window reuses rows; its grid has three rows.
            var sourceDialog = Answer("Source transactions", dlg => { rows = Rows(Ui.Find<DataGridView>(dlg)); CloseWith(dlg, DialogResult.OK); return Task.CompletedTask; });
            Ui.Button(form, "Source transactions").PerformClick();
            await Answered(sourceDialog, () => true, "the source transactions");
            Assert.Equal(3, rows);
            // The source ledger request asks for comparison with the previous year.
            Assert.Equal("prev_fy", standIn.Server.Requests.Last(r => r.Route == "/finance/profit-loss/source-ledger").Query["compare"]);

            var branches = new[] { new { branchName = "Main", netSales = 30000, netProfit = 21000 }, new { branchName = "Town", netSales = 20000, netProfit = 14000 } };
            // Sends new data with two branches and no sections to the route the screen reads on
            // Load.
            await standIn.Api.PutJsonAsync("/finance/profit-loss", new { summary = new { byBranch = branches }, sections = Array.Empty<object>() });
            Ui.Button(form, "Load").PerformClick();
            // Four rows after Load, among them one per branch.
            await Ui.Until(() => Rows(grid) == 4, "the branch rows");
            var main = grid.Rows[RowWhere(grid, "Particulars", "Main")];
            // Expected texts use ToString("N2") so the separators follow the current culture;
            // Amount shows net sales and Compare shows net profit.
            Assert.Equal((30000m.ToString("N2"), 21000m.ToString("N2")), (main.Cells["Amount"].FormattedValue, main.Cells["Compare"].FormattedValue));
        });
    }

    /// <summary>
    /// Adds a transaction after a refused save, edits one with F2, and deletes one with the Delete
    /// key.
    /// </summary>
    [Fact]
    public void ProjectTransactionsAreAddedEditedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new ProjectTxnForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the project transactions");

            string? missing = null;
            List<string>? heads = null;
            var add = Answer("Add — Project transaction", async dlg =>
            {
                // The empty save is refused with the project message before anything is picked.
                missing = await Message(() => Ui.Button(dlg, "Save").PerformClick());
                var combos = Ui.All<ComboBox>(dlg).ToList();
                Pick(combos[0], "Anna Nagar villa");
                // Heads offered after the project is picked; the third combo holds only "Client
                // advance" here.
                heads = combos[2].Items.Cast<object>().Select(h => h.ToString()!).ToList();
                // Boxes[0] is the amount.
                Boxes(dlg)[0].Text = "25000";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            await Answered(add, () => Rows(grid) == 2, "the added transaction");
            Assert.Equal("Select a project.", missing);
            Assert.Equal(["Client advance"], heads);
            var added = standIn.Body("POST", "/construction/project-txns");
            // The type defaults to Income and the head to the only one offered.
            Assert.Equal((1, "Income", "Client advance", 25000m), (added["ProjectId"]!.GetValue<int>(), added["TxnType"]!.GetValue<string>(), added["HeadName"]!.GetValue<string>(), Dec(added["Amount"])));

            grid.CurrentCell = grid.Rows[0].Cells["HeadName"];
            var edit = Answer("Edit — Project transaction", dlg =>
            {
                // Only the amount changes; type, head and date come from row 0.
                Boxes(dlg)[0].Text = "9000";
                Ui.Button(dlg, "Save").PerformClick();
                return Task.CompletedTask;
            });
            Ui.Key(grid, Keys.F2);
            // Waits for the list to be read again after the PUT.
            await Answered(edit, () => ReloadedAfter(standIn, "PUT", "/construction/project-txns"), "the update");
            var edited = standIn.Body("PUT", "/construction/project-txns/1");
            Assert.Equal(("Expense", "Labour", 9000m, "2026-04-03"), (edited["TxnType"]!.GetValue<string>(), edited["HeadName"]!.GetValue<string>(), Dec(edited["Amount"]), edited["TxnAt"]!.GetValue<string>()));

            // The Delete key asks for confirmation as well; Yes deletes the row and the result
            // message is "Deleted.".
            Assert.Equal("Deleted.", (await Confirmed(() => Ui.Key(grid, Keys.Delete))).Result);
            await Ui.Until(() => Rows(grid) == 1, "the list without the deleted transaction");
            Assert.Equal("Client advance", Cell(grid, 0, "HeadName"));
        });
    }

    /// <summary>
    /// The same add and delete, but on the screen as the main form opens it, with the program seed.
    /// </summary>
    [Fact]
    public void AProjectTransactionAddedOnItsScreenIsDeletedFromItsList()
    {
        using var standIn = new StandIn("seeds/program.json");
        Ui.Run(async () =>
        {
            var form = MainFormScreensTests.Open(await MainFormScreensTests.MainAsync(standIn, "owner", "owner123"), "PROJECT_TRANSACTION");
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the project transactions");
            var add = Answer("Add — Project transaction", dlg =>
            {
                // The first combo is the project; the head takes its default.
                Pick(Ui.All<ComboBox>(dlg).First(), "Anna Nagar villa");
                Boxes(dlg)[0].Text = "25000";
                Ui.Button(dlg, "Save").PerformClick();
                return Task.CompletedTask;
            });
            Ui.Button(form, "Add").PerformClick();
            await Answered(add, () => Rows(grid) == 2, "the added transaction");

            // Selected by head rather than position, so the new transaction is the one deleted.
            grid.CurrentCell = grid.Rows[RowWhere(grid, "HeadName", "Client advance")].Cells["HeadName"];
            Assert.Equal("Deleted.", (await Confirmed(() => Ui.Key(grid, Keys.Delete))).Result);
            await Ui.Until(() => Rows(grid) == 1, "the list without the added transaction");
            // Only the seed's Labour transaction remains.
            Assert.Equal("Labour", Cell(grid, 0, "HeadName"));
        });
    }

    /// <summary>
    /// Adds, edits and deletes transport transactions; a customer and at least one material are
    /// both required.
    /// </summary>
    [Fact]
    public void TransportTransactionsAreAddedEditedAndDeleted()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new TransportTxnForm(standIn.Api);
            form.Show();
            var grid = Grid(form);
            await Ui.Until(() => Rows(grid) == 1, "the transport transactions");

            var messages = new List<string?>();
            var add = Answer("Add — Transport transaction", async dlg =>
            {
                var combos = Ui.All<ComboBox>(dlg).ToList();
                // Customers load into the dialog asynchronously, so the first save waits for them.
                await Ui.Until(() => combos[1].Items.Count == 1, "the customers");
                // With no customer picked, the save is refused first; the material check comes
                // only after a customer is picked.
                messages.Add(await Message(() => Ui.Button(dlg, "Save").PerformClick()));
                combos[1].SelectedIndex = 0;
                messages.Add(await Message(() => Ui.Button(dlg, "Save").PerformClick()));
                // Adds one material line by position: material id 2, quantity "3", UOM "LOAD".
                Ui.Find<DataGridView>(dlg).Rows.Add(2, "3", "LOAD");
                var boxes = Boxes(dlg);
                // Boxes[0] is the purchase amount and boxes[1] the amount received.
                boxes[0].Text = "9000";
                boxes[1].Text = "11000";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, "Add").PerformClick();
            await Answered(add, () => Rows(grid) == 2, "the added transaction");
            // Both messages, in the order they appeared.
            Assert.Equal(["Select a customer.", "Add at least one material."], messages);
            var added = standIn.Body("POST", "/construction/transport-txns");
            Assert.Equal((1, "Ravi Builders", 9000m, 11000m), (added["CustomerId"]!.GetValue<int>(), added["CustomerName"]!.GetValue<string>(), Dec(added["PurchaseAmount"]), Dec(added["AmountReceived"])));
            Assert.Equal((2, 3m, "LOAD"), (added["lines"]![0]!["MaterialId"]!.GetValue<int>(), Dec(added["lines"]![0]!["Qty"]), added["lines"]![0]!["Uom"]!.GetValue<string>()));

            grid.CurrentCell = grid.Rows[0].Cells["TxnAt"];
            var edit = Answer("Edit — Transport transaction", async dlg =>
            {
                var lines = Ui.Find<DataGridView>(dlg);
                // The saved material loads after the dialog opens; it must be there before its
                // quantity is changed.
                await Ui.Until(() => Rows(lines) == 1, "the saved material");
                lines.Rows[0].Cells["Qty"].Value = "4";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            await Answered(edit, () => ReloadedAfter(standIn, "PUT", "/construction/transport-txns"), "the update");
            var edited = standIn.Body("PUT", "/construction/transport-txns/1");
            // Only Qty changes to 4; the customer, amount, date, material 1 and TON come from the
            // saved transaction.
            Assert.Equal((1, "Ravi Builders", 6000m, "2026-04-05", 1, 4m, "TON"), (edited["CustomerId"]!.GetValue<int>(), edited["CustomerName"]!.GetValue<string>(), Dec(edited["PurchaseAmount"]), edited["AmtReceivedAt"]!.GetValue<string>(),
                edited["lines"]![0]!["MaterialId"]!.GetValue<int>(), Dec(edited["lines"]![0]!["Qty"]), edited["lines"]![0]!["Uom"]!.GetValue<string>()));

            // The row's delete icon asks for confirmation; Yes deletes the row and returns
            // "Deleted.".
            Assert.Equal("Deleted.", (await Confirmed(() => ClickDelete(grid, 0))).Result);
            await Ui.Until(() => Rows(grid) == 1, "the list without the deleted transaction");
        });
    }
}
