using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user: the businesses on the server — list, add and edit them (name, place, subscription
/// dates, active) at <c>/admin/businesses</c>.
/// </summary>
public sealed class BusinessManageForm(DorreViaApiClient api)
    : MasterCrudForm(api, "businesses", "Manage businesses", "/admin/businesses");
