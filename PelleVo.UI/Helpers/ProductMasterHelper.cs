/*
 * Client-side pieces of product image handling: a pending-change request built by an editor, help
 * text describing the image rules, and the calls that upload or clear an image on the server.
 * After a master row is saved and has a positive id, SyncAsync reads the ProductImageSyncRequest
 * and chooses between ClearAsync and UploadAsync. Both of those set the session bearer token and
 * post JSON to a route that RouteFor builds from the master kind and the id.
 * ProductImageUploadGuide only formats text from its constants and a normalized card size, and
 * makes no server calls.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Pending image change held by an editor until the save has produced a row id. SyncAsync is the
/// only consumer shown.
/// </summary>
public sealed class ProductImageSyncRequest
{
    /// <summary>New upload after typing name — runs after the product row exists.</summary>
    public byte[]? NewImageBytes { get; init; }

    /// <summary>
    /// Sent with the upload. SyncAsync substitutes "product.jpg" when this is null.
    /// </summary>
    public string? NewImageFileName { get; init; }

    /// <summary>Remove image when saving (Clear button or typed "none").</summary>
    public bool ClearImage { get; init; }

    /// <summary>
    /// True for a clear request or for a non-empty byte array. An empty array alone counts as no
    /// work.
    /// </summary>
    public bool HasWork => ClearImage || (NewImageBytes is { Length: > 0 });
}

/// <summary>
/// Spec for product photo upload on all master screens (billing card, ecommerce card).
/// </summary>
public static class ProductImageUploadGuide
{
    /// <summary>Server MaxUploadBytes on /media/* image routes (8 MB).</summary>
    public const int MaxUploadMb = 8;

    /// <summary>Server MaxEdgePx — long edge after resize (1200).</summary>
    public const int MaxEdgePx = 1200;

    /// <summary>
    /// Display text only, shown in the hints. Nothing here checks a file against these formats.
    /// </summary>
    public const string Formats = "JPG, JPEG, PNG, WebP, GIF";
    public const string TargetSize = "about 100–350 KB after upload (auto-compressed)";

    /// <summary>Product + Combo packs + Finished products — ERP billing &amp; ecommerce app.</summary>
    public static string MasterProductHint(
        string? billingCardSize = null,
        string? ecommCardSize = null)
    {
        // Both sizes are normalized first, so a null or unrecognized card size is described as
        // Medium in the hint.
        var billing = NormalizeCardSize(billingCardSize);
        var ecomm = NormalizeCardSize(ecommCardSize);
        return string.Join(Environment.NewLine,
            "Where this image is used",
            "• ERP billing product cards",
            "• Ecommerce website",
            "• Mobile storefront app",
            "",
            "Recommended size",
            "• 1200 × 1200 px square (1:1)",
            "• Portrait or landscape is OK — keep the product centered",
            "• Cards crop the edges (cover fit)",
            "",
            "Your layouts",
            "• ERP billing card: " + billing,
            "  " + LayoutNote(billing),
            "• Ecommerce storefront card: " + ecomm,
            "  " + LayoutNote(ecomm),
            "",
            "File rules",
            $"• Formats: {Formats}",
            $"• Max upload: {MaxUploadMb} MB",
            $"• Auto-resized to max {MaxEdgePx}px",
            $"• Typical size: {TargetSize}");
    }

    /// <summary>Ecommerce storefront catalog product — extra gallery only (not the primary ERP Product image).</summary>
    public static string EcommGalleryHint(string? ecommCardSize = null)
    {
        var ecomm = NormalizeCardSize(ecommCardSize);
        return string.Join(Environment.NewLine,
            "What this screen is for",
            "• Ecommerce website product photo gallery (swipe / thumbnails)",
            "• Mobile storefront product details",
            "• Not the same as the single Product / Primary image on the product master",
            "• Upload several images (up to the business max); first image is primary",
            "• Primary image also updates the ERP product photo used in billing",
            "",
            "Recommended size",
            "• 1200 × 1200 px square (1:1)",
            "• Keep the product centered",
            "",
            "Your storefront layout",
            "• Card size: " + ecomm,
            "  " + LayoutNote(ecomm),
            "",
            "File rules",
            $"• Formats: {Formats}",
            $"• Max upload: {MaxUploadMb} MB per image",
            $"• Auto-resized to max {MaxEdgePx}px",
            $"• Typical size: {TargetSize}");
    }

    /// <summary>Product category — has image support server-side.</summary>
    public static string CategoryHint()
    {
        return string.Join(Environment.NewLine,
            "Where this image is used",
            "• Category menus and category grids",
            "",
            "Recommended size",
            "• 600 × 600 px (square), or 800 × 800 px",
            "",
            "File rules",
            $"• Formats: {Formats}",
            $"• Max upload: {MaxUploadMb} MB",
            $"• Saved up to {MaxEdgePx}px on the long edge",
            $"• Typical size: {TargetSize}");
    }

    /// <summary>
    /// Case-insensitive match against the four named sizes, returned in canonical casing. Anything
    /// else, including null or blank, becomes "Medium", which LayoutNote describes as the default.
    /// </summary>
    private static string NormalizeCardSize(string? value)
    {
        var trimmed = (value ?? "").Trim();
        if (trimmed.Equals("Small", StringComparison.OrdinalIgnoreCase))
        {
            return "Small";
        }

        if (trimmed.Equals("Compact", StringComparison.OrdinalIgnoreCase))
        {
            return "Compact";
        }

        if (trimmed.Equals("Large", StringComparison.OrdinalIgnoreCase))
        {
            return "Large";
        }

        if (trimmed.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            return "Custom";
        }

        return "Medium";
    }

    /// <summary>
    /// Expects a canonical name from NormalizeCardSize. Any other text gets the Medium note.
    /// </summary>
    private static string LayoutNote(string size)
    {
        return size switch
        {
            "Small" => "Small cards — same square image area; less text below.",
            "Compact" => "Compact cards — square image, tighter spacing.",
            "Large" => "Large cards — square image, more room for title/price.",
            "Custom" => "Custom layout — image slot follows card designer; keep product centered (cover fit).",
            _ => "Medium cards — square image (default).",
        };
    }
}

/// <summary>
/// Uploads or clears master images through the unified
/// <c>/media/{kind}/{id}/image</c> endpoints.
/// </summary>
public static class ProductImageUploadHelper
{
    /// <summary>
    /// Upload raw bytes for the given API master id. Caller decides whether to call
    /// <see cref="ClearAsync"/> instead and how to update the picture preview.
    /// </summary>
    public static async Task<ApiResponseDto?> UploadAsync(
        DorreViaApiClient api,
        string masterKind,
        int productId,
        byte[] imageBytes,
        string fileName)
    {
        // The bytes are sent as a plain base64 string inside the JSON body together with the file
        // name.
        api.SetBearerToken(SessionContext.BearerToken);
        var route = RouteFor(masterKind, productId);
        var dataUrl = Convert.ToBase64String(imageBytes);
        return await api.PostJsonAsync(route, new { ImageBase64 = dataUrl, ImageFileName = fileName }).ConfigureAwait(false);
    }

    public static async Task<ApiResponseDto?> ClearAsync(
        DorreViaApiClient api,
        string masterKind,
        int productId)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        // Clearing posts an empty JSON object to the image route with "/clear" appended, for
        // example "/media/products/7/image/clear".
        var route = RouteFor(masterKind, productId) + "/clear";
        return await api.PostJsonAsync(route, new { }).ConfigureAwait(false);
    }

    /// <summary>
    /// Relative media route of the image for the given master row.
    /// </summary>
    public static string PreviewRoute(string masterKind, int productId)
    {
        // Same path that uploads go to, so a preview loads from exactly where the image was
        // stored.
        return RouteFor(masterKind, productId);
    }

    public static string ProductStoryImageRoute(int imageId)
    {
        return "/media/product-story/" + imageId + "/image";
    }

    /// <summary>
    /// Case-insensitive match on the master kind. For example, "Combo-Packs" with 7 gives
    /// "/media/combo-packs/7/image". Any unrecognized kind, including "products", uses the products
    /// route.
    /// </summary>
    private static string RouteFor(string masterKind, int productId)
    {
        if (masterKind.Equals("finished-products", StringComparison.OrdinalIgnoreCase))
        {
            return "/media/finished-products/" + productId + "/image";
        }

        if (masterKind.Equals("categories", StringComparison.OrdinalIgnoreCase))
        {
            return "/media/categories/" + productId + "/image";
        }

        if (masterKind.Equals("combo-packs", StringComparison.OrdinalIgnoreCase))
        {
            return "/media/combo-packs/" + productId + "/image";
        }

        return "/media/products/" + productId + "/image";
    }

    /// <summary>
    /// Applies pending change after product Save (new product or update).
    /// Returns the server response when an upload/clear was performed.
    /// </summary>
    public static async Task<ApiResponseDto?> SyncAsync(
        PelleVo.ApiClient.DorreViaApiClient api,
        string masterKind,
        int productId,
        ProductImageSyncRequest state)
    {
        // Nothing is sent for a null request, a request with no work, or an id that is not
        // positive yet. Null here means no call was made.
        if (state is null || !state.HasWork || productId <= 0)
        {
            return null;
        }

        // A clear is sent only when no image bytes are pending. When both a clear and new bytes
        // are set, the upload replaces the image instead.
        if (state.ClearImage && state.NewImageBytes is null)
        {
            return await ClearAsync(api, masterKind, productId).ConfigureAwait(false);
        }

        // Uploads only a non-empty array. The file name defaults to "product.jpg" when none was
        // recorded.
        if (state.NewImageBytes is { Length: > 0 } bytes)
        {
            return await UploadAsync(
                    api,
                    masterKind,
                    productId,
                    state.NewImageBytes,
                    state.NewImageFileName ?? "product.jpg")
                .ConfigureAwait(false);
        }

        return null;
    }
}
