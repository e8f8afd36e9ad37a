using PelleVo.Models.Api;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Reserve label prints through the API for the given <paramref name="kind"/>.
/// </summary>
internal static class LabelPrintQuota
{
    /// <summary>
    /// Returns error message when the server denies the print, else null.
    /// </summary>
    public static async Task<string?> ReserveAsync(DorreViaApiClient api, string kind, int quantity)
    {
        // Zero or negative quantities are raised to one, so every call reserves at least one
        // print.
        if (quantity < 1) quantity = 1;
        // The session token is set on each call so a refreshed login is used.
        api.SetBearerToken(SessionContext.BearerToken);
        // ConfigureAwait(true) resumes on the UI thread, letting callers touch controls with the
        // result.
        var r = await api.PostJsonAsync("/label-prints", new { labelKind = kind, quantity }).ConfigureAwait(true);
        if (r.Success) return null;
        // A denial with no server message still returns a non-null text, so null always means
        // success.
        return string.IsNullOrWhiteSpace(r.Message) ? "Print limit reached." : r.Message;
    }
}
