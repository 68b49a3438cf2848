/*
 * Names the two VPN protocols, AmneziaWg and Whitelist, with fixed numeric values.
 */
namespace QuareVex.Windows;

public enum VpnProtocol { AmneziaWg = 0, Whitelist = 2 }
