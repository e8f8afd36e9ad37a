/*
 * Provides fonts able to show Tamil, preferring a Noto Sans Tamil family loaded from TTF files in
 * the app's Fonts folder and otherwise the first installed family from a fixed list. EnsureLoaded
 * runs before the bundled family is read, uses a lock with a double check, and marks loading done
 * even when it fails, so a missing or bad file is not retried during the process.
 */
using System.Drawing.Text;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Tamil-capable UI fonts:
/// 1) bundled Noto Sans Tamil from the Fonts folder
/// 2) installed Nirmala UI / Latha / Noto Sans Tamil
/// 3) Segoe UI / Arial, then the generic sans-serif family
/// </summary>
public static class UnicodeUiFonts
{
    private static readonly object Sync = new();
    /// <summary>
    /// Kept in a static field and not disposed, so the family taken from it stays usable.
    /// </summary>
    private static PrivateFontCollection? _privateFonts;
    private static FontFamily? _notoFamily;
    private static bool _loaded;

    public static FontFamily? NotoSansTamilFamily
    {
        get
        {
            EnsureLoaded();
            return _notoFamily;
        }
    }

    public static Font CreateFont(float emSize, FontStyle style = FontStyle.Regular)
    {
        EnsureLoaded();
        if (_notoFamily != null)
        {
            try
            {
                // If the requested style is not in the bundled files, Regular is used, e.g. Bold
                // with only the regular file gives a regular font; if both fail the system list is
                // tried.
                if (_notoFamily.IsStyleAvailable(style))
                {
                    return new Font(_notoFamily, emSize, style, GraphicsUnit.Point);
                }

                if (_notoFamily.IsStyleAvailable(FontStyle.Regular))
                {
                    return new Font(_notoFamily, emSize, FontStyle.Regular, GraphicsUnit.Point);
                }
            }
            catch
            {
                // try system fonts
            }
        }

        // The Font constructor substitutes another family for a name that is not installed, so
        // comparing probe.Name with the candidate shows whether the font really exists.
        foreach (string candidate in new[] { "Nirmala UI", "Latha", "Noto Sans Tamil", "Segoe UI", "Arial" })
        {
            try
            {
                using Font probe = new(candidate, emSize, style, GraphicsUnit.Point);
                if (string.Equals(probe.Name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return new Font(candidate, emSize, style, GraphicsUnit.Point);
                }
            }
            catch
            {
                // try next
            }
        }

        // Generic sans-serif is the last resort when no candidate is installed.
        return new Font(FontFamily.GenericSansSerif, emSize, style, GraphicsUnit.Point);
    }

    public static string PreferUiFontFamily()
    {
        // Same probe at 10 pt, without Arial; "Segoe UI" is returned even when it is not
        // installed.
        foreach (string candidate in new[] { "Nirmala UI", "Latha", "Noto Sans Tamil", "Segoe UI" })
        {
            try
            {
                using Font f = new(candidate, 10f, FontStyle.Regular, GraphicsUnit.Point);
                if (string.Equals(f.Name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            catch
            {
                // next
            }
        }

        return "Segoe UI";
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        lock (Sync)
        {
            if (_loaded)
            {
                return;
            }

            try
            {
                string fontsDir = Path.Combine(AppContext.BaseDirectory, "Fonts");
                string regularPath = Path.Combine(fontsDir, "NotoSansTamil-Regular.ttf");
                string boldPath = Path.Combine(fontsDir, "NotoSansTamil-Bold.ttf");

                // With neither file present no collection is created and _notoFamily stays null.
                if (!File.Exists(regularPath) && !File.Exists(boldPath))
                {
                    _loaded = true;
                    return;
                }

                _privateFonts = new PrivateFontCollection();
                if (File.Exists(regularPath))
                {
                    _privateFonts.AddFontFile(regularPath);
                }

                if (File.Exists(boldPath))
                {
                    _privateFonts.AddFontFile(boldPath);
                }

                if (_privateFonts.Families.Length > 0)
                {
                    _notoFamily = _privateFonts.Families[0];
                }
            }
            catch
            {
                _privateFonts = null;
                _notoFamily = null;
            }
            finally
            {
                _loaded = true;
            }
        }
    }
}
