/*
 * Checks the public-address probes behind the routing health check. ProbeAsync gets a fake fetch
 * delegate and a zero delay, so host fallback and failure reporting run at once. Verify then
 * compares the direct and VPN results.
 */
using System.Net;
using QuareVex.Windows;

namespace QuareVex.Tests;

public class RoutingHealthCheckTests
{
    [Fact]
    public async Task SecondHostAnswersAfterFirstFails()
    {
        var asked = new List<string>();

        var address = await RoutingHealthCheck.ProbeAsync((target, _) =>
        {
            asked.Add(target.Host);
            // The first host throws, and the second answers with a trailing newline that must be
            // trimmed before parsing.
            return asked.Count == 1 ? throw new HttpRequestException("refused") : Task.FromResult("198.51.100.4\n");
        }, "VPN", CancellationToken.None, TimeSpan.Zero);

        Assert.Equal(IPAddress.Parse("198.51.100.4"), address);
        // Two distinct hosts were asked, so fallback moved on to another host rather than retrying
        // the same one.
        Assert.Equal(2, asked.Distinct().Count());
    }

    [Fact]
    public async Task AllHostsFailingNamesEachInDetails()
    {
        var error = await Assert.ThrowsAsync<RoutingHealthException>(() => RoutingHealthCheck.ProbeAsync(
            (_, _) => Task.FromResult("not an address"), "VPN", CancellationToken.None, TimeSpan.Zero));

        Assert.Contains("VPN", error.Message);
        Assert.Contains("checkip.amazonaws.com", error.Details);
        Assert.Contains("ipv4.icanhazip.com", error.Details);
    }

    [Fact]
    public void SameAddressOnBothPathsIsRefused()
    {
        var address = IPAddress.Parse("198.51.100.4");
        // The same address on both paths is refused; different addresses are returned, direct
        // first.
        Assert.Throws<InvalidOperationException>(() => RoutingHealthCheck.Verify(address, IPAddress.Parse("198.51.100.4")));
        Assert.Equal(address, RoutingHealthCheck.Verify(address, IPAddress.Parse("203.0.113.9")).DirectAddress);
    }
}
