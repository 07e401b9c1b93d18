/*
 * Stored license for one app: kind, key, the activation, trial and lease tokens, binding data and
 * the dates that bound its validity.
 */
namespace DORVOTRO.Software.Launcher.Models;

public sealed class LicenseRecord
{
    public string AppKey { get; set; } = "";

    /// <summary>
    /// trial или paid.
    /// </summary>
    public string LicenseKind { get; set; } = "paid";

    public string LicenseKey { get; set; } = "";
    public string ActivationToken { get; set; } = "";
    public string TrialToken { get; set; } = "";
    public string LeaseToken { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string MainExecutableSha256 { get; set; } = "";
    public string PublicKeyFingerprint { get; set; } = "";

    public DateTimeOffset ActivatedAt { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public DateTimeOffset? TrialEndsAt { get; set; }
    public DateTimeOffset? LeaseExpiresAt { get; set; }
    public DateTimeOffset? OfflineUntil { get; set; }
    public DateTimeOffset? RefreshAfter { get; set; }
    public DateTimeOffset? LastSuccessfulCheckAt { get; set; }
    /// <summary>
    /// Defaults to seven days when no value is set.
    /// </summary>
    public int OfflineGraceDays { get; set; } = 7;

    /// <summary>
    /// Any kind other than "trial", in any letter case, counts as not trial, so the default "paid"
    /// gives false.
    /// </summary>
    public bool IsTrial => LicenseKind.Equals("trial", StringComparison.OrdinalIgnoreCase);
}
