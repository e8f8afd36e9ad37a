/*
 * Each test builds its own StandIn from the seed file, runs its UI steps inside Ui.Run and
 * disposes the StandIn at the end, so no state is shared between tests. Open signs in, shows the
 * form and waits for its first rows. Reload then sets the period and filters, presses Load and
 * hands back the query that StandIn's server logged for the route. ExportExcel saves the grid
 * through the Save As dialog and reads the workbook back. For search cases, Narrow swaps in a
 * one-row answer for a route and returns the full document, which the test puts back afterwards.
 */
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;
using PelleVo.ApiClient;
using PelleVo.UI.Forms;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// The report screens, opened with the constructor calls MainForm.OpenScreen makes, against the
/// stand-in holding the rows of seeds/reports.json: the period and filters reach the query, the
/// grid shows the rows, the totals the screen computes add up, and Excel export writes them.
/// </summary>
public class ReportsTests
{
    /// <summary>
    /// Every StandIn in this class is built from this seed, so the expected names, ids and totals
    /// asserted below come from its rows.
    /// </summary>
    private const string Seed = "seeds/reports.json";

    /// <summary>
    /// Every grid helper below goes through this lookup, so each of them reads whichever
    /// DataGridView Ui.Find returns for the form.
    /// </summary>
    private static DataGridView Grid(Form form) => Ui.Find<DataGridView>(form);

    /// <summary>
    /// The placeholder row for new entries is skipped, so an empty grid counts 0 even if it offers
    /// a new row.
    /// </summary>
    private static int Rows(Form form) => Grid(form).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    /// <summary>
    /// A null cell value reads as an empty string, so the comparison stays a string compare and
    /// cannot throw.
    /// </summary>
    private static string Cell(Form form, int row, string column) => Grid(form).Rows[row].Cells[column].Value?.ToString() ?? "";

    /// <summary>
    /// Flattens every cell of every row, the new-entry row included, into one list of strings so a
    /// test can check that a value appears anywhere in the grid; null values become empty strings.
    /// </summary>
    private static List<string> GridText(Form form) =>
        Grid(form).Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Select(c => c.Value?.ToString() ?? "").ToList();

    /// <summary>
    /// Reads the most recent request logged for the route; Last throws if the route was never
    /// called, so callers only use it after a request has been seen.
    /// </summary>
    private static Dictionary<string, string> Query(StandIn standIn, string route) => standIn.Server.Requests.Last(r => r.Route == route).Query;

    /// <summary>
    /// Counting requests per route lets a caller take a count before an action and then wait for it
    /// to rise, which tells a new request apart from earlier ones.
    /// </summary>
    private static int Sent(StandIn standIn, string route) => standIn.Server.Requests.Count(r => r.Route == route);

    /// <summary>Selects the item shown as <paramref name="text"/> in whichever combo holds it.</summary>
    private static void Pick(Form form, string text)
    {
        // The first combo whose items include the text wins, so the helper depends on that text
        // appearing in only one combo on the screen.
        var combo = Ui.All<ComboBox>(form).First(c => c.Items.Cast<object>().Any(i => i.ToString() == text));
        // Setting SelectedIndex rather than Text raises the combo's selection change, so screens
        // that reload or fill other combos on change react as if a user picked the item.
        combo.SelectedIndex = combo.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(text);
    }

    /// <summary>Signs in, shows the screen and waits for its first rows.</summary>
    private static async Task<Form> Open(StandIn standIn, Func<DorreViaApiClient, Form> make, int rows = 2)
    {
        // Signing in comes before the form is built, because the form is handed standIn.Api and
        // starts loading as soon as it is shown.
        await standIn.SignInAsync("owner", "pw1");
        var form = make(standIn.Api);
        form.Show();
        // The default of 2 matches the two data rows most seeded routes answer with; the tax
        // screens pass 3 because their grids also carry a totals row.
        await Ui.Until(() => Rows(form) == rows, $"{rows} rows in {form.Text}");
        return form;
    }

    /// <summary>
    /// Picks the oldest financial year of the screen's period bar (unless <paramref name="period"/>
    /// is false), lets <paramref name="setUp"/> set the filters, presses Load and returns the query
    /// that reached <paramref name="route"/>, having checked the year's dates in it.
    /// </summary>
    private static async Task<Dictionary<string, string>> Reload(StandIn standIn, Form form, string route, Action? setUp = null, bool period = true, int rows = 2)
    {
        // These stay empty when period is false, and the wait below then skips the from check.
        var from = "";
        var to = "";
        if (period)
        {
            // The Financial year radio button has to be checked before the year combo is used.
            Ui.Find<RadioButton>(form, r => r.Text == "Financial year").Checked = true;
            // The year combo is recognised by its first item having the shape of four digits, a
            // dash and two digits, so this finds the period bar's year list without knowing its
            // name.
            var fy = Ui.All<ComboBox>(form).First(c => c.Items.Count > 0 && System.Text.RegularExpressions.Regex.IsMatch(c.Items[0].ToString()!, @"^\d{4}-\d{2}$"));
            fy.SelectedIndex = 0;
            // Only the first four digits are read; for a first item of 2024-25, year is 2024, from
            // becomes 2024-04-01 and to becomes 2025-03-31.
            var year = int.Parse(fy.Items[0].ToString()!.Substring(0, 4), CultureInfo.InvariantCulture);
            (from, to) = ($"{year}-04-01", $"{year + 1}-03-31");
        }

        // Filters are applied after the period, so a filter that reloads on change already carries
        // the chosen year in its own request.
        setUp?.Invoke();
        // Filters that reload on change have sent their own requests; let them land first so the
        // last request is the one Load sends.
        for (var seen = -1; seen != standIn.Server.Requests.Count; await Task.Delay(300))
            seen = standIn.Server.Requests.Count;
        // The count is taken after the quiet period, so only a request sent by the Load click
        // below can make it rise.
        var sent = Sent(standIn, route);
        // Keeping the old DataSource lets the wait tell a grid rebound from the new answer apart
        // from the rows that were already showing.
        var old = Grid(form).DataSource;
        Ui.Button(form, "Load").PerformClick();
        // All four conditions must hold together. There must be a new request to the route, its
        // from must match the chosen year when a period is used, and the grid must be rebound. The
        // row count must also equal rows, so assertions never run against a half-finished reload.
        await Ui.Until(() => Sent(standIn, route) > sent && (!period || Query(standIn, route)["from"] == from) && Grid(form).DataSource != old && Rows(form) == rows, "the reload");
        // The same last request that the wait checked is read again here and handed back for the
        // caller's filter assertions.
        var q = Query(standIn, route);
        if (period)
            Assert.Equal((from, to), (q["from"], q["to"]));
        return q;
    }

    /// <summary>Makes the route answer with its first row only, as the server answers a search; returns the whole document.</summary>
    private static async Task<string> Narrow(StandIn standIn, string route)
    {
        // The current document is serialised to a string first, so the returned copy is
        // independent of the edits made below.
        var full = standIn.Server.Document(route)!.ToJsonString();
        var found = System.Text.Json.Nodes.JsonNode.Parse(full)!;
        // The first row is deep-cloned because a JsonNode can belong to only one parent; the new
        // array replaces rows and leaves the other fields of the document as they were.
        found["rows"] = new System.Text.Json.Nodes.JsonArray(found["rows"]![0]!.DeepClone());
        // The narrowed document is sent through the API client, so later requests to the route
        // answer with one row until the full text is put back.
        await standIn.Api.PutJsonRawAsync(route, found.ToJsonString());
        return full;
    }

    /// <summary>Presses Export Excel, saves through the Save As dialog into a temp file and reads the workbook back.</summary>
    private static async Task<List<string[]>> ExportExcel(Form form, string message = "Exported.")
    {
        // A fresh GUID name in the temp folder keeps parallel or repeated exports from writing
        // over each other.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        // The message and dialog handlers are registered before the click, because the click opens
        // modal windows that would otherwise block with nothing to answer them.
        var done = Ui.ExpectMessage();
        Ui.Expect("Save As", dlg =>
        {
            // The file name box is found as the editable combo of exactly type ComboBox, which
            // skips any derived combo types in the dialog, and its text is set to the full temp
            // path.
            Ui.All<ComboBox>(dlg).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            // The ampersand is removed because button captions may mark their access key with it,
            // as in &Save.
            Ui.All<Button>(dlg).First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        });
        Ui.Button(form, "Export Excel").PerformClick();
        // Waiting for the message box means the file is fully written before it is opened.
        await Ui.Until(() => done.Seen, "the export message");
        // Most screens report Exported.; the voucher ledger and party balance screens pass Excel
        // file saved. instead.
        Assert.Equal(message, done.Message);
        using var book = new XLWorkbook(path);
        // Only used rows and used cells are read, so each array holds a row's non-empty cells as
        // formatted text and blank cells shift later values left.
        var rows = book.Worksheets.First().RowsUsed()
            .Select(r => r.CellsUsed().Select(c => c.GetFormattedString()).ToArray()).ToList();
        File.Delete(path);
        return rows;
    }

    /// <summary>
    /// A value passes if any row contains it as a whole cell, whatever its column; AssertSheetHas
    /// is order-free and fails on the first value that no row holds.
    /// </summary>
    private static void AssertSheetHas(List<string[]> sheet, params string[] values)
    {
        foreach (var v in values)
            Assert.Contains(sheet, row => row.Contains(v));
    }

    /// <summary>The value of the totals row's column, as a number.</summary>
    private static decimal Total(Form form, string labelColumn, string label, string column)
    {
        // Single throws if no row or more than one row has the label, so this also checks that the
        // screen adds exactly one totals row.
        var row = Grid(form).Rows.Cast<DataGridViewRow>().Single(r => r.Cells[labelColumn].Value?.ToString() == label);
        // NumberStyles.Any with the current culture accepts group separators and currency signs as
        // the grid writes them; under de-DE, 2.700,00 reads as 2700.
        return decimal.Parse(row.Cells[column].Value!.ToString()!, NumberStyles.Any, CultureInfo.CurrentCulture);
    }

    /// <summary>Screens whose whole path is the period, the rows and the export.</summary>
    private static readonly Dictionary<string, (Func<DorreViaApiClient, Form> Make, string Route, string First, string Second)> PeriodReports = new()
    {
        ["RPT_CANCELLED_BILLS"] = (a => new CancelledBillsReportForm(a), "/reports/cancelled-bills", "INV-101", "INV-102"),
        ["RPT_RETURNED_BILLS"] = (a => new ReturnedBillsReportForm(a), "/reports/returned-bills", "INV-101", "INV-102"),
        ["RPT_DELETED_INVOICES"] = (a => new DeletedInvoicesReportForm(a), "/reports/deleted-invoices", "INV-101", "INV-102"),
        ["RPT_EDITED_INVOICES"] = (a => new EditedInvoicesReportForm(a), "/reports/edited-invoices", "INV-101", "INV-102"),
        ["RPT_DELETED_STOCK"] = (a => new DeletedStockReportForm(a), "/reports/deleted-stock", "Rice 1kg", "Toor Dal"),
        ["RPT_FP_STOCK_HISTORY"] = (a => new StockTxnHistoryReportForm(a, "Finished product stock history", "/reports/finished-product-stock-history", "finished-product-stock-history", "FP stock history"), "/reports/finished-product-stock-history", "Rice 1kg", "Toor Dal"),
        ["RPT_RM_CONSUMED"] = (a => new RmConsumedReportForm(a), "/reports/raw-material-consumed", "Paddy", "Gunny bag"),
        ["RPT_RM_STOCK"] = (a => new RmStockReportForm(a), "/reports/raw-material-stock", "Rice 1kg", "Toor Dal"),
        ["RPT_FP_STOCK"] = (a => new FpStockReportForm(a), "/reports/finished-product-stock", "Rice 1kg", "Toor Dal"),
        ["RPT_REFILL_RM"] = (a => new RefillRmReportForm(a), "/reports/raw-material-refill", "Rice 1kg", "Toor Dal"),
        ["RPT_REFILL_FP"] = (a => new RefillFpReportForm(a), "/reports/finished-product-refill", "Rice 1kg", "Toor Dal"),
        ["RPT_SUPPLIER_OUTSTANDING"] = (a => new SupplierReportForm(a, "Supplier outstanding", "/reports/supplier-outstanding", "supplier-outstanding"), "/reports/supplier-outstanding", "Sri Mills", "Vel Packs"),
        ["RPT_REFERRAL_COUPONS"] = (a => new ReferralCouponReportForm(a), "/reports/referral-coupons", "REF-1", "REF-2"),
        ["RPT_CREDIT_PAYMENTS"] = (a => new CreditPaymentsAuditReportForm(a, false), "/reports/credit-payments", "Arun Stores", "Kumar Agencies"),
        ["RPT_MILK_STOCK"] = (a => new AldefenMilkPeriodReportForm(a, "Milk stock report", "/reports/aldefen-milk/stock", "milk-stock", "Milk stock"), "/reports/aldefen-milk/stock", "01-04-2025", "02-04-2025"),
    };

    [Theory]
    [InlineData("RPT_CANCELLED_BILLS")]
    [InlineData("RPT_RETURNED_BILLS")]
    [InlineData("RPT_DELETED_INVOICES")]
    [InlineData("RPT_EDITED_INVOICES")]
    [InlineData("RPT_DELETED_STOCK")]
    [InlineData("RPT_FP_STOCK_HISTORY")]
    [InlineData("RPT_RM_CONSUMED")]
    [InlineData("RPT_RM_STOCK")]
    [InlineData("RPT_FP_STOCK")]
    [InlineData("RPT_REFILL_RM")]
    [InlineData("RPT_REFILL_FP")]
    [InlineData("RPT_SUPPLIER_OUTSTANDING")]
    [InlineData("RPT_REFERRAL_COUPONS")]
    [InlineData("RPT_CREDIT_PAYMENTS")]
    [InlineData("RPT_MILK_STOCK")]
    public void PeriodReportSendsThePeriodShowsTheRowsAndExportsThem(string code)
    {
        // Each dictionary entry gives the constructor call, the route Reload waits on, and two
        // values that must appear both in the grid and in the exported sheet.
        var (make, route, first, second) = PeriodReports[code];
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // Open waits for two rows, so the seed must answer every route in PeriodReports with
            // exactly two rows.
            var form = await Open(standIn, make);
            await Reload(standIn, form, route);
            Assert.Contains(first, GridText(form));
            Assert.Contains(second, GridText(form));
            AssertSheetHas(await ExportExcel(form), first, second);
        });
    }

    [Theory]
    [InlineData("RPT_CUSTOMERS")]
    [InlineData("RPT_DEALERS")]
    public void PartyRegistrationReportSendsPeriodAndCountModeAndExports(string code)
    {
        // The cast on the first branch gives the conditional a delegate type, which the plain
        // lambda in the second branch can then convert to.
        var (make, route, name) = code == "RPT_CUSTOMERS"
            ? ((Func<DorreViaApiClient, Form>)(a => new CustomersReportForm(a)), "/reports/party/customers", "Bala Mart")
            : (a => new DealersReportForm(a), "/reports/party/dealers", "Mani Traders");
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, make);
            // The request sent when the form first opens already carries mode DETAIL, before any
            // filter is touched.
            Assert.Equal("DETAIL", Query(standIn, route)["mode"]);
            // The count-mode combo is recognised as the one with exactly two items whose second
            // starts with Count by day; picking index 1 must turn the query's mode to COUNT.
            var q = await Reload(standIn, form, route, () => Ui.Find<ComboBox>(form, c => c.Items.Count == 2 && c.Items[1].ToString()!.StartsWith("Count by day")).SelectedIndex = 1);
            Assert.Equal("COUNT", q["mode"]);
            Assert.Contains(name, GridText(form));
            AssertSheetHas(await ExportExcel(form), name);
        });
    }

    [Fact]
    public void BillRegisterSendsTheBillTypeAndExportsTheRows()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new BillRegisterReportForm(a));
            // Picking Dealer bills only must reach the query as partyKind DEALER, and the sheet
            // must still hold both bill numbers.
            var q = await Reload(standIn, form, "/reports/bill-register", () => Pick(form, "Dealer bills only"));
            Assert.Equal("DEALER", q["partyKind"]);
            AssertSheetHas(await ExportExcel(form), "INV-101", "INV-102");
        });
    }

    [Fact]
    public void BillCrossVerifySendsChannelAndBillScope()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new BillCrossVerifyReportForm(a));
            var q = await Reload(standIn, form, "/reports/bill-cross-verify", () =>
            {
                // Two combos are set before Load, and each Pick finds its own combo by the item
                // text, so both filters travel in one request.
                Pick(form, "Offline only");
                Pick(form, "Cancelled only");
            });
            Assert.Equal(("OFFLINE", "CANCELLED"), (q["channel"], q["billScope"]));
            AssertSheetHas(await ExportExcel(form), "Rice 1kg", "Toor Dal");
        });
    }

    [Theory]
    [InlineData("RPT_UNUSED_BILL_NUMBERS")]
    [InlineData("RPT_CREDIT_SUMMARY")]
    public void ReportWithoutPeriodShowsAndExportsItsRows(string code)
    {
        // Same cast pattern as in the party registration test; the credit summary and the unused
        // bill numbers screens share this path.
        var (make, route, first) = code == "RPT_CREDIT_SUMMARY"
            ? ((Func<DorreViaApiClient, Form>)(a => new CreditSummaryReportForm(a)), "/reports/credit-summary", "Arun Stores")
            : (a => new UnusedBillNumbersReportForm(a), "/reports/unused-bill-numbers", "INV-7");
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, make);
            // With period false Reload neither touches the period bar nor checks from or to,
            // because these screens send no period.
            await Reload(standIn, form, route, period: false);
            Assert.Contains(first, GridText(form));
            AssertSheetHas(await ExportExcel(form), first);
        });
    }

    [Fact]
    public void FixedAssetsReportSendsTheStatus()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new FixedAssetsReportForm(a));
            // The status goes to the server as the text shown in the combo, Disposed, not as an
            // upper-case code.
            var q = await Reload(standIn, form, "/reports/fixed-assets", () => Pick(form, "Disposed"));
            Assert.Equal("Disposed", q["status"]);
            AssertSheetHas(await ExportExcel(form), "Delivery van", "Billing PC");
        });
    }

    [Fact]
    public void CreditCollectionsSendsPartyEntryTypeAndPending()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new CreditCollectionsReportForm(a));
            var q = await Reload(standIn, form, "/reports/credit-collections", () =>
            {
                Pick(form, "Dealer");
                Pick(form, "Still pending");
            });
            // Picking Still pending as the entry type must send includePending 1 even though the
            // checkbox is not ticked by the test.
            Assert.Equal(("DEALER", "PENDING", "1"), (q["partyKind"], q["entryType"], q["includePending"]));
            // With Still pending picked, the Include pending checkbox is disabled, so a user
            // cannot turn the pending rows off against the chosen entry type.
            Assert.False(Ui.Find<CheckBox>(form, c => c.Text == "Include pending").Enabled);
            AssertSheetHas(await ExportExcel(form), "Arun Stores", "Bala Mart");

            // The server answers a search with the rows it finds; clearing the search asks it again.
            var full = await Narrow(standIn, "/reports/credit-collections");
            // The search box is found by its width of 320, the only property this test uses to
            // pick it out.
            var search = Ui.Find<TextBox>(form, t => t.Width == 320);
            search.Text = "Arun";
            // rows: 1 makes Reload wait for the narrowed answer, and the returned query must carry
            // the typed text as search.
            Assert.Equal("Arun", (await Reload(standIn, form, "/reports/credit-collections", rows: 1))["search"]);
            // The full document goes back before the search is cleared, so the follow-up request
            // sees both rows again.
            await standIn.Api.PutJsonRawAsync("/reports/credit-collections", full);
            search.Text = "";
            // No Load press follows: emptying the search alone must bring back the two rows.
            await Ui.Until(() => Rows(form) == 2, "the rows of the cleared search");
        });
    }

    [Fact]
    public void CustomerAdvancesSendsPartyKindAndOpenOnly()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new CustomerAdvancesReportForm(a));
            // The query sent when the form first opens has openOnly 1, so the checkbox starts
            // ticked.
            Assert.Equal("1", Query(standIn, "/reports/customer-advances")["openOnly"]);
            var q = await Reload(standIn, form, "/reports/customer-advances", () => Pick(form, "Customer only"));
            Assert.Equal("CUSTOMER", q["partyKind"]);
            var sent = Sent(standIn, "/reports/customer-advances");
            // Unticking the checkbox must send a new request by itself, without pressing Load.
            Ui.Find<CheckBox>(form, c => c.Text == "Open advances only").Checked = false;
            await Ui.Until(() => Sent(standIn, "/reports/customer-advances") > sent, "the reload without open-only");
            // The last request must now carry openOnly 0, and the grid has to settle back on two
            // rows before the export runs.
            Assert.Equal("0", Query(standIn, "/reports/customer-advances")["openOnly"]);
            await Ui.Until(() => Rows(form) == 2, "the rows");
            AssertSheetHas(await ExportExcel(form), "Arun Stores", "Kumar Agencies");
        });
    }

    [Fact]
    public void ClientSalesSendsPartyTypeThePickedPartyAndPaymentStatus()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new SalesAnalysisReportForm(a, true));
            // Customers only fills the party combo asynchronously, so the wait below has to finish
            // before that party can be picked.
            Pick(form, "Customers only");
            await Ui.Until(() => Ui.All<ComboBox>(form).Any(c => c.Items.Cast<object>().Any(i => i.ToString() == "C001 — Arun Stores")), "the customers to pick");
            var q = await Reload(standIn, form, "/reports/client-sales", () =>
            {
                // The party combo shows a code and a name, yet the query must carry the party's
                // id, 1, as partyId.
                Pick(form, "C001 — Arun Stores");
                Pick(form, "Unpaid");
            });
            Assert.Equal(("CUSTOMER", "1", "UNPAID"), (q["partyType"], q["partyId"], q["paymentStatus"]));
            AssertSheetHas(await ExportExcel(form), "Arun Stores", "Bala Mart");
        });
    }

    [Fact]
    public void ProductSalesSendsTheItemKind()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new SalesAnalysisReportForm(a, false));
            // Product sales sends itemKind FINISHED_PRODUCT for Finished products only, and must
            // not send the paymentStatus filter used by client sales.
            var q = await Reload(standIn, form, "/reports/product-sales", () => Pick(form, "Finished products only"));
            Assert.Equal("FINISHED_PRODUCT", q["itemKind"]);
            Assert.False(q.ContainsKey("paymentStatus"));
            AssertSheetHas(await ExportExcel(form), "Rice 1kg", "Toor Dal");
        });
    }

    [Fact]
    public void UserSalesSendsModeAndThePickedUser()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new UserSalesReportForm(a));
            var q = await Reload(standIn, form, "/reports/user-sales", () =>
            {
                // Summary and the user are picked together; the query must carry mode SUMMARY and
                // the user's id 2, and no customerId key.
                Pick(form, "Summary");
                Pick(form, "Clerk Kumar");
            });
            Assert.Equal(("SUMMARY", "2"), (q["mode"], q["userId"]));
            Assert.False(q.ContainsKey("customerId"));
            AssertSheetHas(await ExportExcel(form), "INV-101", "INV-102");
        });
    }

    [Fact]
    public void VoucherLedgerAsksForAPartyThenLoadsItsLinesAndExports()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // This form is built directly rather than through Open, because it shows no rows until
            // a party is chosen.
            await standIn.SignInAsync("owner", "pw1");
            var form = new VoucherLedgerReportForm(standIn.Api);
            form.Show();
            // A combo holding three items marks that the party list has loaded.
            await Ui.Until(() => Ui.All<ComboBox>(form).Any(c => c.Items.Count == 3), "the parties");
            var ask = Ui.ExpectMessage();
            // Pressing Load with no party must show a prompt and send nothing to the ledger route.
            Ui.Button(form, "Load").PerformClick();
            await Ui.Until(() => ask.Seen, "the party prompt");
            Assert.Equal("Select a party.", ask.Message);
            Assert.Equal(0, Sent(standIn, "/reports/party/voucher-ledger"));

            // The picked party goes to the server as partyKey C:1, a kind letter and an id joined
            // by a colon.
            var q = await Reload(standIn, form, "/reports/party/voucher-ledger", () => Pick(form, "[Customer] C001 — Arun Stores"));
            Assert.Equal("C:1", q["partyKey"]);
            // The second grid row must be the receipt, and its Credit cell's formatted value must
            // show two decimals as 500.00.
            Assert.Equal(("RCPT-4", "500.00"), (Cell(form, 1, "SrNo"), Grid(form).Rows[1].Cells["Credit"].FormattedValue));
            AssertSheetHas(await ExportExcel(form, "Excel file saved."), "INV-101", "RCPT-4");
        });
    }

    [Fact]
    public void AllPartyBalancesSendsThePickedPartyAndExports()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new AllPartyBalancesReportForm(a));
            // The dealer entry is sent as partyKey D:1, yet the grid must still contain other
            // parties' names such as the supplier asserted next.
            var q = await Reload(standIn, form, "/reports/party/all-balances", () => Pick(form, "[Dealer] D001 — Kumar Agencies"));
            Assert.Equal("D:1", q["partyKey"]);
            Assert.Contains("Sri Mills", GridText(form));
            AssertSheetHas(await ExportExcel(form, "Excel file saved."), "Arun Stores", "Sri Mills");
        });
    }

    [Fact]
    public void PartyBalancesAndVoucherHeadingsReadTheNovemberPeriodAndTheVoucherCaptionsItsBalance()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // This test opens screens the way the main form does, by code, so it checks the
            // heading each screen sets when opened from the menu.
            var main = await MainFormScreensTests.MainAsync(standIn, "owner", "pw1");
            Form Screen(string code) => MainFormScreensTests.Open(main, code);
            const string dated = "Dated: 01-11-2026 - 30-11-2026";

            var balances = Screen("RPT_ALL_PARTY_BALANCES");
            await Ui.Until(() => Rows(balances) == 2, "the party balances");
            // _lblP is read by field name, and its text must give the November period as
            // day-month-year dates.
            Assert.Equal(dated, Ui.Field<Label>(balances, "_lblP").Text);
            // The heading must also be written into the exported sheet.
            AssertSheetHas(await ExportExcel(balances, "Excel file saved."), dated);

            var voucher = Screen("RPT_VOUCHER");
            await Ui.Until(() => Ui.All<ComboBox>(voucher).Any(c => c.Items.Count == 3), "the parties");
            // period: false keeps the period bar untouched, so the heading still shows the
            // November period.
            await Reload(standIn, voucher, "/reports/party/voucher-ledger", () => Pick(voucher, "[Customer] C001 — Arun Stores"), period: false);
            // After the ledger loads, the heading adds the party's name after a spaced separator,
            // and the Balance column's header text is Balance.
            Assert.Equal((dated + "   ·   Arun Stores", "Balance"), (Ui.Field<Label>(voucher, "_lblP").Text, Grid(voucher).Columns["Balance"].HeaderText));
            AssertSheetHas(await ExportExcel(voucher, "Excel file saved."), dated);
        });
    }

    [Theory]
    [InlineData("RPT_SALES_ORDERS")]
    [InlineData("RPT_PURCHASE_ORDERS")]
    [InlineData("RPT_ECOMM_ORDERS")]
    [InlineData("RPT_B2B_ORDERS")]
    public void OrderReportSendsStatusAndSearch(string code)
    {
        // Each case gives the status text to pick, the value the query must carry and the order
        // number used as search; ecomm and B2B statuses show the code in brackets and send the
        // bare code.
        var (make, route, status, sent, first) = code switch
        {
            "RPT_SALES_ORDERS" => ((Func<DorreViaApiClient, Form>)(a => new SalesOrderReportForm(a)), "/reports/sales-orders", "Invoiced", "Invoiced", "SO-1"),
            "RPT_PURCHASE_ORDERS" => (a => new PurchaseOrderReportForm(a), "/reports/purchase-orders", "Received", "Received", "PO-1"),
            "RPT_ECOMM_ORDERS" => (a => new EcommOrdersReportForm(a), "/reports/ecomm-orders", "Packed (PACKED)", "PACKED", "EC-1"),
            _ => (a => new B2bOrdersReportForm(a), "/reports/b2b-orders", "Shipped (SHIPPED)", "SHIPPED", "B2B-1"),
        };
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, make);
            var q = await Reload(standIn, form, route, () => Pick(form, status));
            // Both branches yield sent, so the query's status must equal the code from the table,
            // for example PACKED for Packed (PACKED).
            Assert.Equal(status == sent ? status : sent, q["status"]);
            Ui.Find<TextBox>(form, t => t.Width == 320).Text = first;
            // Typing the search alone brings the grid down to one row, while the route still
            // answers with both rows.
            await Ui.Until(() => Rows(form) == 1, "the search");
            // The server answers the search with the rows it finds; clearing the search asks it again.
            var full = await Narrow(standIn, route);
            // Reload with no filter setup now presses Load against the narrowed answer and must
            // see search equal to the order number.
            q = await Reload(standIn, form, route, rows: 1);
            Assert.Equal(first, q["search"]);
            AssertSheetHas(await ExportExcel(form), first);
            // Put back before clearing the search, so the cleared request returns both rows.
            await standIn.Api.PutJsonRawAsync(route, full);
            Ui.Find<TextBox>(form, t => t.Width == 320).Text = "";
            await Ui.Until(() => Rows(form) == 2, "the rows of the cleared search");
            if (code == "RPT_B2B_ORDERS")
            {
                // A period without orders comes back with a null grand total, shown as 0.
                await standIn.Api.PutJsonAsync(route, new { rowCount = 0, totalGrandTotal = (int?)null, rows = Array.Empty<object>() });
                // Load is pressed directly and the wait is only for an empty grid; the status
                // label must then end with the zero count and a total of 0.00.
                Ui.Button(form, "Load").PerformClick();
                await Ui.Until(() => Rows(form) == 0, "the empty period");
                Assert.EndsWith("0 order(s) · Total 0.00", Ui.Field<Label>(form, "lblP").Text);
            }
        });
    }

    [Theory]
    [InlineData("RPT_ECOMM_ORDER_TRAIL")]
    [InlineData("RPT_B2B_ORDER_TRAIL")]
    public void OrderTrailPagesOnTheServer(string code)
    {
        var (make, route, first) = code == "RPT_ECOMM_ORDER_TRAIL"
            ? ((Func<DorreViaApiClient, Form>)(a => new EcommOrderTrailReportForm(a)), "/reports/ecomm-order-trail", "EC-1")
            : (a => new B2bOrderTrailReportForm(a), "/reports/b2b-order-trail", "B2B-1");
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, make);
            // Status SHIPPED is picked by its plain code here, and the query must start at page 1.
            var q = await Reload(standIn, form, route, () => Pick(form, "SHIPPED"));
            Assert.Equal(("SHIPPED", "1"), (q["status"], q["page"]));
            var sent = Sent(standIn, route);
            // Next > must send the same route again with page 2, and the grid must then show two
            // rows for that page.
            Ui.Button(form, "Next >").PerformClick();
            await Ui.Until(() => Sent(standIn, route) > sent, "the second page");
            Assert.Equal("2", Query(standIn, route)["page"]);
            await Ui.Until(() => Rows(form) == 2, "the page rows");
            AssertSheetHas(await ExportExcel(form), first);
        });
    }

    [Fact]
    public void StockBalanceSendsAsOfItemKindAndCategory()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new StockBalanceReportForm(a));
            // The category list loads after the form's first rows, so the test waits for a
            // category before picking it.
            await Ui.Until(() => Ui.All<ComboBox>(form).Any(c => c.Items.Cast<object>().Any(i => i.ToString() == "Grocery")), "the categories");
            var q = await Reload(standIn, form, "/reports/stock-balance", () =>
            {
                // The date field set to 30 April 2025 must reach the query as asOf 2025-04-30;
                // period: false is passed because this screen reports at a date, not over a range.
                Ui.Find<PelleVo.UI.Helpers.PasteableDateField>(form).Value = new DateTime(2025, 4, 30);
                Pick(form, "Raw material");
                Pick(form, "Grocery");
                Ui.Find<CheckBox>(form, c => c.Text == "Include zero balance").Checked = true;
            }, period: false);
            // Raw material is sent as RAW_MATERIAL, the category as its id 1, and the ticked
            // zero-balance box as includeZero 1.
            Assert.Equal(("2025-04-30", "RAW_MATERIAL", "1", "1"), (q["asOf"], q["itemKind"], q["categoryId"], q["includeZero"]));
            // The first grid row, read from its Name column, must be the rice item.
            Assert.Equal("Rice 1kg", Cell(form, 0, "Name"));
            AssertSheetHas(await ExportExcel(form), "Rice 1kg", "Toor Dal");
        });
    }

    [Fact]
    public void OrganicStockSendsAsOfAndCategory()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new OrganicProductsStockBalanceReportForm(a));
            await Ui.Until(() => Ui.All<ComboBox>(form).Any(c => c.Items.Cast<object>().Any(i => i.ToString() == "Grocery")), "the categories");
            var q = await Reload(standIn, form, "/reports/organic-products-stock", () =>
            {
                // Same date and category flow as the stock balance test, without the item kind or
                // zero-balance filters.
                Ui.Find<PelleVo.UI.Helpers.PasteableDateField>(form).Value = new DateTime(2025, 4, 30);
                Pick(form, "Grocery");
            }, period: false);
            Assert.Equal(("2025-04-30", "1"), (q["asOf"], q["categoryId"]));
            AssertSheetHas(await ExportExcel(form), "Organic honey", "Organic jaggery");
        });
    }

    [Fact]
    public void AdvancedTransactionHistorySendsThePickedProducts()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new AdvancedTransactionHistoryForm(a));
            // The query sent when the form first opens has no productIds key while nothing is
            // checked.
            Assert.False(Query(standIn, "/reports/advanced-product-txn-history").ContainsKey("productIds"));
            var picker = Ui.Find<PelleVo.UI.Helpers.SearchableProductMultiSelect>(form);
            // The picker's inner CheckedListBox is private, so it is read through reflection by
            // its field name _list.
            var list = (CheckedListBox)typeof(PelleVo.UI.Helpers.SearchableProductMultiSelect).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(picker)!;
            // Three items mark that the product list has loaded.
            await Ui.Until(() => list.Items.Count == 3, "the products");
            // Checking the third item, index 2, must send productIds 2.
            var q = await Reload(standIn, form, "/reports/advanced-product-txn-history", () => list.SetItemChecked(2, true));
            Assert.Equal("2", q["productIds"]);
            AssertSheetHas(await ExportExcel(form), "Rice 1kg");
        });
    }

    [Fact]
    public void ProjectReportSendsTheProject()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // The last argument lists the total fields this screen is built with; Lake View only
            // becomes pickable once the project list loads.
            var form = await Open(standIn, a => new ConstructionReportForm(a, "Project income", "/reports/construction/project-income", "project-income", "Project income", ["totalAmount", "rowCount"]));
            await Ui.Until(() => Ui.All<ComboBox>(form).Any(c => c.Items.Cast<object>().Any(i => i.ToString() == "Lake View")), "the projects");
            // Picking the project must send its id 1 as projectId.
            var q = await Reload(standIn, form, "/reports/construction/project-income", () => Pick(form, "Lake View"));
            Assert.Equal("1", q["projectId"]);
            AssertSheetHas(await ExportExcel(form), "Advance", "Stage 1");
        });
    }

    [Fact]
    public void TransportProfitAndLossShowsTheResult()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new ConstructionReportForm(a, "Transport profit and loss", "/reports/construction/transport-pl", "transport-profit-loss", "Transport P&L", ["totalPurchaseAmount", "totalAmountReceived", "profitLoss", "rowCount"]));
            var q = await Reload(standIn, form, "/reports/construction/transport-pl");
            // With no project chosen, the transport screen sends no projectId key.
            Assert.False(q.ContainsKey("projectId"));
            // The profit label is expected as the word, two spaces, the rupee sign and 2500
            // formatted with N2 in the current culture, so it follows the culture's separators.
            Assert.Contains(Ui.All<Label>(form), l => l.Text == "Profit  ₹" + 2500m.ToString("N2", CultureInfo.CurrentCulture));
            AssertSheetHas(await ExportExcel(form), "Sand", "Gravel");
        });
    }

    [Theory]
    [InlineData("RPT_MILK_SALES")]
    [InlineData("RPT_MILK_PURCHASE")]
    public void MilkReportSendsItsFilters(string code)
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var sales = code == "RPT_MILK_SALES";
            var route = sales ? "/reports/aldefen-milk/sales" : "/reports/aldefen-milk/purchases";
            // Both cases use the same form class; the named flags choose its filters: staff and
            // customer amount for sales, supplier for purchases.
            var form = await Open(standIn, a => sales
                ? new AldefenMilkPeriodReportForm(a, "Milk sales", "/reports/aldefen-milk/sales", "milk-sales", "Milk sales", staff: true, customerAmount: true)
                : new AldefenMilkPeriodReportForm(a, "Milk purchase from supplier", "/reports/aldefen-milk/purchases", "milk-purchase-from-supplier", "Milk purchases", supplier: true));
            var q = await Reload(standIn, form, route, () =>
            {
                // The picks differ by case: a staff member and a customer for sales, a supplier
                // for purchases.
                foreach (var pick in sales ? new[] { "Ravi", "Lakshmi" } : new[] { "Green Farm" })
                    Pick(form, pick);
            });
            if (sales)
                Assert.Equal(("5", "7"), (q["staffUserId"], q["customerId"]));
            else
                Assert.Equal("3", q["milkSupplierId"]);
            // Subtracting the from and to keys leaves the filter keys, so a sales query must have
            // four keys in all and a purchase query three.
            Assert.Equal(sales ? 2 : 1, q.Count - 2);
            AssertSheetHas(await ExportExcel(form), sales ? "Meena" : "Green Farm");
        });
    }

    [Fact]
    public void MilkRateHistorySendsWhoChangedIt()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new MilkRateHistoryReportForm(a));
            var q = await Reload(standIn, form, "/reports/aldefen-milk/rate-history", () => Pick(form, "Ravi"));
            // The picked user goes to the server as changedByUserId 5, and the export must contain
            // a rate change dated 15-04-2025.
            Assert.Equal("5", q["changedByUserId"]);
            AssertSheetHas(await ExportExcel(form), "15-04-2025");
        });
    }

    [Fact]
    public void Gstr1SendsGstModeAndInvoiceTypeAndTotalsTheTaxColumns()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            // Three rows: the two invoices plus the Total row the screen adds, which is why rows:
            // 3 is passed again below.
            var form = await Open(standIn, a => new GstReportsForm(a), 3);
            var q = await Reload(standIn, form, "/finance/gst/gstr1", () =>
            {
                Pick(form, "Exclude GST");
                Pick(form, "B2B");
            }, rows: 3);
            // Exclude GST is sent as gstMode Exclusive, and the B2B pick as invoiceType B2B.
            Assert.Equal(("Exclusive", "B2B"), (q["gstMode"], q["invoiceType"]));
            // The Total row, found by the word Total in CustomerName, must hold 1770, 1500 and 135
            // in the invoice value, taxable value and central tax columns.
            Assert.Equal((1770m, 1500m, 135m), (Total(form, "CustomerName", "Total", "InvoiceValue"), Total(form, "CustomerName", "Total", "TaxableValue"), Total(form, "CustomerName", "Total", "CentralTaxAmount")));
            var sheet = await ExportExcel(form);
            AssertSheetHas(sheet, "INV-101", "INV-102", "Total");
        });
    }

    [Fact]
    public void HsnSummarySendsThePeriodAndAddsAGrandTotal()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new HsnSummaryReportForm(a), 3);
            var q = await Reload(standIn, form, "/finance/gst/hsn-summary", () => Pick(form, "B2C"), rows: 3);
            Assert.Equal("B2C", q["invoiceType"]);
            // The Grand Total row, found through the Description column, must hold quantity 42,
            // taxable value 2700 and total value 2835.
            Assert.Equal((42m, 2700m, 2835m), (Total(form, "Description", "Grand Total", "TotalQty"), Total(form, "Description", "Grand Total", "TaxableValue"), Total(form, "Description", "Grand Total", "TotalValue")));
            AssertSheetHas(await ExportExcel(form), "Rice", "Pulses", "Grand Total");

            // Under a comma-decimal culture the grid's amounts are written, and so summed, with it.
            await Ui.InCultureAsync("de-DE", async () =>
            {
                // Inside de-DE the reload rebuilds the grid, so its amounts are written with comma
                // decimals, and Total parses them with that same culture.
                await Reload(standIn, form, "/finance/gst/hsn-summary", rows: 3);
                // The same three totals must come out under de-DE, so the screen's summing does
                // not depend on a dot decimal point.
                Assert.Equal((42m, 2700m, 2835m), (Total(form, "Description", "Grand Total", "TotalQty"), Total(form, "Description", "Grand Total", "TaxableValue"), Total(form, "Description", "Grand Total", "TotalValue")));
            });
        });
    }

    [Fact]
    public void Gstr2bSendsThePeriodAndTotalsTheInwardTax()
    {
        using var standIn = new StandIn(Seed);
        Ui.Run(async () =>
        {
            var form = await Open(standIn, a => new Gstr2bReportForm(a), 3);
            // No filter is set, so this checks only the period and the totals row built from the
            // two supplier invoices.
            await Reload(standIn, form, "/finance/gst/gstr2b", rows: 3);
            // The Total row, found through SupplierName, must hold 1522 invoice value, 1400
            // taxable, 50 integrated tax, 36 central tax and 122 total tax.
            Assert.Equal((1522m, 1400m, 50m, 36m, 122m), (Total(form, "SupplierName", "Total", "InvoiceValue"), Total(form, "SupplierName", "Total", "TaxableValue"),
                Total(form, "SupplierName", "Total", "IntegratedTaxAmount"), Total(form, "SupplierName", "Total", "CentralTaxAmount"), Total(form, "SupplierName", "Total", "TotalTaxAmount")));
            // The sheet must hold both supplier invoice numbers and the Total row.
            AssertSheetHas(await ExportExcel(form), "SM-9", "VP-3", "Total");
        });
    }
}
