using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuareVex.Windows;

/// <summary>
/// Runs the bundled sing-box router that carries out the VPN rules for one connection. Its state
/// lives in files, so a restarted client can still tell whether routing is up and stop it.
/// </summary>
public sealed class RoutingManager
{
    private readonly string _executable = Path.Combine(WintunCompatibility.RuntimeDirectory, "sing-box", "sing-box.exe");
    private readonly string _configPath;
    private readonly string _pidPath;
    private readonly string _verifiedPath;

    public RoutingManager(string stateDirectory)
    {
        _configPath = Path.Combine(stateDirectory, "sing-box.json");
        _pidPath = Path.Combine(stateDirectory, "sing-box.pid");
        _verifiedPath = Path.Combine(stateDirectory, "routing.verified");
    }

    public bool HasState => File.Exists(_configPath) || File.Exists(_pidPath) || File.Exists(_verifiedPath);

    /// <summary>
    /// The verified file alone is not enough: a router that died since the check must read as not
    /// verified.
    /// </summary>
    public bool IsVerified => File.Exists(_verifiedPath) && RunningRouterPid() is not null;

    public void EnsureAvailable()
    {
        if (!File.Exists(_executable)) throw new InvalidOperationException("Маршрутизатор правил VPN отсутствует в сборке");
    }

    public async Task StartAsync(RoutingSettings settings, string vpnInterface, string upstreamInterface, bool vpnIpv6, IEnumerable<string> bypassAddresses, string directDns)
    {
        // Both listeners are held at once so the two health ports differ.
        var directListener = new TcpListener(IPAddress.Loopback, 0);
        var vpnListener = new TcpListener(IPAddress.Loopback, 0);
        directListener.Start(); vpnListener.Start();
        int directPort = ((IPEndPoint)directListener.LocalEndpoint).Port, vpnPort = ((IPEndPoint)vpnListener.LocalEndpoint).Port;
        directListener.Stop(); vpnListener.Stop();
        // VPN traffic leaves from the tunnel's own address where it has one, so the route does not
        // depend on which address Windows would pick.
        var vpnSourceIpv4 = NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.Name == vpnInterface)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses).Select(item => item.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        var config = RoutingConfigBuilder.Build(settings, vpnInterface, upstreamInterface, vpnIpv6, bypassAddresses, directDns, directPort, vpnPort, vpnSourceIpv4: vpnSourceIpv4);
        await File.WriteAllTextAsync(_configPath, config);
        using var process = Process.Start(new ProcessStartInfo(_executable, $"run -c \"{_configPath}\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }) ?? throw new InvalidOperationException("Не удалось запустить маршрутизатор правил VPN");
        // The PID is saved right after launch so disconnect can stop the router even if the wait
        // below fails.
        await File.WriteAllTextAsync(_pidPath, process.Id.ToString());
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!(await AcceptsAsync(directPort) && await AcceptsAsync(vpnPort)))
        {
            if (process.HasExited) throw new InvalidOperationException($"Маршрутизатор правил VPN завершился с кодом {process.ExitCode}");
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("Маршрутизатор правил VPN не запустился за 20 секунд");
            await Task.Delay(300);
        }
        await RoutingHealthCheck.CheckAsync(directPort, vpnPort);
        await File.WriteAllTextAsync(_verifiedPath, DateTimeOffset.UtcNow.ToString("O"));
    }

    public async Task StopAsync()
    {
        if (!HasState) return;
        // Verification is withdrawn first, so a failure below never leaves routing reported as up.
        File.Delete(_verifiedPath);
        if (RunningRouterPid() is int pid)
        {
            // The router runs elevated, so only an elevated taskkill can end it. A nonzero exit is
            // tolerated because the exit is checked below.
            await TunnelManager.RunElevatedAsync("taskkill.exe", $"/PID {pid} /T /F", allowNonZero: true);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (RunningRouterPid() is not null && DateTime.UtcNow < deadline) await Task.Delay(200);
            if (RunningRouterPid() is not null) throw new InvalidOperationException("Маршрутизатор правил VPN ещё работает. Повторите восстановление сети позже.");
        }
        File.Delete(_pidPath);
        File.Delete(_configPath);
    }

    /// <summary>
    /// The image path is compared so a reused PID from an unrelated process is not taken for the
    /// router; any error reads as no router.
    /// </summary>
    private int? RunningRouterPid()
    {
        try
        {
            if (!int.TryParse(File.ReadAllText(_pidPath), out int pid)) return null;
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && TunnelManager.IsOwnedExecutable(pid, _executable) ? pid : null;
        }
        catch { return null; }
    }

    private static async Task<bool> AcceptsAsync(int port)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }
}
