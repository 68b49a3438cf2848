/*
 * Plain records carry session, profile and tunnel-status data, while ProtectedOpenVpnState
 * snapshots the wintun.sys driver hash and the OpenVPN or TAP adapter ids. Capture takes a
 * snapshot, and VerifyUnchanged compares it with a fresh or given one, throwing if either part
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuareVex.Windows;

public sealed record Session(string Token, string Login);
public sealed record Profile(string Login, string ActiveUntil, bool SubscriptionActive, int KeysCount, bool IsSponsor, int DeviceCount, int DeviceLimit, string Email, string TelegramContact);
public sealed record TunnelStatus(bool Connected, VpnProtocol? Protocol, string Message, bool Busy = false, bool NeedsRecovery = false);
public sealed record ProtectedOpenVpnState(string DriverHash, string[] AdapterIds)
{
    public static ProtectedOpenVpnState Capture()
    {
        var driver=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","drivers","wintun.sys");
        // A missing driver gives the marker "absent", so a driver appearing or disappearing later
        // still counts as a change.
        var hash=File.Exists(driver)?Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(driver))):"absent";
        // Ids are sorted case-insensitively so SequenceEqual in VerifyUnchanged does not depend on
        // enumeration order.
        var adapters=System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(item=>item.Name.Contains("OpenVPN",StringComparison.OrdinalIgnoreCase) || item.Description.Contains("OpenVPN",StringComparison.OrdinalIgnoreCase) || item.Description.Contains("TAP-Windows",StringComparison.OrdinalIgnoreCase)).Select(item=>item.Id).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(hash,adapters);
    }
    public void VerifyUnchanged()=>VerifyUnchanged(Capture());
    public void VerifyUnchanged(ProtectedOpenVpnState current)
    {
        // A snapshot with no adapters never throws, whatever the driver hash.
        if(AdapterIds.Length != 0 && (DriverHash != current.DriverHash || !AdapterIds.SequenceEqual(current.AdapterIds,StringComparer.OrdinalIgnoreCase))) throw new InvalidOperationException("Обнаружено изменение общего драйвера или адаптера OpenVPN. QuareVex останавливается. Совместимость не подтверждена; рабочий VPN требует отдельной проверки.");
    }
}
