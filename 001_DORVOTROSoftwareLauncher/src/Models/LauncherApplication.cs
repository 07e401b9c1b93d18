/*
 * Maps the server's catalog and launcher-update replies by their snake_case JSON names. A catalog
 * reply lists apps, and each app has at most one release for the requested channel and
 * architecture. The same release shape also describes a launcher update. A property the JSON
 * leaves out keeps its initialiser, so absent text reads as empty and absent lists as empty.
 */
using System.Text.Json.Serialization;

namespace DORVOTRO.Software.Launcher.Models;

public sealed class CatalogResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// An absent "apps" gives an empty list, but an explicit null sets the property to null, and
    /// ValidateCatalogAsync then rejects the catalog.
    /// </summary>
    [JsonPropertyName("apps")]
    public List<LauncherApplication> Apps { get; set; } = [];
}

public sealed class LauncherApplication
{
    [JsonPropertyName("app_key")]
    public string AppKey { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    [JsonPropertyName("short_description")]
    public string ShortDescription { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// "free" or "licensed".
    /// </summary>
    [JsonPropertyName("license_mode")]
    public string LicenseMode { get; set; } = "free";

    [JsonPropertyName("trial_days")]
    public int TrialDays { get; set; }

    /// <summary>
    /// The value 7 applies only when the server omits the field.
    /// </summary>
    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; } = 7;

    /// <summary>
    /// Paths relative to the install folder that an update or repair keeps, such as "data/**".
    /// </summary>
    [JsonPropertyName("preserve_paths")]
    public List<string> PreservePaths { get; set; } = [];

    /// <summary>
    /// Null when nothing is published for the requested channel and architecture.
    /// </summary>
    [JsonPropertyName("release")]
    public LauncherRelease? Release { get; set; }
}

/// <summary>
/// One published package, of an app or of the launcher itself.
/// </summary>
public sealed class LauncherRelease
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("architecture")]
    public string Architecture { get; set; } = "";

    /// <summary>
    /// CatalogService accepts the catalog only if this is an absolute http or https address.
    /// </summary>
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// Declared as long so that sizes above int's 2,147,483,647 still fit.
    /// </summary>
    [JsonPropertyName("package_size")]
    public long PackageSize { get; set; }

    /// <summary>
    /// CatalogService requires exactly 64 hex characters here, in either case, or the whole catalog
    /// is rejected.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("main_executable")]
    public string MainExecutable { get; set; } = "";

    [JsonPropertyName("main_executable_sha256")]
    public string MainExecutableSha256 { get; set; } = "";

    [JsonPropertyName("launch_arguments")]
    public string LaunchArguments { get; set; } = "";

    [JsonPropertyName("minimum_launcher_version")]
    public string MinimumLauncherVersion { get; set; } = "";

    [JsonPropertyName("changelog")]
    public string Changelog { get; set; } = "";
}

public sealed class LauncherUpdateResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("update_available")]
    public bool UpdateAvailable { get; set; }

    [JsonPropertyName("release")]
    public LauncherRelease? Release { get; set; }
}
