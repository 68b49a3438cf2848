/*
 * Checks that connecting refuses without leaving anything behind, and that leftover tunnel or
 * router state files are detected and cleared. The first two tests use the per-user state folder,
 * which TestEnvironment's module initializer redirects into a fresh temporary directory. The
 * router tests give RoutingManager its own temporary folder.
 */
using QuareVex.Windows;

namespace QuareVex.Tests;

public class ConnectTests
{
    [Fact]
    public async Task ConnectRefusesWithoutPinnedComponentsAndLeavesNoState()
    {
        var tunnel = new TunnelManager();
        var routing = new RoutingSettings { Selective = true, Domains = { "example.org" } };

        // The test runtime has no verified components, so the connect attempt must be refused
        // before any state is written.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.ConnectAsync(VpnProtocol.Whitelist, "{}", routing));

        Assert.Contains("Отсутствует проверенный компонент", error.Message);
        var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVex", "tunnel");
        // The check passes when there is no state folder or an empty one; any file written by a
        // partial connection would fail it.
        Assert.False(Directory.Exists(state) && Directory.EnumerateFileSystemEntries(state).Any());
        Assert.False(tunnel.Status.Connected || tunnel.Status.Busy || tunnel.Status.NeedsRecovery);
    }

    [Fact]
    public async Task LeftoverStateAsksForRecoveryAndRestoreClearsIt()
    {
        var state = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVex", "tunnel")).FullName;
        File.WriteAllText(Path.Combine(state, "sing-box.json"), "{}");
        // An empty adapter list is recorded here, and a recorded state without adapters verifies
        // against any current state, so restore does not need a real driver.
        File.WriteAllText(Path.Combine(state, "protected-openvpn.json"), """{"DriverHash":"absent","AdapterIds":[]}""");

        var tunnel = new TunnelManager();
        Assert.True(tunnel.Status.NeedsRecovery);
        // Routing rules stay locked while recovery is pending.
        Assert.False(tunnel.CanEditRouting);

        await tunnel.RestoreNetworkAsync();

        Assert.Empty(Directory.EnumerateFiles(state));
        Assert.True(tunnel.CanEditRouting);
    }

    [Fact]
    public void RouterMissingFromBuildIsRefused()
    {
        // EnsureAvailable looks in the runtime folder, not the state folder passed here, so this
        // passes only where that folder has no sing-box.exe.
        var error = Assert.Throws<InvalidOperationException>(() => new RoutingManager(Directory.CreateTempSubdirectory().FullName).EnsureAvailable());
        Assert.Contains("отсутствует в сборке", error.Message);
    }

    [Fact]
    public async Task StaleRouterStateIsNotVerifiedAndStopClearsIt()
    {
        var state = Directory.CreateTempSubdirectory().FullName;
        // The pid names this test process, which is alive but is not the bundled router.
        File.WriteAllText(Path.Combine(state, "sing-box.pid"), Environment.ProcessId.ToString());
        File.WriteAllText(Path.Combine(state, "sing-box.json"), "{}");
        File.WriteAllText(Path.Combine(state, "routing.verified"), "yes");
        var routing = new RoutingManager(state);

        Assert.True(routing.HasState);
        // The pid names a live process whose image is not the router, so IsVerified is false even
        // though routing.verified exists.
        Assert.False(routing.IsVerified);

        // With no running router, StopAsync skips taskkill and only removes the three files.
        await routing.StopAsync();

        Assert.False(routing.HasState);
        Assert.Empty(Directory.EnumerateFiles(state));
    }
}
