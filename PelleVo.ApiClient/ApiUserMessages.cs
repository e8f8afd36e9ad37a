/*
 * Turns raw error text, HTTP status codes and exceptions into short messages for end users.
 * ForLogin checks the exception chain first and otherwise hands off to Sanitize. Sanitize passes
 * plain messages through trimmed, picks a text by status code for empty ones, and swaps technical
 * ones for one of the fixed texts. All keyword checks are case-insensitive substring matches on
 * the lowercased message.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PelleVo.ApiClient;

/// <summary>
/// Converts API/infrastructure errors into messages safe for end users (no URLs, paths, or hosting details).
/// </summary>
public static class ApiUserMessages
{
    public const string ConnectionFailed =
        "Unable to connect to the server. Please check your network connection and try again. If the problem continues, contact your administrator.";

    public const string ServerError =
        "The server did not respond correctly. Please try again later or contact your administrator.";

    public const string SignInFailed =
        "Sign-in could not be completed. Please try again or contact your administrator.";

    /// <summary>
    /// Message for login failures; connection problems map to <see cref="ConnectionFailed"/>.
    /// </summary>
    public static string ForLogin(string? message, int? httpStatus = null, Exception? ex = null)
    {
        // A connection exception anywhere in the chain outranks the message and status, so a
        // socket error wrapped in another exception still yields ConnectionFailed.
        if (ex is not null && IsConnectionException(ex))
            return ConnectionFailed;

        return Sanitize(message, httpStatus, forLogin: true);
    }

    public static string Sanitize(string? message, int? httpStatus = null, bool forLogin = false, bool isJsonParseFailure = false)
    {
        var trimmed = (message ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // With nothing to show, the status picks the text: Sanitize(null, 401) gives "Invalid
            // credentials.", while Sanitize(null, 500) gives ConnectionFailed for login and
            // ServerError otherwise.
            return httpStatus switch
            {
                401 => "Invalid credentials.",
                403 => "You do not have access to sign in.",
                _ => forLogin ? ConnectionFailed : ServerError
            };
        }

        // Ordinary server text such as "Wrong password" reaches the user unchanged apart from
        // trimming.
        if (!LooksTechnical(trimmed))
            return trimmed;

        // For example, "Connection refused, request url: ..." is technical through "request url:"
        // and a connection issue through "connection". Login callers get ConnectionFailed, and all
        // other callers get ServerError.
        if (forLogin && LooksLikeConnectionIssue(trimmed))
            return ConnectionFailed;

        return forLogin ? SignInFailed : ServerError;
    }

    private static bool IsConnectionException(Exception ex)
    {
        // Walks the InnerException links, so the outer exception type does not matter. A
        // TaskCanceledException, which HttpClient raises on timeouts, also counts as a connection
        // failure.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException or TaskCanceledException)
                return true;
        }

        return false;
    }

    private static bool LooksLikeConnectionIssue(string message)
    {
        // Only reached for messages already judged technical. Lowercasing makes each match
        // case-insensitive.
        var lower = message.ToLowerInvariant();
        return lower.Contains("network") ||
               lower.Contains("connection") ||
               lower.Contains("timeout") ||
               lower.Contains("host") ||
               lower.Contains("refused") ||
               lower.Contains("no such") ||
               lower.Contains("actively refused");
    }

    private static bool LooksTechnical(string message)
    {
        // One marker anywhere in the text is enough, so "Unexpected token, snippet: <html>" is
        // hidden behind a fixed message.
        var lower = message.ToLowerInvariant();
        return lower.Contains("apibaseurl") ||
               lower.Contains("appsettings.json") ||
               lower.Contains("xampp") ||
               lower.Contains("request url:") ||
               lower.Contains("snippet:") ||
               lower.Contains("invalid json") ||
               lower.Contains("not json") ||
               lower.Contains("empty body") ||
               lower.Contains("no json was returned") ||
               lower.Contains("proxy is disabled") ||
               lower.Contains("http/1.1") ||
               lower.Contains("content-length:") ||
               lower.Contains("rebuild the app") ||
               lower.Contains("php error") ||
               lower.Contains("content-type:") ||
               lower.Contains("bytesread:");
    }
}
