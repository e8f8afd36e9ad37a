using PelleVo.ApiClient;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Forms;

/// <summary>
/// Production entries — <c>GET /inventory/production-entries</c>. Each entry adds finished-product
/// stock and consumes its bill of materials' raw materials; added and edited in
/// <see cref="ProductionEntryEditDialog"/>.
/// </summary>
public sealed class ProductionEntryForm : LedgerListForm
{
    public ProductionEntryForm(DorreViaApiClient api)
        : base(api, "Production Entry", "/inventory/production-entries", "ProductionEntryId",
            owner => Task.FromResult(ProductionEntryEditDialog.ShowAdd(owner, api)),
            (owner, id) => Task.FromResult(ProductionEntryEditDialog.ShowEdit(owner, api, id)),
            canDelete: true)
    {
    }
}
