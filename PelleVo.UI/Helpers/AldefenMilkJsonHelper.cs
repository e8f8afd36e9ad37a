/*
 * Turns loosely typed JSON from the session bootstrap and server rows into strings, numbers and
 * flags, and builds WinForms pieces that the calling screens share. The typed readers look up each
 * key through TryProp and return the caller's fallback when the key is absent or its value cannot
 * be read. The current-user and settings lookups read SessionContext.Bootstrap and try several key
 * spellings in a fixed order. The visibility checks let power and super users through, and require
 * everyone else to have both a per-key read permission and a role-level configured flag.
 */
using System.Text.Json;

namespace PelleVo.UI.Helpers;

internal static class AldefenMilkJsonHelper
{
    /// <summary>
    /// Every reader below finds its key through this one call, so changing it changes how keys are
    /// matched everywhere.
    /// </summary>
    public static bool TryProp(JsonElement obj, string name, out JsonElement value) => obj.TryGetPropertyInsensitive(name, out value);

    public static string Str(this JsonElement obj, string name, string fallback = "")
    {
        if (!TryProp(obj, name, out var el)) return fallback;
        // Strings come back as they are and JSON null falls back, but a number or boolean becomes
        // its display text instead of the fallback.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? fallback,
            JsonValueKind.Null or JsonValueKind.Undefined => fallback,
            _ => JsonDisplayHelper.ScalarToDisplayString(el)
        };
    }

    public static long Int64(this JsonElement obj, string name, long fallback = 0)
    {
        if (!TryProp(obj, name, out var el)) return fallback;
        return Int64(el, fallback);
    }

    public static long Int64(JsonElement el, long fallback = 0)
    {
        // TryGetInt64 rejects fractions and out-of-range values, so 3.7 gives the fallback. A
        // string is parsed with the invariant culture, so "42" gives 42.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v)) return v;
        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    public static decimal Dec(this JsonElement obj, string name, decimal fallback = 0)
    {
        if (!TryProp(obj, name, out var el)) return fallback;
        return Dec(el, fallback);
    }

    public static decimal Dec(JsonElement el, decimal fallback = 0)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d)) return d;
        // NumberStyles.Any with the invariant culture accepts group separators and exponents, so
        // "1,234.50" gives 1234.50.
        if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
        return fallback;
    }

    public static bool Bool(this JsonElement obj, string name, bool fallback = false)
    {
        if (!TryProp(obj, name, out var el)) return fallback;
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        // Any non-zero integer counts as true, so 2 gives true.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            // After trimming, only "1" or "true" in any case is true. Any other string, such as
            // "yes", gives false, not the fallback.
            var s = (el.GetString() ?? "").Trim();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        return fallback;
    }

    public static long CurrentUserId()
    {
        var user = PelleVo.Services.SessionContext.Bootstrap?.User;
        // A missing bootstrap, a missing user or a non-object user gives 0.
        if (user is not { ValueKind: JsonValueKind.Object }) return 0;
        var u = user.Value;
        var id = Int64(u, "UserId");
        // The next spelling is tried only while the id is still not positive.
        if (id <= 0) id = Int64(u, "userId");
        if (id <= 0) id = Int64(u, "id");
        return id;
    }

    public static string CurrentUserDisplayName()
    {
        var user = PelleVo.Services.SessionContext.Bootstrap?.User;
        if (user is not { ValueKind: JsonValueKind.Object }) return "";
        var u = user.Value;
        var name = Str(u, "DisplayName");
        // A blank display name falls back to the username.
        if (string.IsNullOrWhiteSpace(name)) name = Str(u, "Username");
        return name;
    }

    public static string CurrentRoleName()
    {
        var user = PelleVo.Services.SessionContext.Bootstrap?.User;
        if (user is not { ValueKind: JsonValueKind.Object }) return "";
        var u = user.Value;
        var name = Str(u, "RoleName");
        if (string.IsNullOrWhiteSpace(name)) name = Str(u, "RoleDisplayName");
        return name;
    }

    public static bool AldefenMilkEnabled()
    {
        var d = PelleVo.Services.SessionContext.Bootstrap?.Settings;
        if (d == null) return false;
        // Only these two exact dictionary keys are tried, and a missing key means the feature is
        // off.
        if (!d.TryGetValue("EnableAldefenMilk", out var v) && !d.TryGetValue("enableAldefenMilk", out v)) return false;
        v = (v ?? "").Trim();
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public static bool CanShowMilkRate()
    {
        // Other users need both read permission on the key and the configured flag, so either one
        // alone still hides the value.
        if (PelleVo.Services.SessionContext.IsPowerUser || PelleVo.Services.SessionContext.IsSuperUser) return true;
        return SettingPermissionHelper.CanReadKey("UiAldefenShowMilkRate") && RoleSettingConfigured();
    }

    public static bool CanShowSalesAmount()
    {
        if (PelleVo.Services.SessionContext.IsPowerUser || PelleVo.Services.SessionContext.IsSuperUser) return true;
        return SettingPermissionHelper.CanReadKey("UiAldefenShowSalesAmount") && RoleSettingConfigured();
    }

    private static bool RoleSettingConfigured()
    {
        var perms = PelleVo.Services.SessionContext.Bootstrap?.SettingPermissions;
        // An absent or non-object permissions element, or one without a "configured" key, counts
        // as not configured.
        if (perms is not { ValueKind: JsonValueKind.Object } || !TryProp(perms.Value, "configured", out var el))
            return false;
        return BoolFromEl(el);
    }

    /// <summary>
    /// Same rules as Bool, except that an unreadable value is always false.
    /// </summary>
    private static bool BoolFromEl(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i)) return i != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    public static void FillIdCombo(ComboBox cmb, JsonElement arr, string idKey, string[] nameKeys, bool allItem, string allLabel)
    {
        // The selected Id is kept before Clear so the same record is selected again after the
        // refill. With no selection it is 0, which matches the "all" item.
        var prev = (cmb.SelectedItem as AldefenIdName)?.Id ?? 0L;
        cmb.Items.Clear();
        if (allItem)
            cmb.Items.Add(new AldefenIdName { Id = 0, Name = allLabel });
        if (arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in arr.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var id = Int64(row, idKey);
                // Rows without a positive id are skipped, so they cannot clash with the Id 0 "all"
                // item.
                if (id <= 0) continue;
                var name = "";
                // The first name key with non-blank text wins. If every key is blank, the item
                // keeps an empty or whitespace name.
                foreach (var nk in nameKeys)
                {
                    name = Str(row, nk);
                    if (!string.IsNullOrWhiteSpace(name)) break;
                }
                cmb.Items.Add(new AldefenIdName { Id = id, Name = name, RemainingLtr = Dec(row, "RemainingLtr") });
            }
        }
        // When the earlier Id is gone, index 0 is selected, which is the "all" item or the first
        // row.
        var idx = 0;
        for (var i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i] is AldefenIdName item && item.Id == prev) { idx = i; break; }
        }
        // An empty list is left unselected, because setting SelectedIndex to 0 on an empty
        // ComboBox throws.
        if (cmb.Items.Count > 0) cmb.SelectedIndex = idx;
    }

    /// <summary>
    /// The editable box suggests matches from its own items, so entries added by FillIdCombo can be
    /// searched as the user types.
    /// </summary>
    public static ComboBox CreateSearchCombo(int width = 280) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDown,
        Width = width,
        Height = 32,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems
    };

    public static Panel KpiCard(string label, string value, string sub, Color accent)
    {
        var c = new Panel { Width = 210, Height = 88, Margin = new Padding(4), Padding = new Padding(10), BackColor = Color.FromArgb(248, 250, 252) };
        var bar = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = accent };
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 0) };
        stack.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90) });
        stack.Controls.Add(new Label { Text = value, AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold) });
        // The sub line is added only when it has text, so the card's height stays fixed at 88
        // either way.
        if (!string.IsNullOrWhiteSpace(sub)) stack.Controls.Add(new Label { Text = sub, AutoSize = true, ForeColor = accent });
        c.Controls.Add(stack);
        // The bar is added last so that it docks to the left edge first and the Fill stack takes
        // the remaining space.
        c.Controls.Add(bar);
        return c;
    }

    /// <summary>
    /// Money and Ltr format the same way, with two decimals and current-culture grouping, so 1234.5
    /// shows as "1,234.50" under en-US.
    /// </summary>
    public static string Money(decimal n) => n.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    public static string Ltr(decimal n) => n.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
}
