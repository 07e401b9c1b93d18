/*
 * Holds what the launcher stores about one installed app: the release it came from, the folder it
 * lives in, how its main program is started, and the expected hash of that program.
 */
namespace DORVOTRO.Software.Launcher.Models;

public sealed class InstalledAppRecord
{
    public string AppKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public int ReleaseId { get; set; }
    public string Channel { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string InstallPath { get; set; } = "";
    /// <summary>
    /// Relative to InstallPath.
    /// </summary>
    public string MainExecutable { get; set; } = "";
    public string MainExecutableSha256 { get; set; } = "";
    public string LaunchArguments { get; set; } = "";
    public DateTimeOffset InstalledAt { get; set; }
}
