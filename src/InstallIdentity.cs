/*
 * Gives this installation a stable device identifier kept in a text file under local application
 * data; a missing or unparsable file gets a new GUID written over it.
 */
using System.IO;

namespace QuareVex.Windows;

internal static class InstallIdentity
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVex");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "device-id.txt");

    public static string Get()
    {
        Directory.CreateDirectory(DirectoryPath);
        if (File.Exists(FilePath) && Guid.TryParse(File.ReadAllText(FilePath).Trim(), out var existing))
            return existing.ToString("N");
        var created = Guid.NewGuid().ToString("N");
        File.WriteAllText(FilePath, created);
        return created;
    }
}
