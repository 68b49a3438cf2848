/*
 * Stores, validates and persists the routing rules for selective VPN: which local executables and
 * which web domains go through the tunnel. Load reads JSON from disk and Save writes it back
 * through a temporary file. Both run Validate with the selective check turned off, so an empty
 * rule list can still be loaded and saved. Validate checks the schema and the counts, then
 * replaces both lists with normalized, de-duplicated values from NormalizeApplication and
 * NormalizeDomain. ApplicationPatterns and ExpandServiceDomains turn a stored path or domain list
 * into the wider set of matching regexes or related domains.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace QuareVex.Windows;
/// <summary>
/// Local settings for app/domain-based routing.
/// </summary>
public sealed class RoutingSettings
{
    /// <summary>
    /// Validate accepts only 1; any other value is rejected as an unsupported format.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// When true, Validate requires at least one application or domain. Load and Save skip that
    /// check by clearing this flag for the duration of validation.
    /// </summary>
    public bool Selective { get; set; }
    public List<string> Applications { get; set; } = new();
    public List<string> Domains { get; set; } = new();

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVex", "routing-settings.json");

    /// <summary>
    /// Copies both lists so that Save can validate and normalize the copy without rewriting this
    /// instance's lists.
    /// </summary>
    public RoutingSettings Snapshot() => new()
    {
        SchemaVersion = SchemaVersion,
        Selective = Selective,
        Applications = new List<string>(Applications),
        Domains = new List<string>(Domains)
    };

    /// <summary>
    /// For a path such as C:\X\Discord\app-1.0.9\Discord.exe this returns C:\X\Discord. Any path
    /// without an app-x.y.z folder of three numeric parts gives null.
    /// </summary>
    private static string DiscordRoot(string path)
    {
        var match = Regex.Match(path, @"^(?<root>.+\\Discord)\\app-[0-9]+\.[0-9]+\.[0-9]+\\Discord\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["root"].Value : null;
    }

    /// <summary>
    /// Returns case-insensitive, fully anchored regex strings. A versioned install matches any
    /// sibling version folder, so a routing rule keeps working after an update moves the
    /// executable.
    /// </summary>
    public static IEnumerable<string> ApplicationPatterns(string path)
    {
        var codexRoot = CodexRuntimeRoot(path);
        var managedCodexApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        var managedCodexExecutable = @"^" + Regex.Escape(managedCodexApp) +
            @"\\OpenAI\.Codex_[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+_(?:x64|arm64)__2p2nqsd0c76g0\\app\\(?:ChatGPT\.exe|resources\\(?:codex|codex-code-mode-host|codex-command-runner)\.exe)$";
        // An executable inside the packaged WindowsApps folder is mapped to the per-user runtime
        // bin folder. The exact path is still matched, and that folder's runtime executables are
        // matched as well.
        if (Regex.IsMatch(path, managedCodexExecutable, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            codexRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "bin");
        if (codexRoot != null)
            return new[] { "(?i)^" + Regex.Escape(path) + "$", CodexRuntimePattern(codexRoot) };
        var discordRoot = DiscordRoot(path);
        if (discordRoot == null)
            return new[] { "(?i)^" + Regex.Escape(path) + "$" };
        // For the versioned layout the exact path is not returned. Instead the patterns match
        // every app-x.y.z\Discord.exe under the root, plus the root's Update.exe.
        return new[]
        {
            "(?i)^" + Regex.Escape(discordRoot) + @"\\app-[0-9]+\.[0-9]+\.[0-9]+\\Discord\.exe$",
            "(?i)^" + Regex.Escape(Path.Combine(discordRoot, "Update.exe")) + "$"
        };
    }

    private static string CodexRuntimeRoot(string path)
    {
        // Accepts only the three runtime executable names inside a folder named by exactly 16 hex
        // digits. It returns the bin folder above that folder.
        var match = Regex.Match(path, @"^(?<root>.+\\OpenAI\\Codex\\bin)\\[a-f0-9]{16}\\(?:codex|codex-code-mode-host|codex-command-runner)\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["root"].Value : null;
    }

    private static string CodexRuntimePattern(string root) =>
        "(?i)^" + Regex.Escape(root) + @"\\[a-f0-9]{16}\\(?:codex|codex-code-mode-host|codex-command-runner)\.exe$";

    /// <summary>
    /// The input is de-duplicated case-insensitively. If any entry is youtube.com, youtu.be or a
    /// subdomain of either (for example m.youtube.com), the fixed list of related hosts is added.
    /// </summary>
    public static string[] ExpandServiceDomains(IEnumerable<string> domains)
    {
        var expanded = new HashSet<string>(domains, StringComparer.OrdinalIgnoreCase);
        if (expanded.Any(domain => domain == "youtu.be" || domain.EndsWith(".youtu.be", StringComparison.OrdinalIgnoreCase) ||
            domain == "youtube.com" || domain.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)))
        {
            expanded.UnionWith(new[]
            {
                "youtube.com", "youtu.be", "youtube-nocookie.com", "googlevideo.com", "ytimg.com",
                "youtubei.googleapis.com", "youtube.googleapis.com", "yt3.ggpht.com", "yt4.ggpht.com",
                "fonts.gstatic.com"
            });
        }
        return expanded.OrderBy(domain => domain, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public void Validate(bool requireApplications = true)
    {
        // Counts are checked before normalization, so 201 raw entries are rejected even if some of
        // them are duplicates.
        if (SchemaVersion != 1 || Applications == null || Domains == null) throw new InvalidOperationException("Неподдерживаемый формат правил. Сохраните настройки заново.");
        if (Applications.Count > 200 || Domains.Count > 200) throw new InvalidOperationException("Можно добавить не более 200 приложений и 200 сайтов.");
        Applications = Applications.Select(path => NormalizeApplication(path, requireApplications)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Domains = Domains.Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (Selective && Applications.Count == 0 && Domains.Count == 0) throw new InvalidOperationException("Добавьте приложение или сайт для выборочного VPN.");
    }

    public static string NormalizeApplication(string path, bool requireExists = true)
    {
        // Only fully qualified local .exe paths are accepted; a path beginning with \\ (a network
        // path) is refused.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException("Выберите локальный исполняемый файл приложения (.exe).");
        var full = Path.GetFullPath(path);
        // A missing file is not an error yet. The code first tries to resolve it to the current
        // copy of a versioned install before throwing.
        if (requireExists && !File.Exists(full))
        {
            var codexRoot = CodexRuntimeRoot(full);
            if (codexRoot != null && Directory.Exists(codexRoot))
            {
                var executable = Path.GetFileName(full);
                // From the 16-hex-digit runtime folders, this picks the newest one that contains
                // the same executable name, judged by last write time.
                var latestRuntime = Directory.EnumerateDirectories(codexRoot)
                    .Where(directory => Regex.IsMatch(Path.GetFileName(directory), "^[a-fA-F0-9]{16}$"))
                    .Select(directory => Path.Combine(directory, executable))
                    .Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (latestRuntime != null) return latestRuntime;
            }
            var discordRoot = DiscordRoot(full);
            // The Update.exe check and the requirement that each folder parse as a version both
            // limit the search to real installs. Versions are then compared numerically, so
            // app-1.0.10 sorts above app-1.0.9.
            var latest = discordRoot != null && Directory.Exists(discordRoot) && File.Exists(Path.Combine(discordRoot, "Update.exe"))
                ? Directory.EnumerateDirectories(discordRoot, "app-*").Select(directory => Path.Combine(directory, "Discord.exe")).Where(candidate =>
                {
                    if (DiscordRoot(candidate) == null || !File.Exists(candidate)) return false;
                    // [4..] removes the "app-" prefix from the folder name, leaving only the
                    // version text.
                    var version = Path.GetFileName(Path.GetDirectoryName(candidate))[4..];
                    return Version.TryParse(version, out _);
                }).OrderByDescending(candidate =>
                {
                    var version = Path.GetFileName(Path.GetDirectoryName(candidate))[4..];
                    return Version.Parse(version);
                }).FirstOrDefault()
                : null;
            if (latest == null) throw new InvalidOperationException("Приложение не найдено: " + Path.GetFileName(full) + ". Удалите правило или выберите файл заново.");
            full = latest;
        }
        return full;
    }

    public static string NormalizeDomain(string input)
    {
        // Wildcards, backslashes and whitespace are refused before any URI parsing takes place.
        var text = input?.Trim() ?? ""; if (text.Length == 0 || text.Contains('*') || text.Contains('\\') || text.Any(char.IsWhiteSpace)) throw new InvalidOperationException("Введите домен, например example.org, или HTTPS-адрес сайта.");
        if (!Uri.TryCreate(text.Contains("://") ? text : "https://" + text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || uri.UserInfo.Length != 0) throw new InvalidOperationException("Некорректный адрес сайта. Используйте домен или HTTP(S)-ссылку без логина.");
        // Removes a trailing dot and converts internationalized names to their ASCII form in lower
        // case.
        string host; try { host = new IdnMapping().GetAscii(uri.Host.TrimEnd('.')).ToLowerInvariant(); } catch (ArgumentException) { throw new InvalidOperationException("Некорректное имя сайта."); }
        // The host must have at least two labels and must not be an IP address. Each label must be
        // 1 to 63 characters of a-z, 0-9 or hyphen, and must not start or end with a hyphen.
        if (host.Length > 253 || !host.Contains('.') || IPAddress.TryParse(host, out _) || host.Split('.').Any(label => !Regex.IsMatch(label, @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant))) throw new InvalidOperationException("Введите полное доменное имя сайта, например example.org.");
        return host;
    }

    public static RoutingSettings Load(string path = null)
    {
        // A missing file yields default settings: selective routing off and empty lists.
        path ??= DefaultPath; if (!File.Exists(path)) return new RoutingSettings();
        try
        {
            var settings = JsonSerializer.Deserialize<RoutingSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException();
            // Missing executables are not resolved here (requireApplications is false), so stale
            // paths stay in the list until a validation that requires them.
            var selective = settings.Selective; settings.Selective = false;
            settings.Validate(false); settings.Selective = selective; return settings;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Read, parse and validation failures are all reported as one
            // InvalidOperationException, with the cause kept as the inner exception.
            throw new InvalidOperationException("Не удалось прочитать правила VPN. Проверьте и сохраните настройки перед подключением.", ex);
        }
    }
    /// <summary>Save without changing whether selective routing is on; this never reconfigures the tunnel.</summary>
    public void Save(string path = null)
    {
        var snapshot = Snapshot(); var selective = snapshot.Selective; snapshot.Selective = false;
        snapshot.Validate(false);
        snapshot.Selective = selective;
        path ??= DefaultPath; Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The JSON is written to a uniquely named temporary file and then moved over the target.
        // This way the target file is replaced in a single step and is never left partly written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
