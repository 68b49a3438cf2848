/*
 * Builds the JSON configuration for the routing engine and prepares AmneziaWG configuration text
 * for selective routing. Build validates its inputs, turns routing settings into ordered route
 * rules, DNS rules, a tun inbound and two bound outbounds, "direct" on the upstream interface and
 * "vpn" on the VPN interface, then serializes them. SelectiveAwgConfig strips the Interface keys
 * that would set routes, DNS or scripts, and adds "Table = off". HasIpv6Address and
 * ResolveAwgEndpointsAsync read the same config text to supply Build's vpnIpv6 flag and bypass
 * addresses.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace QuareVex.Windows;

public static class RoutingConfigBuilder
{
    public const string InterfaceName = "QuareVex Route";


    public static string Build(RoutingSettings settings, string vpnInterface, string upstreamInterface,
                               bool vpnIpv6, IEnumerable<string>? bypassAddresses = null,
        string directDns = "1.1.1.1", int directHealthPort = 0, int vpnHealthPort = 0,
        bool diagnosticLogging = false, bool upstreamIpv6 = true, string? vpnSourceIpv4 = null)

    {
        // Build reassigns its settings parameter to the snapshot and changes only that object
        // below, through Clear and the Domains reassignment.
        settings = settings.Snapshot();
        settings.Validate(false);
        // In full-tunnel mode no per-application or per-domain rules are emitted, so all traffic
        // falls through to the route and DNS finals, which are "vpn" and "vpn-dns" when Selective
        // is false.
        if (!settings.Selective) { settings.Applications.Clear(); settings.Domains.Clear(); }
        settings.Domains = RoutingSettings.ExpandServiceDomains(settings.Domains).ToList();
        // A single application can yield several path patterns, and duplicates across applications
        // are removed so each regex is written once.
        string[] patterns = settings.Applications.SelectMany(RoutingSettings.ApplicationPatterns)
                                                    .Distinct().ToArray();
        if (!IPAddress.TryParse(directDns, out _)) throw new InvalidOperationException("Не определён DNS обычной сети.");
        if (vpnSourceIpv4 is not null && (!IPAddress.TryParse(vpnSourceIpv4, out var sourceIpv4)
            || sourceIpv4.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(sourceIpv4)
            || sourceIpv4.Equals(IPAddress.Any)))
            throw new InvalidOperationException("Некорректный исходящий IPv4 VPN-интерфейса.");
        if (string.IsNullOrWhiteSpace(vpnInterface) || string.IsNullOrWhiteSpace(upstreamInterface) ||
            vpnInterface.Equals(upstreamInterface, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Не определены раздельные интерфейсы VPN и обычной сети.");
        List<object> rules = [];
        // When the VPN has no IPv6, IPv6 connections that would otherwise go to the VPN are
        // rejected with no_drop rather than routed; in full-tunnel mode this covers all IPv6.
        if (!vpnIpv6)
        {
            if (!settings.Selective) rules.Add(new { ip_version = 6, action = "reject", no_drop = true });
            if (settings.Applications.Count > 0)
                rules.Add(new { process_path_regex = patterns, ip_version = 6, action = "reject", no_drop = true });
            if (settings.Domains.Count > 0)
                rules.Add(new { domain_suffix = settings.Domains, ip_version = 6, action = "reject", no_drop = true });
        }
        rules.AddRange([
            new { action = "sniff", timeout = "300ms" },
            new { protocol = "dns", action = "hijack-dns" },
            new { process_name = new[] { "sing-box.exe", "quarevex-pwdtt.exe", "amneziawg.exe" }, action = "route", outbound = "direct" }
        ]);
        // Health ports are all-or-nothing: both zero skips this block, otherwise both must lie in
        // 1024–65535 and differ, so directHealthPort 0 with vpnHealthPort 5000 throws.
        if (directHealthPort != 0 || vpnHealthPort != 0)
        {
            if (directHealthPort is < 1024 or > 65535 || vpnHealthPort is < 1024 or > 65535 ||
                directHealthPort == vpnHealthPort)
                throw new InvalidOperationException("Некорректные локальные порты проверки маршрута.");
            // Inserting at positions 0 and 1 puts the health inbounds ahead of every other rule,
            // including the IPv6 rejects and sniffing, so probes always leave through the intended
            // outbound.
            rules.Insert(0, new { inbound = new[] { "health-direct" }, action = "route", outbound = "direct" });
            rules.Insert(1, new { inbound = new[] { "health-vpn" }, action = "route", outbound = "vpn" });
        }
        if (settings.Applications.Count > 0)
            rules.Add(new { process_path_regex = patterns, action = "route", outbound = "vpn" });
        if (settings.Domains.Count > 0)
            rules.Add(new { domain_suffix = settings.Domains, action = "route", outbound = "vpn" });
        List<object> dnsRules = [];
        // Selected domains resolve A and AAAA to fake addresses from the ranges below, so their
        // connections can be matched back to the domain and routed to the VPN.
        if (settings.Domains.Count > 0) dnsRules.Add(new { domain_suffix = settings.Domains, query_type = new[] { "A", "AAAA" }, server = "selected-sites" });
        if (settings.Applications.Count > 0) dnsRules.Add(new { process_path_regex = patterns, server = "vpn-dns" });
        // Addresses in this list are excluded from the tun, so private networks and the VPN server
        // itself are reached outside the tunnel.
        var bypass = new List<string> { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" };
        foreach (string value in bypassAddresses ?? [])
        {
            if (!IPAddress.TryParse(value, out var address))
                throw new InvalidOperationException("Некорректный адрес VPN-сервера.");
            // Each server address becomes a host route, for example an IPv4 address gets "/32"
            // appended and an IPv6 one "/128"; a single invalid entry aborts the whole build.
            bypass.Add($"{address}{(address.AddressFamily == AddressFamily.InterNetwork ? "/32" : "/128")}");
        }

        // The tun gets an IPv6 address when either the VPN or the upstream side has IPv6, because
        // IPv6 traffic can then arrive at the tun.
        List<object> inbounds =
        [
            new { type = "tun", tag = "selective", interface_name = InterfaceName,
                      address = (vpnIpv6 || upstreamIpv6) ? new[] { "172.31.255.1/30", "fdfe:dcba:9876::1/126" }
                                : new[] { "172.31.255.1/30" },
                      mtu = 1280, auto_route = true, strict_route = true, stack = "mixed",
                      route_exclude_address = bypass }
        ];
        // Testing only directHealthPort is enough because the check above already requires both
        // ports to be set together.
        if (directHealthPort != 0)
        {
            inbounds.Add(new { type = "mixed", tag = "health-direct", listen = "127.0.0.1",
                               listen_port = directHealthPort });
            inbounds.Add(new { type = "mixed", tag = "health-vpn", listen = "127.0.0.1",
                               listen_port = vpnHealthPort });
        }

        // The anonymous objects' property names become the JSON keys unchanged, so renaming any of
        // them changes the generated configuration.
        var root = new
        {
            log = new { level = diagnosticLogging ? "info" : "warn", timestamp = true },
            dns = new
            {
                servers = new object[]
                {
                    new { type = "udp", tag = "direct-dns", server = directDns,
                          detour = "direct" },
                    new { type = "udp", tag = "vpn-dns", server = "1.1.1.1",
                          detour = "vpn" },
                    new { type = "fakeip", tag = "selected-sites", inet4_range = "198.18.0.0/15",
                          inet6_range = "fc00::/18" }
                },
                rules = dnsRules,
                final = settings.Selective ? "direct-dns" : "vpn-dns"
            },
            inbounds,
            outbounds = new object[]
            {
                new { type = "direct", tag = "direct", bind_interface = upstreamInterface,
                      domain_resolver = new { server = "direct-dns", strategy = "prefer_ipv4" } },
                new { type = "direct", tag = "vpn", bind_interface = vpnInterface,
                      inet4_bind_address = vpnSourceIpv4,
                      domain_resolver = new { server = "vpn-dns", strategy = vpnIpv6 ? "prefer_ipv4" : "ipv4_only" } }
            },
            route = new
            {
                auto_detect_interface = true,
                rules,
                final = settings.Selective ? "direct" : "vpn",
                default_interface = upstreamInterface,
                default_domain_resolver = new { server = "direct-dns", strategy = "prefer_ipv4" }
            }
        };
        // Ignoring nulls drops inet4_bind_address from the vpn outbound when no source IPv4 was
        // given.
        return JsonSerializer.Serialize(root, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
    }

    /// <summary>
    /// Lines are copied as they came in, untrimmed, except for removed keys; the Interface check is
    /// case-insensitive and the first bracket line sets the section. Section headers are recognised
    /// by a leading '[' after trimming, and "Table = off" is written right after the single
    /// Interface header. A second Interface section, or a config lacking either an Interface or a
    /// Peer header, throws.
    /// </summary>
    public static string SelectiveAwgConfig(string config)
    {
        var output = new StringBuilder();
        bool inInterface = false, hasInterface = false, hasPeer = false;
        foreach (string raw in config.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
            {
                inInterface = line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                hasPeer |= line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase);
                if (inInterface && hasInterface) throw new InvalidOperationException("Конфигурация содержит несколько интерфейсов.");
                hasInterface |= inInterface;
                output.AppendLine(raw);
                if (inInterface) output.AppendLine("Table = off");
                continue;
            }
            int separator = line.IndexOf('=');
            // A line with no '=' or starting with '=' gets an empty key and is kept, so comments
            // and blank lines survive.
            string key = separator > 0 ? line[..separator].Trim() : "";
            // These keys are dropped only inside the Interface section; the same names under Peer
            // are copied.
            bool ownerManaged = inInterface && new[] { "DNS", "Table", "PreUp", "PostUp",
                "PreDown", "PostDown" }.Contains(key, StringComparer.OrdinalIgnoreCase);
            if (!ownerManaged) output.AppendLine(raw);
        }
        if (!hasInterface || !hasPeer) throw new InvalidOperationException("Неполная конфигурация AmneziaWG.");
        return output.ToString();
    }

    public static bool HasIpv6Address(string config) =>
        config.Replace("\r", "").Split('\n')
            .Where(line => line.Split('=', 2)[0].Trim().Equals("Address", StringComparison.OrdinalIgnoreCase))
            .SelectMany(line => line.Split('=', 2).ElementAtOrDefault(1)?.Split(',') ?? Array.Empty<string>())
            .Any(value => IPAddress.TryParse(value.Trim().Split('/')[0], out var address) &&
                          address.AddressFamily == AddressFamily.InterNetworkV6);

    /// <summary>
    /// Returns the distinct resolved addresses of all Endpoint lines, so that they can be passed to
    /// Build as bypass addresses.
    /// </summary>
    public static async Task<string[]> ResolveAwgEndpointsAsync(string config)
    {
        var result = new HashSet<string>();
        foreach (string raw in config.Replace("\r", "").Split('\n'))
        {
            string[] kv = raw.Split('=', 2);
            if (kv.Length != 2 || !kv[0].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!Uri.TryCreate("udp://" + kv[1].Trim(), UriKind.Absolute, out var endpoint) ||
                endpoint.Port <= 0)
                throw new InvalidOperationException("Некорректный адрес сервера AmneziaWG.");
            foreach (var address in await Dns.GetHostAddressesAsync(endpoint.DnsSafeHost))
                result.Add(address.ToString());
        }
        // Throws when no Endpoint line exists or no line resolved to any address.
        return result.Count == 0 ? throw new InvalidOperationException("Не найден адрес сервера AmneziaWG.")
                                 : result.ToArray();
    }
}
