/*
 * Exposes tenant feature flags as booleans read from the session bootstrap settings, each with its
 * own fallback when the key is missing or unreadable. RefreshFeatureFlagsAsync re-fetches
 * /settings and copies only known flag keys into that same bootstrap dictionary, so later reads
 * see new values; the flag readers themselves never call the API.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Company-wise UI settings from bootstrap (synced via GET /settings).</summary>
public static class UiProductImageSettings
{
    public static bool ShowOrganicProductMaster() => Read("UiShowProductImageOrganicMaster", true);

    public static bool ShowFinishedProductMaster() => Read("UiShowProductImageFinishedProductMaster", true);

    public static bool ShowBillingDesktop() => Read("UiShowProductImageBillingDesktop", false);

    public static bool ShowBillingMobile() => Read("UiShowProductImageBillingMobile", false);

    public static bool EcommerceFeatureEnabled() => Read("EcommEnabled", false);

    public static bool MeasureStockEnabled() => Read("BillingEnableMeasureStock", false);

    public static bool B2bFeatureEnabled() => Read("B2bEnabled", false);

    public static bool ComboPackPriceEnabled() => Read("EcommShowComboPacks", false);

    /// <summary>
    /// The story and multi-image flags are true only when e-commerce is also enabled, whatever
    /// their own value.
    /// </summary>
    public static bool ProductStoryFeatureEnabled() =>
        EcommerceFeatureEnabled()
        && Read("EcommProductStoryEnabled", false);

    public static bool MultiProductImagesFeatureEnabled() =>
        EcommerceFeatureEnabled()
        && Read("EcommMultiProductImagesEnabled", false);

    /// <summary>Reload feature flags from tenant settings.</summary>
    public static async Task RefreshFeatureFlagsAsync(DorreViaApiClient? api, CancellationToken cancellationToken = default)
    {
        if (api == null)
        {
            return;
        }

        // Errors from the request or parsing are swallowed; keys written before the failure keep
        // their new values.
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            ApiResponseDto r = await api.GetAsync("/settings", cancellationToken).ConfigureAwait(false);
            // An unsuccessful response, a non-JSON payload or a missing "settings" object leaves
            // the cached values untouched.
            if (!r.Success || r.Data is not JsonElement data)
            {
                return;
            }

            if (!data.TryGetProperty("settings", out JsonElement settings) || settings.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // With no bootstrap there is nowhere to store values, so the response is discarded.
            BootstrapPayload? bootstrap = SessionContext.Bootstrap;
            if (bootstrap == null)
            {
                return;
            }

            // A missing dictionary is created case-insensitive; only whitelisted keys are
            // overwritten and other cached settings stay.
            bootstrap.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty prop in settings.EnumerateObject())
            {
                if (IsFeatureFlagKey(prop.Name))
                {
                    // Strings are stored unquoted while booleans and numbers keep their JSON text,
                    // e.g. true becomes "true" and 5 becomes "5", which Read then parses.
                    bootstrap.Settings[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? ""
                        : prop.Value.GetRawText();
                }
            }
        }
        catch
        {
            /* Use existing bootstrap cache */
        }
    }

    private static bool IsFeatureFlagKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return key.Equals("EcommEnabled", StringComparison.OrdinalIgnoreCase)
               || key.Equals("B2bEnabled", StringComparison.OrdinalIgnoreCase)
               || key.Equals("EcommShowComboPacks", StringComparison.OrdinalIgnoreCase)
               || key.Equals("EcommProductStoryEnabled", StringComparison.OrdinalIgnoreCase)
               || key.Equals("EcommMultiProductImagesEnabled", StringComparison.OrdinalIgnoreCase)
               || key.Equals("EcommCustomerProductRequestEnabled", StringComparison.OrdinalIgnoreCase)
               || key.Equals("EcommMaxImagesPerProduct", StringComparison.OrdinalIgnoreCase)
               || key.Equals("UiShowProductImageOrganicMaster", StringComparison.OrdinalIgnoreCase)
               || key.Equals("UiShowProductImageFinishedProductMaster", StringComparison.OrdinalIgnoreCase)
               || key.Equals("UiShowProductImageBillingDesktop", StringComparison.OrdinalIgnoreCase)
               || key.Equals("UiShowProductImageBillingMobile", StringComparison.OrdinalIgnoreCase)
               || key.Equals("BillingEnableMeasureStock", StringComparison.OrdinalIgnoreCase)
               || key.Equals("BillingEnableWeighingScale", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool Read(string key, bool fallback)
    {
        // A missing bootstrap, dictionary, key or null value gives the fallback.
        Dictionary<string, string>? settings = SessionContext.Bootstrap?.Settings;
        if (settings == null || !settings.TryGetValue(key, out string? raw) || raw == null)
        {
            return fallback;
        }

        // Whitespace and surrounding double quotes are stripped, so a stored "\"Yes\"" reads as
        // true.
        string t = raw.Trim().Trim('"');
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            return true;
        }

        if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t.Equals("no", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            return false;
        }

        // Other text is tried as a number, first in the invariant and then the current culture;
        // nonzero is true, so "2" gives true, "0.00" false and "abc" the fallback.
        if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n)
            || decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out n))
        {
            return n != 0;
        }

        return fallback;
    }
}
