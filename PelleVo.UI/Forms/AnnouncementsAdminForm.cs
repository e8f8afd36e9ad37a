using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (ANNOUNCEMENTS_ADMIN): the system announcements that the banner and the
/// announcements screen show — list, add, edit and remove them at <c>/admin/announcements</c>.
/// </summary>
public sealed class AnnouncementsAdminForm(DorreViaApiClient api)
    : MasterCrudForm(api, "announcements", "Announcements (admin)", "/admin/announcements");
