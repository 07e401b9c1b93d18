/*
 * Each test installs "free-app" from the catalog into the base environment's storage. It then
 * changes the server's data, the installed files or the release object, and checks the files on
 * disk and the saved state. The failure tests end with AssertUntouched, which proves the earlier
 * install is unchanged: one script, one app folder and the same release id. Several tests also
 * require the temp folder to be empty. ServePackage lets a test hand the installer a hand-built
 * zip with matching size and hash, so that only the check under test can fail.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using DORVOTRO.Software.Launcher.ViewModels;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

/// <summary>
/// The window's install, update, repair, launch, uninstall, shortcut and catalog jobs, through the
/// same services it calls, against the stand-in server.
/// </summary>
public sealed class InstallationTests : ServerTestEnvironment
{
    /// <summary>
    /// Built on the base environment's Storage, so installs, saved state and temp files all land
    /// under the test's own folders.
    /// </summary>
    private readonly InstallationService _installer;

    public InstallationTests()
    {
        _installer = new InstallationService(Storage);
    }

    /// <summary>
    /// The catalog is fetched anew on each call, so edits to the server's manifest show up. Single
    /// throws when the key is missing or appears twice.
    /// </summary>
    private async Task<LauncherApplication> CatalogAppAsync(string appKey)
    {
        var catalog = await new CatalogService(Storage).GetCatalogAsync("stable");
        return catalog.Apps.Single(x => x.AppKey == appKey);
    }

    /// <summary>
    /// Unwrap turns the nested task from ContinueWith into one task. x.Result rethrows a catalog
    /// failure wrapped in an AggregateException.
    /// </summary>
    private Task<InstalledAppRecord> InstallFreeAppAsync(InstallMode mode = InstallMode.Install)
        => CatalogAppAsync("free-app").ContinueWith(x => _installer.InstallOrUpdateAsync(x.Result, mode)).Unwrap();

    [Fact]
    public async Task Install_FreeAppFromCatalog_PutsFilesUnderAppsDirectoryAndRecordInState()
    {
        var record = await InstallFreeAppAsync();

        Assert.Equal(Path.Combine(Storage.AppsDirectory, "free-app"), record.InstallPath);
        Assert.True(File.Exists(Path.Combine(record.InstallPath, "free-app.sh")));
        var stored = (await Storage.LoadStateAsync()).Find("free-app");
        Assert.Equal("1.0.0", stored!.Version);
        Assert.Equal((await CatalogAppAsync("free-app")).Release!.MainExecutableSha256, stored.MainExecutableSha256);
        // After a successful install nothing is left in the temp folder.
        Assert.Empty(Directory.GetFileSystemEntries(Storage.TempDirectory));
    }

    [Fact]
    public async Task Update_ToNewerRelease_KeepsPreservedFile()
    {
        var first = await InstallFreeAppAsync();
        Directory.CreateDirectory(Path.Combine(first.InstallPath, "data"));
        File.WriteAllText(Path.Combine(first.InstallPath, "data", "notes.txt"), "moje poznámky");

        // Raising the id and version and appending to the script changes the package. The server
        // shown zips and hashes the files on each request, so the catalog's size and hash follow
        // the change.
        var manifestPath = Path.Combine(Server.DataDirectory, "apps", "free-app", "app.json");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!;
        manifest["release"]!["id"] = 102;
        manifest["release"]!["version"] = "1.1.0";
        File.WriteAllText(manifestPath, manifest.ToJsonString());
        File.AppendAllText(Path.Combine(Server.DataDirectory, "apps", "free-app", "files", "free-app.sh"), "# 1.1.0\n");

        var updated = await InstallFreeAppAsync(InstallMode.Update);

        Assert.Equal("1.1.0", updated.Version);
        Assert.Equal(102, (await Storage.LoadStateAsync()).Find("free-app")!.ReleaseId);
        // A file that isn't in the package must survive the update.
        Assert.Equal("moje poznámky", File.ReadAllText(Path.Combine(updated.InstallPath, "data", "notes.txt")));
        Assert.EndsWith("# 1.1.0\n", File.ReadAllText(Path.Combine(updated.InstallPath, "free-app.sh")));
        // The update replaces the app in place rather than adding a second folder.
        Assert.Single(Directory.GetDirectories(Storage.AppsDirectory));
    }

    [Fact]
    public async Task Repair_RestoresADamagedExecutable()
    {
        var record = await InstallFreeAppAsync();
        var executable = Path.Combine(record.InstallPath, "free-app.sh");
        File.WriteAllText(executable, "poškozeno");

        await InstallFreeAppAsync(InstallMode.Repair);

        Assert.StartsWith("#!/bin/sh", File.ReadAllText(executable));
    }

    [Fact]
    public async Task Launch_RunsTheInstalledApp()
    {
        var record = await InstallFreeAppAsync();

        _installer.Launch(record);

        var marker = Path.Combine(record.InstallPath, "launched.txt");
        // Polls every 100 ms, up to 100 times, for about 10 seconds in all, waiting for the marker
        // the launched script writes.
        for (var i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.StartsWith("started", File.ReadAllText(marker));
    }

    [Fact]
    public async Task Uninstall_RemovesFilesAndRecord()
    {
        var record = await InstallFreeAppAsync();

        await _installer.UninstallAsync(record);

        Assert.False(Directory.Exists(record.InstallPath));
        Assert.Null((await Storage.LoadStateAsync()).Find("free-app"));
    }

    [Fact]
    public async Task Shortcut_IsWrittenOnTheDesktopPointingAtTheExecutable()
    {
        var record = await InstallFreeAppAsync();

        var path = new DesktopShortcutService().CreateShortcut(record);

        // The shortcut file is named after the app's display name with a .url extension.
        Assert.Equal(Path.Combine(Root, "Desktop", "Poznámky.url"), path);
        var text = File.ReadAllText(path);
        Assert.StartsWith("[InternetShortcut]", text);
        // The shortcut's URL is the file URI of the installed executable.
        Assert.Contains("URL=" + new Uri(Path.Combine(record.InstallPath, "free-app.sh")).AbsoluteUri, text);
    }

    [Fact]
    public async Task CatalogSearchAndCategoryFilter()
    {
        var catalog = await new CatalogService(Storage).GetCatalogAsync("stable");
        var items = catalog.Apps.Select(x => new AppItemViewModel(x, null, null)).ToList();

        string[] Visible(string search, string category)
            => items.Where(x => x.Matches(search, category)).Select(x => x.Catalog.AppKey).ToArray();

        // Results keep catalog order. "POZN" matches a name regardless of case, and "kancel"
        // matches a category.
        Assert.Equal(["free-app", "licensed-app"], Visible("", "Všechny kategorie"));
        Assert.Equal(["free-app"], Visible("POZN", "Všechny kategorie"));
        Assert.Equal(["licensed-app"], Visible("kancel", "Všechny kategorie"));
        Assert.Equal(["licensed-app"], Visible("", "kancelář"));
        // Search and category must both match, so a name hit in another category gives nothing.
        Assert.Empty(Visible("pozn", "Kancelář"));
    }

    [Fact]
    public async Task CachedCatalogThatFailsValidation_IsRefused()
    {
        var service = new CatalogService(Storage);
        var catalog = await service.GetCatalogAsync("stable");
        await Storage.SaveCatalogCacheAsync("stable", RuntimeArchitecture.Current, catalog);
        // An untouched cached catalog must pass validation, so the later refusals come only from
        // each edit.
        await service.ValidateCatalogAsync((await Storage.LoadCatalogCacheAsync("stable", RuntimeArchitecture.Current))!);

        catalog.Apps[0].Release!.Sha256 = "abc";
        await Storage.SaveCatalogCacheAsync("stable", RuntimeArchitecture.Current, catalog);
        var cached = (await Storage.LoadCatalogCacheAsync("stable", RuntimeArchitecture.Current))!;
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ValidateCatalogAsync(cached));

        cached.Apps[0].Release!.Sha256 = new string('a', 64);
        // Each step repairs the previous fault before adding one more, so each refusal has exactly
        // one cause: a short hash, then a relative URL, then a blank key.
        cached.Apps[0].Release!.DownloadUrl = "/download/free-app";
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ValidateCatalogAsync(cached));

        cached.Apps[0].Release!.DownloadUrl = "http://127.0.0.1/download/free-app";
        cached.Apps[1].AppKey = " ";
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ValidateCatalogAsync(cached));
    }

    [Fact]
    public async Task PackageShaMismatch_StopsBeforeTheLiveFolder()
    {
        var installed = await InstallFreeAppAsync();
        var app = await CatalogAppAsync("free-app");
        // A hash that doesn't match the package must stop the repair with the checksum message.
        app.Release!.Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _installer.InstallOrUpdateAsync(app, InstallMode.Repair));

        Assert.Equal("Kontrolní součet staženého ZIPu nesedí.", error.Message);
        AssertUntouched(installed);
    }

    [Fact]
    public async Task ZipEntryEscapingTheFolder_StopsBeforeTheLiveFolder()
    {
        var installed = await InstallFreeAppAsync();
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("free-app.sh").Open())) writer.Write("#!/bin/sh\n");
            // The "../../" entry points outside the extraction folder. The test expects refusal,
            // and no escaped.txt anywhere under the data directory.
            using (var writer = new StreamWriter(archive.CreateEntry("../../escaped.txt").Open())) writer.Write("mimo");
        }
        var package = buffer.ToArray();
        // The package comes from a separate listener because the server only zips real folders.
        // Its size and hash are set to match, so only the path check can fail.
        using var listener = ServePackage(package, out var url);
        var app = await CatalogAppAsync("free-app");
        app.Release!.DownloadUrl = url;
        app.Release.PackageSize = package.Length;
        app.Release.Sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _installer.InstallOrUpdateAsync(app, InstallMode.Repair));

        Assert.StartsWith("ZIP obsahuje nebezpečnou cestu", error.Message);
        Assert.Empty(Directory.GetFiles(Storage.DataDirectory, "escaped.txt", SearchOption.AllDirectories));
        AssertUntouched(installed);
    }

    [Fact]
    public async Task ReleaseForNewerLauncherOrOtherArchitecture_StopsBeforeDownload()
    {
        var installed = await InstallFreeAppAsync();
        var app = await CatalogAppAsync("free-app");

        // The version is raised far above the running launcher, so the install must refuse before
        // downloading.
        app.Release!.MinimumLauncherVersion = "99.0.0";
        var newer = await Assert.ThrowsAsync<InvalidOperationException>(() => _installer.InstallOrUpdateAsync(app, InstallMode.Update));
        Assert.Contains("vyžaduje launcher 99.0.0", newer.Message);

        app.Release.MinimumLauncherVersion = LauncherConstants.Version;
        // The other of x64 and arm64 is chosen, whichever the test machine isn't.
        app.Release.Architecture = RuntimeArchitecture.Current == "x64" ? "arm64" : "x64";
        var other = await Assert.ThrowsAsync<InvalidDataException>(() => _installer.InstallOrUpdateAsync(app, InstallMode.Update));
        Assert.Contains("jinou architekturu", other.Message);

        Assert.Empty(Directory.GetFileSystemEntries(Storage.TempDirectory));
        AssertUntouched(installed);
    }

    private void AssertUntouched(InstalledAppRecord installed)
    {
        // Only the original script may be in the folder, so nothing from the failed attempt was
        // added.
        Assert.Equal(["free-app.sh"], Directory.GetFileSystemEntries(installed.InstallPath).Select(Path.GetFileName));
        Assert.StartsWith("#!/bin/sh\n# Sample app", File.ReadAllText(Path.Combine(installed.InstallPath, "free-app.sh")));
        Assert.Single(Directory.GetDirectories(Storage.AppsDirectory));
        // .Result blocks because this helper is synchronous.
        Assert.Equal(installed.ReleaseId, Storage.LoadStateAsync().Result.Find("free-app")!.ReleaseId);
    }

    /// <summary>
    /// Serves one package on a free 127.0.0.1 port, for packages the stand-in would never build.
    /// </summary>
    private static HttpListener ServePackage(byte[] package, out string url)
    {
        // Port 0 lets the system pick a free port, which is read back and then released for
        // HttpListener to bind.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/package.zip";
        port.Stop();
        var listener = new HttpListener();
        // The prefix is the URL cut after its last '/', as HttpListener prefixes must end with a
        // slash.
        listener.Prefixes.Add(url[..(url.LastIndexOf('/') + 1)]);
        listener.Start();
        // Only the first request gets an answer, which is enough for one download.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = package.Length;
            await context.Response.OutputStream.WriteAsync(package);
            context.Response.Close();
        });
        // The caller disposes the listener through its using statement.
        return listener;
    }
}
