/*
 * Checks the guards around user-facing error text, single-instance locking, the recorded OpenVPN
 * adapter state and the pinned runtime components.
 */
using System.ComponentModel;
using QuareVex.Windows;

namespace QuareVex.Tests;

public class SafetyTests
{
    [Fact]
    public void FriendlyMessagesForCancelledPromptAndRefusedConnection()
    {
        // An inner Win32Exception with code 1223 gives the cancellation text even under an outer
        // message, while another code such as 5 leaves the outer message as it is.
        Assert.StartsWith("Действие отменено", ErrorMessages.Friendly(new InvalidOperationException("outer", new Win32Exception(1223))));
        // The refused-connection text from HttpRequestException becomes a short server-unavailable
        // message.
        Assert.Equal("Сервер QuareVex временно недоступен", ErrorMessages.Friendly(new HttpRequestException("No connection could be made because the target machine actively refused it.")));
        Assert.Equal("Другая ошибка", ErrorMessages.Friendly(new InvalidOperationException("Другая ошибка", new Win32Exception(5))));
    }

    [Fact]
    public void OnlyOneCopyHoldsTheInstanceName()
    {
        // A fresh GUID name keeps this test from clashing with a running client or a parallel test
        // run.
        var name = "QuareVex.Tests." + Guid.NewGuid().ToString("N");
        var first = InstanceLease.TryAcquire(name);

        Assert.NotNull(first);
        Assert.Null(InstanceLease.TryAcquire(name));
        // Disposing the first lease frees the name for the next acquire.
        first.Dispose();
        using var again = InstanceLease.TryAcquire(name);
        Assert.NotNull(again);
    }

    [Fact]
    public void OpenVpnGuardStopsOnAChangedAdapterOrDriver()
    {
        var recorded = new ProtectedOpenVpnState("HASH", ["{ADAPTER-1}"]);
        // A different adapter id and a different driver hash are each refused.
        Assert.Throws<InvalidOperationException>(() => recorded.VerifyUnchanged(new ProtectedOpenVpnState("HASH", ["{ADAPTER-2}"])));
        Assert.Throws<InvalidOperationException>(() => recorded.VerifyUnchanged(new ProtectedOpenVpnState("OTHER", ["{ADAPTER-1}"])));
        // Adapter ids are compared without case.
        recorded.VerifyUnchanged(new ProtectedOpenVpnState("HASH", ["{adapter-1}"]));
        // A recorded state with no adapters accepts any current state, even one with a different
        // hash.
        new ProtectedOpenVpnState("HASH", []).VerifyUnchanged(new ProtectedOpenVpnState("OTHER", ["{ADAPTER-1}"]));
    }

    [Fact]
    public void RuntimeWithUnpinnedComponentsIsRefused()
    {
        var runtime = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(runtime, "amneziawg.exe"), "not the pinned build");
        File.WriteAllText(Path.Combine(runtime, "wintun.dll"), "not the pinned build");

        // The files exist but do not match the pinned builds, so they are refused.
        Assert.Throws<InvalidOperationException>(() => WintunCompatibility.EnsureAvailable(runtime, new Version(0, 14)));
    }

    [Fact]
    public void OnlyAKnownOldWintunDriverBlocksLaunch()
    {
        // Only a known old driver blocks launch; a newer version, or a null when none could be
        // read, passes.
        Assert.Throws<InvalidOperationException>(() => TunnelManager.ValidateWintunVersion(new Version(0, 8)));
        TunnelManager.ValidateWintunVersion(new Version(0, 14));
        TunnelManager.ValidateWintunVersion(null);
    }
}
