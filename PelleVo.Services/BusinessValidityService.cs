/*
 * Decides whether a business may sign in, using an active flag and validity dates read from the
 * bootstrap's loosely typed business JSON. ValidateBootstrap checks, in a fixed order, for an
 * inactive account, a start date still ahead, no expiry, an expired account and then the reminder
 * window, and returns on the first that applies. Date lookups try several key spellings and parse
 * strings or integers through TryParseDate. RemainingBreakdown separately splits the time left
 * into years, months and days.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.Models.Auth;

namespace PelleVo.Services;

public static class BusinessValidityService
{
	/// <summary>
	/// Expiry within this many days, inclusive, still allows entry but adds a reminder message: 30
	/// days left gives a reminder, 31 days gives none.
	/// </summary>
	public const int ReminderDays = 30;

	public static bool TryGetValidTo(JsonElement? business, out DateTime validTo)
	{
		validTo = default;
		if (business == null || business.Value.ValueKind != JsonValueKind.Object)
			return false;

		// Names are tried in order and the first that exists and parses wins. A key that is
		// present but holds an unparsable value falls through to the next name.
		foreach (var prop in new[] { "ValidTo", "ValidToUtc", "validto" })
		{
			if (business.Value.TryGetProperty(prop, out var el) && TryParseDate(el, out validTo))
				return true;
		}

		return false;
	}

	public static bool TryGetValidFrom(JsonElement? business, out DateTime validFrom)
	{
		validFrom = default;
		if (business == null || business.Value.ValueKind != JsonValueKind.Object)
			return false;

		foreach (var prop in new[] { "ValidFrom", "ValidFromUtc", "validfrom" })
		{
			if (business.Value.TryGetProperty(prop, out var el) && TryParseDate(el, out validFrom))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Returns (allow, message). Message may indicate a warning while still allowing entry.
	/// </summary>
	public static (bool Allow, string Message) ValidateBootstrap(BootstrapPayload? bootstrap)
	{
		var business = bootstrap?.Business;
		var today = DateTime.Today;

		// The inactive check comes first, so an inactive account is rejected even when its dates
		// are valid. A null bootstrap skips every check and is allowed with an empty message.
		if (IsBusinessInactive(business))
		{
			return (false, "This business account is inactive. Please contact your administrator.");
		}

		if (TryGetValidFrom(business, out var validFrom) && today < validFrom.Date)
		{
			var startLabel = validFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
			return (false,
				$"Your subscription is not active yet. It begins on {startLabel}. Please contact your administrator.");
		}

		if (!TryGetValidTo(business, out var validTo))
		{
			// No expiry on account — allow normal login (no reminder banner)
			return (true, "");
		}

		// Only the date parts are compared, so access stays allowed for the whole final day and is
		// refused from the next day on.
		if (today > validTo.Date)
		{
			return (false,
				$"Your subscription ended on {validTo:dd MMM yyyy}. Please contact your administrator to renew access.");
		}

		// Example: expiry tomorrow gives 1 and the "tomorrow" message, expiry today gives 0 and
		// the "today" message.
		var daysRemaining = (validTo.Date - today).Days;
		var inReminderWindow = daysRemaining <= ReminderDays;
		if (!inReminderWindow)
			return (true, "");

		var label = validTo.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
		return daysRemaining switch
		{
			0 => (true, $"Friendly reminder: your DorreVia ERP subscription ends today ({label}). Please arrange renewal with your administrator to avoid interruption."),
			1 => (true, $"Friendly reminder: your DorreVia ERP subscription ends tomorrow ({label}). Please arrange renewal with your administrator to avoid interruption."),
			_ => (true, $"Friendly reminder: your DorreVia ERP subscription ends on {label} ({daysRemaining} days remaining). Please arrange renewal with your administrator."),
		};
	}

	private static bool IsBusinessInactive(JsonElement? business)
	{
		if (business == null || business.Value.ValueKind != JsonValueKind.Object)
			return false;

		if (!business.Value.TryGetProperty("IsActive", out var active) &&
		    !business.Value.TryGetProperty("isActive", out active))
		{
			return false;
		}

		// Only explicit false-like values mark the account inactive, so a missing key or any other
		// kind counts as active. A number is inactive only when it reads as Int32 0, and strings
		// must match "0", "false" or "False" exactly.
		return active.ValueKind switch
		{
			JsonValueKind.False => true,
			JsonValueKind.Number => active.TryGetInt32(out var n) && n == 0,
			JsonValueKind.String => active.GetString() is "0" or "false" or "False",
			_ => false,
		};
	}

	/// <summary>
	/// A null date gives a null TotalDays, to mark no expiry rather than zero days. A past date
	/// gives all zeros with IsExpired true.
	/// </summary>
	public static (int Years, int Months, int Days, int? TotalDays, bool IsExpired) RemainingBreakdown(DateTime? validTo)
	{
		if (validTo == null)
			return (0, 0, 0, null, false);

		var target = validTo.Value.Date;
		var today = DateTime.Today;
		if (today > target)
			return (0, 0, 0, 0, true);

		var totalDays = (target - today).Days;
		var years = 0;
		var months = 0;
		var cursor = today;

		// Whole years are taken first, then whole months, and the rest is days. Example: a target
		// 1 year, 2 months and 5 days ahead gives (1, 2, 5). AddMonths clamps to the month's last
		// day, which can shift the leftover days.
		while (cursor.AddYears(1) <= target)
		{
			years++;
			cursor = cursor.AddYears(1);
		}

		while (cursor.AddMonths(1) <= target)
		{
			months++;
			cursor = cursor.AddMonths(1);
		}

		var days = (target - cursor).Days;
		return (years, months, days, totalDays, false);
	}

	private static bool TryParseDate(JsonElement el, out DateTime date)
	{
		date = default;
		string? raw = null;

		if (el.ValueKind == JsonValueKind.String)
			raw = el.GetString();
		else if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
			raw = n.ToString(CultureInfo.InvariantCulture);

		if (string.IsNullOrWhiteSpace(raw))
			return false;

		var styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
		             DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;

		// The invariant culture is tried first, with whitespace allowed and local time assumed.
		// The current culture is the fallback.
		if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, styles, out date))
			return true;

		return DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);
	}
}
