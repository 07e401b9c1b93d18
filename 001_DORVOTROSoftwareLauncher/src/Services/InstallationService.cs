/*
 * Downloads an application's release package, checks its size and SHA-256, extracts it into a
 * per-call staging folder, carries preserved user paths over from any existing install, checks the
 * main executable's hash, and then moves the staged folder into the app's install directory. The
 * previous install is kept as a backup until the installed-app record is saved, so a failure rolls
 * back. InstallOrUpdateAsync drives the sequence and reports progress from 2 to 100. When a
 * license is given, DownloadAsync signs the request with an HMAC proof. UninstallAsync and Launch
 * work only from a stored installed-app record.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

public sealed class InstallationService
{
    private readonly LauncherStorage _storage;
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(20)
    };

    public InstallationService(LauncherStorage storage)
    {
        _storage = storage;
        // Every request from this shared client carries this user agent, including package
        // downloads.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DORVOTRO-Software-Launcher/" + LauncherConstants.Version);
    }

    public async Task<InstalledAppRecord> InstallOrUpdateAsync(
        LauncherApplication app,
        InstallMode mode,
        LicenseRecord? license = null,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The checks on release, architecture and minimum launcher version all run before any
        // folder is created, so a rejected release leaves nothing on disk.
        var release = app.Release ?? throw new InvalidOperationException("Aplikace nemá publikovaný release pro tuto platformu.");
        if (!release.Architecture.Equals(RuntimeArchitecture.Current, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Balíček aplikace je určený pro jinou architekturu.");
        EnsureLauncherVersion(release.MinimumLauncherVersion);

        // The GUID suffix gives each call its own temp root, so two installs of the same app never
        // share a package file or stage.
        var safeKey = SafePathPart(app.AppKey);
        var installPath = Path.Combine(_storage.AppsDirectory, safeKey);
        var operationRoot = Path.Combine(_storage.TempDirectory, safeKey + "-" + Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(operationRoot, "package.zip");
        var stagePath = Path.Combine(operationRoot, "stage");
        // This also creates operationRoot, which DownloadAsync needs because it opens package.zip
        // with CreateNew.
        Directory.CreateDirectory(stagePath);

        try
        {
            progress?.Report(new InstallProgress(2, "Stahuji balíček…"));
            await DownloadAsync(
                release.Id,
                release.DownloadUrl,
                zipPath,
                release.PackageSize,
                license,
                progress,
                cancellationToken);

            progress?.Report(new InstallProgress(72, "Ověřuji SHA-256…"));
            // The whole ZIP is checked against the catalog hash before any entry is extracted.
            await VerifySha256Async(zipPath, release.Sha256, cancellationToken);

            progress?.Report(new InstallProgress(76, "Rozbaluji balíček…"));
            ExtractZipSafely(zipPath, stagePath);
            // The content root is either the stage itself or a single folder that wraps the
            // package.
            var contentRoot = ResolveContentRoot(stagePath, release.MainExecutable);

            if (Directory.Exists(installPath))
            {
                progress?.Report(new InstallProgress(84, "Zachovávám uživatelská data…"));
                // Runs only on updates: files from the old install are copied over the new
                // content, so preserved paths win over packaged ones.
                PreservePaths(installPath, contentRoot, app.PreservePaths);
            }

            var actualExecutable = ResolveExecutableRelativePath(contentRoot, release.MainExecutable);
            var executablePath = Path.Combine(contentRoot, actualExecutable);
            progress?.Report(new InstallProgress(88, "Ověřuji podpis a hlavní EXE…"));
            // The hash is always computed and stored in the record, even when the catalog gives
            // none to compare against.
            var exeHash = await ComputeSha256Async(executablePath, cancellationToken);
            if (!string.IsNullOrWhiteSpace(release.MainExecutableSha256)
                && !exeHash.Equals(release.MainExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA-256 hlavního EXE nesouhlasí s podepsaným releasem.");
            }
            // An empty catalog hash skips the comparison above, but that is only allowed when the
            // app is not licensed.
            if (app.LicenseMode.Equals("licensed", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(release.MainExecutableSha256))
            {
                throw new InvalidDataException("Licencovaný release nemá v katalogu podepsaný hash hlavního EXE.");
            }

            progress?.Report(new InstallProgress(92, "Nahrazuji instalaci…"));
            // After the swap, contentRoot has been moved to installPath; backup is the old
            // install's new location, or null on a first install.
            var backup = SwapDirectory(contentRoot, installPath);
            try
            {
                var record = new InstalledAppRecord
                {
                    AppKey = app.AppKey,
                    Name = app.Name,
                    Version = release.Version,
                    ReleaseId = release.Id,
                    Channel = release.Channel,
                    Architecture = release.Architecture,
                    InstallPath = installPath,
                    MainExecutable = actualExecutable,
                    MainExecutableSha256 = exeHash,
                    LaunchArguments = release.LaunchArguments,
                    InstalledAt = DateTimeOffset.Now
                };
                // If saving the record fails, the catch below removes the new install and moves
                // the backup back.
                await _storage.UpsertInstalledAsync(record);
                // The backup is dropped only after the record is saved; any error while deleting
                // it is ignored.
                if (backup is not null) TryDeleteDirectory(backup);
                progress?.Report(new InstallProgress(100, "Hotovo"));
                return record;
            }
            catch
            {
                RestoreSwap(installPath, backup);
                throw;
            }
        }
        finally
        {
            // Always removes the temp root, including the ZIP and, when a nested folder was used
            // as the content root, the stage left around it.
            TryDeleteDirectory(operationRoot);
        }
    }

    public async Task UninstallAsync(InstalledAppRecord record)
    {
        if (Directory.Exists(record.InstallPath))
        {
            // The recursive delete runs on the thread pool; the record is removed only after it
            // succeeds.
            await Task.Run(() => Directory.Delete(record.InstallPath, true));
        }
        await _storage.RemoveInstalledAsync(record.AppKey);
    }

    public void Launch(InstalledAppRecord record)
    {
        var executable = Path.GetFullPath(Path.Combine(record.InstallPath, record.MainExecutable));
        // The trailing separator stops a sibling such as "app-old" from passing the prefix check
        // for "app".
        var installRoot = Path.GetFullPath(record.InstallPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!executable.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(executable))
        {
            throw new FileNotFoundException("Hlavní EXE nebylo nalezeno.", executable);
        }

        // The shell starts the executable with the stored arguments and its own folder as the
        // working directory.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = executable,
            Arguments = record.LaunchArguments,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = true
        });
    }

    internal async Task DownloadAsync(
        int releaseId,
        string url,
        string target,
        long expectedSize,
        LicenseRecord? license,
        IProgress<InstallProgress>? progress,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (license is not null)
        {
            if (string.IsNullOrWhiteSpace(license.LeaseToken))
            {
                throw new InvalidOperationException("Licence nemá platný podepsaný lease pro stažení.");
            }
            // A trial license uses its trial token as key material; any other license uses its
            // activation token.
            var bootstrapToken = license.IsTrial ? license.TrialToken : license.ActivationToken;
            if (string.IsNullOrWhiteSpace(bootstrapToken) || string.IsNullOrWhiteSpace(license.MachineId))
            {
                throw new InvalidOperationException("Lokální aktivace nemá bezpečnostní token zařízení.");
            }

            // The proof message is the release id, hashed machine id, Unix seconds, a 32-character
            // nonce from 24 random bytes, and the lowercase hex SHA-256 of the lease, joined by
            // newlines; the server must build the same string.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Base64UrlEncode(RandomNumberGenerator.GetBytes(24));
            var machineHash = MachineFingerprint.HashMachineId(license.MachineId);
            var leaseHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(license.LeaseToken))).ToLowerInvariant();
            var proofMessage = $"{releaseId}\n{machineHash}\n{timestamp}\n{nonce}\n{leaseHash}";
            // The HMAC key is the UTF-8 bytes of the 64-character lowercase hex hash of the token,
            // not the raw hash bytes.
            var proofKey = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bootstrapToken))).ToLowerInvariant();
            using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(proofKey));
            var proof = Base64UrlEncode(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(proofMessage)));
            // Headers are added without validation, so the token values are sent as they are.
            request.Headers.TryAddWithoutValidation("X-DORVOTRO-Lease", license.LeaseToken);
            request.Headers.TryAddWithoutValidation("X-DORVOTRO-Machine", license.MachineId);
            request.Headers.TryAddWithoutValidation("X-DORVOTRO-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("X-DORVOTRO-Nonce", nonce);
            request.Headers.TryAddWithoutValidation("X-DORVOTRO-Proof", proof);
        }

        // Reading only the headers here lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read only to find the server's error code for the message.
            var raw = await response.Content.ReadAsStringAsync(token);
            throw new InvalidOperationException(DownloadErrorText(ReadErrorCode(raw), response.StatusCode));
        }

        // Progress uses Content-Length, or the catalog size when the server sends none.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[128 * 1024];
        long readTotal = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, token);
            if (read <= 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            readTotal += read;
            // Example: 50 MB read of 100 MB gives 2 + 0.5 × 68 = 36; more than the total caps at
            // 70; an unknown total stays at 2.
            var ratio = total > 0 ? 2 + Math.Min(1, (double)readTotal / total) * 68 : 2;
            progress?.Report(new InstallProgress(ratio, total > 0
                ? $"Stahuji {readTotal / 1048576.0:0.0} / {total / 1048576.0:0.0} MB"
                : $"Staženo {readTotal / 1048576.0:0.0} MB"));
        }
        // Only the catalog size is compared, and only when it is positive; Content-Length is never
        // checked against the bytes read.
        if (expectedSize > 0 && readTotal != expectedSize)
            throw new InvalidDataException($"Velikost balíčku nesedí. Očekáváno {expectedSize}, staženo {readTotal} bajtů.");
    }

    /// <summary>
    /// The "error" code of a refused call's JSON body, or null for a body without one.
    /// </summary>
    internal static string? ReadErrorCode(string raw)
    {
        // A parse failure, a root that is not an object, or an "error" value that is not a string
        // all end in the catch and return null.
        string? error = null;
        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty("error", out var errorElement))
                error = errorElement.GetString();
        }
        catch { }
        return error;
    }

    private static string DownloadErrorText(string? error, System.Net.HttpStatusCode status)
    {
        // Known codes get fixed messages; any other code, or none, shows the numeric HTTP status
        // and the code or a fallback.
        return error switch
        {
            "secure_lease_required" => "Server vyžaduje novou zabezpečenou aktivaci. Deaktivuj a znovu aktivuj aplikaci.",
            "lease_release_mismatch" => "Podepsaná licence není vydaná pro stahovanou verzi. Obnov licenci a opakuj instalaci.",
            "lease_expired" => "Podepsaný licenční lease vypršel. Připoj počítač k internetu a obnov licenci.",
            "license_invalid" or "license_expired" => "Licence už není platná.",
            "trial_expired" => "Trial verze už vypršela.",
            "request_proof_expired" or "download_proof_expired" => "Bezpečnostní požadavek vypršel. Zkontroluj systémový čas.",
            "request_proof_invalid" or "download_proof_invalid" or "request_replay_detected" or "download_replay_detected" =>
                "Bezpečnostní ověření stahování selhalo.",
            _ => $"Server odmítl stažení ({(int)status}): {error ?? "neznámá chyba"}."
        };
    }

    private static string Base64UrlEncode(byte[] value)
    {
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and the trailing '=' are
        // removed.
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static async Task<string> ComputeSha256Async(string file, CancellationToken token)
    {
        await using var stream = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex, 64 characters, the same form VerifySha256Async compares against.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal static async Task VerifySha256Async(string file, string expected, CancellationToken token)
    {
        // Only the length is checked, not whether the characters are hex; the comparison below
        // ignores case.
        if (expected.Length != 64)
            throw new InvalidDataException("Katalog neobsahuje platný SHA-256.");
        await using var stream = File.OpenRead(file);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Kontrolní součet staženého ZIPu nesedí.");
    }

    internal static void ExtractZipSafely(string zipPath, string destination)
    {
        // Each entry must resolve inside this root; the trailing separator keeps a sibling folder
        // with the same prefix from passing.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(destination, relative));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ZIP obsahuje nebezpečnou cestu: " + entry.FullName);
            // An entry with an empty Name ends in '/', so it is a folder.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwriting means a later entry with the same path replaces an earlier one.
            entry.ExtractToFile(target, true);
        }
    }

    internal static string ResolveContentRoot(string stage, string mainExecutable)
    {
        // Example: if the ZIP holds only "MyApp/" and the executable is "bin/app.exe", the direct
        // check fails and MyApp is returned once bin/app.exe, or any app.exe, is found inside it.
        var direct = Path.Combine(stage, NormalizeRelative(mainExecutable));
        if (File.Exists(direct)) return stage;
        var directories = Directory.GetDirectories(stage);
        var files = Directory.GetFiles(stage);
        if (directories.Length == 1 && files.Length == 0)
        {
            var nested = directories[0];
            if (File.Exists(Path.Combine(nested, NormalizeRelative(mainExecutable))) ||
                Directory.EnumerateFiles(nested, Path.GetFileName(mainExecutable), SearchOption.AllDirectories).Any())
            {
                return nested;
            }
        }
        return stage;
    }

    internal static string ResolveExecutableRelativePath(string root, string configured)
    {
        var expected = NormalizeRelative(configured);
        if (File.Exists(Path.Combine(root, expected))) return expected;
        var fileName = Path.GetFileName(expected);
        // Falls back to a file with the same name anywhere under root, taking whichever one the
        // enumeration returns first.
        var found = Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault();
        if (found is null) throw new FileNotFoundException("V ZIPu chybí hlavní program " + configured + ".");
        return Path.GetRelativePath(root, found);
    }

    private static void PreservePaths(string oldRoot, string newRoot, IEnumerable<string> patterns)
    {
        foreach (var raw in patterns)
        {
            var pattern = raw.Trim().Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            while (pattern.EndsWith("**", StringComparison.Ordinal) || pattern.EndsWith("*", StringComparison.Ordinal))
                pattern = pattern[..^1].TrimEnd(Path.DirectorySeparatorChar);
            // Blank patterns and any pattern containing ".." are skipped; a pattern that matches
            // neither a folder nor a file copies nothing.
            if (string.IsNullOrWhiteSpace(pattern) || pattern.Contains("..")) continue;
            var source = Path.Combine(oldRoot, pattern);
            var destination = Path.Combine(newRoot, pattern);
            if (Directory.Exists(source)) CopyDirectory(source, destination, true);
            else if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, true);
            }
        }
    }

    private static void CopyDirectory(string source, string destination, bool overwrite)
    {
        // Folders are created first so that empty ones are copied too; files are then copied at
        // the same relative paths.
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, directory);
            Directory.CreateDirectory(Path.Combine(destination, relative));
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite);
        }
    }

    private static string? SwapDirectory(string staged, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string? backup = null;
        // An existing install is moved to a unique sibling backup before the staged folder is
        // moved in.
        if (Directory.Exists(target))
        {
            backup = target + ".backup-" + Guid.NewGuid().ToString("N");
            Directory.Move(target, backup);
        }
        try
        {
            Directory.Move(staged, target);
            return backup;
        }
        catch
        {
            // If moving the staged folder fails and nothing has taken the target's place, the
            // backup is moved back before the error is rethrown.
            if (!Directory.Exists(target) && backup is not null && Directory.Exists(backup))
                Directory.Move(backup, target);
            throw;
        }
    }

    private static void RestoreSwap(string target, string? backup)
    {
        // Errors while deleting are ignored; with no backup, the app is left with no install
        // folder.
        TryDeleteDirectory(target);
        if (backup is not null && Directory.Exists(backup)) Directory.Move(backup, target);
    }

    private static void EnsureLauncherVersion(string minimum)
    {
        if (VersionComparer.Compare(LauncherConstants.Version, minimum) < 0)
            throw new InvalidOperationException("Tato verze programu vyžaduje launcher " + minimum + " nebo novější.");
    }

    /// <summary>
    /// Strips leading separators so that Path.Combine treats the value as relative and does not
    /// replace the base path.
    /// </summary>
    private static string NormalizeRelative(string value)
        => value.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

    /// <summary>
    /// Example: "My App!" maps to "My-App-", and the trim gives "My-App".
    /// </summary>
    private static string SafePathPart(string value)
        => new string(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray()).Trim('-');

    internal static void TryDeleteDirectory(string path)
    {
        // Missing folders and delete errors are ignored alike, so cleanup can never hide the
        // original exception.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
