/*
 * Drives ApiClient against a real HTTP listener on loopback, so request methods, paths, bodies and
 * headers are checked as they go over the wire. Each test builds a LocalServer from a function
 * that maps path-and-query to a status and body. The server records every request in arrival
 * order, which lets assertions index Requests by call order. One test walks a whole session
 * (login, profile, config, logout), and the other checks how error bodies of different shapes
 * become ApiException messages.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QuareVex.Windows;

namespace QuareVex.Tests;

public class ApiClientTests
{
    /// <summary>
    /// One recorded call. Authorization is null when the header was absent, as it is for the login
    /// request.
    /// </summary>
    private sealed record Request(string Method, string Url, string? Authorization, string Body);

    /// <summary>
    /// A mobile API on 127.0.0.1 that answers each request by its path and records what it got.
    /// </summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<Request> Requests { get; } = [];
        public Uri BaseUri { get; }

        public LocalServer(Func<string, (int Status, string Body)> respond)
        {
            // Binding port 0 lets the OS choose a free port. The probe is then stopped so
            // HttpListener can claim that port through its prefix, which must end with a slash as
            // BaseUri does.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/mobile/");
            probe.Stop();
            _listener.Prefixes.Add(BaseUri.ToString());
            _listener.Start();
            // Requests are served one at a time on a background task that is never awaited. The
            // loop has no exit condition of its own; it stops when Dispose closes the listener and
            // GetContextAsync fails.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    var url = context.Request.Url!.PathAndQuery;
                    // The lock is needed because the list is written on the server task while the
                    // test thread reads it.
                    lock (Requests) Requests.Add(new Request(context.Request.HttpMethod, url, context.Request.Headers["Authorization"], body));
                    // The responder sees PathAndQuery, so routes include the /api/mobile/ prefix
                    // and any query string, as in the protocol=whitelist case.
                    var (status, text) = respond(url);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task SignInReadProfileAndConfigThenSignOut()
    {
        using var server = new LocalServer(url => url switch
        {
            "/api/mobile/auth/login" => (200, """{"access_token":"token-1","user":{"login":"ivan"}}"""),
            "/api/mobile/profile" => (200, """{"login":"ivan","active_until":"2030-01-01T00:00:00Z","subscription_active":true,"device_count":2,"device_limit":0}"""),
            "/api/mobile/vpn/config?protocol=whitelist" => (200, """{"config":"{\"server\":\"vpn\"}"}"""),
            _ => (200, "{}")
        });
        var api = new ApiClient(server.BaseUri);

        var session = await api.LoginAsync("ivan", "secret", "device-1");
        var profile = await api.GetProfileAsync(session.Token);
        var config = await api.GetVpnConfigAsync(session.Token, VpnProtocol.Whitelist);
        await api.LogoutAsync(session.Token);

        Assert.Equal(new Session("token-1", "ivan"), session);
        Assert.Equal("ivan", profile.Login);
        Assert.Equal(2, profile.DeviceCount);
        Assert.Equal(0, profile.KeysCount);
        // The server sent device_limit 0 and no keys count, so these asserts pin how ApiClient
        // reads them: a missing keys count reads as 0 and a zero limit as 1.
        Assert.Equal(1, profile.DeviceLimit);
        Assert.True(profile.SubscriptionActive);
        Assert.Equal("""{"server":"vpn"}""", config);
        var login = JsonDocument.Parse(server.Requests[0].Body).RootElement;
        Assert.Equal(("ivan", "secret", "device-1"), (login.GetProperty("login").GetString(), login.GetProperty("password").GetString(), login.GetProperty("device_id").GetString()));
        // Login and logout are POSTs and the two reads are GETs, in exactly the order the calls
        // were made.
        Assert.Equal(["POST", "GET", "GET", "POST"], server.Requests.Select(request => request.Method));
        Assert.Equal("/api/mobile/auth/logout", server.Requests[3].Url);
        // Skip(1) leaves out the login request, the only one sent before a token exists.
        Assert.All(server.Requests.Skip(1), request => Assert.Equal("Bearer token-1", request.Authorization));
    }

    [Fact]
    public async Task ServerErrorsBecomeApiExceptionsWithReadableText()
    {
        using var server = new LocalServer(url => url switch
        {
            "/api/mobile/profile" => (401, """{"detail":"Сессия истекла"}"""),
            "/api/mobile/auth/login" => (422, """{"detail":[{"msg":"Неверный логин"},{"msg":"Неверный пароль"}]}"""),
            _ => (502, "<html>Bad Gateway</html>")
        });
        var api = new ApiClient(server.BaseUri);

        var expired = await Assert.ThrowsAsync<ApiException>(() => api.GetProfileAsync("old"));
        Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
        // A string detail is used as the message unchanged.
        Assert.Equal("Сессия истекла", expired.Message);
        var invalid = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ivan", "", "device-1"));
        // A list detail, the shape used for validation errors, has its msg items joined with a
        // semicolon and a space.
        Assert.Equal("Неверный логин; Неверный пароль", invalid.Message);
        var gateway = await Assert.ThrowsAsync<ApiException>(() => api.GetVpnConfigAsync("token", VpnProtocol.Whitelist));
        // No route matches here, so the 502 with an HTML body falls back to a generic text that
        // carries the status code.
        Assert.Equal("Ошибка сервера (502)", gateway.Message);
    }
}
