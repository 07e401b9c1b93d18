/*
 * Appends timestamped lines, plus an exception's full text when one is given, to a log file under
 * the user's local application data. A static lock keeps writes from this process from
 * overlapping, and any failure is swallowed so logging never throws.
 */
namespace DORVOTRO.Software.Launcher.Services;

public static class LauncherLog
{
    private static readonly object Sync = new();

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DORVOTRO",
                "Launcher",
                "logs");
            Directory.CreateDirectory(root);
            var line = $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}";
            if (exception is not null) line += exception + Environment.NewLine;
            lock (Sync) File.AppendAllText(Path.Combine(root, "launcher.log"), line);
        }
        catch { }
    }
}
