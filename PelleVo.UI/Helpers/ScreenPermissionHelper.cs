/*
 * Decides what the signed-in user may do on a screen and locks a WinForms form down when they may
 * only read. GetPermission grants full access to power users and to accounts whose bootstrap user
 * carries a truthy IsSuperUser flag. For other users it reads the first row of the bootstrap
 * screens array whose ScreenCode matches, with no row meaning no access. JSON lookups tolerate
 * property-name casing differences and booleans sent as numbers or strings. ApplyReadOnlyUi then
 * walks the form's control tree, either locking only grids or also disabling inputs and buttons
 * whose labels suggest a change.
 */
using System.Text.Json;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Reads effective screen permissions from <c>GET /ui/bootstrap</c> → <c>data.screens</c>.
/// <para>
/// Power users and users with <c>[User].IsSuperUser</c> on the API bootstrap envelope get full read and write access.
/// For everyone else the matching screen row decides.
/// </para>
/// </summary>
public static class ScreenPermissionHelper
{
    /// <summary>
    /// Result of a permission lookup; every denial path returns (false, false) rather than null.
    /// </summary>
    public readonly record struct ScreenPermission(bool CanRead, bool CanWrite);

    /// <summary>
    /// Checks run in a fixed order: a blank code is denied before the admin check, so even admins
    /// get no access for an empty code. Admins skip the screens lookup. Among rows, the first
    /// case-insensitive ScreenCode match wins and later duplicates are ignored; a matching row
    /// missing CanRead or CanWrite gets false for that flag.
    /// </summary>
    public static ScreenPermission GetPermission(string screenCode)
    {
        if (string.IsNullOrWhiteSpace(screenCode))
        {
            return new ScreenPermission(false, false);
        }

        if (IsElevatedAdmin())
        {
            return new ScreenPermission(true, true);
        }

        // A missing bootstrap, missing screens, or a screens value that is not an array all mean
        // no access.
        if (SessionContext.Bootstrap?.Screens is not { ValueKind: JsonValueKind.Array } screens)
        {
            return new ScreenPermission(false, false);
        }

        foreach (var row in screens.EnumerateArray())
        {
            if (!TryGetProp(row, "ScreenCode", out var codeEl))
            {
                continue;
            }

            // Non-string codes use their raw JSON text, so a numeric code 12 compares as "12".
            var code = codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() ?? "" : codeEl.ToString();
            if (!string.Equals(code, screenCode, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var canRead = ReadBool(row, "CanRead", false);
            var canWrite = ReadBool(row, "CanWrite", false);
            return new ScreenPermission(canRead, canWrite);
        }

        return new ScreenPermission(false, false);
    }

    /// <summary>True when the user may use write actions on this screen (read-only rows must not set this).</summary>
    public static bool CanWriteScreen(string screenCode) =>
        GetPermission(screenCode) is { CanRead: true, CanWrite: true };

    /// <summary>True for a local power user or when the API account has <c>IsSuperUser</c> set.</summary>
    private static bool IsElevatedAdmin()
    {
        if (SessionContext.IsPowerUser)
        {
            return true;
        }

        // The local power-user flag is checked first, so the bootstrap user object is read only
        // for other users.
        return ReadUserFlag("IsSuperUser");
    }

    /// <summary>
    /// Stricter than ReadBool: only true, a nonzero integer, or the strings "1", "true" or "yes"
    /// (trimmed, any case) count. A missing property, a non-object user, false, 0, 1.5, or "no" all
    /// give false.
    /// </summary>
    private static bool ReadUserFlag(string property)
    {
        if (SessionContext.Bootstrap?.User is not { ValueKind: JsonValueKind.Object } user)
        {
            return false;
        }

        if (!TryGetProp(user, property, out var flag))
        {
            return false;
        }

        if (flag.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (flag.ValueKind == JsonValueKind.Number && flag.TryGetInt32(out var n) && n != 0)
        {
            return true;
        }

        if (flag.ValueKind == JsonValueKind.String)
        {
            var t = (flag.GetString() ?? "").Trim();
            return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   t.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Tries the exact name first and only then scans every property ignoring case, so an exact
    /// match always wins over a differently cased duplicate.
    /// </summary>
    private static bool TryGetProp(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.TryGetProperty(name, out value))
        {
            return true;
        }

        // Case-insensitive fallback for API casing differences
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Accepts JSON booleans, integers (nonzero is true), or strings parsed as a bool, then as an
    /// int, then tested for "yes". For example "True" gives true, " 0 " gives false, and "no" gives
    /// false. Other kinds, such as null or a non-integer number like 2.5, return the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string prop, bool fallback)
    {
        if (!TryGetProp(obj, prop, out var v))
        {
            return fallback;
        }

        if (v.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (v.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
        {
            return n != 0;
        }

        if (v.ValueKind == JsonValueKind.String)
        {
            var t = (v.GetString() ?? "").Trim();
            return bool.TryParse(t, out var b)
                ? b
                : int.TryParse(t, out var i)
                    ? i != 0
                    : t.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        return fallback;
    }

    /// <summary>
    /// Puts <paramref name="form"/> into read-only mode and marks its title as read-only.
    /// <para>
    /// Forms whose <c>Tag</c> is <c>"ReadOnlyDataOnly"</c> keep all buttons enabled and only
    /// lock down their DataGridViews; all other forms get write-capable controls disabled.
    /// </para>
    /// </summary>
    public static void ApplyReadOnlyUi(Form form)
    {
        // The title suffix is added only when the title does not already mention Read-only, so
        // calling this twice does not stack it.
        if (form is null) return;

        if (string.Equals(form.Tag as string, "ReadOnlyDataOnly", StringComparison.OrdinalIgnoreCase))
        {
            ApplyReadOnlyDataOnly(form);
            if (!form.Text.Contains("Read-only", StringComparison.OrdinalIgnoreCase))
            {
                form.Text += " (Read-only)";
            }
            return;
        }

        ApplyReadOnlyRecursive(form);
        if (!form.Text.Contains("Read-only", StringComparison.OrdinalIgnoreCase))
        {
            form.Text += " (Read-only)";
        }
    }

    /// <summary>Disable grid edits only; keep navigation buttons enabled (e.g. Refresh, Export, Print).</summary>
    private static void ApplyReadOnlyDataOnly(Control root)
    {
        // A grid's own children are not visited; recursion goes only into non-grid containers.
        foreach (Control c in root.Controls)
        {
            if (c is DataGridView g)
            {
                g.ReadOnly = true;
                g.AllowUserToAddRows = false;
                g.AllowUserToDeleteRows = false;
            }
            else if (c.HasChildren)
            {
                ApplyReadOnlyDataOnly(c);
            }
        }
    }

    /// <summary>
    /// Each control is handled by type first. Afterwards any control with children is walked too,
    /// including grids and tool strips. Buttons stay enabled unless their text looks like a write
    /// action.
    /// </summary>
    private static void ApplyReadOnlyRecursive(Control root)
    {
        foreach (Control c in root.Controls)
        {
            switch (c)
            {
                case DataGridView g:
                    g.ReadOnly = true;
                    g.AllowUserToAddRows = false;
                    g.AllowUserToDeleteRows = false;
                    break;
                case TextBox tb:
                    tb.ReadOnly = true;
                    break;
                case RichTextBox rt:
                    rt.ReadOnly = true;
                    break;
                case ComboBox cb:
                    cb.Enabled = false;
                    break;
                case DateTimePicker dtp:
                    dtp.Enabled = false;
                    break;
                case PasteableDateField df:
                    df.Enabled = false;
                    break;
                case NumericUpDown nud:
                    nud.Enabled = false;
                    break;
                case CheckBox chk:
                    chk.Enabled = false;
                    break;
                case RadioButton rb:
                    rb.Enabled = false;
                    break;
                case Button btn when LooksLikeWriteAction(btn.Text):
                    btn.Enabled = false;
                    break;
                case ToolStrip ts:
                    // Only ToolStripButton items are checked; other tool strip item types are left
                    // as they are.
                    foreach (var item in ts.Items.OfType<ToolStripButton>())
                    {
                        if (LooksLikeWriteAction(item.Text)) item.Enabled = false;
                    }
                    break;
            }

            if (c.HasChildren) ApplyReadOnlyRecursive(c);
        }
    }

    /// <summary>
    /// Returns true for button labels that mutate server state (Add/Save/Delete/etc.).
    /// Excluded actions never get disabled: Refresh/Reload/Load/Clear/Export/Print/View/Search/Cancel/Close/Back.
    /// </summary>
    private static bool LooksLikeWriteAction(string? text)
    {
        // The exclusion prefixes are tested before the write keywords, so "Refresh Posted" stays
        // enabled even though it contains "Post". "Save Changes" is disabled. Matching is a
        // case-insensitive substring test, so "Export" is excluded only because of its prefix.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (StartsWithAny(t,
            "Load", "Reload", "Refresh", "Clear", "Export", "Print", "Search",
            "Close", "Back", "Cancel", "View"))
        {
            return false;
        }

        return ContainsAny(t,
            "Add", "New", "Create", "Save", "Update", "Edit", "Delete", "Remove",
            "Import", "Approve", "Reject", "Repay", "Submit", "Post", "Mark", "Resolve");
    }

    private static bool StartsWithAny(string s, params string[] prefixes)
    {
        foreach (var p in prefixes)
        {
            if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool ContainsAny(string s, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (s.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}
