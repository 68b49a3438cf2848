/*
 * Checks the JSON config written for the sing-box router and the helpers that prepare an AWG
 * config for selective mode. The Build helper fixes the VPN interface, the upstream interface and
 * the direct DNS, then parses the result so tests can inspect its route, DNS and inbound sections.
 * Rules returns route rules in their order, and that order decides which rule wins. Tests cover
 * selective versus full-tunnel output, refused inputs, rewriting of the AWG interface section and
 * resolving peer endpoints into bypass addresses.
 */
using System.Text.Json;
using QuareVex.Windows;

namespace QuareVex.Tests;

public class RoutingConfigBuilderTests
{
    /// <summary>
    /// Both ports default to 0, which Build accepts; setting only one of them is refused, as the
    /// refusal test shows.
    /// </summary>
    private static JsonElement Build(RoutingSettings settings, bool vpnIpv6 = false, IEnumerable<string>? bypass = null, int directPort = 0, int vpnPort = 0) =>
        JsonDocument.Parse(RoutingConfigBuilder.Build(settings, "wg-turn", "Ethernet", vpnIpv6, bypass, "192.168.1.1", directPort, vpnPort)).RootElement;

    private static JsonElement[] Rules(JsonElement root) => root.GetProperty("route").GetProperty("rules").EnumerateArray().ToArray();

    [Fact]
    public void SelectiveRulesSendOnlyChosenAppsAndSitesThroughVpn()
    {
        var settings = new RoutingSettings { Selective = true, Applications = { "/opt/apps/chrome.exe" }, Domains = { "youtube.com" } };

        var root = Build(settings);

        Assert.Equal("direct", root.GetProperty("route").GetProperty("final").GetString());
        Assert.Equal("direct-dns", root.GetProperty("dns").GetProperty("final").GetString());
        var rules = Rules(root);
        // A rule counts as going to the VPN only if its outbound is exactly vpn; reject rules
        // carry an action instead.
        static bool ToVpn(JsonElement rule) => rule.TryGetProperty("outbound", out var outbound) && outbound.GetString() == "vpn";
        var siteRule = rules.Single(rule => rule.TryGetProperty("domain_suffix", out _) && ToVpn(rule));
        // youtube.com expands into further suffixes in the same rule, googlevideo.com among them.
        Assert.Contains("googlevideo.com", siteRule.GetProperty("domain_suffix").EnumerateArray().Select(item => item.GetString()));
        var appRule = rules.Single(rule => rule.TryGetProperty("process_path_regex", out _) && ToVpn(rule));
        // The regex must match a path that differs in case from the saved one, so application
        // matching ignores case.
        Assert.Matches(appRule.GetProperty("process_path_regex")[0].GetString()!, "/OPT/apps/chrome.exe");
        var siteDns = root.GetProperty("dns").GetProperty("rules").EnumerateArray().Single(rule => rule.TryGetProperty("domain_suffix", out _));
        // Chosen sites resolve through their own DNS server entry, apart from the direct-dns final
        // used for everything else.
        Assert.Equal("selected-sites", siteDns.GetProperty("server").GetString());
        // IPv6 for the chosen sites is refused, since the tunnel has none.
        Assert.Contains(rules, rule => rule.TryGetProperty("domain_suffix", out _) && rule.TryGetProperty("ip_version", out _));
    }

    [Fact]
    public void FullTunnelSendsEverythingThroughVpnWithHealthInboundsAndBypass()
    {
        var settings = new RoutingSettings { Applications = { "/opt/apps/chrome.exe" }, Domains = { "example.org" } };

        // One IPv4 and one IPv6 bypass address, and distinct health ports so the two mixed
        // inbounds can be told apart.
        var root = Build(settings, bypass: ["203.0.113.5", "2001:db8::1"], directPort: 20001, vpnPort: 20002);

        Assert.Equal("vpn", root.GetProperty("route").GetProperty("final").GetString());
        Assert.Equal("vpn-dns", root.GetProperty("dns").GetProperty("final").GetString());
        var rules = Rules(root);
        // The health inbound rules come first, so probes on each port take their fixed path before
        // any later rule can match them.
        Assert.Equal("health-direct", rules[0].GetProperty("inbound")[0].GetString());
        Assert.Equal("direct", rules[0].GetProperty("outbound").GetString());
        Assert.Equal("health-vpn", rules[1].GetProperty("inbound")[0].GetString());
        Assert.Equal("vpn", rules[1].GetProperty("outbound").GetString());
        // With vpnIpv6 false, the third rule rejects all IPv6 traffic.
        Assert.Equal(6, rules[2].GetProperty("ip_version").GetInt32());
        Assert.Equal("reject", rules[2].GetProperty("action").GetString());
        // The lists are kept in the settings but play no part in full-tunnel mode.
        Assert.DoesNotContain(rules, rule => rule.TryGetProperty("process_path_regex", out _) || rule.TryGetProperty("domain_suffix", out _));
        var inbounds = root.GetProperty("inbounds").EnumerateArray().ToArray();
        Assert.Equal([20001, 20002], inbounds.Where(item => item.GetProperty("type").GetString() == "mixed").Select(item => item.GetProperty("listen_port").GetInt32()));
        // The first inbound carries route_exclude_address. Bare addresses are widened to
        // single-host prefixes: /32 for IPv4 and /128 for IPv6.
        var excluded = inbounds[0].GetProperty("route_exclude_address").EnumerateArray().Select(item => item.GetString()).ToArray();
        Assert.Contains("203.0.113.5/32", excluded);
        Assert.Contains("2001:db8::1/128", excluded);

        // When the tunnel has IPv6, no ip_version rule appears at all.
        Assert.DoesNotContain(Rules(Build(settings, vpnIpv6: true)), rule => rule.TryGetProperty("ip_version", out _));
    }

    [Fact]
    public void UnusablePortsDnsAndInterfacesAreRefused()
    {
        var settings = new RoutingSettings();
        // Each line breaks one rule: one port set alone, the same port twice, a port as low as 80,
        // a host name where an address is needed for bypass or DNS, equal interface names compared
        // without case, an empty VPN interface and a loopback source address.
        Assert.Throws<InvalidOperationException>(() => Build(settings, directPort: 20001));
        Assert.Throws<InvalidOperationException>(() => Build(settings, directPort: 20001, vpnPort: 20001));
        Assert.Throws<InvalidOperationException>(() => Build(settings, directPort: 80, vpnPort: 20001));
        Assert.Throws<InvalidOperationException>(() => Build(settings, bypass: ["vpn.example"]));
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.Build(settings, "wg-turn", "Ethernet", false, directDns: "dns.example"));
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.Build(settings, "wg-turn", "WG-TURN", false));
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.Build(settings, "", "Ethernet", false));
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.Build(settings, "wg-turn", "Ethernet", false, vpnSourceIpv4: "127.0.0.1"));
    }

    [Fact]
    public void SelectiveAwgConfigLeavesRoutesAndDnsToTheRouter()
    {
        // Address holds an IPv6 entry so HasIpv6Address can be tested on it. Table = auto, DNS and
        // PostUp are the lines the rewrite must change or drop.
        const string config = "[Interface]\nPrivateKey = key\nAddress = 10.8.0.2/32, fd00::2/128\nDNS = 1.1.1.1\nTable = auto\nPostUp = route add\n\n[Peer]\nPublicKey = peer\nAllowedIPs = 0.0.0.0/0\nEndpoint = 203.0.113.7:51820\n";

        var result = RoutingConfigBuilder.SelectiveAwgConfig(config);

        var lines = result.Split(Environment.NewLine).Select(line => line.Trim()).ToArray();
        // Exactly one Table line remains, set to off, so the tunnel adds no routes of its own.
        Assert.Single(lines, line => line.StartsWith("Table"));
        Assert.Contains("Table = off", lines);
        Assert.DoesNotContain(lines, line => line.StartsWith("DNS") || line.StartsWith("PostUp"));
        // AllowedIPs and the keys pass through untouched.
        Assert.Contains("AllowedIPs = 0.0.0.0/0", lines);
        Assert.Contains("PrivateKey = key", lines);
        // A config with no Peer section, or with a second Interface section, is refused.
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.SelectiveAwgConfig("[Interface]\nPrivateKey = key\n"));
        Assert.Throws<InvalidOperationException>(() => RoutingConfigBuilder.SelectiveAwgConfig(config + "[Interface]\nPrivateKey = other\n"));

        Assert.True(RoutingConfigBuilder.HasIpv6Address(config));
        Assert.False(RoutingConfigBuilder.HasIpv6Address(config.Replace(", fd00::2/128", "")));
    }

    [Fact]
    public async Task AwgEndpointsResolveToAddressesToBypass()
    {
        // Three peers but two hosts: ports and IPv6 brackets are stripped, and the repeated IPv4
        // address appears once.
        var addresses = await RoutingConfigBuilder.ResolveAwgEndpointsAsync("[Peer]\nEndpoint = 203.0.113.7:51820\n[Peer]\nEndpoint = [2001:db8::7]:51820\n[Peer]\nEndpoint = 203.0.113.7:51821\n");

        // The result is sorted before comparing, so the test does not depend on the order
        // returned.
        Assert.Equal(["2001:db8::7", "203.0.113.7"], addresses.Order());
        // A peer with no Endpoint line is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RoutingConfigBuilder.ResolveAwgEndpointsAsync("[Peer]\nPublicKey = peer\n"));
    }
}
