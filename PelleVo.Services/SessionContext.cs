/*
 * Holds the signed-in session as process-wide static state: the token, the bootstrap payload, the
 * theme and a relogin flag. The derived properties read business, user and impersonation details
 * from the bootstrap JSON on every access, so they follow any replacement of Bootstrap at once.
 * They return false, null or zero when the bootstrap or a key is missing.
 */
using System.Text.Json;
using PelleVo.Models.Auth;
using PelleVo.Models.Theme;

namespace PelleVo.Services;

public static class SessionContext
{
	public static string? BearerToken { get; set; }
	public static BootstrapPayload? Bootstrap { get; set; }
	public static AppTheme CurrentTheme { get; set; } = new();
	/// <summary>
	/// Only ForceRelogin sets this here. Clear leaves it unchanged, so a true value survives later
	/// clears until it is set back.
	/// </summary>
	public static bool RequestRelogin { get; set; }

	/// <summary>
	/// Clear session so LoginViewModel can attempt silent re-login (e.g. after token expiry).
	/// </summary>
	public static void Clear()
	{
		BearerToken = null;
		Bootstrap = null;
		// A fresh AppTheme is assigned rather than null, so CurrentTheme stays non-null after a
		// clear.
		CurrentTheme = new AppTheme();
	}

	/// <summary>
	/// Clear session and ask the login screen to skip silent auto-login (explicit logout / kicked out).
	/// </summary>
	public static void ForceRelogin()
	{
		Clear();
		RequestRelogin = true;
	}

	/// <summary>
	/// The lookup tries the exact key, then any casing. A non-string value comes back as its JSON
	/// text, so the number 42 becomes "42".
	/// </summary>
	public static string? BusinessName =>
		TryReadString(Bootstrap?.Business, "BusinessName");

	/// <summary>Current business id from bootstrap (for switch-business only).</summary>
	public static long BusinessId =>
		TryReadLong(Bootstrap?.Business, "BusinessId") ?? 0;

	/// <summary>
	/// The flag is looked up by exact key only. It is true for JSON true, a nonzero Int32, or a
	/// string that is "true", a nonzero integer or "yes".
	/// </summary>
	public static bool IsPowerUser => ReadUserFlag("IsPowerUser");

	/// <summary>Owner / Super Admin — full business access including invoice delete.</summary>
	public static bool IsSuperUser => ReadUserFlag("IsSuperUser");

	/// <summary>Invoice delete is allowed only for Power User or Super Admin.</summary>
	public static bool CanDeleteInvoices => IsPowerUser || IsSuperUser;

	public static string? UserName =>
		TryReadString(Bootstrap?.User, "userName");

	public static bool IsImpersonating
	{
		get
		{
			if (Bootstrap?.Impersonation is not { ValueKind: JsonValueKind.Object } imp)
				return false;
			// Either casing of the key is accepted. Its string forms are narrower than the user
			// flags: only "1" or "true", ignoring case.
			if (!imp.TryGetProperty("active", out var el) &&
			    !imp.TryGetProperty("Active", out el))
				return false;
			return el.ValueKind switch
			{
				JsonValueKind.True => true,
				JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
				JsonValueKind.String => el.GetString() == "1" || string.Equals(el.GetString(), "true", StringComparison.OrdinalIgnoreCase),
				_ => false,
			};
		}
	}

	public static string? ImpersonationTargetLabel
	{
		get
		{
			if (Bootstrap?.Impersonation is not { ValueKind: JsonValueKind.Object } imp)
				return null;
			var display = TryReadString(imp, "targetDisplayName") ?? TryReadString(imp, "TargetDisplayName");
			var username = TryReadString(imp, "targetUsername") ?? TryReadString(imp, "TargetUsername");
			// Both names are shown only when they differ ignoring case. For example, "Sales Desk"
			// and "sdesk" give "Sales Desk (sdesk)", while "Sdesk" and "sdesk" give only the
			// display name.
			if (!string.IsNullOrWhiteSpace(display) && !string.IsNullOrWhiteSpace(username) &&
			    !string.Equals(display, username, StringComparison.OrdinalIgnoreCase))
				return $"{display} ({username})";
			return display ?? username;
		}
	}

	private static bool ReadUserFlag(string property)
	{
		if (Bootstrap?.User is not { ValueKind: JsonValueKind.Object } user)
			return false;
		if (!user.TryGetProperty(property, out var el))
			return false;
		return el.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
			JsonValueKind.String => bool.TryParse(el.GetString(), out var b) && b || int.TryParse(el.GetString(), out var i) && i != 0
			                        || string.Equals(el.GetString(), "yes", StringComparison.OrdinalIgnoreCase),
			_ => false,
		};
	}

	private static string? TryReadString(JsonElement? el, string prop)
	{
		if (el is not { ValueKind: JsonValueKind.Object } obj)
			return null;
		if (obj.TryGetProperty(prop, out var v))
			return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
		// case-insensitive fallback
		foreach (var p in obj.EnumerateObject())
		{
			if (string.Equals(p.Name, prop, StringComparison.OrdinalIgnoreCase))
				return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
		}
		return null;
	}

	private static long? TryReadLong(JsonElement? el, string prop)
	{
		if (el is not { ValueKind: JsonValueKind.Object } obj)
			return null;
		if (!TryGetProp(obj, prop, out var v))
			return null;
		// Fractional or out-of-range numbers and non-numeric strings give null, which makes
		// BusinessId fall back to 0.
		if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
			return n;
		if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s))
			return s;
		return null;
	}

	private static bool TryGetProp(JsonElement e, string prop, out JsonElement value)
	{
		if (e.TryGetProperty(prop, out value))
			return true;
		foreach (var p in e.EnumerateObject())
		{
			if (string.Equals(p.Name, prop, StringComparison.OrdinalIgnoreCase))
			{
				value = p.Value;
				return true;
			}
		}
		value = default;
		return false;
	}
}
