/*
 * Turns an executable path into a display name for one-way data binding. A few known executables
 * get fixed names, some of them only when the path contains a particular folder. Any other path
 * shows its file name without extension, and the raw path is returned only when that name is
 * empty.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace QuareVex.Windows;

public sealed class ApplicationNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var path = value as string ?? "";
        var executable = Path.GetFileNameWithoutExtension(path);
        // Matching is on the lower-cased name, so "C:\Apps\Tool.EXE" falls through to the default
        // and shows "Tool".
        return executable.ToLowerInvariant() switch
        {
            "chrome" => "Google Chrome",
            "browser" when path.Contains(@"\Yandex\", StringComparison.OrdinalIgnoreCase) => "Яндекс Браузер",
            "chatgpt" when path.Contains("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) => "Codex",
            "update" when path.Contains(@"\Discord\", StringComparison.OrdinalIgnoreCase) => "Discord · обновление",
            _ when executable.Length > 0 => executable,
            _ => path
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
