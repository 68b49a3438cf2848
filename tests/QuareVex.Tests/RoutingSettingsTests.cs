/*
 * Checks how user-entered routing rules are cleaned, stored and limited. Domains and executable
 * paths are normalized or refused, saved settings load back normalized, and validation caps list
 * sizes and, in selective mode, needs at least one rule.
 */
using QuareVex.Windows;

namespace QuareVex.Tests;

public class RoutingSettingsTests
{
    [Fact]
    public void DomainsAreNormalizedAndNonDomainsRefused()
    {
        // Whitespace, scheme, path, query, letter case and a trailing dot are all removed, and a
        // non-ASCII name becomes its punycode form.
        Assert.Equal("example.org", RoutingSettings.NormalizeDomain(" https://Example.org/watch?v=1 "));
        Assert.Equal("xn--e1afmkfd.xn--p1ai", RoutingSettings.NormalizeDomain("пример.рф"));
        Assert.Equal("example.org", RoutingSettings.NormalizeDomain("example.org."));
        // Empty input, wildcards and IP addresses are each refused rather than stored as domains.
        foreach (var input in new[] { "", "*.example.org", "192.168.1.1" })
            Assert.Throws<InvalidOperationException>(() => RoutingSettings.NormalizeDomain(input));
    }

    [Fact]
    public void OnlyExistingLocalExecutablesAreAccepted()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var executable = Path.Combine(folder, "app.exe");
        var text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(executable, "");
        File.WriteAllText(text, "");

        // The dot segment is resolved, giving back the plain full path.
        Assert.Equal(executable, RoutingSettings.NormalizeApplication(Path.Combine(folder, ".", "app.exe")));
        // A bare file name, a file that is not .exe and a missing file are each refused.
        Assert.Throws<InvalidOperationException>(() => RoutingSettings.NormalizeApplication("app.exe"));
        Assert.Throws<InvalidOperationException>(() => RoutingSettings.NormalizeApplication(text));
        var missing = Assert.Throws<InvalidOperationException>(() => RoutingSettings.NormalizeApplication(Path.Combine(folder, "missing.exe")));
        Assert.StartsWith("Приложение не найдено", missing.Message);
    }

    [Fact]
    public void SavedRulesLoadBackNormalizedAndBrokenFileIsReported()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "routing-settings.json");
        var settings = new RoutingSettings { Selective = true, Domains = { "Example.org", "https://example.org/" } };

        settings.Save(path);
        var loaded = RoutingSettings.Load(path);

        Assert.True(loaded.Selective);
        // Load normalizes both entries and drops the resulting duplicate, while Save leaves the
        // in-memory list as typed.
        Assert.Equal(["example.org"], loaded.Domains);
        Assert.Equal(["Example.org", "https://example.org/"], settings.Domains);
        // Only the settings file remains, so saving leaves no temporary file beside it.
        Assert.Equal(["routing-settings.json"], Directory.EnumerateFiles(folder).Select(Path.GetFileName));

        File.WriteAllText(path, "{ not json");
        var error = Assert.Throws<InvalidOperationException>(() => RoutingSettings.Load(path));
        Assert.StartsWith("Не удалось прочитать правила VPN", error.Message);
    }

    [Fact]
    public void ValidateLimitsListsAndRequiresARuleInSelectiveMode()
    {
        var tooMany = new RoutingSettings { Domains = Enumerable.Range(0, 201).Select(index => $"site{index}.example").ToList() };
        Assert.Contains("не более 200", Assert.Throws<InvalidOperationException>(() => tooMany.Validate(false)).Message);
        // Exactly 200 entries is accepted, so the limit is inclusive.
        new RoutingSettings { Domains = tooMany.Domains.Take(200).ToList() }.Validate(false);
        // Selective mode with no application or site is refused.
        Assert.StartsWith("Добавьте приложение или сайт", Assert.Throws<InvalidOperationException>(() => new RoutingSettings { Selective = true }.Validate()).Message);
    }
}
