/*
 * Checks the update path from signed manifest to installer script. Each test instance gets a fresh
 * 2048-bit RSA key whose public half is passed in, and Sign rebuilds the signed payload so
 * manifests can be made valid or tampered. Later tests check a downloaded file against the signed
 * hash and size, then extract an archive with path, content and version checks. The last test
 * builds the installer script from a working folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuareVex.Windows;

namespace QuareVex.Tests;

public class UpdatePackageTests
{
    private const string Url = "https://updates.example/static/downloads/QuareVex-Windows-0.4.0-x64.zip";
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written as hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private readonly RSA _key = RSA.Create(2048);

    private string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The signed payload is the manifest fields joined by newlines in a fixed order: platform,
    /// version, URL, hash, size, changes. It is signed with RSA PKCS#1 v1.5 over SHA-256, and the
    /// 1234 here must equal the manifest's size.
    /// </summary>
    private string Sign(string version, string url, string changes) => Convert.ToBase64String(_key.SignData(
        Encoding.UTF8.GetBytes($"windows-x64\n{version}\n{url}\n{Hash}\n1234\n{changes}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static string Manifest(string url, string changes, string signature) => JsonSerializer.Serialize(new
    {
        platform = "windows-x64", version_name = "0.4.0", download_url = url, sha256 = Hash, size = 1234, changes, signature
    });

    [Fact]
    public void OnlyCorrectlySignedManifestsForTheUpdateHostAreAccepted()
    {
        var release = UpdatePackage.ParseManifest(Manifest(Url, "Исправления", Sign("0.4.0", Url, "Исправления")), PublicKey);
        // The size comes back as a long.
        Assert.Equal((new Version(0, 4, 0), new Uri(Url), 1234L), (release.Version, release.Url, release.Size));

        // Changing only the changes text is enough to break the signature.
        var changed = Assert.Throws<InvalidOperationException>(() => UpdatePackage.ParseManifest(Manifest(Url, "Другое", Sign("0.4.0", Url, "Исправления")), PublicKey));
        Assert.StartsWith("Подпись обновления", changed.Message);
        var foreignUrl = Url.Replace("updates.example", "mirror.example");
        // A correctly signed manifest that points at another host is still refused, so the host is
        // checked apart from the signature.
        var foreign = Assert.Throws<InvalidOperationException>(() => UpdatePackage.ParseManifest(Manifest(foreignUrl, "Исправления", Sign("0.4.0", foreignUrl, "Исправления")), PublicKey));
        Assert.StartsWith("Недопустимый адрес", foreign.Message);
        // Putting a second changes field at the front of the object makes a duplicate key, which
        // gets its own error.
        var duplicate = Manifest(Url, "Исправления", Sign("0.4.0", Url, "Исправления")).Replace("{", "{\"changes\":\"x\",");
        Assert.StartsWith("Повтор поля", Assert.Throws<InvalidOperationException>(() => UpdatePackage.ParseManifest(duplicate, PublicKey)).Message);
    }

    [Fact]
    public async Task DownloadMustMatchSignedHashAndSize()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "package.zip");
        byte[] content = [1, 2, 3, 4];
        File.WriteAllBytes(path, content);
        // The release hash is the lowercase hex form of the file's SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

        await UpdatePackage.VerifyAsync(path, new UpdatePackage.Release(new Version(0, 4, 0), new Uri(Url), hash, 4, ""));
        // A wrong hash, or a size one byte off, each fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdatePackage.VerifyAsync(path, new UpdatePackage.Release(new Version(0, 4, 0), new Uri(Url), Hash, 4, "")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdatePackage.VerifyAsync(path, new UpdatePackage.Release(new Version(0, 4, 0), new Uri(Url), hash, 5, "")));
    }

    private static string Archive(string folder, params (string Name, string Source)[] entries)
    {
        // A random name lets several archives share one folder.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, source) in entries) zip.CreateEntryFromFile(source, name);
        return path;
    }

    [Fact]
    public void ExtractedPackageMustHoldTheAppAtTheSignedVersion()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The QuareVex.Windows assembly is packed under both app file names. The version check
        // then passes for 0.3.1 and fails for 0.4.0, so that assembly must carry 0.3.1.
        var dll = typeof(RoutingSettings).Assembly.Location;
        var destination = Path.Combine(folder, "app");

        UpdatePackage.Extract(Archive(folder, ("QuareVex.exe", dll), ("QuareVex.dll", dll)), destination);
        UpdatePackage.VerifyExtractedVersion(destination, new Version(0, 3, 1));
        Assert.Throws<InvalidOperationException>(() => UpdatePackage.VerifyExtractedVersion(destination, new Version(0, 4, 0)));

        // An entry that climbs out with ../ is refused, and nothing is written outside the target.
        var climbing = Archive(folder, ("QuareVex.exe", dll), ("QuareVex.dll", dll), ("../outside.txt", dll));
        Assert.StartsWith("Небезопасный путь", Assert.Throws<InvalidOperationException>(() => UpdatePackage.Extract(climbing, Path.Combine(folder, "climbing"))).Message);
        Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        // An archive without the app files is refused.
        var withoutApp = Archive(folder, ("readme.txt", dll));
        Assert.StartsWith("В обновлении отсутствует", Assert.Throws<InvalidOperationException>(() => UpdatePackage.Extract(withoutApp, Path.Combine(folder, "empty"))).Message);
    }

    [Fact]
    public void InstallerRefusesAWorkingFolderThatIsNotAnUpdateId()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var target = Directory.CreateDirectory(Path.Combine(folder, "QuareVex")).FullName;
        File.WriteAllText(Path.Combine(target, "QuareVex.exe"), "");

        // The working folder must be named by an update id: a path ending in update is refused,
        // while a GUID name passes and yields a script that mentions a QuareVex.incoming- folder.
        var error = Assert.Throws<InvalidOperationException>(() => UpdatePackage.InstallerScript(Path.Combine(folder, "app"), target, Path.Combine(folder, "..", "update"), 1, 0));
        Assert.StartsWith("Некорректный каталог обновления", error.Message);
        Assert.Contains("QuareVex.incoming-", UpdatePackage.InstallerScript(Path.Combine(folder, "app"), target, Path.Combine(folder, Guid.NewGuid().ToString("N")), 1, 0));
    }
}
