/*
 * Holds fixed branding, language-label, contact and API-address strings as compile-time constants
 * shared across the UI.
 */
using PelleVo.UI.Forms;

namespace PelleVo.UI.Helpers;

public static class AppConstants
{
    public const string AppName = "GALRANIA ERP Pro";
    public const string Tagline = "A DorreVia Product";
    public const string Website = "dorrevia.example";
    public const string WebsiteUrl = "https://www.dorrevia.example";
    /// <summary>
    /// Same site as WebsiteUrl but without the scheme.
    /// </summary>
    public const string WebsiteDisplay = "www.dorrevia.example";

    public const string LanguageEnglish = "English";
    /// <summary>
    /// Written in Tamil script rather than transliterated.
    /// </summary>
    public const string LanguageTamil = "தமிழ்";
    public const string CreatedBy = "dorrevia.example";
    public const string Copyright = "© dorrevia.example";

    /// <summary>Customer care mobile (DorreVia helpline).</summary>
    public const string SupportPhoneDisplay = "+91 55555 01234";
    public const string SupportEmail = "support@dorrevia.example";
    public const string CustomerCareLabel = "Customer care";

    /// <summary>
    /// The trailing slash makes relative endpoint paths combined onto this base keep its last
    /// segment.
    /// </summary>
    public const string SoftwareProductsApiPrimary = "https://www.dorrevia.example/dorreviaAPI/";
}
