/*
 * Checks LauncherStorage in a fresh home folder from TestEnvironment. Settings must come back from
 * disk through a second instance and fall back to defaults when nothing was saved. Installed-app
 * and licence records must be keyed by AppKey in any letter case. The catalog cache must be keyed
 * by both channel and architecture. Each test builds its own LauncherStorage, so whatever it reads
 * back was written by that same test under its temp root.
 */
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

public sealed class LauncherStorageTests : TestEnvironment
{
    [Fact]
    public async Task SettingsJob_SavedSettingsLoadBack_AndNoFileGivesDefaults()
    {
        var storage = new LauncherStorage();
        // This runs before any save, so the home folder has no settings file and the defaults must
        // appear; the empty MachineId shows that loading alone does not fill one in.
        var defaults = await storage.LoadSettingsAsync();
        Assert.Equal("stable", defaults.Channel);
        Assert.Equal("system", defaults.Theme);
        Assert.Equal("", defaults.MachineId);
        Assert.True(defaults.CheckLauncherUpdatesOnStart);
        Assert.False(defaults.CreateDesktopShortcutAfterInstall);

        await storage.SaveSettingsAsync(new LauncherSettings
        {
            Channel = "beta",
            Theme = "dark",
            MachineId = MachineFingerprint.CreateMachineId(),
            CheckLauncherUpdatesOnStart = false,
            CreateDesktopShortcutAfterInstall = true
        });

        // A new instance is used so the values must be read back from disk, not from anything the
        // first instance holds.
        var loaded = await new LauncherStorage().LoadSettingsAsync();
        Assert.Equal("beta", loaded.Channel);
        Assert.Equal("dark", loaded.Theme);
        // CreateMachineId is called again and compared, so the test relies on it giving the same
        // value each time on one machine.
        Assert.Equal(MachineFingerprint.CreateMachineId(), loaded.MachineId);
        Assert.False(loaded.CheckLauncherUpdatesOnStart);
        Assert.True(loaded.CreateDesktopShortcutAfterInstall);
    }

    [Fact]
    public async Task State_UpsertInOtherLetterCaseReplaces_AndRemoveTakesOut()
    {
        var storage = new LauncherStorage();
        await storage.UpsertInstalledAsync(new InstalledAppRecord { AppKey = "Free-App", Version = "1.0.0" });
        // Same key in other letter case: this must replace the 1.0.0 record, leaving a single
        // entry at 1.1.0.
        await storage.UpsertInstalledAsync(new InstalledAppRecord { AppKey = "free-app", Version = "1.1.0" });
        await storage.UpsertLicenseAsync(new LicenseRecord { AppKey = "PAID-APP", LicenseKind = "trial" });
        await storage.UpsertLicenseAsync(new LicenseRecord { AppKey = "paid-app", LicenseKind = "paid" });

        var state = await storage.LoadStateAsync();
        Assert.Equal("1.1.0", Assert.Single(state.Applications).Version);
        // IsTrial being false shows the later paid record replaced the trial one instead of both
        // being kept.
        Assert.False(Assert.Single(state.Licenses).IsTrial);

        // Removal also ignores letter case, so these keys must take out the records stored as
        // free-app and paid-app.
        await storage.RemoveInstalledAsync("FREE-APP");
        await storage.RemoveLicenseAsync("Paid-App");
        state = await storage.LoadStateAsync();
        Assert.Empty(state.Applications);
        Assert.Empty(state.Licenses);
    }

    [Fact]
    public async Task CatalogCache_StoredForOneChannel_IsNotReturnedForAnother()
    {
        var storage = new LauncherStorage();
        var catalog = new CatalogResponse { Ok = true, Apps = [new LauncherApplication { AppKey = "free-app" }] };
        await storage.SaveCatalogCacheAsync("stable", RuntimeArchitecture.Current, catalog);

        // Only the channel differs from the save, then only the architecture; a miss gives null,
        // not an exception.
        Assert.Null(await storage.LoadCatalogCacheAsync("beta", RuntimeArchitecture.Current));
        Assert.Null(await storage.LoadCatalogCacheAsync("stable", "other-architecture"));
        var cached = await storage.LoadCatalogCacheAsync("stable", RuntimeArchitecture.Current);
        Assert.Equal("free-app", Assert.Single(cached!.Apps).AppKey);
    }
}
