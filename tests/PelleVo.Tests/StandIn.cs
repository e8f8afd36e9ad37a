using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ApiStandIn;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelleVo.Tests;

/// <summary>
/// The API stand-in on a free loopback port with the tests' own seed, and a client pointed at it.
/// Each test gets a fresh server, so no test sees another's writes.
/// </summary>
public sealed class StandIn : IDisposable
{
    public StandInServer Server { get; }
    public DorreViaApiClient Api { get; }
    public string BaseUrl { get; }

    public StandIn(string seed = "seed.json")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new StandInServer(port, Path.Combine(AppContext.BaseDirectory, seed));
        Server.Start();
        BaseUrl = $"http://127.0.0.1:{port}/index.php";
        AppConfiguration.SetApiBaseUrlForTests(BaseUrl);
        AppConfiguration.SetSoftwareProductsBaseUrlForTests(BaseUrl + "?route=/shopAPI/");
        Api = new DorreViaApiClient();
    }

    /// <summary>Signs in through AuthService and keeps the session as the login form does.</summary>
    public async Task<LoginResult> SignInAsync(string username, string password)
    {
        var (ok, message, result) = await new AuthService(Api).LoginAsync(username, password);
        Assert.True(ok, message);
        Api.SetBearerToken(result!.Token);
        SessionContext.BearerToken = result.Token;
        SessionContext.Bootstrap = result.Bootstrap;
        return result;
    }

    /// <summary>True once a request with this method and route has arrived.</summary>
    public bool Sent(string method, string route) => Server.Requests.Any(r => r.Method == method && r.Route == route);

    /// <summary>The JSON body of the last request with this method and route.</summary>
    public JsonNode Body(string method, string route) =>
        JsonNode.Parse(Server.Requests.Last(r => r.Method == method && r.Route == route).Body)!;

    /// <summary>Makes the session user a power user, behind the subscription check (the stand-in never issues one).</summary>
    public static void MakePowerUser()
    {
        var user = JsonNode.Parse(SessionContext.Bootstrap!.User!.Value.GetRawText())!.AsObject();
        user["IsPowerUser"] = true;
        SessionContext.Bootstrap.User = JsonDocument.Parse(user.ToJsonString()).RootElement;
    }

    public void Dispose()
    {
        Api.Dispose();
        Server.Dispose();
    }
}
