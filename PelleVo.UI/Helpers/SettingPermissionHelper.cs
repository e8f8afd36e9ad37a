using System.Text.Json;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Per-key read and write access to business settings, from the bootstrap's
/// <c>settingPermissions</c>: <c>{ "configured": bool, "items": [ { "SettingKey", "CanRead", "CanWrite" } ] }</c>.
/// Power users and super users may do everything; so may everyone while the role has no setting
/// permissions configured. Once configured, the key's row decides and a missing row denies.
/// </summary>
public static class SettingPermissionHelper
{
    public static bool CanReadKey(string key) => Allowed(key, "CanRead");

    public static bool CanWriteKey(string key) => Allowed(key, "CanRead") && Allowed(key, "CanWrite");

    public static bool CanShowSalesOrderAmounts() => CanReadKey("SalesOrderShowAmounts");

    public static bool CanShowSalesOrderCreateBill() => CanReadKey("SalesOrderShowCreateBill");

    private static bool Allowed(string key, string flag)
    {
        if (SessionContext.IsPowerUser || SessionContext.IsSuperUser)
            return true;
        if (SessionContext.Bootstrap?.SettingPermissions is not { ValueKind: JsonValueKind.Object } perms
            || !perms.TryGetPropertyInsensitive("configured", out var configured)
            || !(configured.ValueKind == JsonValueKind.True || configured.ToString() == "1"))
            return true;
        if (!perms.TryGetPropertyInsensitive("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var row in items.EnumerateArray())
        {
            if (!string.Equals(row.GetStringInsensitive("SettingKey"), key, StringComparison.OrdinalIgnoreCase))
                continue;
            return row.TryGetPropertyInsensitive(flag, out var v) && (v.ValueKind == JsonValueKind.True || v.ToString() == "1");
        }
        return false;
    }
}
