/*
 * Stores settings, state, the account, licence trust and per-channel catalog caches as indented
 * JSON files under one data folder. Reads return null for a missing file, and only the settings
 * and state loads fall back to new objects. Every write goes through WriteAsync's write-then-move
 * step. Every change to installed apps or licences is a locked load-change-write of the whole
 * state file, so two concurrent upserts in this process do not lose each other's change.
 */
using System.Text.Json;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

/// <summary>
/// Keeps the launcher's JSON files under LocalApplicationData\DORVOTRO\Launcher, beside the logs
/// that LauncherLog writes. A missing file reads as defaults, or null where there is no default.
/// </summary>
public sealed class LauncherStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Serialises read-modify-write of state.json across all instances in this process.
    /// </summary>
    private static readonly SemaphoreSlim StateLock = new(1, 1);

    public LauncherStorage()
    {
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DORVOTRO",
            "Launcher");
    }

    public string DataDirectory { get; }
    /// <summary>
    /// These are only paths; this class creates a folder only when it writes a file into it.
    /// </summary>
    public string AppsDirectory => Path.Combine(DataDirectory, "apps");
    public string TempDirectory => Path.Combine(DataDirectory, "temp");

    private string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    private string StateFile => Path.Combine(DataDirectory, "state.json");
    private string AccountFile => Path.Combine(DataDirectory, "account.json");
    private string TrustFile => Path.Combine(DataDirectory, "license-trust.json");

    public async Task<LauncherSettings> LoadSettingsAsync()
        => await ReadAsync<LauncherSettings>(SettingsFile) ?? new LauncherSettings();

    public Task SaveSettingsAsync(LauncherSettings settings) => WriteAsync(SettingsFile, settings);

    public async Task<LauncherState> LoadStateAsync()
        => await ReadAsync<LauncherState>(StateFile) ?? new LauncherState();

    /// <summary>
    /// Replaces the record with the same app key, in any letter case, or adds it.
    /// </summary>
    public Task UpsertInstalledAsync(InstalledAppRecord record)
        => UpdateStateAsync(state =>
        {
            // RemoveAll keeps at most one record per key, even if the file already held several
            // that differ only in case.
            state.Applications.RemoveAll(x => SameKey(x.AppKey, record.AppKey));
            state.Applications.Add(record);
        });

    public Task RemoveInstalledAsync(string appKey)
        => UpdateStateAsync(state => state.Applications.RemoveAll(x => SameKey(x.AppKey, appKey)));

    public Task UpsertLicenseAsync(LicenseRecord license)
        => UpdateStateAsync(state =>
        {
            state.Licenses.RemoveAll(x => SameKey(x.AppKey, license.AppKey));
            state.Licenses.Add(license);
        });

    public Task RemoveLicenseAsync(string appKey)
        => UpdateStateAsync(state => state.Licenses.RemoveAll(x => SameKey(x.AppKey, appKey)));

    public Task<LauncherAccountSession?> LoadAccountAsync() => ReadAsync<LauncherAccountSession>(AccountFile);

    public Task SaveAccountAsync(LauncherAccountSession session) => WriteAsync(AccountFile, session);

    /// <summary>
    /// Runs synchronously and returns a completed task, and a missing file is simply left alone.
    /// </summary>
    public Task ClearAccountAsync()
    {
        if (File.Exists(AccountFile)) File.Delete(AccountFile);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each channel and architecture pair has its own cache file, for example stable and x64 give
    /// cache/catalog-stable-x64.json.
    /// </summary>
    public Task<CatalogResponse?> LoadCatalogCacheAsync(string channel, string architecture)
        => ReadAsync<CatalogResponse>(CatalogCacheFile(channel, architecture));

    public Task SaveCatalogCacheAsync(string channel, string architecture, CatalogResponse catalog)
        => WriteAsync(CatalogCacheFile(channel, architecture), catalog);

    public Task<LicenseTrustRecord?> LoadLicenseTrustAsync() => ReadAsync<LicenseTrustRecord>(TrustFile);

    public Task SaveLicenseTrustAsync(LicenseTrustRecord record) => WriteAsync(TrustFile, record);

    private string CatalogCacheFile(string channel, string architecture)
        => Path.Combine(DataDirectory, "cache", $"catalog-{SafeName(channel)}-{SafeName(architecture)}.json");

    private async Task UpdateStateAsync(Action<LauncherState> change)
    {
        // The lock covers the load as well, so a concurrent change cannot read the state before
        // this one has written it. It coordinates callers in this process only.
        await StateLock.WaitAsync();
        try
        {
            var state = await LoadStateAsync();
            change(state);
            await WriteAsync(StateFile, state);
        }
        finally
        {
            StateLock.Release();
        }
    }

    private static async Task<T?> ReadAsync<T>(string file) where T : class
    {
        // Only a missing file is handled here; a corrupt file throws from the deserialiser.
        if (!File.Exists(file)) return null;
        await using var stream = File.OpenRead(file);
        // A file holding the literal null also reads as null, so the Load methods give defaults
        // for it.
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions);
    }

    /// <summary>
    /// Writes a temp file beside the target and moves it over, so a crash never leaves half a file.
    /// </summary>
    private static async Task WriteAsync<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A random name per write keeps concurrent writers from sharing a temp file, and CreateNew
        // throws rather than reuse an existing one.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions);
        }
        // The temp file is complete and closed before this overwrite-move puts it in place of the
        // target.
        File.Move(temp, file, true);
    }

    /// <summary>
    /// Keys compare by ordinal without regard to case, so "App" and "app" name the same app.
    /// </summary>
    private static bool SameKey(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Letters and digits are lowercased, '-' and '_' are kept, and anything else becomes '_', so
    /// "Beta 2" gives "beta_2".
    /// </summary>
    private static string SafeName(string value)
        => new string(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? char.ToLowerInvariant(c) : '_').ToArray());
}
