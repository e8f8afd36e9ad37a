/*
 * Loads, saves and resets the application theme through the API client's /theme endpoints. A fetch
 * reports a failed call as Ok false, but a successful reply with no usable "theme" object as Ok
 * true with a null theme, so callers must handle both. A save sends the theme under a "theme" key,
 * the same key a fetch reads.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Theme;

namespace PelleVo.Services;

public sealed class ThemeService
{
	private readonly DorreViaApiClient _client;

	public ThemeService(DorreViaApiClient client)
	{
		_client = client;
	}

	public async Task<(bool Ok, string Message, AppTheme? Theme)> FetchThemeAsync(
		CancellationToken cancellationToken = default)
	{
		var res = await _client.GetAsync("/theme", cancellationToken).ConfigureAwait(false);
		if (!res.Success)
			return (false, res.Message, null);
		if (res.Data == null)
			return (true, res.Message, null);

		var data = res.Data.Value;
		if (!data.TryGetProperty("theme", out var themeEl) || themeEl.ValueKind != JsonValueKind.Object)
			return (true, res.Message, null);

		// Property names are matched ignoring case. Theme JSON that does not fit AppTheme throws
		// from the serializer instead of returning Ok false.
		var theme = JsonSerializer.Deserialize<AppTheme>(
			themeEl.GetRawText(),
			new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
		return (true, res.Message, theme);
	}

	public async Task<(bool Ok, string Message)> SaveThemeAsync(AppTheme theme, CancellationToken cancellationToken = default)
	{
		var res = await _client.PutJsonAsync("/theme", new { theme }, cancellationToken).ConfigureAwait(false);
		return (res.Success, res.Message);
	}

	public async Task<(bool Ok, string Message)> ResetThemeAsync(CancellationToken cancellationToken = default)
	{
		var res = await _client.PostJsonAsync("/theme/reset", new { }, cancellationToken).ConfigureAwait(false);
		return (res.Success, res.Message);
	}
}
