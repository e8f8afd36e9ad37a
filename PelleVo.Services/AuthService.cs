/*
 * Wraps the sign-in and session-switching calls of an HTTP API client. Each call turns a JSON
 * envelope into a success flag, a message for the user and, where it applies, a LoginResult.
 * LoginAsync returns one of two things: a token with a bootstrap payload, or a selection token
 * with a list of businesses that the caller then passes to SelectBusinessAsync.
 * SelectBusinessAsync, SelectBranchAsync, ImpersonateUserAsync and StopImpersonationAsync each
 * hand the returned token to the client through SetBearerToken, so later requests on that client
 * run under the new session. RefreshBootstrapAsync writes its parsed payload into the shared
 * SessionContext. The private readers accept missing properties and loosely typed values instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;

namespace PelleVo.Services;

public sealed class AuthService
{
    private readonly DorreViaApiClient _client;

    public AuthService(DorreViaApiClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Turns every failure into a false result instead of throwing. Transport errors, including
    /// cancellation surfacing as TaskCanceledException, get wording from ApiUserMessages.ForLogin,
    /// and any other exception gets the generic sign-in message. A success with
    /// RequiresBusinessSelection set is not a full session: the caller still has to send
    /// SelectionToken to SelectBusinessAsync.
    /// </summary>
    public async Task<(bool Success, string Message, LoginResult? Result)> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.PostJsonAsync("/auth/login", new
            {
                Username = username,
                Password = password,
                ClientType = "windows"
            }, cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                return (false, ApiUserMessages.ForLogin(response.Message), null);
            }

            // A missing or non-element Data payload is treated as a failed sign-in even though the
            // server reported success.
            if (response.Data is not JsonElement data)
            {
                return (false, "Sign-in could not be completed. Please try again or contact your administrator.", null);
            }

            // Catches shape errors in the payload, such as GetInt32 on a string or GetString on a
            // number, both of which throw InvalidOperationException.
            try
            {
                // ReadBool accepts true, a nonzero integer, "true" in any case, or "1", so servers
                // that encode flags as numbers or strings still trigger the selection path.
                if (ReadBool(data, "requiresBusinessSelection"))
                {
                    var selectionState = new LoginResult
                    {
                        RequiresBusinessSelection = true,
                        SelectionToken = data.TryGetProperty("selectionToken", out var selectionTokenEl) ? selectionTokenEl.GetString() ?? "" : "",
                        ExpiresInSeconds = data.TryGetProperty("expiresInSeconds", out var selectionExpiresEl) ? selectionExpiresEl.GetInt32() : 0,
                        Businesses = ParseBusinesses(data)
                    };
                    // An empty business list is allowed here, but a blank selection token is not,
                    // because without it the follow-up business selection cannot be made.
                    if (string.IsNullOrWhiteSpace(selectionState.SelectionToken))
                    {
                        return (false, "Business selection token was not returned.", null);
                    }

                    return (true, response.Message, selectionState);
                }

                // Unlike the selection and impersonation methods, this path returns the token
                // without calling SetBearerToken on the client.
                if (!data.TryGetProperty("token", out var tokenEl)) return (false, "Sign-in could not be completed. Please try again or contact your administrator.", null);
                var token = tokenEl.GetString() ?? "";
                var expiresInSeconds = data.TryGetProperty("expiresInSeconds", out var expiresEl) ? expiresEl.GetInt32() : 0;
                if (!data.TryGetProperty("bootstrap", out var bootstrapEl)) return (false, "Sign-in could not be completed. Please try again or contact your administrator.", null);

                var bootstrap = ParseBootstrap(bootstrapEl);
                var loginResult = new LoginResult
                {
                    Token = token,
                    ExpiresInSeconds = expiresInSeconds,
                    Bootstrap = bootstrap
                };

                return (true, response.Message, loginResult);
            }
            catch
            {
                return (false, "Sign-in could not be completed. Please try again or contact your administrator.", null);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
            {
                return (false, ApiUserMessages.ForLogin(null, null, ex), null);
            }
        catch (Exception)
        {
            return (false, "Sign-in could not be completed. Please try again or contact your administrator.", null);
        }
    }

    /// <summary>
    /// The selection token is installed as the bearer before the request, and that request is not
    /// inside a try block. Transport exceptions therefore reach the caller here, unlike in
    /// LoginAsync. If the call fails, the client keeps the selection token as its bearer.
    /// </summary>
    public async Task<(bool Success, string Message, LoginResult? Result)> SelectBusinessAsync(string authToken, long businessId, CancellationToken cancellationToken = default)
    {
        _client.SetBearerToken(authToken);
        var response = await _client.PostJsonAsync("/auth/select-business", new
        {
            BusinessId = businessId
        }, cancellationToken).ConfigureAwait(false);

        // Failures pass the server's message through unchanged rather than mapping it through
        // ApiUserMessages.
        if (!response.Success || response.Data is not JsonElement data)
        {
            return (false, response.Message, null);
        }

        try
        {
            // GetProperty throws KeyNotFoundException when token or bootstrap is absent, and the
            // catch below turns that into the business-specific failure message.
            var result = new LoginResult
            {
                Token = data.GetProperty("token").GetString() ?? "",
                ExpiresInSeconds = data.TryGetProperty("expiresInSeconds", out var expiresEl) ? expiresEl.GetInt32() : 0,
                Bootstrap = ParseBootstrapFromRoot(data.GetProperty("bootstrap"))
            };
            // The empty-token check runs before SetBearerToken, so a reply without a token never
            // replaces the bearer already on the client.
            if (result.Token.Length == 0)
            {
                return (false, "No access token was returned.", null);
            }

            _client.SetBearerToken(result.Token);

            return (true, response.Message, result);
        }
        catch
        {
            return (false, "The selected business could not be opened.", null);
        }
    }

    /// <summary>
    /// No token is passed in, so this relies on the bearer already set on the client, normally by
    /// login or business selection.
    /// </summary>
    public async Task<(bool Success, string Message, LoginResult? Result)> SelectBranchAsync(long branchId, CancellationToken cancellationToken = default)
    {
        var response = await _client.PostJsonAsync("/auth/select-branch", new
        {
            BranchId = branchId
        }, cancellationToken).ConfigureAwait(false);

        if (!response.Success || response.Data is not JsonElement data)
        {
            return (false, response.Message, null);
        }

        try
        {
            var result = new LoginResult
            {
                Token = data.GetProperty("token").GetString() ?? "",
                ExpiresInSeconds = data.TryGetProperty("expiresInSeconds", out var expiresEl) ? expiresEl.GetInt32() : 0,
                Bootstrap = ParseBootstrapFromRoot(data.GetProperty("bootstrap"))
            };
            if (result.Token.Length == 0)
            {
                return (false, "No access token was returned.", null);
            }

            _client.SetBearerToken(result.Token);
            return (true, response.Message, result);
        }
        catch
        {
            return (false, "The selected branch could not be opened.", null);
        }
    }

    /// <summary>
    /// On success the client switches to the impersonated user's token, and every later call
    /// through it acts as that user until StopImpersonationAsync swaps the token back.
    /// </summary>
    public async Task<(bool Success, string Message, LoginResult? Result)> ImpersonateUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        var response = await _client.PostJsonAsync("/admin/impersonate", new
        {
            UserId = userId
        }, cancellationToken).ConfigureAwait(false);

        if (!response.Success || response.Data is not JsonElement data)
        {
            return (false, response.Message, null);
        }

        try
        {
            var result = ParseTokenBootstrapResult(data);
            if (result.Token.Length == 0)
            {
                return (false, "No access token was returned.", null);
            }

            _client.SetBearerToken(result.Token);
            return (true, response.Message, result);
        }
        catch
        {
            return (false, "Could not login as that user.", null);
        }
    }

    public async Task<(bool Success, string Message, LoginResult? Result)> StopImpersonationAsync(CancellationToken cancellationToken = default)
    {
        // The endpoint takes no parameters, but an empty object is still sent as the JSON body.
        var response = await _client.PostJsonAsync("/auth/stop-impersonation", new { }, cancellationToken).ConfigureAwait(false);
        if (!response.Success || response.Data is not JsonElement data)
        {
            return (false, response.Message, null);
        }

        try
        {
            var result = ParseTokenBootstrapResult(data);
            if (result.Token.Length == 0)
            {
                return (false, "No access token was returned.", null);
            }

            _client.SetBearerToken(result.Token);
            return (true, response.Message, result);
        }
        catch
        {
            return (false, "Could not return to power user session.", null);
        }
    }

    /// <summary>
    /// Throws when token or bootstrap is missing, so each caller wraps it in try/catch. A missing
    /// expiresInSeconds becomes 0.
    /// </summary>
    private static LoginResult ParseTokenBootstrapResult(JsonElement data)
    {
        return new LoginResult
        {
            Token = data.GetProperty("token").GetString() ?? "",
            ExpiresInSeconds = data.TryGetProperty("expiresInSeconds", out var expiresEl) ? expiresEl.GetInt32() : 0,
            Bootstrap = ParseBootstrapFromRoot(data.GetProperty("bootstrap"))
        };
    }

    /// <summary>
    /// The list is never null: failures return an empty list alongside the server message.
    /// </summary>
    public async Task<(bool Success, string Message, List<BusinessSummary> Businesses)> GetPowerUserBusinessesAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetAsync("/auth/businesses", cancellationToken).ConfigureAwait(false);
        if (!response.Success || response.Data is not JsonElement data)
        {
            return (false, response.Message, []);
        }

        var businesses = ParseBusinesses(data);
        return (true, response.Message, businesses);
    }

    public async Task<(bool Success, string Message)> RefreshBootstrapAsync(CancellationToken cancellationToken = default)
    {
        // Here the response data is the bootstrap object itself, not a wrapper holding token and
        // bootstrap properties.
        var response = await _client.GetAsync("/auth/me", cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            return (false, response.Message);
        }

        if (response.Data is not JsonElement data)
        {
            return (false, "No data.");
        }

        // Replaces the shared bootstrap as a whole, so any section missing from the new response
        // becomes null instead of keeping its previous value.
        SessionContext.Bootstrap = ParseBootstrapFromRoot(data);
        return (true, response.Message);
    }

    private static BootstrapPayload ParseBootstrap(JsonElement root) => ParseBootstrapFromRoot(root);

    /// <summary>
    /// Each section is kept as a raw JsonElement, or null when absent, for later readers to
    /// interpret. Only settings is flattened into strings: for example,
    /// {"currency":"USD","digits":2,"flags":{"a":1}} becomes currency=USD, digits=2 and
    /// flags={"a":1}. Keys are matched case-insensitively, and a later duplicate name overwrites an
    /// earlier one. Settings stays unassigned when the property is missing or is not an object.
    /// </summary>
    private static BootstrapPayload ParseBootstrapFromRoot(JsonElement root)
    {
        var payload = new BootstrapPayload
        {
            Business = root.TryGetProperty("business", out var businessEl) ? businessEl : null,
            User = root.TryGetProperty("user", out var userEl) ? userEl : null,
            Theme = root.TryGetProperty("theme", out var themeEl) ? themeEl : null,
            Screens = root.TryGetProperty("screens", out var screensEl) ? screensEl : null,
            SettingPermissions = root.TryGetProperty("settingPermissions", out var settingsEl) ? settingsEl : null,
            License = root.TryGetProperty("license", out var licenseEl) ? licenseEl : null,
            Impersonation = root.TryGetProperty("impersonation", out var impersonationEl) ? impersonationEl : null,
            Branch = root.TryGetProperty("branch", out var branchEl) ? branchEl : null,
            Branches = root.TryGetProperty("branches", out var branchesEl) ? branchesEl : null
        };

        if (root.TryGetProperty("settings", out var settingsJson) && settingsJson.ValueKind == JsonValueKind.Object)
        {
            var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in settingsJson.EnumerateObject())
            {
                bag[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.GetRawText();
            }
            payload.Settings = bag;
        }

        return payload;
    }

    /// <summary>
    /// Worked cases: a missing property, false or null give false; 2 gives true; 3000000000 does
    /// not fit in an int, so it gives false; "TRUE" gives true; "yes" gives false.
    /// </summary>
    private static bool ReadBool(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value)) return false;
        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intVal) && intVal != 0) return true;
        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true || value.GetString() == "1";
        }
        return false;
    }

    private static List<BusinessSummary> ParseBusinesses(JsonElement root)
    {
        // When "businesses" exists, "items" is never consulted, even if "businesses" is not an
        // array. The default JsonElement has kind Undefined, so with neither property present the
        // result is an empty list.
        var arr = root.TryGetProperty("businesses", out var businesses)
            ? businesses
            : root.TryGetProperty("items", out var items)
                ? items
                : default;
        if (arr.ValueKind != JsonValueKind.Array) return [];

        var list = new List<BusinessSummary>();
        foreach (var item in arr.EnumerateArray())
        {
            // Property names are matched exactly, so the server must send PascalCase keys such as
            // BusinessId. Rows whose id is missing, zero, negative or unparsable are dropped.
            var id = ReadLong(item, "BusinessId");
            if (id <= 0) continue;
            list.Add(new BusinessSummary
            {
                BusinessId = id,
                BusinessName = ReadString(item, "BusinessName"),
                City = ReadString(item, "City"),
                State = ReadString(item, "State"),
                IsActive = ReadBool(item, "IsActive")
            });
        }

        return list;
    }

    private static string ReadString(JsonElement row, string property)
    {
        if (!row.TryGetProperty(property, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return "";
        }

        // Strings are returned unquoted, and numbers come back as their text, for example 42
        // becomes "42". Objects and arrays come back as their JSON text.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            _ => value.ToString()
        };
    }

    private static long ReadLong(JsonElement row, string property)
    {
        if (!row.TryGetProperty(property, out var value))
        {
            return 0;
        }

        // Numbers that fit in a long are read directly. Other values fall through to text parsing,
        // so "17" gives 17, while 1.5, "abc" or null give 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var numberValue))
        {
            return numberValue;
        }

        return long.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }
}
