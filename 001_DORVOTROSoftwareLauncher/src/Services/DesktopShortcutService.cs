using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

public sealed class DesktopShortcutService
{
    /// <summary>
    /// Writes an Internet Shortcut (.url) named after the app on the desktop, pointing at the
    /// installed main executable and using its icon. Returns the shortcut's path.
    /// </summary>
    public string CreateShortcut(InstalledAppRecord record)
    {
        var executable = Path.GetFullPath(Path.Combine(record.InstallPath, record.MainExecutable));
        if (!File.Exists(executable)) throw new FileNotFoundException("Hlavní EXE nebylo nalezeno.", executable);

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string((string.IsNullOrWhiteSpace(record.Name) ? record.AppKey : record.Name)
            .Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        var path = Path.Combine(desktop, name + ".url");
        File.WriteAllText(path,
            "[InternetShortcut]\r\n" +
            $"URL={new Uri(executable).AbsoluteUri}\r\n" +
            $"WorkingDirectory={Path.GetDirectoryName(executable)}\r\n" +
            $"IconFile={executable}\r\n" +
            "IconIndex=0\r\n");
        return path;
    }
}
