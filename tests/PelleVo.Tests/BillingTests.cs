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
}
