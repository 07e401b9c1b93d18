/*
 * Installed apps and stored licenses, each looked up by app key.
 */
namespace DORVOTRO.Software.Launcher.Models;

public sealed class LauncherState
{
    public List<InstalledAppRecord> Applications { get; set; } = [];
    public List<LicenseRecord> Licenses { get; set; } = [];

    /// <summary>
    /// Matching ignores case and returns the first hit, so a duplicate key later in the list is
    /// never found.
    /// </summary>
    public InstalledAppRecord? Find(string appKey)
        => Applications.FirstOrDefault(x => string.Equals(x.AppKey, appKey, StringComparison.OrdinalIgnoreCase));

    public LicenseRecord? FindLicense(string appKey)
        => Licenses.FirstOrDefault(x => string.Equals(x.AppKey, appKey, StringComparison.OrdinalIgnoreCase));
}
