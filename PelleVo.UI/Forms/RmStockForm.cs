using PelleVo.ApiClient;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Forms;

/// <summary>Raw material stock entries — <c>GET /inventory/rm-stock</c>, added and edited in <see cref="RmStockEditDialog"/>.</summary>
public sealed class RmStockForm : LedgerListForm
{
    public RmStockForm(DorreViaApiClient api)
        : base(api, "Raw Material Stock", "/inventory/rm-stock", "RmStockEntryId",
            owner => Task.FromResult(RmStockEditDialog.ShowAdd(owner, api)),
            (owner, id) => Task.FromResult(RmStockEditDialog.ShowEdit(owner, api, id)),
            canDelete: true)
    {
    }
}
