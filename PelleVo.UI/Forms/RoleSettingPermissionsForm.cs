using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (ROLE_SETTING_PERMISSIONS): which business settings a role may read and change; the
/// saved set is what the bootstrap's <c>settingPermissions</c> carries for users of that role.
/// </summary>
public sealed class RoleSettingPermissionsForm(DorreViaApiClient api)
    : RoleAccessForm(api, "Role setting permissions", "setting-permissions", "SettingKey");
