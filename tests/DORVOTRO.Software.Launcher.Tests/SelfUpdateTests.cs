/*
 * Tests self-update in two parts. SelfUpdateService checks the test server's launcher manifest and
 * refuses a download whose hash does not match. The separate updater program runs as a child
 * process through RunUpdater on folders built under Root. MakeLauncherFolder writes a version file
 * and a shell script given as the launcher executable; the script leaves launched.txt when run,
 * and WaitForMarker polls for it to see which folder was started. The updater tests rely on Linux
 * file modes and the chattr tool.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

/// <summary>
/// The launcher's self-update: the check and package handling through SelfUpdateService, and the
/// updater program run on folders of the test's own (never the test's own output folder).
/// </summary>
public sealed class SelfUpdateTests : ServerTestEnvironment
{
    [Fact]
    public async Task Check_ReportsNewerLauncher_AndNothingForTheSameVersion()
    {
        var service = new SelfUpdateService(Storage);
        // The sample manifest gives 1.1.0, which must count as newer than the running
        // LauncherConstants.Version.
        var newer = await service.CheckAsync("stable");
        Assert.True(newer.UpdateAvailable);
        Assert.Equal("1.1.0", newer.Release!.Version);
        Assert.Equal(64, newer.Release.Sha256.Length);

        var manifestPath = Path.Combine(Server.DataDirectory, "launcher", "app.json");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!;
        // Rewriting the copied manifest to the running version relies on the server reading it per
        // request; an equal version must report no update and a null release.
        manifest["release"]!["version"] = LauncherConstants.Version;
        File.WriteAllText(manifestPath, manifest.ToJsonString());
        var same = await service.CheckAsync("stable");
        Assert.False(same.UpdateAvailable);
        Assert.Null(same.Release);
    }

    [Fact]
    public async Task PackageWithWrongSha256_IsRefusedAndNothingStarts()
    {
        var release = (await new SelfUpdateService(Storage).CheckAsync("stable")).Release!;
        // Sixty-four zeros keep the length valid but will not match the downloaded ZIP's hash.
        release.Sha256 = new string('0', 64);
        var reports = new List<InstallProgress>();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SelfUpdateService(Storage).PrepareAndStartUpdateAsync(release, new SynchronousProgress(reports.Add)));

        Assert.Equal("Kontrolní součet staženého ZIPu nesedí.", error.Message);
        // No report reached 90 percent, so the hash check stopped the run before that stage.
        Assert.DoesNotContain(reports, x => x.Percent >= 90);
        Assert.Empty(Directory.GetFileSystemEntries(Storage.TempDirectory));
        // The temp folder is empty again and no updater log exists, so the updater was never
        // started.
        Assert.False(File.Exists(Path.Combine(Storage.DataDirectory, "logs", "updater.log")));
    }

    [Fact]
    public void Updater_SwapsNewVersionIn_StartsIt_AndRemovesBackup()
    {
        var target = MakeLauncherFolder("launcher", "old");
        var source = MakeLauncherFolder("new", "new");

        // The source folder is moved in as the new target, so afterwards it no longer exists.
        var (exitCode, _) = RunUpdater(source, target);

        Assert.Equal(0, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.False(Directory.Exists(source));
        // Backups sit beside the target, named after it plus .launcher-backup-, and none may
        // remain after a successful swap.
        Assert.Empty(Directory.GetDirectories(Root, "launcher.launcher-backup-*"));
        Assert.Equal("started", WaitForMarker(target));
    }

    [Fact]
    public void Updater_SourceWithoutExe_Exits1_KeepsOldFolder_LogsAndShowsError()
    {
        var target = MakeLauncherFolder("launcher", "old");
        var source = MakeLauncherFolder("new", "new");
        // With no executable in the source, the updater must exit 1, keep the old folder, log and
        // print the error, and still start the old launcher from the target.
        File.Delete(Path.Combine(source, "launcher.sh"));

        var (exitCode, errorOutput) = RunUpdater(source, target);

        Assert.Equal(1, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.Contains("FATAL ERROR", File.ReadAllText(Path.Combine(Root, "updater.log")));
        Assert.Contains("Aktualizace DORVOTRO Software Launcheru selhala.", errorOutput);
        Assert.Contains("Ve zdroji aktualizace chybí hlavní EXE.", errorOutput);
        Assert.Equal("started", WaitForMarker(target));
    }

    [Fact]
    public void Updater_RollbackOntoLockedFile_GivesUpWithinItsRetries()
    {
        var target = MakeLauncherFolder("launcher", "old");
        var source = MakeLauncherFolder("new", "new");
        // With no execute bit and no program here to open it, the new launcher fails to start.
        File.SetUnixFileMode(Path.Combine(source, "launcher.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var locked = Path.Combine(Directory.CreateDirectory(Path.Combine(source, "locked")).FullName, "file");
        File.WriteAllText(locked, "new");
        // An immutable file can't be deleted, as a file Windows keeps locked; RunUpdater waits 60 s.
        Assert.Equal(0, Chattr("+i", locked));
        try
        {
            var (exitCode, errorOutput) = RunUpdater(source, target);

            Assert.Equal(1, exitCode);
            Assert.Contains("Adresář nelze přesunout", errorOutput);
        }
        finally
        {
            // Clears the flag across Root so TestEnvironment.Dispose can delete it; this runs even
            // when an assertion fails.
            Chattr("-R", "-i", Root);
        }
    }

    /// <summary>
    /// Runs chattr, waits for it and returns its exit code, where 0 means the change was made.
    /// </summary>
    private static int Chattr(params string[] arguments)
    {
        using var chattr = Process.Start("chattr", arguments)!;
        chattr.WaitForExit();
        return chattr.ExitCode;
    }

    private string MakeLauncherFolder(string name, string version)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        var script = Path.Combine(folder, "launcher.sh");
        // The script writes started to launched.txt in its own folder, so the marker shows which
        // folder's copy ran.
        File.WriteAllText(script, "#!/bin/sh\necho started > \"$(dirname \"$0\")/launched.txt\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    private (int ExitCode, string ErrorOutput) RunUpdater(string source, string target)
    {
        // The pid passed to the updater is that of a process that has already exited, so no live
        // launcher is involved.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each item as one argument, so paths are not split on spaces.
        foreach (var argument in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "DORVOTRO.Software.Launcher.Updater.dll"),
                     "--pid", exited.Id.ToString(), "--source", source, "--target", target, "--exe", "launcher.sh",
                     "--log", Path.Combine(Root, "updater.log"), "--from-version", "1.0.0", "--to-version", "1.1.0"
                 })
            start.ArgumentList.Add(argument);
        using var updater = Process.Start(start)!;
        // Reading stderr starts before the wait so a full pipe cannot stall the updater.
        var errorOutput = updater.StandardError.ReadToEndAsync();
        var exitedInTime = updater.WaitForExit(60_000);
        // A hung updater is killed before the assert fails, so it does not outlive the test.
        if (!exitedInTime) updater.Kill();
        Assert.True(exitedInTime);
        return (updater.ExitCode, errorOutput.Result);
    }

    private static string WaitForMarker(string folder)
    {
        var marker = Path.Combine(folder, "launched.txt");
        // Polls up to 100 times at 100 ms, about ten seconds; if the marker never appears,
        // ReadAllText throws and fails the test.
        for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
        return File.ReadAllText(marker).Trim();
    }

    /// <summary>
    /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context, so every report is in the list once the awaited call ends.
    /// </summary>
    private sealed class SynchronousProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}
