namespace DORVOTRO.Software.Launcher.Models;

public sealed class LicenseTrustRecord
{
    /// <summary>
    /// Публичный ключ в PEM Base64.
    /// </summary>
    public string PublicKeyPem { get; set; } = "";

    /// <summary>
    /// SHA-256 of the PEM text (not of the SubjectPublicKeyInfo), HEX.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// Time the key was pinned locally.
    /// </summary>
    public DateTimeOffset PinnedAt { get; set; }
    /// <summary>
    /// Latest server time seen, kept separately from the local clock.
    /// </summary>
    public DateTimeOffset? LastTrustedServerTimeUtc { get; set; }
}
