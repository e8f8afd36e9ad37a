/*
 * Size limits, formats and hint text for uploading offer popup images for the website and the
 * mobile app.
 */
namespace PelleVo.UI.Helpers;

/// <summary>Keep uploads small (~100–300 KB) and exact aspect ratio for modal offer popups.</summary>
public static class OfferImageUploadGuide
{
    public const int MaxUploadMb = 8;
    /// <summary>
    /// These widths repeat the numbers written into WebHint and MobileHint, so a change must be
    /// made in both places.
    /// </summary>
    public const int WebMaxEdgePx = 880;
    public const int MobileMaxEdgePx = 1080;
    public const string Formats = "JPG, JPEG, PNG, WebP, GIF";
    public const string WebHint = "Website popup: 880 × 640 px (landscape). Max 8 MB — JPG/PNG/WebP/GIF. Aim ~100–300 KB.";
    public const string MobileHint = "Mobile app popup: 1080 × 660 px (landscape). Max 8 MB — JPG/PNG/WebP/GIF. Aim ~80–250 KB.";
    public const string Summary = "Upload separate images for the website offer popup and the LordeDor mobile app popup. If mobile image is omitted, the website image is used on the app.";
}
