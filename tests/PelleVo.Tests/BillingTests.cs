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

    /// <summary>A control the screen keeps in a private field (the real control the user drives).</summary>
    private static T F<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static List<DataGridViewRow> Lines(BillingFormErp form) =>
        F<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && !string.IsNullOrEmpty(r.Cells["ProductName"].Value?.ToString())).ToList();

    private static bool Priced(DataGridViewRow row) => decimal.TryParse(row.Cells["UnitRate"].Value?.ToString(), out var rate) && rate > 0;

    private static async Task<BillingFormErp> OpenBillingAsync(StandIn standIn, Func<BillingFormErp>? create = null)
    {
        await standIn.SignInAsync("owner", "pw1");
        var form = create?.Invoke() ?? new BillingFormErp(standIn.Api);
        form.Show();
        await Ui.Until(() => F<ComboBox>(form, "_cmbCustomer").Items.Count == 2 && F<System.Collections.IList>(form, "_productAll").Count == 3, "the parties and products");
        return form;
    }

    private static void SelectParty(ComboBox combo, string name) =>
        combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString()!.Contains(name));

    private static async Task AddBySearchAsync(BillingFormErp form, string text)
    {
        var before = Lines(form).Count;
        var search = F<TextBox>(form, "_txtItemSearch");
        search.Text = text;
        Ui.Key(search, Keys.Enter);
        await Ui.Until(() => Lines(form).Count > before && Priced(Lines(form).Last()), "the priced line for " + text);
    }

    private static Task SetPriceAsync(StandIn standIn, decimal price) =>
        standIn.Api.PutJsonAsync("/pricing/options", new { options = new[] { new { key = "std", label = "Standard", price } } });

    private static string Label(BillingFormErp form, string field) => F<Label>(form, field).Text;

    /// <summary>Moves focus off the search box and lets the form settle, as a user clicking the grid does.</summary>
    private static async Task SettleAsync(BillingFormErp form)
    {
        F<DataGridView>(form, "_grid").Focus();
        await Task.Delay(200);
    }

    private static JsonObject LastBody(StandIn standIn, string method, string route) =>
        JsonNode.Parse(standIn.Server.Requests.Last(r => r.Method == method && r.Route == route).Body)!.AsObject();

    [Fact]
    public void ASaleWithSeveralLinesGstDiscountAndChargesIsSavedWithTheShownTotals()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            SelectParty(F<ComboBox>(form, "_cmbCustomer"), "Arun");
            await AddBySearchAsync(form, "RICE1");
            await SetPriceAsync(standIn, 180m);
            await AddBySearchAsync(form, "8901000000028");
            await SetPriceAsync(standIn, 40m);
            // Typing in the search box filters the category catalog; the tile is then clicked.
            F<TextBox>(form, "_txtItemSearch").Text = "Neem";
            Panel? tile = null;
            await Ui.Until(() => (tile = Ui.All<Panel>(form).FirstOrDefault(p => p.Tag is BillingCategoryCatalogHost.ProductTile t && t.ProductName == "Neem Soap")) != null, "the catalog tile");
            Ui.Invoke(tile!, "OnClick", EventArgs.Empty);
            await Ui.Until(() => Lines(form).Count == 3 && Priced(Lines(form)[2]), "the catalog line");
            await SettleAsync(form);
            Lines(form)[0].Cells["Qty"].Value = "2";
            Assert.Equal(new[] { "Rice 1kg:2:50", "Oil 1L:1:180", "Neem Soap:1:40" },
                Lines(form).Select(r => $"{r.Cells["ProductName"].Value}:{r.Cells["Qty"].Value}:{r.Cells["UnitRate"].Value}"));

            F<ComboBox>(form, "_cmbDiscountMode").SelectedItem = "%";
            F<NumericUpDown>(form, "_numDiscount").Value = 10;
            F<ComboBox>(form, "_cmbPay").SelectedIndex = 1;
            F<ComboBox>(form, "_cmbShippingMode").SelectedIndex = 1;
            F<NumericUpDown>(form, "_numShippingAmount").Value = 30;
            // Inclusive: 320 less 10% = 288, Card fee 2% = 5.76, shipping 30.
            Assert.Equal(("320.00", "288.00", "323.76"), (Label(form, "_lblTotal"), Label(form, "_lblAfterDiscount"), Label(form, "_lblGrandTotal")));
            F<RadioButton>(form, "_rbGstExclusive").Checked = true;
            // Exclusive: taxable 320 less 32 = 288, tax 4.50 + 29.16 + 6.48, fee 2% of 328.14, shipping 30.
            Assert.Equal(("288.00", "20.07", "328.14", "364.70"), (Label(form, "_lblTaxable"), Label(form, "_lblCgst"), Label(form, "_lblAfterDiscount"), Label(form, "_lblGrandTotal")));

            F<NumericUpDown>(form, "_numPaid").Value = 364.70m;
            var saved = Ui.ExpectMessage();
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => saved.Seen, "the save message");
            Assert.Equal("Saved.", saved.Message);
            var body = LastBody(standIn, "POST", "/sales/invoices");
            Assert.Equal((364.70m, false), (body["paid"]!.GetValue<decimal>(), body["isCredit"]!.GetValue<bool>()));
            Assert.Equal((1, "Card", "Exclusive", "Charge", 30m, 32m),
                (body["customerId"]!.GetValue<int>(), body["payment"]!.GetValue<string>(), body["gstCalculationMode"]!.GetValue<string>(),
                 body["shippingChargeMode"]!.GetValue<string>(), body["shippingChargeAmount"]!.GetValue<decimal>(), body["billDiscount"]!.GetValue<decimal>()));
            Assert.Equal(new[] { "1:0:2:50:2.5", "2:0:1:180:9", "0:1:1:40:9" },
                body["items"]!.AsArray().Select(i => $"{i!["finishedProductId"]}:{i["resaleProductId"]}:{i["qty"]}:{i["unitRate"]}:{i["sgstPercent"]}"));
            await Ui.Until(() => Lines(form).Count == 0, "the cleared bill");
        });
    }

    private static string Names(BillingFormErp form) => string.Join(",", Lines(form).Select(r => r.Cells["ProductName"].Value));

    [Fact]
    public void BillsWaitInWorkspaceTabsAndAHeldBillIsRecalledIntoANewTab()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            var tabs = F<TabControl>(form, "_tabsBills");
            SelectParty(F<ComboBox>(form, "_cmbCustomer"), "Bala");
            await AddBySearchAsync(form, "RICE1");
            F<Button>(form, "_btnNewBill").PerformClick();
            Assert.Equal((2, ""), (tabs.TabCount, Names(form)));
            await AddBySearchAsync(form, "OIL1");
            tabs.SelectedIndex = 0;
            Assert.Equal("Rice 1kg", Names(form));
            Assert.Contains("Bala", F<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());
            tabs.SelectedIndex = 1;
            Assert.Equal("Oil 1L", Names(form));

            F<Button>(form, "_btnBillHold").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Method == "POST" && r.Route == "/sales/holds") && Names(form) == "", "the hold");
            var hold = LastBody(standIn, "POST", "/sales/holds");
            Assert.Equal("Oil 1L", hold["payload"]!["lines"]![0]!["productName"]!.GetValue<string>());

            var recall = Ui.Expect("Recall hold bill", dlg =>
            {
                var grid = Ui.Find<DataGridView>(dlg);
                Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));
            });
            F<Button>(form, "_btnRecall").PerformClick();
            await Ui.Until(() => recall.Seen && tabs.TabCount == 3 && Names(form) == "Oil 1L", "the recalled bill in a new tab");
            Assert.Equal(2, tabs.SelectedIndex);
            await SettleAsync(form);
        });
    }

    [Fact]
    public void ABillWithoutACustomerOrWithoutLinesGetsTheScreensMessage()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn);
            await AddBySearchAsync(form, "RICE1");
            F<ComboBox>(form, "_cmbCustomer").SelectedIndex = -1;
            var noParty = Ui.ExpectMessage();
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => noParty.Seen, "the party message");
            Assert.Equal("Select a valid customer.", noParty.Message);

            SelectParty(F<ComboBox>(form, "_cmbCustomer"), "Arun");
            F<DataGridView>(form, "_grid").Rows.Remove(Lines(form)[0]);
            await Task.Delay(800);
            var noLines = Ui.ExpectMessage();
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => noLines.Seen, "the empty bill message");
            Assert.Equal("Add at least one product before saving.", noLines.Message);
            Assert.DoesNotContain(standIn.Server.Requests, r => r.Route == "/sales/invoices");
            await SettleAsync(form);
        });
    }

    private static string Rows(BillingFormErp form) =>
        string.Join(",", Lines(form).Select(r => $"{r.Cells["ProductName"].Value}:{r.Cells["Qty"].Value}:{r.Cells["UnitRate"].Value}"));

    /// <summary>Answers the reason prompt (ReasonPromptDialog) with the given text.</summary>
    private static Ui.Dialog ExpectReason(string title, string reason) => Ui.Expect(title, dlg =>
    {
        Ui.Find<TextBox>(dlg).Text = reason;
        Ui.Button(dlg, "OK").PerformClick();
    });

    [Fact]
    public void ASavedInvoiceOpensForEditAndIsSavedAgainWithTheReason()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, 1));
            await Ui.Until(() => Lines(form).Count == 2 && F<NumericUpDown>(form, "_numPaid").Value == 280, "the invoice lines and payment");
            Assert.Equal(("Billing (Edit INV-0001)", "Rice 1kg:2:50,Oil 1L:1:180", "280.00", "280.00"),
                (form.Text, Rows(form), Label(form, "_lblGrandTotal"), F<NumericUpDown>(form, "_numPaid").Value.ToString("0.00")));
            Assert.Contains("Arun", F<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());

            Lines(form)[1].Cells["Qty"].Value = "2";
            F<NumericUpDown>(form, "_numPaid").Value = 460;
            Assert.Equal("460.00", Label(form, "_lblGrandTotal"));
            var reason = ExpectReason("Reason to update bill", "One more oil");
            var saved = Ui.ExpectMessage();
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => reason.Seen && saved.Seen, "the reason and the save");
            var body = LastBody(standIn, "POST", "/sales/invoices");
            Assert.Equal((1, "One more oil", 460m), (body["convertFromInvoiceId"]!.GetValue<int>(), body["updateReason"]!.GetValue<string>(), body["paid"]!.GetValue<decimal>()));
            Assert.Equal(new[] { "1:2:50", "2:2:180" }, body["items"]!.AsArray().Select(i => $"{i!["finishedProductId"]}:{i["qty"]}:{i["unitRate"]}"));
            await SettleAsync(form);
        });
    }

    [Fact]
    public void APartialReturnCreditsTheReturnedQuantityOfTheBill()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, 1, isPartialReturn: true));
            await Ui.Until(() => Lines(form).Count == 2, "the returnable lines");
            Assert.Equal(("Partial return — bill INV-0001", "Save return"), (form.Text, F<Button>(form, "_btnSave").Text));
            Assert.Equal(new[] { "0", "0" }, Lines(form).Select(r => r.Cells["Qty"].Value?.ToString()));

            Lines(form)[0].Cells["Qty"].Value = "5";
            Assert.Equal("2", Lines(form)[0].Cells["Qty"].Value?.ToString());
            Lines(form)[0].Cells["Qty"].Value = "1";
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            var reason = ExpectReason("Partial return — enter reason", "Damaged pack");
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => confirm.Seen && reason.Seen, "the confirmation and the reason");
            Assert.Contains("Total credit: 50.00", confirm.Message);
            var done = Ui.ExpectMessage();
            await Ui.Until(() => done.Seen, "the return message");
            Assert.Equal("Sales return saved for bill INV-0001.", done.Message);
            var body = LastBody(standIn, "POST", "/sales/credit-notes/from-invoice");
            Assert.Equal((1, "RETURN", "Damaged pack"), (body["invoiceId"]!.GetValue<int>(), body["noteType"]!.GetValue<string>(), body["reason"]!.GetValue<string>()));
            Assert.Equal("11:1:50", $"{body["lines"]![0]!["invoiceLineId"]}:{body["lines"]![0]!["qty"]}:{body["lines"]![0]!["unitRate"]}");
            await SettleAsync(form);
        });
    }

    [Fact]
    public void ASalesOrderBecomesABillForItsRemainingQuantity()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, orderMode: false, fromSalesOrderId: 1));
            await Ui.Until(() => Lines(form).Count == 1 && form.Text != "Billing", "the order line");
            Assert.Equal(("Billing (from order SO-0001)", "Rice 1kg:2:50"), (form.Text, Rows(form)));
            Assert.Contains("Bala", F<ComboBox>(form, "_cmbCustomer").SelectedItem!.ToString());
            F<NumericUpDown>(form, "_numPaid").Value = 100;
            var saved = Ui.ExpectMessage();
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => saved.Seen, "the save");
            var body = LastBody(standIn, "POST", "/sales/invoices");
            Assert.Equal((1, 2, 2m), (body["convertSalesOrderId"]!.GetValue<int>(), body["customerId"]!.GetValue<int>(), body["items"]![0]!["qty"]!.GetValue<decimal>()));
            await SettleAsync(form);
        });
    }

    [Fact]
    public void AB2bOrderBecomesACreditBillMarkedAsB2b()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await OpenBillingAsync(standIn, () => new BillingFormErp(standIn.Api, orderMode: false, fromB2bOrderId: 1));
            await Ui.Until(() => Lines(form).Count == 1 && form.Text != "Billing", "the B2B order line");
            Assert.Equal(("Billing (from B2B order B2B-0001)", "Oil 1L:4:170", "Deliver Monday"), (form.Text, Rows(form), F<TextBox>(form, "_txtRemarks").Text));
            Assert.True(F<CheckBox>(form, "_chkCredit").Checked);
            var credit = Ui.ExpectMessage(DialogResult.Yes);
            F<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => credit.Seen, "the credit question");
            var saved = Ui.ExpectMessage();
            await Ui.Until(() => saved.Seen, "the save");
            var body = LastBody(standIn, "POST", "/sales/invoices");
            Assert.Equal((1, "B2B", true, 1), (body["convertB2bOrderId"]!.GetValue<int>(), body["saleSource"]!.GetValue<string>(), body["isCredit"]!.GetValue<bool>(), body["customerId"]!.GetValue<int>()));
            await SettleAsync(form);
        });
    }

    private const string PrinterOutput = "/var/spool/cups-pdf/out";

    private static List<string> PrintedFiles() => Directory.Exists(PrinterOutput) ? Directory.GetFiles(PrinterOutput).ToList() : new List<string>();

    /// <summary>The text of the next PDF the CUPS queue writes after <paramref name="before"/>.</summary>
    private static string NextPrintedText(List<string> before)
    {
        string? pdf = null;
        for (var i = 0; i < 150 && pdf == null; i++)
        {
            Thread.Sleep(200);
            pdf = Directory.GetFiles(PrinterOutput).Except(before).FirstOrDefault(f => new FileInfo(f).Length > 0);
        }
        Assert.NotNull(pdf);
        Thread.Sleep(500);
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!.StandardOutput.ReadToEnd();
    }

    private static int BillRows(Form form) => F<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    private static async Task<SalesInvoiceListForm> OpenBillListAsync(StandIn standIn, Action<int>? openBilling = null)
    {
        await standIn.SignInAsync("owner", "pw1");
        var form = new SalesInvoiceListForm(standIn.Api, openBilling: openBilling, openBillingPartialReturn: null);
        form.Show();
        await Ui.Until(() => F<DataGridView>(form, "_grid").Columns.Contains("InvoiceNumber") && BillRows(form) == 1, "the bill list");
        return form;
    }

    [Fact]
    public void TheBillListSearchesOpensABillForEditAndDeletesItWithAReason()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var opened = 0;
            var form = await OpenBillListAsync(standIn, id => opened = id);
            var grid = F<DataGridView>(form, "_grid");
            Assert.Equal("INV-0001", grid.Rows[0].Cells["InvoiceNumber"].Value?.ToString());
            F<TextBox>(form, "_txtBillNo").Text = "INV-0001";
            await Ui.Until(() => !F<bool>(form, "_reloadInFlight"), "the first load to finish");
            Ui.Button(form, "Load").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/sales/invoices" && r.Query.TryGetValue("billNo", out var b) && b == "INV-0001"), "the bill number search");

            grid.CurrentCell = grid.Rows[0].Cells["PartyName"];
            Ui.Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(grid.Columns["PartyName"].Index, 0));
            Assert.Equal(1, opened);

            var reason = ExpectReason("Delete bill — enter reason", "Entered twice");
            var confirm = Ui.ExpectMessage(DialogResult.Yes);
            F<Button>(form, "_btnDelete").PerformClick();
            await Ui.Until(() => BillRows(form) == 0, "the list without the deleted bill");
            Assert.True(reason.Seen && confirm.Seen);
            Assert.Equal("Entered twice", JsonNode.Parse(standIn.Server.Requests.Last(r => r.Method == "DELETE").Body)!["reason"]!.GetValue<string>());
            Assert.Equal("/sales/invoices/1", standIn.Server.Requests.Last(r => r.Method == "DELETE").Route);
        });
    }

    [Fact]
    public void TheBillListPrintsTheClassicInvoiceToThePrinter()
    {
        using var standIn = new StandIn(Seed);
        var before = PrintedFiles();
        Ui.Run(async () =>
        {
            var form = await OpenBillListAsync(standIn);
            var grid = F<DataGridView>(form, "_grid");
            grid.CurrentCell = grid.Rows[0].Cells["InvoiceNumber"];
            F<Button>(form, "_btnPrint").PerformClick();
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/sales/invoices/1"), "the invoice fetch");
            await Task.Delay(1500);
        });
        var text = NextPrintedText(before);
        // Mono's print surface is drawn 100/72 larger than the page, so only the left part of the
        // page is read back.
        Assert.Contains("INV-0001", text);
        Assert.Contains("Bill to: Arun Stores", text);
        Assert.Contains("Rice 1kg", text);
        Assert.Contains("Oil 1L", text);
    }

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
            await Task.Delay(500);
            Ui.Button(preview, "Print").PerformClick();
            await Task.Delay(8000);
        });
        // The page comes back from chromium through the PDF queue (its text is not extractable).
        Assert.NotEmpty(NextPrintedText(before));
    }
}
