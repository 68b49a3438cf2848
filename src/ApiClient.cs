/*
 * Wraps the service's JSON HTTP API for the Windows client. Login posts credentials without a
 * token and returns the access token. Profile, config and logout calls pass that token through
 * SendAsync as a per-request Bearer header. Every response goes through ReadAsync, which returns
 * the parsed JSON root on success. On failure it throws ApiException with the status code and the
 * server's detail text. The helpers read optional profile fields with defaults instead of
 * throwing, and one HttpClient with a 20-second timeout serves all calls.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuareVex.Windows;

public sealed class ApiClient
{
    /// <summary>
    /// The trailing slash keeps the last segment when relative paths such as "profile" are resolved
    /// against this address; without it, "mobile" would be replaced.
    /// </summary>
    private static readonly Uri BaseUri = new("https://service.example/api/mobile/");
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    /// <summary>
    /// The service address unless another is given, such as a server on this machine.
    /// </summary>
    public ApiClient(Uri? baseUri = null) => _http = new() { BaseAddress = baseUri ?? BaseUri, Timeout = TimeSpan.FromSeconds(20) };

    public async Task<Session> LoginAsync(string login, string password, string deviceId, CancellationToken ct = default)
    {
        // This request has no Bearer header. The anonymous object's member names become the JSON
        // keys, so the device identifier is sent as device_id.
        using var response = await _http.PostAsJsonAsync("auth/login", new { login, password, device_id = deviceId }, ct);
        var root = await ReadAsync(response, ct);
        var user = root.GetProperty("user");
        // A missing access_token, user or login makes GetProperty throw KeyNotFoundException; only
        // the token and the user's login are kept.
        return new Session(root.GetProperty("access_token").GetString()!, user.GetProperty("login").GetString()!);
    }

    public async Task<Profile> GetProfileAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "profile", token, null, ct);
        var root = await ReadAsync(response, ct);
        // Only login is required here. The flags are true only for a JSON literal true, so "true"
        // or 1 give false. A missing, zero or negative device_limit becomes 1, and missing email
        // or contact become empty strings.
        return new Profile(
            root.GetProperty("login").GetString() ?? "",
            StringOrNull(root, "active_until"),
            root.TryGetProperty("subscription_active", out var active) && active.ValueKind == JsonValueKind.True,
            Int(root, "keys_count"),
            root.TryGetProperty("is_sponsor", out var sponsor) && sponsor.ValueKind == JsonValueKind.True,
            Int(root, "device_count"),
            Math.Max(1, Int(root, "device_limit")),
            StringOrNull(root, "email") ?? "",
            StringOrNull(root, "telegram_contact") ?? "");
    }

    public async Task<string> GetVpnConfigAsync(string token, VpnProtocol protocol, CancellationToken ct = default)
    {
        // Any other protocol throws before a request is made.
        var protocolName = protocol switch
        {
            VpnProtocol.AmneziaWg => "wg",
            VpnProtocol.Whitelist => "whitelist",
            _ => throw new InvalidOperationException("Неподдерживаемый протокол Windows-клиента")
        };
        using var response = await SendAsync(HttpMethod.Get, $"vpn/config?protocol={protocolName}", token, null, ct);
        var root = await ReadAsync(response, ct);
        // A missing config key throws from GetProperty, and a JSON null config throws the
        // empty-configuration error.
        return root.GetProperty("config").GetString() ?? throw new InvalidOperationException("Сервер вернул пустую конфигурацию");
    }

    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        // The empty anonymous object still sends a "{}" JSON body; passing null would send no
        // content.
        using var response = await SendAsync(HttpMethod.Post, "auth/logout", token, new { }, ct);
        // The parsed body is discarded; the call only serves to throw ApiException on a failure
        // status.
        await ReadAsync(response, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        string token,
        object? content,
        CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, path);
        // The token is set per request rather than on the shared client, so the client itself
        // holds no token between calls.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (content != null) request.Content = JsonContent.Create(content);
        return await _http.SendAsync(request, ct);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read before the status check so an error body can still be parsed for its
        // detail.
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                // ApiException is not a JsonException, so the catch below lets it through; only an
                // unparsable body falls back to the generic text. For example, a 404 with
                // {"detail":"x"} gives message "x", while a 404 with an HTML body gives the
                // generic message containing 404.
                var root = JsonSerializer.Deserialize<JsonElement>(raw, Json);
                throw new ApiException(
                    response.StatusCode,
                    root.TryGetProperty("detail", out var detail)
                        ? ReadDetail(detail)
                        : $"Ошибка сервера ({(int)response.StatusCode})"
                );
            }
            catch (JsonException)
            {
                throw new ApiException(response.StatusCode, $"Ошибка сервера ({(int)response.StatusCode})");
            }
        }

        // A success response with an empty or non-JSON body throws JsonException here.
        return JsonSerializer.Deserialize<JsonElement>(raw, Json);
    }

    private static string? StringOrNull(JsonElement root, string name)
    {
        // Returns null for a missing key and for any non-string value such as a number or JSON
        // null.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static int Int(JsonElement root, string name)
    {
        // A missing key, a fractional number such as 2.5, or a number outside the Int32 range all
        // give 0.
        return root.TryGetProperty(name, out var element) && element.TryGetInt32(out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// detail is either a plain string or an array of strings or of objects with msg; array messages
    /// are joined, e.g. ["a","b"] gives "a; b".
    /// </summary>
    private static string ReadDetail(JsonElement detail)
    {
        if (detail.ValueKind == JsonValueKind.String)
            return detail.GetString() ?? "Ошибка сервера";
        if (detail.ValueKind == JsonValueKind.Array)
        {
            var messages = detail.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var message) && message.ValueKind == JsonValueKind.String
                        ? message.GetString()
                        : null)
                .Where(message => !string.IsNullOrWhiteSpace(message));
            // Array items that are neither strings nor objects with a string msg are dropped, as
            // are blank messages.
            var combined = string.Join("; ", messages);
            if (!string.IsNullOrWhiteSpace(combined))
                return combined;
        }
        // Reached for a detail of any other kind, or for an array that yields no usable message.
        return "Сервер отклонил запрос. Проверьте введённые данные.";
    }
}

/// <summary>
/// Carries the HTTP status alongside the message; because it derives from
/// InvalidOperationException, handlers catching that type also catch it.
/// </summary>
internal sealed class ApiException : InvalidOperationException
{
    public ApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    internal HttpStatusCode StatusCode { get; }
}
