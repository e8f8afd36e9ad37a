/*
 * Exercises DorreViaApiClient against canned HTTP replies: Client sets the configured base URL and
 * wraps a FixedReply handler in an HttpClient, so every request gets one fixed status and body and
 * is recorded for inspection. The tests check how the client turns a body into its result (success
 * flag, message, data, HTTP status, error code) and when it swaps a failure message for
 * ApiUserMessages text. They also check how the route, query, branch scope and headers are built
 * into the request. The last test uses StandIn for a multipart upload and a binary download.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using PelleVo.ApiClient;
using PelleVo.Services;
using Xunit;

namespace PelleVo.Tests;

public class ApiClientTests
{
    /// <summary>Answers every request with one fixed status and body, and keeps the last request.</summary>
    private sealed class FixedReply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Overwritten on each SendAsync, so after several calls through one client it holds only
        /// the most recent request.
        /// </summary>
        public HttpRequestMessage? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Last = request;
            // A new response is built per call, so one handler can answer repeated requests; the
            // body is labelled as UTF-8 JSON whatever its text is.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private static (DorreViaApiClient Api, FixedReply Handler) Client(HttpStatusCode status, string body)
    {
        // The base URL is set before the client is built; the query assertions below show the path
        // travelling as a route parameter on this URL.
        AppConfiguration.SetApiBaseUrlForTests("http://127.0.0.1:9/index.php");
        var handler = new FixedReply(status, body);
        return (new DorreViaApiClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task EnvelopeIsParsedAndFailureMessagesAreSanitised()
    {
        // The body begins with a byte-order mark, and the client must still parse it for Success
        // to be true and data.id to read as 7.
        var ok = await Client(HttpStatusCode.OK, "\uFEFF{\"success\":true,\"message\":\"Done\",\"data\":{\"id\":7}}").Api.GetAsync("/x");
        Assert.True(ok.Success);
        Assert.Equal(7, ok.Data!.Value.GetProperty("id").GetInt32());
        Assert.Equal(200, ok.HttpStatus);

        var item = await Client(HttpStatusCode.OK, "{\"success\":true,\"data\":{\"code\":1042}}").Api.GetAsync("/x");
        Assert.True(item.Success);
        Assert.Equal(1042, item.Data!.Value.GetProperty("code").GetInt32());

        var plain = await Client(HttpStatusCode.BadRequest, "{\"success\":false,\"message\":\"Name is required.\"}").Api.GetAsync("/x");
        Assert.Equal("Name is required.", plain.Message);

        // A failure message that names a server-side path is replaced by
        // ApiUserMessages.ServerError, while the plain validation text at 400 comes through
        // unchanged.
        var technical = await Client(HttpStatusCode.InternalServerError, "{\"success\":false,\"message\":\"PHP error in /var/www\"}").Api.GetAsync("/x");
        Assert.Equal(ApiUserMessages.ServerError, technical.Message);
    }

    [Fact]
    public async Task EmptyNonJsonAndNullBodiesBecomeFailures()
    {
        // With an empty body at 401, the message comes from the status alone and gives the fixed
        // credentials text.
        var empty = await Client(HttpStatusCode.Unauthorized, "").Api.PostJsonAsync("/x", new { });
        Assert.False(empty.Success);
        Assert.Equal("Invalid credentials.", empty.Message);

        // Non-JSON text at 502 is kept as the message, whereas malformed JSON and a literal null
        // at 200 both become ServerError failures.
        var html = await Client(HttpStatusCode.BadGateway, "<html>Bad gateway</html>").Api.GetAsync("/x");
        Assert.False(html.Success);
        Assert.Equal("<html>Bad gateway</html>", html.Message);

        var broken = await Client(HttpStatusCode.OK, "{\"success\":tru").Api.GetAsync("/x");
        Assert.False(broken.Success);
        Assert.Equal(ApiUserMessages.ServerError, broken.Message);

        var nothing = await Client(HttpStatusCode.OK, "null").Api.GetAsync("/x");
        Assert.False(nothing.Success);
        Assert.Equal(ApiUserMessages.ServerError, nothing.Message);
    }

    [Fact]
    public async Task BusinessAccessDeniedIsRaisedOnceUntilReset()
    {
        // Every call through this client gets 403 with data.code, which the result exposes as
        // ErrorCode and flags as IsBusinessAccessDenied.
        var (api, _) = Client(HttpStatusCode.Forbidden, "{\"success\":false,\"message\":\"Your subscription ended.\",\"data\":{\"code\":\"X\"}}");
        var raised = new List<string>();
        api.BusinessAccessDenied += raised.Add;

        var first = await api.GetAsync("/x");
        // The second 403 does not raise BusinessAccessDenied again: the event fires once and stays
        // latched, so raised holds a single message.
        await api.DeleteAsync("/x/1");
        Assert.True(first.IsBusinessAccessDenied);
        Assert.Equal("X", first.ErrorCode);
        Assert.Single(raised);

        // After the latch is reset, the next denied call (here a PUT) raises the event again,
        // bringing the count to 2.
        api.ResetBusinessAccessDeniedLatch();
        await api.PutJsonAsync("/x", new { });
        Assert.Equal(2, raised.Count);
    }

    [Fact]
    public async Task BranchScopeIsAddedToReportRoutesOnly()
    {
        var (api, handler) = Client(HttpStatusCode.OK, "{\"success\":true}");
        // BranchIds is static, so the finally block clears it to keep the scope out of other
        // tests.
        ReportBranchScope.BranchIds = "1,2";
        try
        {
            await api.GetAsync("/reports/bill-register", query: new Dictionary<string, string> { ["from"] = "2024-01-01" });
            // On a reports route the scope is appended after the caller's query as branchIds,
            // URL-encoded so the comma becomes %2C.
            Assert.Equal("?route=%2Freports%2Fbill-register&from=2024-01-01&branchIds=1%2C2", handler.Last!.RequestUri!.Query);

            // When the caller already passes branchIds, the query ends with the caller's value 2
            // rather than the scoped 1%2C2.
            await api.GetAsync("/finance/profit-loss", query: new Dictionary<string, string> { ["branchIds"] = "2" });
            Assert.EndsWith("&branchIds=2", handler.Last!.RequestUri!.Query);

            // A masters route carries only the route parameter, so the scope is not added here.
            await api.GetAsync("/masters/customers");
            Assert.Equal("?route=%2Fmasters%2Fcustomers", handler.Last!.RequestUri!.Query);
        }
        finally
        {
            ReportBranchScope.BranchIds = null;
        }
    }

    [Fact]
    public async Task BearerTokenExtraHeadersAndDeleteQueryReachTheRequest()
    {
        var (api, handler) = Client(HttpStatusCode.OK, "{\"success\":true}");
        api.SetBearerToken("abc");
        // extraHeaders entries are sent as ordinary request headers next to the bearer
        // Authorization header.
        await api.PutJsonAsync("/x", new { }, extraHeaders: new Dictionary<string, string> { ["target"] = "products" });
        Assert.Equal("Bearer abc", handler.Last!.Headers.Authorization!.ToString());
        Assert.Equal("products", handler.Last.Headers.GetValues("target").Single());

        // DeleteAsync puts its queryParams after the route parameter, in the same form that GET
        // uses.
        await api.DeleteAsync("/admin/roles", queryParams: new Dictionary<string, string> { ["roleId"] = "4" });
        Assert.Equal("?route=%2Fadmin%2Froles&roleId=4", handler.Last!.RequestUri!.Query);

        // A whitespace-only token removes the Authorization header instead of sending an empty
        // bearer value.
        api.SetBearerToken(" ");
        await api.GetAsync("/x");
        Assert.Null(handler.Last!.Headers.Authorization);
    }

    [Fact]
    public async Task MultipartUploadAndBinaryDownloadReachTheServer()
    {
        using var standIn = new StandIn();
        await standIn.SignInAsync("owner", "pw1");
        // The values are 0 to 255 and then wrap to 0 to 43 (byte)299 is 43, so the payload spans
        // every byte value and the size check sees exactly 300.
        var bytes = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        // The empty content-type argument ends up stored as application/octet-stream, as the image
        // record checked below shows.
        var up = await standIn.Api.PostMultipartFileAsync("/products/images",
            new Dictionary<string, string> { ["productId"] = "5" }, "image", "logo.png", "", bytes);

        Assert.True(up.Success, up.Message);
        var stored = up.Data!.Value;
        Assert.Equal("5", stored.GetProperty("productId").GetString());
        Assert.Equal("logo.png", stored.GetProperty("image").GetProperty("fileName").GetString());
        Assert.Equal("application/octet-stream", stored.GetProperty("image").GetProperty("contentType").GetString());
        Assert.Equal(300, stored.GetProperty("image").GetProperty("size").GetInt32());

        // GetBinaryAsync returns the raw bytes for a known id and null for id 99, which the server
        // does not have.
        var download = await standIn.Api.GetBinaryAsync("/masters/uoms/2");
        Assert.Contains("Kilogram", Encoding.UTF8.GetString(download));
        Assert.Null(await standIn.Api.GetBinaryAsync("/masters/uoms/99"));
    }
}
