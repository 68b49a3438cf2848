/*
 * Reads the version of the installed wintun.sys, picks a runtime directory under the application
 * base, and checks the bundled executables and wintun.dll copies against fixed SHA-256 hex digests
 * before they are used. VerifyHash and EnsureAvailable throw InvalidOperationException when a file
 * is missing or its digest differs. While ModernRuntimeOnly is true, the modern directory and
 * modern digests apply whatever the driver version is. Otherwise a 0.8 driver selects the legacy
 * subfolder, which also needs a matching sing-box router and its own wintun.dll copies.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;

namespace QuareVex.Windows;

public static class WintunCompatibility
{
    public const string ModernModuleSha256 = "E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE";
    public const string LegacyModuleSha256 = "252971FB5DEE5884D4078C019734874C0A4A22ECA45927D733FA7446F2A11AC0";
    public const string LegacyRouterSha256 = "F0A429FA058395704B06E8ACD28EF324C755833072E677AB54BFD62B2B9C1D2A";
    public const string LegacyAwgSha256 = "DCD5ACE18C26A58DD632B337F769673BE14A288CFC04BA37F69587884D3806BE";
    public const string ModernAwgSha256 = "A3FD455085C1C5025C4D91DA8B12D008E5B069F15E5011B7437BE653EBFE39F6";
    public static bool ModernRuntimeOnly => true;
    /// <summary>
    /// Only major 0 with minor 8 counts as legacy, and a null version fails the property pattern.
    /// </summary>
    public static bool IsSupportedLegacy(Version? version) => version is { Major: 0, Minor: 8 };
    public static Version? InstalledVersion()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "wintun.sys");
        if (!File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        // Only the major and minor parts are kept, so a file version of 0.14.1 compares as 0.14.
        return new Version(info.FileMajorPart, info.FileMinorPart);
    }
    public static string RuntimeDirectory => SelectRuntimeDirectory(Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64"), InstalledVersion());
    public static string SelectRuntimeDirectory(string modernRoot, Version? version) => ModernRuntimeOnly || !IsSupportedLegacy(version) ? modernRoot : Path.Combine(modernRoot, "legacy");
    public static string SelectModernAwgExecutable(string runtimeRoot)
    {
        var path = Path.Combine(runtimeRoot, "amneziawg.exe");
        VerifyHash(path, ModernAwgSha256);
        VerifyHash(Path.Combine(runtimeRoot, "wintun.dll"), ModernModuleSha256);
        return path;
    }
    public static string SelectAwgExecutable(string runtimeRoot, bool legacy, params string[] installedCandidates)
    {
        // The non-legacy path checks no hash. The first candidate that exists wins, and an empty
        // string comes back when none exist or none are given.
        if (!legacy) return installedCandidates.FirstOrDefault(File.Exists) ?? "";
        var path = Path.Combine(runtimeRoot, "amneziawg.exe");
        VerifyHash(path, LegacyAwgSha256);
        VerifyHash(Path.Combine(runtimeRoot, "wintun.dll"), LegacyModuleSha256);
        return path;
    }
    private static void VerifyHash(string path, string expected)
    {
        // Convert.ToHexString gives uppercase hex, which matches the uppercase constants, and the
        // != comparison is ordinal and case-sensitive.
        if (!File.Exists(path) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) != expected)
            throw new InvalidOperationException("Отсутствует проверенный компонент совместимости с OpenVPN. Установите полную тестовую сборку QuareVex; драйвер OpenVPN изменять не нужно.");
    }
    public static void EnsureAvailable(string runtimeRoot, Version? version)
    {
        if (ModernRuntimeOnly)
        {
            SelectModernAwgExecutable(runtimeRoot);
            return;
        }
        // A missing driver, or one at 0.14 or newer, needs no legacy components, so nothing is
        // checked.
        if (version is null || version >= new Version(0, 14)) return;
        if (!IsSupportedLegacy(version)) throw new InvalidOperationException("Версия общего драйвера Wintun не поддерживается. Рабочий OpenVPN и его драйвер не изменены.");

        // Called with legacy true and no candidates, so it only runs the two legacy hash checks.
        SelectAwgExecutable(runtimeRoot, true);
        var routerPath = Path.Combine(runtimeRoot, "sing-box", "sing-box.exe");
        if (!File.Exists(routerPath) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(routerPath))) != LegacyRouterSha256)
            throw new InvalidOperationException("Отсутствует проверенный маршрутизатор совместимости с OpenVPN. Установите полную новую сборку QuareVex.");
        // Each of the two module folders must hold its own wintun.dll with the legacy digest, and
        // the first failure throws.
        foreach (var module in new[] { "sing-box", "pwdtt" })
        {
            var path = Path.Combine(runtimeRoot, module, "wintun.dll");
            if (!File.Exists(path) || !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(LegacyModuleSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("Отсутствует проверенный компонент совместимости с OpenVPN. Распакуйте полную новую сборку QuareVex. Драйвер OpenVPN изменять не нужно.");
        }
    }
}
