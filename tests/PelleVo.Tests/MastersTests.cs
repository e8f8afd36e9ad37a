using System.Text.Json.Nodes;
using PelleVo.UI.Forms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The master screens, opened with the constructor calls MainForm.OpenScreen makes.</summary>
public class MastersTests
{
    private static DataGridView Grid(Form form) => Ui.Find<DataGridView>(form);

    private static int Rows(Form form) => Grid(form).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow);

    private static string Cell(Form form, int row, string column) => Grid(form).Rows[row].Cells[column].Value?.ToString() ?? "";

    private static JsonArray Stored(StandIn standIn, string route) => (JsonArray)standIn.Server.Document(route)!;

    [Fact]
    public void CustomerMasterListsSearchesPagesAddsEditsAndDeletes()
    {
        using var standIn = new StandIn();
        Ui.Run(async () =>
        {
            await standIn.SignInAsync("owner", "pw1");
            var form = new MasterCrudForm(standIn.Api, "customers", "Customer Master");
            form.Show();
            await Ui.Until(() => Rows(form) == 6, "the six customers");

            var search = Ui.Find<TextBox>(form, t => (t.Tag as string) == "SearchTextBox");
            search.Text = "bala";
            await Ui.Until(() => Rows(form) == 1, "the search result");
            Assert.Equal("Bala Mart", Cell(form, 0, "CustomerName"));
            Assert.Contains(standIn.Server.Requests, r => r.Route == "/masters/customers" && r.Query.TryGetValue("search", out var q) && q == "bala");
            Ui.Button(form, AppShortcuts.ClearLabel).PerformClick();
            await Ui.Until(() => Rows(form) == 6, "the cleared list");

            Ui.Find<ComboBox>(Ui.Find<GridPaginationBar>(form)).SelectedItem = 5;
            await Ui.Until(() => Rows(form) == 5, "a page of five");
            Ui.Button(form, "Next >").PerformClick();
            await Ui.Until(() => Rows(form) == 1, "the second page");
            Assert.Equal("Fathima Stores", Cell(form, 0, "CustomerName"));
            Assert.Equal(("2", "5"), (standIn.Server.Requests.Last().Query["page"], standIn.Server.Requests.Last().Query["pageSize"]));
            Ui.Find<ComboBox>(Ui.Find<GridPaginationBar>(form)).SelectedItem = 50;
            await Ui.Until(() => Rows(form) == 6, "all customers again");

            var required = Ui.ExpectMessage();
            var added = Ui.Expect("Add — Customer Master", dlg =>
            {
                Ui.Button(dlg, "Save").PerformClick();
                Ui.Find<TextBox>(dlg, t => t.Name == "CustomerName").Text = "Gokul Mart";
                Ui.Find<TextBox>(dlg, t => t.Name == "CreditDays").Text = "15";
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Button(form, AppShortcuts.AddLabel).PerformClick();
            await Ui.Until(() => Rows(form) == 7, "the added customer");
            Assert.True(added.Seen);
            Assert.Equal("Customer name is required.", required.Message);
            var customer = Stored(standIn, "/masters/customers").Last()!;
            Assert.Equal(("Gokul Mart", 15m, 7L), (customer["CustomerName"]!.GetValue<string>(), customer["CreditDays"]!.GetValue<decimal>(), customer["CustomerId"]!.GetValue<long>()));

            var grid = Grid(form);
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
            Assert.DoesNotContain("CustomerId", standIn.Server.Requests.Last(r => r.Method == "PUT").Body);

            grid.CurrentCell = grid.Rows[0].Cells["CustomerName"];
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
            await Ui.Until(() => Rows(form) == 2, "the units");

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
                Ui.Button(dlg, "Remove").PerformClick();
                Ui.Button(dlg, "Save").PerformClick();
            });
            Ui.Key(grid, Keys.F2);
            await Ui.Until(() => standIn.Server.Requests.Any(r => r.Route == "/media/categories/1/image/clear"), "the image removal");
            var put = standIn.Server.Requests.FindIndex(r => r.Method == "PUT" && r.Route == "/masters/categories/1");
            Assert.InRange(put, 0, standIn.Server.Requests.FindIndex(r => r.Route == "/media/categories/1/image/clear"));
            Assert.Equal("Groceries", Stored(standIn, "/masters/categories")[0]!["CategoryName"]!.GetValue<string>());
        });
    }

    [Fact]
    public void ShortcutsWindowShowsEveryGroup()
    {
        Ui.Run(() =>
        {
            var form = new ShortcutsForm();
            form.Show();
            var labels = Ui.All<Label>(form).Select(l => l.Text).ToList();
            Assert.Contains("Billing", labels);
            Assert.Contains("List and report screens", labels);
            Assert.Contains("Save, print and start a new bill", labels);
            return Task.CompletedTask;
        });
    }
}
