namespace DORVOTRO.Software.Launcher;

public static class LauncherConstants
{
    public const string Version = "1.0.0";

    /// <summary>
    /// Base address of the launcher API, ending in a slash. The DORVOTRO_LAUNCHER_API environment
    /// variable overrides it, for example to point the launcher at a local test server.
    /// </summary>
    public const string DefaultApiBaseUrl = "https://software.dorvotro.example/api/launcher/";

    public static Uri ApiBaseUri
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("DORVOTRO_LAUNCHER_API");
            var value = string.IsNullOrWhiteSpace(configured) ? DefaultApiBaseUrl : configured.Trim();
            return new Uri(value.EndsWith('/') ? value : value + "/");
        }
    }
}
