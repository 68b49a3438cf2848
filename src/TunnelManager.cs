/*
 * Runs the Windows side of a QuareVex connection in one of two modes: an AmneziaWG tunnel
 * installed as a Windows service, or an elevated whitelist helper process. After either one is up,
 * RoutingManager applies the routing. ConnectAsync checks its preconditions, saves an OpenVPN
 * network snapshot to disk, starts the tunnel and routing, and checks the snapshot after each
 * step; on any failure it calls DisconnectAsync, which stops routing and then the tunnels and
 * clears legacy Xray leftovers before checking and deleting the snapshot. Files in the per-user
 * state directory carry state across restarts, and the constructor reads them to rebuild Status.
 * Every status change raised as an event goes through Set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuareVex.Windows;

public sealed class TunnelManager
{
    /// <summary>
    /// This value is the adapter name polled after install, the argument to /uninstalltunnelservice
    /// and the "pid" field in state.json.
    /// </summary>
    private const string TunnelName = "QuareVex";
    /// <summary>
    /// The PowerShell fallback in StopAwgAsync repeats this service name literally, so a rename
    /// must change both places.
    /// </summary>
    private const string AwgServiceName = "AmneziaWGTunnel$QuareVex";

    /// <summary>
    /// Holds the tunnel config, pid files, the helper's ready/error/stop markers, the OpenVPN
    /// snapshot, the connection error log and RoutingManager's own state.
    /// </summary>
    private readonly string _stateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVex", "tunnel");
    /// <summary>
    /// Read once at construction; EnsureWintunCompatibility compares it with the current static
    /// value to detect a runtime change since startup.
    /// </summary>
    private readonly string _runtimeDirectory = WintunCompatibility.RuntimeDirectory;
    private readonly RoutingManager _routing;
    /// <summary>
    /// Set when routing state exists at startup or a connect begins, and cleared by a successful
    /// disconnect; RefreshStatus requires verified routing only while it is set.
    /// </summary>
    private bool _routerEnabled;

    /// <summary>
    /// ConnectAsync writes this before changing anything and DisconnectAsync deletes it only after
    /// VerifyUnchanged passes. If it is present at startup while routing is unverified, the
    /// previous session counts as unfinished.
    /// </summary>
    private string ProtectedStatePath => Path.Combine(_stateDirectory, "protected-openvpn.json");
    /// <summary>
    /// Either leftover file makes RestoreStatus demand recovery and makes DisconnectAsync run
    /// StopLegacyXrayAsync.
    /// </summary>
    private bool HasLegacyXrayState => File.Exists(Path.Combine(_stateDirectory, "xray.pid")) || File.Exists(Path.Combine(_stateDirectory, "xray-state.json"));
/// <summary>
/// ConnectAsync uses this same test as its first guard, so no connect can start while one is up, in
/// progress or awaiting recovery.
/// </summary>
public bool CanEditRouting => !Status.Connected && !Status.Busy && !Status.NeedsRecovery;

    public TunnelStatus Status { get; private set; } = new(false, null, "VPN отключён");
    public event Action<TunnelStatus>? Changed;

    public TunnelManager()
    {
        // Routing must exist before RestoreStatus, which reads its HasState and IsVerified.
        _routing = new RoutingManager(_stateDirectory);
        RestoreStatus();
    }

    public async Task ConnectAsync(VpnProtocol protocol, string configuration, RoutingSettings? settings = null)
    {
        if (!CanEditRouting) throw new InvalidOperationException("Сначала отключите или восстановите предыдущее подключение QuareVex");
        if (protocol != VpnProtocol.AmneziaWg && protocol != VpnProtocol.Whitelist) throw new InvalidOperationException("Неподдерживаемый протокол Windows-клиента");
        // A null argument means default settings; everything below uses the Snapshot result rather
        // than the caller's object.
        settings = (settings ?? new RoutingSettings()).Snapshot();
        settings.Validate(settings.Selective);
        if (IsOpenVpnActive()) throw new InvalidOperationException("Сейчас активно подключение OpenVPN. Отключите его перед запуском QuareVex — настройки OpenVPN изменены не будут.");
        EnsureWintunCompatibility();
        _routing.EnsureAvailable();
        // Read before the tunnel exists, so the best route still leads through the physical
        // adapter; its name and DNS server are passed to routing later.
        var upstream = GetUpstreamNetwork();
        // AmneziaWG endpoints are resolved now, before the tunnel changes anything, and passed to
        // routing as bypass addresses; the whitelist mode passes none.
        var bypassAddresses = protocol == VpnProtocol.AmneziaWg ? await RoutingConfigBuilder.ResolveAwgEndpointsAsync(configuration) : Array.Empty<string>();
        // IPv6 routing is requested only for AmneziaWG and only when the config itself carries an
        // IPv6 address.
        bool ipv6 = protocol == VpnProtocol.AmneziaWg && RoutingConfigBuilder.HasIpv6Address(configuration);
        Directory.CreateDirectory(_stateDirectory);
        // Modern-runtime-only builds save a placeholder with an empty list instead of a real
        // capture, so the VerifyUnchanged calls and the disconnect path still find a file.
        var protectedNetwork = WintunCompatibility.ModernRuntimeOnly
            ? new ProtectedOpenVpnState("not-preserved-modern-build", Array.Empty<string>())
            : ProtectedOpenVpnState.Capture();
        await File.WriteAllTextAsync(ProtectedStatePath, JsonSerializer.Serialize(protectedNetwork));
        // Set before the attempt so the failure path and RefreshStatus treat routing as part of
        // this session.
        _routerEnabled = true;
        // The in-progress status makes CanEditRouting false, so a second ConnectAsync during this
        // one is rejected.
        Set(new TunnelStatus(false, protocol, "Подключение…", true));
        try
        {
            switch (protocol)
            {
                case VpnProtocol.AmneziaWg: await ConnectAwgAsync(RoutingConfigBuilder.SelectiveAwgConfig(configuration)); break;
                // The whitelist helper is always started selective, whatever settings.Selective
                // says; routing receives the real settings.
                case VpnProtocol.Whitelist: await ConnectWhitelistAsync(configuration, true); break;
            }
            // Checked once after the tunnel and once after routing, so a change caused by either
            // step aborts and sends control to the cleanup below.
            protectedNetwork.VerifyUnchanged();
            // Routing is bound to the adapter of the chosen mode: TunnelName for AmneziaWG,
            // "wg-turn" for the helper, the same name the whitelist methods check.
            await _routing.StartAsync(settings, protocol == VpnProtocol.AmneziaWg ? TunnelName : "wg-turn", upstream.Name, ipv6, bypassAddresses, upstream.DnsServer);
            protectedNetwork.VerifyUnchanged();
            Set(new TunnelStatus(true, protocol, Title(protocol) + " подключён · " + (settings.Selective ? "только выбранное" : "весь трафик")));
        }
        catch (Exception connectionError)
        {
            // Writes a UTC ISO-8601 timestamp and the message, plus Details for a
            // RoutingHealthException. A logging failure is swallowed so it cannot replace the
            // original error.
            try { await File.WriteAllTextAsync(Path.Combine(_stateDirectory, "connection-error.txt"), DateTimeOffset.UtcNow.ToString("O") + Environment.NewLine + connectionError.Message + (connectionError is RoutingHealthException health ? Environment.NewLine + health.Details : "")); } catch { }
            // If cleanup also fails, the status asks for recovery and both messages are combined,
            // with the connection error kept as inner exception. Otherwise the bare throw rethrows
            // the original with its stack trace.
            try { await DisconnectAsync(true); }
            catch (Exception cleanupError)
            {
                Set(new TunnelStatus(false, protocol, "Не удалось восстановить сеть QuareVex. Нажмите «Восстановить сеть QuareVex».", false, true));
                throw new InvalidOperationException(connectionError.Message + " Очистка не завершена: " + cleanupError.Message, connectionError);
            }
            throw;
        }
    }

    public async Task DisconnectAsync(bool silent = false)
    {
        // Read before Set overwrites Status, because the protocol decides which teardowns run
        // below.
        var protocol = Status.Protocol;
        Set(new TunnelStatus(false, protocol, "Отключение…", true));
        try
        {
            // Routing is torn down before the tunnels it points at.
            await _routing.StopAsync();
            // Each teardown runs on the current status or on leftover evidence. Example: after a
            // restart that restored no status, Protocol is null, but an existing service key still
            // triggers StopAwgAsync.
            if (protocol == VpnProtocol.AmneziaWg || HasAwgService() || HasQuareVexAwgAdapter()) await StopAwgAsync();
            if (HasLegacyXrayState) await StopLegacyXrayAsync();
            if (protocol == VpnProtocol.Whitelist || File.Exists(Path.Combine(_stateDirectory, "pwdtt.pid"))) await StopWhitelistAsync();
            // Reached only when every teardown above succeeded; an exception leaves these files
            // for the next attempt.
            SafeDelete(Path.Combine(_stateDirectory, "QuareVex.conf"));
            SafeDelete(Path.Combine(_stateDirectory, "xray.json"));
            SafeDelete(Path.Combine(_stateDirectory, "state.json"));
            _routerEnabled = false;
            // Checked last, so the network is compared after all QuareVex parts are gone. If
            // VerifyUnchanged throws, the file stays and the next start can again see an
            // unfinished session.
            if (File.Exists(ProtectedStatePath))
            {
                var protectedNetwork = JsonSerializer.Deserialize<ProtectedOpenVpnState>(await File.ReadAllTextAsync(ProtectedStatePath))
                    ?? throw new InvalidOperationException("Не удалось прочитать исходное состояние OpenVPN.");
                protectedNetwork.VerifyUnchanged();
                File.Delete(ProtectedStatePath);
            }
            Set(new TunnelStatus(false, null, "VPN отключён · сеть восстановлена"));
        }
        catch
        {
            // A remaining AmneziaWG service or adapter is reported as still connected over
            // AmneziaWG and needing recovery; otherwise the status is disconnected with the
            // previous protocol.
            var stillConnected = HasAwgService() || HasQuareVexAwgAdapter();
            Set(new TunnelStatus(stillConnected, stillConnected ? VpnProtocol.AmneziaWg : protocol, stillConnected ? "Не удалось полностью отключить QuareVex. Системный туннель ещё активен." : "Не удалось завершить отключение QuareVex", false, true));
            throw;
        }
    }

    public async Task RestoreNetworkAsync()
    {
        // An exception from DisconnectAsync propagates past the next line, leaving the recovery
        // status that DisconnectAsync set.
        await DisconnectAsync(true);
        Set(new TunnelStatus(false, null, "Компоненты QuareVex остановлены."));
    }

    private void EnsureWintunCompatibility()
    {
        var installed = WintunCompatibility.InstalledVersion();
        // A different value means the runtime directory changed while the app was running, and
        // connecting is refused until a restart re-reads it.
        if (_runtimeDirectory != WintunCompatibility.RuntimeDirectory)
            throw new InvalidOperationException("Драйвер сети изменился. Перезапустите QuareVex перед подключением.");
        WintunCompatibility.EnsureAvailable(_runtimeDirectory, installed);
    }

    public static void ValidateWintunVersion(Version? version)
    {
        // Version's operator ranks null below any version, so a missing driver is excluded first;
        // this throws only for a known version below 0.14.
        if (version is not null && version < new Version(0, 14))
            throw new InvalidOperationException("Запуск QuareVex заблокирован: установлен старый общий драйвер Wintun " + version + ". Его замена может удалить адаптер рабочего OpenVPN даже после отключения VPN. Требуется отдельная проверка совместимости; переустанавливать OpenVPN не нужно.");
    }


    public static bool IsOpenVpnActive()
    {
        var names = new[] { "openvpn" };
        // Process names must equal "openvpn" exactly, ignoring case, so a process named
        // "openvpn-gui" does not match here.
        if (Process.GetProcesses().Any(process => names.Any(name => process.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)))) return true;
        // Only adapters that are Up count; a TAP or ovpn-dco adapter that is down does not block a
        // connect.
        return NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.OperationalStatus == OperationalStatus.Up && (adapter.Name.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) || adapter.Description.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) || adapter.Name.Contains("ovpn-dco", StringComparison.OrdinalIgnoreCase) || adapter.Description.Contains("ovpn-dco", StringComparison.OrdinalIgnoreCase) || adapter.Description.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)));
    }

    private void RestoreStatus()
    {
        try
        {
            // Tied to the routing state file, so a session from a previous run still has its
            // routing verified by RefreshStatus.
            _routerEnabled = _routing.HasState;
            // Status is assigned directly instead of via Set, because no handler can be attached
            // to Changed while the constructor runs.
            if (HasLegacyXrayState || (_routing.HasState && !_routing.IsVerified) || (File.Exists(ProtectedStatePath) && !_routing.IsVerified))
            {
                Status = new TunnelStatus(false, null, "Нужно завершить предыдущее подключение. Нажмите «Восстановить сеть QuareVex».", false, true);
                return;
            }
            // The whitelist helper wins if its pid file names a live bundled helper; otherwise the
            // AmneziaWG service or adapter decides. With neither, the default disconnected status
            // stays, and the same holds if any check throws.
            VpnProtocol? active = IsPidFileProcessRunning("pwdtt.pid") ? VpnProtocol.Whitelist : null;
            if (active is not null) Status = new TunnelStatus(true, active, Title(active.Value) + " подключён");
            else if (HasAwgService() || HasQuareVexAwgAdapter()) Status = new TunnelStatus(true, VpnProtocol.AmneziaWg, "AmneziaWG подключён");
        }
        catch { }
    }

    public void RefreshStatus()
    {
        // Skips disconnected and in-progress states, so a running connect or disconnect is not
        // overwritten.
        if (!Status.Connected || Status.Busy) return;
        // For AmneziaWG both the service key and an Up adapter named exactly TunnelName are
        // required; this name match is case-sensitive, unlike HasQuareVexAwgAdapter.
        bool alive = Status.Protocol == VpnProtocol.AmneziaWg
            ? HasAwgService() && NetworkInterface.GetAllNetworkInterfaces().Any(a => a.Name == TunnelName && a.OperationalStatus == OperationalStatus.Up)
            : IsPidFileProcessRunning("pwdtt.pid");
        // A live tunnel whose routing is no longer verified is reported as interrupted too, but
        // only while routing is enabled.
        if (!alive || (_routerEnabled && !_routing.IsVerified))
            Set(new TunnelStatus(false, Status.Protocol, "Подключение прервано. Нажмите «Восстановить сеть QuareVex».", false, true));
    }

    private bool IsPidFileProcessRunning(string name)
    {
        var path = Path.Combine(_stateDirectory, name);
        // A missing file or non-integer content means not running; GetProcessById throws for an
        // unknown pid, which the catch turns into false.
        if (!File.Exists(path) || !int.TryParse(File.ReadAllText(path), out int pid)) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The image path must be the bundled helper, so a reused pid belonging to another
            // program is not taken as the helper.
            return !process.HasExited && IsOwnedExecutable(pid, Path.Combine(_runtimeDirectory, "pwdtt", "quarevex-pwdtt.exe"));
        }
        catch { return false; }
    }

    private async Task ConnectAwgAsync(string configuration)
    {
        var executable = await EnsureAwgExecutableAsync();
        var config = Path.Combine(_stateDirectory, "QuareVex.conf");
        await File.WriteAllTextAsync(config, configuration);
        await RunElevatedAsync(executable, $"/installtunnelservice \"{config}\"");
        // Polls every 250 ms for up to 15 seconds; the check after the loop catches an address
        // that appeared on the last pass.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && !HasLocalTunnelIPv4()) await Task.Delay(250);
        if (!HasLocalTunnelIPv4()) throw new InvalidOperationException("AmneziaWG не подготовил IPv4-адрес интерфейса QuareVex.");
        // A marker that DisconnectAsync deletes after teardown.
        await File.WriteAllTextAsync(Path.Combine(_stateDirectory, "state.json"), JsonSerializer.Serialize(new { mode = "wg", pid = TunnelName, profileId = DateTimeOffset.UtcNow }));
    }

    private async Task StopAwgAsync()
    {
        var executable = FindAwgExecutable();
        // A non-zero exit is tolerated because removal is confirmed by polling afterwards.
        if (executable is not null && HasAwgService())
            await RunElevatedAsync(executable, $"/uninstalltunnelservice {TunnelName}", allowNonZero: true);
        await WaitForAwgRemovalAsync(TimeSpan.FromSeconds(8));
        // Used when the service key still exists after 8 seconds: the service is stopped and
        // deleted by PowerShell, and the method waits up to 12 more seconds.
        if (HasAwgService())
        {
            var script = """
$serviceName = 'AmneziaWGTunnel$QuareVex'
$service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue
if ($service) {
  Stop-Service -Name $serviceName -Force -ErrorAction SilentlyContinue
  sc.exe delete $serviceName | Out-Null
}
""";
            await RunElevatedAsync("powershell.exe", PowerShellArguments(script), allowNonZero: true);
            await WaitForAwgRemovalAsync(TimeSpan.FromSeconds(12));
        }
        // Either a remaining service key or a remaining adapter makes the disconnect fail.
        if (HasAwgService() || HasQuareVexAwgAdapter()) throw new InvalidOperationException("Windows не завершила системный туннель QuareVex. OpenVPN пока запускать нельзя.");
    }

    private static async Task WaitForAwgRemovalAsync(TimeSpan timeout)
    {
        // Returns as soon as both are gone and returns silently on timeout; callers check again
        // themselves.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!HasAwgService() && !HasQuareVexAwgAdapter()) return;
            await Task.Delay(250);
        }
    }

    private static bool HasAwgService()
    {
        // An existing Services key counts as an installed service; any registry error reads as
        // absent.
        try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + AwgServiceName); return key is not null; }
        catch { return false; }
    }

    /// <summary>
    /// The name match ignores case and also needs "WireGuard" in the description, so an unrelated
    /// adapter named QuareVex is not counted.
    /// </summary>
    private static bool HasQuareVexAwgAdapter() =>
        NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.Name.Equals(TunnelName, StringComparison.OrdinalIgnoreCase) && adapter.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase));

    private async Task StopLegacyXrayAsync()
    {
        var pidPath = Path.Combine(_stateDirectory, "xray.pid");
        var statePath = Path.Combine(_stateDirectory, "xray-state.json");
        var scriptPath = Path.Combine(_stateDirectory, "stop-xray.ps1");
        var nrptStatePath = Path.Combine(_stateDirectory, "nrpt-query-policy.txt");
        // The $$ raw string keeps single braces for PowerShell and uses {{ }} for C#
        // interpolation; Ps doubles single quotes for PowerShell single-quoted literals. It
        // removes DNS rules and routes, restores the saved NRPT query policy, and unregisters
        // tasks. It kills the pid only if it is xray.exe started with this directory's xray.json.
        var script = $$"""
$ErrorActionPreference = 'SilentlyContinue'
Remove-NetFirewallRule -DisplayName 'QuareVex Xray DNS' -ErrorAction SilentlyContinue
(Get-DnsClientNrptRule -ErrorAction SilentlyContinue | Where-Object { $_.Comment -eq 'QuareVex Xray' }) | Remove-DnsClientNrptRule -Force -ErrorAction SilentlyContinue
if (Test-Path '{{Ps(nrptStatePath)}}') { $oldQueryPolicy = Get-Content '{{Ps(nrptStatePath)}}' -Raw; if ($oldQueryPolicy.Trim()) { Set-DnsClientNrptGlobal -QueryPolicy $oldQueryPolicy.Trim() } }
Clear-DnsClientCache
if (Test-Path '{{Ps(statePath)}}') {
  $s = Get-Content '{{Ps(statePath)}}' -Raw | ConvertFrom-Json
  if ($s.endpoint) { route.exe delete $s.endpoint mask 255.255.255.255 $s.gateway if $s.upstream | Out-Null }
  netsh.exe interface ipv4 delete route prefix=0.0.0.0/0 interface='QuareVex Xray' nexthop=192.168.123.1 store=active | Out-Null
}
foreach ($name in @('QuareVexTun2Socks','QuareVexDnsProxy','QuareVexXrayCore')) { Stop-ScheduledTask -TaskName $name -ErrorAction SilentlyContinue; Unregister-ScheduledTask -TaskName $name -Confirm:$false -ErrorAction SilentlyContinue }
if (Test-Path '{{Ps(pidPath)}}') {
  $pidValue = [int](Get-Content '{{Ps(pidPath)}}')
  $owned = Get-CimInstance Win32_Process -Filter "ProcessId=$pidValue" -ErrorAction SilentlyContinue
  if ($owned.Name -eq 'xray.exe' -and $owned.CommandLine.IndexOf('{{Ps(Path.Combine(_stateDirectory, "xray.json"))}}', [StringComparison]::OrdinalIgnoreCase) -ge 0) { Stop-Process -Id $pidValue -Force -ErrorAction SilentlyContinue }
}
netsh.exe interface delete interface name='QuareVex Xray' | Out-Null
""";
        await File.WriteAllTextAsync(scriptPath, script);
        // The exit code is ignored because the script runs with errors silenced.
        await RunElevatedAsync("powershell.exe", PowerShellArguments(script), allowNonZero: true);
        // The state files are removed whatever the script did, so HasLegacyXrayState is false
        // afterwards.
        SafeDelete(pidPath); SafeDelete(statePath); SafeDelete(scriptPath); SafeDelete(nrptStatePath);
    }

    private async Task ConnectWhitelistAsync(string configuration, bool selective)
    {
        var executable = Path.Combine(_runtimeDirectory, "pwdtt", "quarevex-pwdtt.exe");
        if (!File.Exists(executable)) throw new InvalidOperationException("Компонент белых списков отсутствует в сборке");
        // An Up "wg-turn" adapter means another helper session holds the interface.
        if (NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.Name == "wg-turn" && adapter.OperationalStatus == OperationalStatus.Up))
            throw new InvalidOperationException("Интерфейс «Белых списков» уже занят. Завершите предыдущее подключение PWDTT.");
        // Parsed only to reject malformed JSON before anything is written or started; the document
        // is discarded.
        using (JsonDocument.Parse(configuration)) { }
        var configPath = Path.Combine(_stateDirectory, "whitelist.json");
        var readyPath = Path.Combine(_stateDirectory, "pwdtt.ready");
        var errorPath = Path.Combine(_stateDirectory, "pwdtt.error");
        var stopPath = Path.Combine(_stateDirectory, "pwdtt.stop");
        var pidPath = Path.Combine(_stateDirectory, "pwdtt.pid");
        // Stale markers from an earlier run are removed first, so an old ready or error file
        // cannot end the wait loop at once.
        foreach (var file in new[] { readyPath, errorPath, stopPath, pidPath }) SafeDelete(file);
        await File.WriteAllTextAsync(configPath, configuration);
        // Control passes through files: the helper signals readiness or failure by creating the
        // ready or error file, and it is asked to stop by creating the stop file.
        var arguments = $"-config \"{configPath}\" -device-id \"{InstallIdentity.Get()}\" -ready \"{readyPath}\" -error \"{errorPath}\" -stop \"{stopPath}\"" + (selective ? " -selective" : "");
        using var process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }) ?? throw new InvalidOperationException("Не удалось запустить компонент белых списков");
        // The recorded pid is how RestoreStatus, RefreshStatus and StopWhitelistAsync find the
        // helper.
        await File.WriteAllTextAsync(pidPath, process.Id.ToString());
        // Polls every 300 ms for up to 50 seconds. The error file's text becomes the exception
        // message, and an early exit reports its code. On any failure, ConnectAsync's cleanup
        // reaches StopWhitelistAsync, because Status already names the whitelist protocol.
        var deadline = DateTime.UtcNow.AddSeconds(50);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(readyPath)) return;
            if (File.Exists(errorPath)) throw new InvalidOperationException(await File.ReadAllTextAsync(errorPath));
            if (process.HasExited) throw new InvalidOperationException($"Компонент белых списков завершился с кодом {process.ExitCode}");
            await Task.Delay(300);
        }
        throw new TimeoutException("Сервер белых списков не ответил за 50 секунд");
    }

    private async Task StopWhitelistAsync()
    {
        int pid;
        var stopRequest = Path.Combine(_stateDirectory, "pwdtt.stop");
        var pidPath = Path.Combine(_stateDirectory, "pwdtt.pid");
        // Written even without a pid file, so a running helper is asked to stop in any case.
        await File.WriteAllTextAsync(stopRequest, "disconnect");
        if (File.Exists(pidPath) && int.TryParse(await File.ReadAllTextAsync(pidPath), out pid))
        {
            var expectedPath = Path.Combine(_runtimeDirectory, "pwdtt", "quarevex-pwdtt.exe");
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (IsOwnedExecutable(pid, expectedPath) && DateTime.UtcNow < deadline) await Task.Delay(200);
            if (IsOwnedExecutable(pid, expectedPath))
                throw new InvalidOperationException("Компонент белых списков ещё завершает работу. Повторите восстановление сети позже.");
        }
        // Even with the process gone, an interface that is still Up fails the disconnect.
        if (NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.Name == "wg-turn" && adapter.OperationalStatus == OperationalStatus.Up))
            throw new InvalidOperationException("Интерфейс белых списков ещё активен. Повторите восстановление сети позже.");
        // Files are cleared only after both checks pass, so a retry still finds the pid.
        foreach (var name in new[] { "pwdtt.pid", "pwdtt.ready", "pwdtt.error", "pwdtt.stop", "whitelist.json" }) SafeDelete(Path.Combine(_stateDirectory, name));
    }

    private string? FindAwgExecutable()
    {
        // Modern-only builds and a runtime directory named "legacy" defer to WintunCompatibility.
        // Otherwise the bundled copy is tried first, then two Program Files locations; null if
        // none exists.
        if (WintunCompatibility.ModernRuntimeOnly)
            return WintunCompatibility.SelectModernAwgExecutable(_runtimeDirectory);
        if (Path.GetFileName(_runtimeDirectory).Equals("legacy", StringComparison.OrdinalIgnoreCase))
            return WintunCompatibility.SelectAwgExecutable(_runtimeDirectory, true, Array.Empty<string>());
        return new[] { Path.Combine(_runtimeDirectory, "amneziawg.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AmneziaWG", "amneziawg.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AmneziaVPN", "amneziawg.exe") }.FirstOrDefault(File.Exists);
    }

    private async Task<string> EnsureAwgExecutableAsync()
    {
        var existing = FindAwgExecutable();
        if (existing is not null) return existing;
        // The bundled MSI is installed silently without a reboot only when no executable is found,
        // and the search then runs again.
        var installer = Path.Combine(AppContext.BaseDirectory, "runtime-installers", "amneziawg-amd64-2.0.2.msi");
        if (!File.Exists(installer)) throw new InvalidOperationException("Установочный компонент AmneziaWG отсутствует в сборке QuareVex");
        await RunElevatedAsync("msiexec.exe", $"/i \"{installer}\" /qn /norestart");
        return FindAwgExecutable() ?? throw new InvalidOperationException("AmneziaWG установлен, но его сетевой компонент не найден. Перезапустите QuareVex.");
    }

    internal static async Task RunElevatedAsync(string file, string arguments, bool allowNonZero = false)
    {
        // The "runas" verb through the shell asks Windows to elevate; Start may return null, hence
        // the check.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }) ?? throw new InvalidOperationException("Не удалось запустить сетевой компонент");
        await process.WaitForExitAsync();
        // Callers that confirm the result themselves pass allowNonZero to ignore the exit code.
        if (!allowNonZero && process.ExitCode != 0) throw new InvalidOperationException($"Сетевой компонент завершился с кодом {process.ExitCode}");
    }

    private void KillOwnedProcess(string pidFile)
    {
        var path = Path.Combine(_stateDirectory, pidFile);
        if (!File.Exists(path) || !int.TryParse(File.ReadAllText(path), out int pid)) return;
        try
        {
            var process = Process.GetProcessById(pid);
            var executable = process.MainModule?.FileName;
            if (executable is not null && Path.GetFullPath(executable).StartsWith(Path.GetFullPath(_runtimeDirectory), StringComparison.OrdinalIgnoreCase)) { process.Kill(true); process.WaitForExit(5000); }
        }
        catch { }
        SafeDelete(path);
    }

    private static (string Name, string Gateway, int InterfaceIndex, string DnsServer) GetUpstreamNetwork()
    {
        // GetBestInterface expects the IPv4 address in network byte order; on little-endian
        // Windows, BitConverter over the address bytes gives that layout. A non-zero return is a
        // Win32 error.
        if (GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes()), out uint interfaceIndex) != 0) throw new InvalidOperationException("Не определён основной маршрут Windows.");
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel))
        {
            var properties = adapter.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(item => item.Address).FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
            var interfaceV4 = properties.GetIPv4Properties();
            if (gateway is not null && interfaceV4 is not null && interfaceV4.Index == interfaceIndex)
            {
                var dns = properties.DnsAddresses.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
                return (adapter.Name, gateway.ToString(), interfaceV4.Index, dns?.ToString() ?? "1.1.1.1");
            }
        }
        throw new InvalidOperationException("Не найден основной сетевой адаптер Windows");
    }

    internal static bool IsOwnedExecutable(int pid, string executable)
    {
        const uint queryLimitedInformation = 0x1000;
        // Opening fails for an exited pid or when access is denied; both read as not owned.
        IntPtr process = OpenProcess(queryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return false;
        try
        {
            // 32768 characters allows for long paths; both paths are normalised and compared
            // ignoring case.
            var path = new StringBuilder(32768);
            uint size = (uint)path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) && Path.GetFullPath(path.ToString()).Equals(Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseHandle(process); }
    }

    [DllImport("iphlpapi.dll")] private static extern uint GetBestInterface(uint destination, out uint bestInterface);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Doubles single quotes so the value fits inside a PowerShell single-quoted literal.
    /// </summary>
    private static string Ps(string value) => value.Replace("'", "''");
    /// <summary>
    /// -EncodedCommand expects base64 of UTF-16LE, which Encoding.Unicode produces, so the script
    /// needs no command-line quoting.
    /// </summary>
    private static string PowerShellArguments(string script) => "-NoProfile -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
    /// <summary>
    /// Errors are ignored so cleanup continues past locked or missing files.
    /// </summary>
    private static void SafeDelete(string path) { try { File.Delete(path); } catch { } }
    private static string Title(VpnProtocol protocol) => protocol switch { VpnProtocol.AmneziaWg => "AmneziaWG", VpnProtocol.Whitelist => "Белые списки", _ => "Неизвестный протокол" };
    /// <summary>
    /// Changed handlers run synchronously on the caller's thread before Set returns.
    /// </summary>
    private void Set(TunnelStatus status) { Status = status; Changed?.Invoke(status); }

    /// <summary>
    /// Only an up QuareVex adapter with a preferred IPv4 address counts. Tentative addresses and
    /// 169.254.x.x self-assigned ones are ignored.
    /// </summary>
    internal static bool HasLocalTunnelIPv4()
    {
        // ConnectAwgAsync polls this after installing the service; the name match here is exact
        // and case-sensitive.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => a.Name == TunnelName && a.OperationalStatus == OperationalStatus.Up)
            .SelectMany(a => a.GetIPProperties().UnicastAddresses)
            .Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred
                && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal));
    }
}
