using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace QuareVex.Windows;

public sealed record RoutingHealthResult(IPAddress DirectAddress, IPAddress VpnAddress);

/// <summary>
/// Сообщение об ошибке, которое уже можно показать пользователю, но хранятся детали проверки
/// (проверочные хосты и описания ошибок), чтобы раздел диагностики подсказывал причину.
/// </summary>
public sealed class RoutingHealthException : InvalidOperationException
{
    /// <summary>
    /// Holds "host: description" entries joined with "; ", one for each failed attempt.
    /// </summary>
    public string Details { get; }

    internal RoutingHealthException(string label, string details, Exception inner)
        : base($"Не пройдена проверка {label}. Подключение отменено. Попробуйте ещё раз.", inner)
        => Details = details;
}

public static class RoutingHealthCheck
{
    /// <summary>
    /// The services are tried in this order in each round, and the first one that returns a valid
    /// answer ends the probe.
    /// </summary>
    private static readonly Uri[] AddressChecks =
    [
        new("https://checkip.amazonaws.com/"),
        new("https://ipv4.icanhazip.com/")
    ];

    /// <summary>
    /// Accepts either a bare address or a JSON object with an "ip" property; anything that is not
    /// IPv4 is rejected.
    /// </summary>
    public static IPAddress ParseAddress(string response)
    {
        string value = response.Trim();
        if (value.StartsWith('{'))
        {
            using var json = JsonDocument.Parse(value);
            value = json.RootElement.GetProperty("ip").GetString() ?? "";
        }
        if (!IPAddress.TryParse(value, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Проверка маршрута вернула некорректный IPv4-адрес.");
        return address;
    }

    public static RoutingHealthResult Verify(IPAddress direct, IPAddress vpn)
    {
        if (direct.Equals(vpn))
            throw new InvalidOperationException(
                "Отдельный выход через VPN не подтверждён: адрес совпадает с прямым подключением.");
        return new RoutingHealthResult(direct, vpn);
    }

    /// <summary>В диагностическом лог пишется суть ошибки (до 4 уровней исключений), но не ответы серверов.</summary>
    public static string DescribeFailure(Exception error)
    {
        var parts = new List<string>();
        // At most four exception levels are written, line breaks are flattened and each message is
        // cut to 300 characters, so every entry fits on one log line.
        for (Exception? e = error; e is not null && parts.Count < 4; e = e.InnerException)
        {
            string message = e.Message.Replace('\r', ' ').Replace('\n', ' ');
            parts.Add($"{e.GetType().Name}: {(message.Length > 300 ? message[..300] : message)}");
        }
        return string.Join(" → ", parts);
    }

    public static async Task<RoutingHealthResult> CheckAsync(int directPort, int vpnPort)
    {
        // The probes run one after the other, so a failing direct check stops before the VPN check
        // starts.
        IPAddress direct = await FetchAsync(directPort, "прямого подключения");
        IPAddress vpn = await FetchAsync(vpnPort, "VPN");
        return Verify(direct, vpn);
    }

    private static async Task<IPAddress> FetchAsync(int port, string label)
    {
        // The 30-second budget covers all attempts and the retry delay, while each single request
        // is also limited to 8 seconds by the client timeout.
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await ProbeAsync(async (target, cancellation) =>
        {
            // A fresh handler is built for each attempt and sends the request through the local
            // proxy port; with redirects off, a 3xx reply fails EnsureSuccessStatusCode.
            using var handler = new HttpClientHandler
            {
                Proxy = new WebProxy($"http://127.0.0.1:{port}"),
                UseProxy = true,
                AllowAutoRedirect = false,
                UseCookies = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using HttpResponseMessage response = await client.GetAsync(target, cancellation);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellation);
        }, label, budget.Token, TimeSpan.FromMilliseconds(750));
    }

    /// <summary>
    /// The request and the delay are passed in, so the retry loop can run without real HTTP. With
    /// two services and two rounds, it makes at most four attempts with one 750 ms pause between
    /// the rounds.
    /// </summary>
    internal static async Task<IPAddress> ProbeAsync(
        Func<Uri, CancellationToken, Task<string>> request, string label,
        CancellationToken cancellation, TimeSpan retryDelay)
    {
        Exception? failure = null;
        var failures = new List<string>();
        for (int round = 0; round < 2 && !cancellation.IsCancellationRequested; round++)
        {
            foreach (Uri target in AddressChecks)
            {
                if (cancellation.IsCancellationRequested) break;
                try
                {
                    string response = await request(target, cancellation);
                    // A reply over 1024 characters is treated as a failed attempt, so it is not
                    // parsed.
                    if (response.Length > 1024)
                        throw new InvalidOperationException("Слишком большой ответ проверки.");
                    return ParseAddress(response);
                }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException
                    or JsonException or InvalidOperationException)
                {
                    failure = error;
                    failures.Add($"{target.Host}: {DescribeFailure(error)}");
                }
            }
            if (round == 0 && !cancellation.IsCancellationRequested)
            {
                try { await Task.Delay(retryDelay, cancellation); }
                catch (OperationCanceledException error) { failure = error; }
            }
        }
        // The last recorded error becomes the inner exception, and it is null if cancellation came
        // before any attempt.
        throw new RoutingHealthException(label, string.Join("; ", failures), failure);
    }
}
