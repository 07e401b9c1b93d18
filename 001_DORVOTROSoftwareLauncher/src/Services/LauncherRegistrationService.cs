/*
 * Records the running launcher's base directory, executable path and version under a per-user
 * registry key. When the process path is unknown it falls back to a default executable name in the
 * base directory. Any failure is written to the launcher log instead of being thrown.
 */
using Microsoft.Win32;

namespace DORVOTRO.Software.Launcher.Services;

public static class LauncherRegistrationService
{
    public static void RegisterCurrentInstall()
    {
        try
        {
            var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DORVOTRO.Software.Launcher.exe");
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\DORVOTRO\Launcher", true);
            key.SetValue("InstallPath", AppContext.BaseDirectory, RegistryValueKind.String);
            key.SetValue("ExecutablePath", executable, RegistryValueKind.String);
            key.SetValue("Version", LauncherConstants.Version, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            LauncherLog.Write("Cannot register launcher location", ex);
        }
    }
}
