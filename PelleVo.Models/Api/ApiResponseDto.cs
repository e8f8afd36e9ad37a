using System.Text.Json;

namespace PelleVo.Models.Api;

public sealed class ApiResponseDto
{
    /// <summary>
    /// Server reply wrapper. Data stays as raw JSON for the caller to read into the right type.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public JsonElement? Data { get; set; }

    /// <summary>HTTP status of the response (null if not set); not read from the JSON body.</summary>
    public int? HttpStatus { get; set; }

    /// <summary>
    /// Matched without regard to case by IsBusinessAccessDenied.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>True when the server denied access because the selected business is no longer serviceable.</summary>
    public bool IsBusinessAccessDenied =>
        string.Equals(ErrorCode, "BUSINESS_ACCESS_DENIED", StringComparison.OrdinalIgnoreCase)
        || (HttpStatus == 403 && LooksLikeBusinessAccessMessage(Message));

    /// <summary>
    /// Fallback for replies without the error code: only used on a 403 status. Lowercasing first
    /// lets the phrases match in any case; a null message counts as empty and matches nothing.
    /// </summary>
    private static bool LooksLikeBusinessAccessMessage(string? message)
    {
        var m = (message ?? "").ToLowerInvariant();
        return m.Contains("subscription ended", StringComparison.Ordinal)
            || m.Contains("subscription is not active yet", StringComparison.Ordinal)
            || m.Contains("business account is inactive", StringComparison.Ordinal);
    }
}
