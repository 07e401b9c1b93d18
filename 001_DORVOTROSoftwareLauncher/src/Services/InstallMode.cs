/*
 * How an app install is run: install, update or repair.
 */
namespace DORVOTRO.Software.Launcher.Services;
public enum InstallMode
{
    Install = 0,
    Update = 1,
    Repair = 2,
}
