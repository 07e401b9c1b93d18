/*
 * User preferences for the launcher: update channel, theme, machine id and two install-time
 * switches.
 */
namespace DORVOTRO.Software.Launcher.Models;

public sealed class LauncherSettings
{
    public string Channel { get; set; } = "stable";
    public string Theme { get; set; } = "system";
    public string MachineId { get; set; } = "";
    public bool CheckLauncherUpdatesOnStart { get; set; } = true;
    public bool CreateDesktopShortcutAfterInstall { get; set; }
}
