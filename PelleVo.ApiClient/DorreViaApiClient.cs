/*
 * Wraps one HttpClient that talks to a single configured JSON endpoint, with the API path passed
 * in a route query parameter. Each public request method opens an optional UI busy scope, builds
 * the URL, sends one HTTP/1.1 request and reads the whole body. The body then goes through
 * ParseResponse, which turns empty, non-JSON or unreadable replies into failure results instead of
 * throwing. NotifyIfNeeded then raises BusinessAccessDenied once, until the latch is reset.
 * Bearer, licence and machine headers live on the client's default headers, so SetBearerToken and
 * ApplyPortalRequestHeaders must run before the requests that need them, and ReportBranchScope is
 * static state that GetAsync merges into report queries.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelleVo.Models.Api;

namespace PelleVo.ApiClient;

/// <summary>عميل الواجهة البرمجية عبر HttpClient.</summary>
public sealed class DorreViaApiClient : IDisposable
{
    /// <summary>
    /// Shared by every request, and its default headers carry the bearer, licence, machine and
    /// client headers, so changing them affects all later calls.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used both to serialize request bodies, where C# property names are kept as written, and to
    /// read replies, where names match regardless of case, so a reply field "success" fills
    /// Success.
    /// </summary>
    private readonly JsonSerializerOptions _json;
    /// <summary>
    /// Latch for BusinessAccessDenied: 0 means not yet raised and 1 means raised. NotifyIfNeeded
    /// sets it and ResetBusinessAccessDeniedLatch clears it.
    /// </summary>
    private int _businessAccessDeniedNotified;
    /// <summary>حدث تعطيل الحساب أو الفرع أثناء عمل البرنامج (استدعاء واحد).</summary>
    public event Action<string> BusinessAccessDenied;

    /// <summary>
    /// يُضبط من العرض: يفعّل طبقة انتظار واحدة لكل الطلبات عبر الشبكة (GET/POST/PUT/DELETE/ملفات...).
    /// </summary>
    public static Func<IDisposable> UiBusyScope { get; set; }

    /// <summary>
    /// يمنع إظهار شريط الانتظار العام لطلبات الخلفية المتكررة.
    /// </summary>
    private static readonly AsyncLocal<int> UiBusySuppressed = new();

    /// <summary>
    /// Picks the busy indicator for one request. A suppression count above zero wins, then the
    /// per-request factory, then the plain factory; if the per-request factory returns null, the
    /// plain one is not tried. Exceptions from either factory are swallowed so the request still
    /// goes out, and the caller's using disposes the result when the request ends.
    /// </summary>
    private static IDisposable BeginUiBusy(bool isRead = false)
    {
        try
        {
            if (UiBusySuppressed.Value > 0)
                return EmptyBusy.Instance;
            if (UiBusyScopeForRequest != null)
                return UiBusyScopeForRequest(isRead) ?? EmptyBusy.Instance;
            return UiBusyScope?.Invoke() ?? EmptyBusy.Instance;
        }
        catch { return EmptyBusy.Instance; }
    }

    /// <summary>إخفاء شريط الانتظار أثناء مزامنة/مؤقتات خلفية (حفظ يظل له شريطه).</summary>
    public static IDisposable SuppressUiBusy()
    {
        // This method is not async, so the increment made to the AsyncLocal stays visible to the
        // caller and to requests it awaits afterwards. Nested calls raise the count, e.g. two
        // nested scopes give 2, and both must be disposed before indicators show again.
        UiBusySuppressed.Value++;
        return new SuppressScope();
    }

    /// <summary>
    /// إن كان الطلب قراءة (GET) يُفضَّل شريط لطيف بدل شاشة التحميل الكاملة.
    /// يُضبط من العرض: true = قراءة، false = كتابة/حفظ.
    /// </summary>
    public static Func<bool, IDisposable> UiBusyScopeForRequest { get; set; }

    /// <summary>
    /// When no client is passed, a default one is built; either way Dispose disposes it.
    /// </summary>
    public DorreViaApiClient(HttpClient httpClient = null)
    {
        _http = httpClient ?? CreateDefaultHttpClient();
        _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    /// <summary>عند تغيير الفرع أو إزالة المفتاح، أعِد تمكين الإشعار بعدم الإتاحة مرة أخرى.</summary>
    public void ResetBusinessAccessDeniedLatch()
        => Interlocked.Exchange(ref _businessAccessDeniedNotified, 0);

    private static HttpClient CreateDefaultHttpClient()
    {
        // Requests bypass any system proxy, and gzip or deflate replies are unpacked before
        // ReadBodyAsync sees the bytes.
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };

        // Each request may take up to 120 seconds; each request asks for HTTP/1.1 itself.
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(120),
        };
        // Default headers are merged into a request only where the request does not set that
        // header itself, which lets GetBinaryAsync replace this Accept value.
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelleVo/1.0");
        return http;
    }

    /// <summary>
    /// Reads the whole body into memory and decodes it as UTF-8 regardless of any charset in
    /// Content-Type. It also returns a diagnostic string, e.g. "Content-Length:42,
    /// Content-Type:application/json, BytesRead:42", that travels to ParseResponse with the text.
    /// An empty body yields an empty string rather than null.
    /// </summary>
    private static async Task<(string Text, string ResponseDebug)> ReadBodyAsync(HttpResponseMessage resp, CancellationToken cancellationToken)
    {
        var bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var diag = new System.Collections.Generic.List<string>();
        if (resp.Content.Headers.ContentLength is { } cl)
            diag.Add($"Content-Length:{cl}");
        if (resp.Content.Headers.ContentType is { } ct)
            diag.Add($"Content-Type:{ct}");
        diag.Add($"BytesRead:{bytes.Length}");
        var respMeta = diag.Count > 0 ? string.Join(", ", diag) : null;
        if (bytes.Length == 0)
            return (string.Empty, respMeta);
        return (Encoding.UTF8.GetString(bytes), respMeta);
    }

    /// <summary>بعد تسجيل الدخول يُوضع JWT.</summary>
    public void SetBearerToken(string token)
    {
        // Null, empty or whitespace tokens remove the Authorization header for all later requests.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// يضبط رؤوس الرخصة + معرّف الجهاز على HttpClient.
    /// </summary>
    public void ApplyPortalRequestHeaders(string machineIdHex)
    {
        // Removing first keeps repeated calls from appending a second value, since
        // TryAddWithoutValidation adds to an existing header rather than replacing it.
        foreach (var h in new[] { "X-Dorrevia-License", "X-Dorrevia-Secret", "X-Dorrevia-Machine-Id" })
        {
            if (_http.DefaultRequestHeaders.Contains(h))
                _http.DefaultRequestHeaders.Remove(h);
        }

        // Licence and secret are read from configuration on every call, and an empty value leaves
        // that header absent rather than sent blank. The licence key and machine id are trimmed;
        // the secret is sent as read.
        var lic = AppConfiguration.GetDorreviaLicenseKey().Trim();
        var sec = AppConfiguration.GetDorreviaApiSecret();
        if (!string.IsNullOrWhiteSpace(lic))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Dorrevia-License", lic);
        if (!string.IsNullOrWhiteSpace(sec))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Dorrevia-Secret", sec);
        if (!string.IsNullOrWhiteSpace(machineIdHex))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Dorrevia-Machine-Id", machineIdHex.Trim());

        // Remove simply returns false when the header is absent, so this also works on the first
        // call, and the client header ends up with exactly one value.
        _http.DefaultRequestHeaders.Remove("X-Dorrevia-Client");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Dorrevia-Client", "windows");
    }

    /// <summary>
    /// Error status codes do not throw; the status and body go to ParseResponse. Transport
    /// failures, cancellation and the 120-second timeout reach the caller as exceptions, and the
    /// using still disposes the busy scope.
    /// </summary>
    public async Task<ApiResponseDto> PostJsonAsync(string route, object body, CancellationToken cancellationToken = default)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route);
        // A null body serializes as the JSON literal null.
        var json = JsonSerializer.Serialize(body, _json);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Version = System.Net.HttpVersion.Version11,
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    public async Task<ApiResponseDto> GetAsync(string route, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string> query = null)
    {
        using var _ = BeginUiBusy(isRead: true);
        // Report-type routes may gain a branchIds parameter here; the caller's dictionary is not
        // modified.
        query = ReportBranchScope.Apply(route, query);
        var url = BuildUrl(route, query);
        using var req = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = System.Net.HttpVersion.Version11
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>تنزيل بايتات خام عبر نفس مسار الواجهة؛ يعيد null عند فشل الطلب.</summary>
    public async Task<byte[]> GetBinaryAsync(string route, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string> query = null)
    {
        using var _ = BeginUiBusy(isRead: true);
        // Unlike GetAsync, no branch scope is applied and the reply is never parsed, so
        // BusinessAccessDenied cannot be raised from here.
        var url = BuildUrl(route, query);
        using var req = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = System.Net.HttpVersion.Version11
        };
        // Replaces the default application/json Accept so the server may return any media type.
        req.Headers.Accept.Clear();
        req.Headers.Accept.ParseAdd("*/*");
        // Copies the default bearer header onto this request.
        var auth = _http.DefaultRequestHeaders.Authorization;
        if (auth != null)
            req.Headers.Authorization = auth;
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        // Any non-2xx status returns null without reading the body, so callers cannot tell one
        // failure status from another.
        if (!resp.IsSuccessStatusCode)
            return null;
        return await resp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApiResponseDto> PutJsonAsync(string route, object body, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string> query = null, IReadOnlyDictionary<string, string> extraHeaders = null)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route, query);
        var json = JsonSerializer.Serialize(body, _json);
        using var req = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Version = System.Net.HttpVersion.Version11,
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // Extra headers are added to this request only. A null dictionary adds none, and values
        // are not validated.
        foreach (var h in extraHeaders ?? new Dictionary<string, string>())
            req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>
    /// The string is sent as given, without checking that it is JSON.
    /// </summary>
    public async Task<ApiResponseDto> PostJsonRawAsync(string route, string jsonBody, CancellationToken cancellationToken = default)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Version = System.Net.HttpVersion.Version11,
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>
    /// PUT counterpart of PostJsonRawAsync; unlike PutJsonAsync it takes no query or extra headers.
    /// </summary>
    public async Task<ApiResponseDto> PutJsonRawAsync(string route, string jsonBody, CancellationToken cancellationToken = default)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route);
        using var req = new HttpRequestMessage(HttpMethod.Put, url)
        {
            Version = System.Net.HttpVersion.Version11,
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    public async Task<ApiResponseDto> DeleteAsync(string route, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string> queryParams = null)
    {
        using var _ = BeginUiBusy();
        // The query dictionary is appended to the URL as given, and no branch scope is applied.
        var url = BuildUrl(route, queryParams);
        using var req = new HttpRequestMessage(HttpMethod.Delete, url)
        {
            Version = System.Net.HttpVersion.Version11
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>حذف مع جسم JSON.</summary>
    public async Task<ApiResponseDto> DeleteJsonAsync(string route, object body, CancellationToken cancellationToken = default)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route);
        var json = JsonSerializer.Serialize(body, _json);
        using var req = new HttpRequestMessage(HttpMethod.Delete, url)
        {
            Version = System.Net.HttpVersion.Version11,
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>
    /// Builds a multipart form with one text part per field and one file part. fields must not be
    /// null, because the loop would throw. Null field values become empty strings, and null
    /// fileBytes send an empty file.
    /// </summary>
    public async Task<ApiResponseDto> PostMultipartFileAsync(
        string route,
        IReadOnlyDictionary<string, string> fields,
        string fileFieldName,
        string fileName,
        string contentType,
        byte[] fileBytes,
        CancellationToken cancellationToken = default)
    {
        using var _ = BeginUiBusy();
        var url = BuildUrl(route);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Version = System.Net.HttpVersion.Version11;
        using var form = new MultipartFormDataContent();
        foreach (var kv in fields)
            form.Add(new StringContent(kv.Value ?? string.Empty, Encoding.UTF8), kv.Key);
        var fileContent = new ByteArrayContent(fileBytes ?? Array.Empty<byte>());
        // A blank content type falls back to application/octet-stream. A non-blank value that is
        // not a valid media type throws here, before anything is sent.
        var safeCt = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType;
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(safeCt);
        // The form takes ownership of fileContent and disposes it along with itself.
        form.Add(fileContent, fileFieldName, fileName);
        req.Content = form;
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var (text, respMeta) = await ReadBodyAsync(resp, cancellationToken).ConfigureAwait(false);
        return NotifyIfNeeded(ParseResponse(text, (int)resp.StatusCode, url, respMeta));
    }

    /// <summary>
    /// Every call targets the one configured base address and carries the API path in the route
    /// parameter. With base B, route /reports/sales and query {page: 2}, the result is
    /// B?route=%2Freports%2Fsales&amp;page=2; if B already contains '?', route is joined with &amp;
    /// instead. Keys and values are escaped, and a null value gives "key=".
    /// </summary>
    private static string BuildUrl(string route, IReadOnlyDictionary<string, string> query = null)
    {
        var baseUrl = AppConfiguration.GetApiBaseUrl();
        var sep = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        var sb = new StringBuilder();
        sb.Append(baseUrl).Append(sep).Append("route=").Append(Uri.EscapeDataString(route));
        if (query != null)
        {
            foreach (var kv in query)
                sb.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? string.Empty));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The compare-exchange flips the latch from 0 to 1 only once, so among concurrent denied
    /// replies only the first raises the event. Handler exceptions are swallowed so the response is
    /// still returned.
    /// </summary>
    private ApiResponseDto NotifyIfNeeded(ApiResponseDto dto)
    {
        if (dto.IsBusinessAccessDenied &&
            Interlocked.CompareExchange(ref _businessAccessDeniedNotified, 1, 0) == 0)
        {
            try { BusinessAccessDenied?.Invoke(dto.Message); }
            catch { }
        }
        return dto;
    }

    private ApiResponseDto ParseResponse(string text, int? httpStatus = null, string requestUrl = null, string responseDebug = null)
    {
        // Every return path goes through here, so HttpStatus is always set. When the reply has no
        // ErrorCode but its data is an object with a string "code" or "Code", that value becomes ErrorCode.
        // GetString accepts only a JSON string or null.
        ApiResponseDto Finish(ApiResponseDto dto)
        {
            dto.HttpStatus = httpStatus;
            // If "code" exists but is not a string, "Code" is not tried, because the first lookup
            // already succeeded.
            if (string.IsNullOrWhiteSpace(dto.ErrorCode) && dto.Data.HasValue)
            {
                var data = dto.Data.Value;
                if (data.ValueKind == JsonValueKind.Object &&
                    (data.TryGetProperty("code", out var ce) || data.TryGetProperty("Code", out ce)) &&
                    ce.ValueKind == JsonValueKind.String)
                {
                    dto.ErrorCode = ce.GetString();
                }
            }
            return dto;
        }

        // Null, empty and whitespace-only bodies get a generic failure based on the status alone.
        if (string.IsNullOrWhiteSpace(text))
            return Finish(new ApiResponseDto
            {
                Success = false,
                Message = ApiUserMessages.Sanitize(null, httpStatus, isJsonParseFailure: false)
            });

        // Strips leading byte-order marks, then whitespace. A body made only of a BOM becomes
        // empty and is caught just below.
        text = text.TrimStart('\uFEFF').Trim();
        if (text.Length == 0)
            return Finish(new ApiResponseDto
            {
                Success = false,
                Message = ApiUserMessages.Sanitize(null, httpStatus, isJsonParseFailure: false)
            });

        // A body that does not start like JSON, such as a plain-text or HTML error page, is not
        // parsed. Its text is handed to Sanitize instead. The JSON body "null" is parsed below.
        if (text[0] != '{' && text[0] != '[' && text != "null")
            return Finish(new ApiResponseDto
            {
                Success = false,
                Message = ApiUserMessages.Sanitize(text, httpStatus, isJsonParseFailure: false)
            });

        try
        {
            // The body "null" deserializes to null and is handled next. A top-level array throws
            // and lands in the catch.
            var dto = JsonSerializer.Deserialize<ApiResponseDto>(text, _json);
            if (dto == null)
                return Finish(new ApiResponseDto
                {
                    Success = false,
                    Message = "The server did not respond correctly. Please try again later or contact your administrator."
                });
            // Only failure messages are sanitized; a successful reply keeps its message as sent.
            if (!dto.Success && !string.IsNullOrWhiteSpace(dto.Message))
                dto.Message = ApiUserMessages.Sanitize(dto.Message, httpStatus, isJsonParseFailure: false);
            return Finish(dto);
        }
        catch
        {
            // Any exception while reading the JSON gives the same generic failure as an empty
            // body.
            return Finish(new ApiResponseDto
            {
                Success = false,
                Message = ApiUserMessages.Sanitize(null, httpStatus, isJsonParseFailure: false)
            });
        }
    }

    /// <summary>
    /// Disposes the HttpClient even when the caller supplied it.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Shared no-op scope; disposing it any number of times does nothing.
    /// </summary>
    private sealed class EmptyBusy : IDisposable
    {
        public static readonly EmptyBusy Instance = new();
        public void Dispose() { }
    }

    private sealed class SuppressScope : IDisposable
    {
        /// <summary>
        /// Set to 1 on the first Dispose, so repeated disposal lowers the count only once.
        /// </summary>
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1)
                return;
            // Decrements the count seen by the flow that disposes the scope, and the check keeps
            // it from going below zero.
            if (DorreViaApiClient.UiBusySuppressed.Value > 0)
                DorreViaApiClient.UiBusySuppressed.Value--;
        }
    }
}

/// <summary>
/// نطاق فروع مؤقت للتقارير — يُضاف تلقائياً لـ GET ما لم يحدد المستخدم branchIds يدوياً.
/// </summary>
public static class ReportBranchScope
{
    /// <summary>
    /// Static, so it is shared by every client instance and thread. Null or whitespace turns the
    /// scoping off.
    /// </summary>
    public static string BranchIds { get; set; }

    /// <summary>
    /// Adds branchIds only for report, profit-loss, balance-sheet and dashboard-data routes,
    /// matched as case-insensitive substrings, and only when the caller has not set branchIds. E.g.
    /// BranchIds "1,2", route /reports/sales and a null query give {branchIds: "1,2"}, while a
    /// query {branchIds: "3"} comes back unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Apply(string route, IReadOnlyDictionary<string, string> query)
    {
        var scope = BranchIds;
        if (string.IsNullOrWhiteSpace(scope))
            return query;
        if (route.IndexOf("/reports/", StringComparison.OrdinalIgnoreCase) < 0 &&
            route.IndexOf("/finance/profit-loss", StringComparison.OrdinalIgnoreCase) < 0 &&
            route.IndexOf("/finance/balance-sheet", StringComparison.OrdinalIgnoreCase) < 0 &&
            route.IndexOf("/dashboard/data", StringComparison.OrdinalIgnoreCase) < 0)
            return query;
        if (query != null && query.ContainsKey("branchIds"))
            return query;
        // Copies into a new dictionary so the caller's read-only query is left unchanged.
        var merged = query != null ? query.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, string>();
        merged["branchIds"] = scope;
        return merged;
    }
}
