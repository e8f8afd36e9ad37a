using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Default-off Tanglish checkbox on product masters when hearing-impaired toggle is on.
/// Tenant setting <c>ProductNameTanglishEnabled</c>; per-product <c>HearingImpairedNameTanglish</c> overrides at save time.
/// </summary>
public static class UiTanglishSettings
{
    public const string SettingKey = "ProductNameTanglishEnabled";

    /// <summary>
    /// Checked only for 1, true/True or yes/YES; other casings such as "TRUE" or "Yes" leave it
    /// unchecked.
    /// </summary>
    public static bool DefaultCheckboxChecked()
    {
        Dictionary<string, string>? settings = SessionContext.Bootstrap?.Settings;
        if (settings == null)
        {
            return false;
        }

        if (!settings.TryGetValue(SettingKey, out string? raw) || string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string t = raw.Trim();
        return t is "1" or "true" or "True" or "yes" or "YES";
    }
}
