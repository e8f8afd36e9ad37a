/*
 * Creates PasteableDateField controls with shared size and margins, parses typed or pasted date
 * text, and formats a field's date as yyyy-MM-dd for the API. CreateDatePicker gives a required
 * field starting at the given date or IstTimeHelper.Today; CreateOptionalDatePicker gives an
 * optional field with no value set; the Pasteable-named methods only forward to these.
 * TryParsePastedValue tries every pattern in DatePickerParseFormats in order before falling back
 * to free-form parsing.
 */
using System.Globalization;

namespace PelleVo.UI.Helpers;

internal static class DatePickerParseFormats
{
    /// <summary>
    /// Order matters because the first pattern that parses wins: day-first forms come before
    /// M/d/yyyy and MM/dd/yyyy, so text whose first two parts are both 12 or less is read day
    /// first.
    /// </summary>
    internal static readonly string[] Patterns =
    [
        "dd-MM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "yyyy-MM-dd",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss",
        "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "M/d/yyyy", "MM/dd/yyyy"
    ];
}

public static class DatePickerHelper
{
    public const string DisplayFormat = "dd-MM-yyyy";

    /// <summary>Required field — default IST today; paste / type any common date format.</summary>
    public static PasteableDateField CreateDatePicker(DateTime? initial = null)
    {
        // The value starts at the given date, or IST today when none is passed.
        return new PasteableDateField(optional: false, showCheckBox: true)
        {
            Dock = DockStyle.None,
            Width = 152,
            Height = 34,
            Margin = new Padding(0, 2, 8, 2),
            Anchor = AnchorStyles.Left,
            Value = initial ?? IstTimeHelper.Today
        };
    }

    /// <summary>Optional date (paste or type when allowed); blank when not set.</summary>
    public static PasteableDateField CreateOptionalDatePicker()
    {
        // No Value is set here, so the field starts without a date.
        return new PasteableDateField(optional: true, showCheckBox: false)
        {
            Dock = DockStyle.None,
            Width = 152,
            Height = 34,
            Margin = new Padding(0, 2, 8, 2),
            Anchor = AnchorStyles.Left
        };
    }

    /// <summary>Alias of <see cref="CreateOptionalDatePicker"/>.</summary>
    public static PasteableDateField CreateOptionalPasteableDateField()
        => CreateOptionalDatePicker();

    /// <summary>Alias of <see cref="CreateDatePicker"/>.</summary>
    public static PasteableDateField CreatePasteableDateField(DateTime? initial = null)
        => CreateDatePicker(initial);

    internal static bool TryParsePastedValue(string? text, out DateTime value, bool includeTime)
    {
        value = default;
        var s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
            return false;

        // AssumeLocal gives parsed values a local Kind when the text carries no zone.
        const DateTimeStyles styles =
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;

        foreach (var pattern in DatePickerParseFormats.Patterns)
        {
            // For each pattern the invariant culture is tried before the current culture.
            if (DateTime.TryParseExact(s, pattern, CultureInfo.InvariantCulture, styles, out var dt) ||
                DateTime.TryParseExact(s, pattern, CultureInfo.CurrentCulture, styles, out dt))
            {
                // Without includeTime the time part is dropped, so text matching "yyyy-MM-dd
                // HH:mm" keeps only its date.
                value = includeTime ? dt : dt.Date;
                return true;
            }
        }

        // The free-form fallback tries the current culture first, the reverse of the pattern loop
        // above.
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, styles, out var any) ||
            DateTime.TryParse(s, CultureInfo.InvariantCulture, styles, out any))
        {
            value = includeTime ? any : any.Date;
            return true;
        }

        return false;
    }

    public static string ToApiDate(PasteableDateField field)
    {
        // A field with no date falls back to IST today, so this never returns an empty string;
        // ToApiDateOrNull is the variant for optional fields.
        if (!field.TryGetDate(out var date))
            date = IstTimeHelper.Today;
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string? ToApiDateOrNull(PasteableDateField field) => field.ToApiDateOrNull();
}
