/*
 * Asks the server whether a newer launcher exists for this channel, architecture and running
 * version, and prepares the switch to it. For an update it downloads the package into its own temp
 * folder, checks the package's SHA-256, extracts it and, when the release gives one, checks the
 * main executable's SHA-256. It then copies the updater out of the running launcher folder and
 * starts that copy, passing this process id, the extracted source and the launcher folder as
 * target. Progress is reported at fixed points: 2, 72, 76, 90 and 100 percent. On any exception
 * the temp folder is deleted and the exception is rethrown; on success the folder is kept for the
 * updater.
 */
using System.Diagnostics;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

/// <summary>
/// Checks for a new launcher and hands its verified package over to the updater, which replaces
/// the launcher folder once this process has exited.
/// </summary>
public sealed class SelfUpdateService
{
    /// <summary>
    /// File name prefix: every file in the launcher folder whose name starts with it is copied, and
    /// the copy named with ".exe" is the one started.
    /// </summary>
    private const string UpdaterName = "DORVOTRO.Software.Launcher.Updater";
    private readonly LauncherStorage _storage;

    public SelfUpdateService(LauncherStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// The query carries the channel, the current architecture and the running launcher version, so
    /// the server can decide whether anything is newer. A refusal becomes a message with the
    /// numeric HTTP status and the server's error text, or a fallback text when there is none.
    /// </summary>
    public Task<LauncherUpdateResponse> CheckAsync(string channel)
        => LauncherApi.GetAsync<LauncherUpdateResponse>(
            "launcher/update?" + LauncherApi.Query(
                ("channel", channel), ("architecture", RuntimeArchitecture.Current), ("version", LauncherConstants.Version)),
            (error, status) => $"Server odmítl kontrolu aktualizace launcheru ({(int)status}): {error ?? "neznámá chyba"}.");

    /// <summary>
    /// Downloads and checks the package, extracts it under the temp folder, copies the updater
    /// out of the launcher folder (which is about to be replaced) and starts it. The caller exits
    /// the launcher afterwards. Nothing is started when any check fails.
    /// </summary>
    public async Task PrepareAndStartUpdateAsync(LauncherRelease release, IProgress<InstallProgress> progress)
    {
        // The "N" GUID format gives 32 hex digits with no dashes, so each attempt gets a folder of
        // its own and leftovers from an earlier attempt can't clash with it.
        var operationRoot = Path.Combine(_storage.TempDirectory, "launcher-update-" + Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(operationRoot, "package.zip");
        var stagePath = Path.Combine(operationRoot, "stage");
        // Creating the stage folder also creates the operation root, which the download needs for
        // the zip.
        Directory.CreateDirectory(stagePath);
        try
        {
            progress.Report(new InstallProgress(2, "Stahuji novou verzi launcheru…"));
            // CancellationToken.None is passed here and to every later step, so once started the
            // preparation can't be cancelled.
            await new InstallationService(_storage).DownloadAsync(
                release.Id, release.DownloadUrl, zipPath, release.PackageSize, null, progress, CancellationToken.None);

            progress.Report(new InstallProgress(72, "Ověřuji SHA-256…"));
            await InstallationService.VerifySha256Async(zipPath, release.Sha256, CancellationToken.None);

            progress.Report(new InstallProgress(76, "Rozbaluji balíček…"));
            // The whole package's hash is checked before this point, so a package that fails the
            // check is never unpacked.
            InstallationService.ExtractZipSafely(zipPath, stagePath);
            var contentRoot = InstallationService.ResolveContentRoot(stagePath, release.MainExecutable);
            var executable = InstallationService.ResolveExecutableRelativePath(contentRoot, release.MainExecutable);
            // The executable check runs only when the release carries a hash. It ignores case, so
            // upper- and lower-case hex both match.
            if (!string.IsNullOrWhiteSpace(release.MainExecutableSha256)
                && !(await InstallationService.ComputeSha256Async(Path.Combine(contentRoot, executable), CancellationToken.None))
                    .Equals(release.MainExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 hlavního EXE launcheru nesouhlasí s releasem.");

            progress.Report(new InstallProgress(90, "Připravuji updater…"));
            // The updater runs from a copy under the operation root because the launcher folder is
            // the --target it replaces. A copy left in that folder would sit among the very files
            // being overwritten.
            var updaterDirectory = Directory.CreateDirectory(Path.Combine(operationRoot, "updater")).FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, UpdaterName + "*"))
                File.Copy(file, Path.Combine(updaterDirectory, Path.GetFileName(file)));
            var updater = Path.Combine(updaterDirectory, UpdaterName + ".exe");
            if (!File.Exists(updater)) throw new FileNotFoundException("Updater launcheru nebyl nalezen.", updater);

            var start = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = updaterDirectory };
            // Each item is added as its own argument, so paths containing spaces are not split.
            // The process id uses the invariant culture so it is plain digits.
            foreach (var argument in new[]
                     {
                         "--pid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                         "--source", contentRoot,
                         "--target", AppContext.BaseDirectory,
                         "--exe", executable,
                         "--from-version", LauncherConstants.Version,
                         "--to-version", release.Version,
                         "--log", Path.Combine(_storage.DataDirectory, "logs", "updater.log")
                     })
                start.ArgumentList.Add(argument);
            // Disposing the Process object only releases the handle; the updater keeps running
            // after this method returns.
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Updater launcheru se nepodařilo spustit.");
            progress.Report(new InstallProgress(100, "Restartuji launcher…"));
        }
        catch
        {
            // Cleanup happens only on failure, because after a successful start the updater still
            // reads --source from inside this folder.
            InstallationService.TryDeleteDirectory(operationRoot);
            throw;
        }
    }
}
