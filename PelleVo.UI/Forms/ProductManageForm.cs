/*
 * Lists finished products through the base ledger list and routes both Add and Edit to
 * EditProductAsync, with id 0 meaning a new product. That method loads the current record for an
 * edit, shows the edit dialog and saves the product by PUT or POST. It then saves special prices,
 * image and dynamic fields against the product's id, in that order.
 */
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Manage finished products — <c>GET /masters/finished-products</c>, added and edited in
/// <see cref="FinishedProductEditDialog"/>. After the product is saved its special prices, image
/// and dynamic field values are saved with the product's id, as <see cref="ProductEditDialog"/>
/// does for organic products; those later failures are warnings.
/// </summary>
public sealed class ProductManageForm : LedgerListForm
{
    private const string Route = "/masters/finished-products";

    public ProductManageForm(DorreViaApiClient api)
        : base(api, "Manage Products", Route, "FinishedProductId", null, null, dateFilter: false)
    {
    }

    protected override Func<IWin32Window, Task<bool>>? AddAction => owner => EditProductAsync(owner, 0);

    protected override Func<IWin32Window, int, Task<bool>>? EditAction => EditProductAsync;

    private async Task<bool> EditProductAsync(IWin32Window owner, int id)
    {
        Api.SetBearerToken(SessionContext.BearerToken);
        var json = "{}";
        if (id > 0)
        {
            var get = await Api.GetAsync($"{Route}/{id}").ConfigureAwait(true);
            // A failed fetch or a response without item stops before the dialog opens and returns
            // false.
            if (!get.Success || get.Data is not { } d || !d.TryGetProperty("item", out var item))
            {
                MessageBox.Show(this, get.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            json = item.GetRawText();
        }

        // Unit-of-measure codes are loaded on each add or edit and passed to the dialog.
        var uoms = await UomListHelper.LoadUomCodesAsync(Api).ConfigureAwait(true);
        using var dlg = new FinishedProductEditDialog(Api, id, id > 0 ? "Edit finished product" : "Add finished product", json, uoms, false);
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return false;

        // From here the busy state is cleared by the finally block, including on the early
        // returns.
        FormBusy.Enter(this, "Saving…");
        try
        {
            var body = (JsonObject)JsonNode.Parse(dlg.ProductJson)!;
            // The id is removed from the body; for an edit it is sent only in the URL.
            body.Remove("FinishedProductId");
            var resp = id > 0
                ? await Api.PutJsonRawAsync($"{Route}/{id}", body.ToJsonString()).ConfigureAwait(true)
                : await Api.PostJsonRawAsync(Route, body.ToJsonString()).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // For a new product the id is read back from item.FinishedProductId and written into
            // id itself, so the follow-up saves below use the new id. Without it they are skipped,
            // but true is still returned because the product was saved.
            if (id <= 0 && (resp.Data is not { } saved || !saved.TryGetProperty("item", out var newItem)
                || !newItem.TryGetProperty("FinishedProductId", out var idEl) || !idEl.TryGetInt32(out id) || id <= 0))
            {
                MessageBox.Show(this, "Product was saved but the server did not return a product id.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }

            var items = dlg.SpecialPrices.Select(x => new { FinishedProductsSpMasterId = x.SpMasterId, Amount = x.Amount }).ToList();
            // The ecommerce special-price id is sent only when that feature is enabled.
            object spBody = UiProductImageSettings.EcommerceFeatureEnabled()
                ? new { items, ecommSpMasterId = dlg.EcommSpMasterId }
                : new { items };
            var sp = await Api.PutJsonAsync($"/pricing/product-special-prices/{id}", spBody,
                extraHeaders: new Dictionary<string, string> { ["target"] = "finished-products" }).ConfigureAwait(true);
            // A failed special-price save is only a warning; the method goes on and still returns
            // true.
            if (!sp.Success)
                MessageBox.Show(this, sp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Image sync runs only when the dialog builds a request.
            if (dlg.BuildImageSyncRequest() is { } image
                && await ProductImageUploadHelper.SyncAsync(Api, "finished-products", id, image).ConfigureAwait(true) is { Success: false } img)
                MessageBox.Show(this, img.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            if (!await dlg.SaveDynValuesAsync(id).ConfigureAwait(true))
                MessageBox.Show(this, "Dynamic fields could not be saved (product was saved).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
