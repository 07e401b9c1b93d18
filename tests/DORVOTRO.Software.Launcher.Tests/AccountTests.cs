/*
 * Tests the account service's sign-in, refresh and logout, storing the session, and reading and
 * writing its dates. One test logs in, saves the session, reads it back through a new
 * LauncherStorage, refreshes it, and then clears it. Another logs out and expects both the refresh
 * and a login with an empty password to fail with set messages. The date test runs each accepted
 * JSON shape of expires_at through the deserializer.
 */
using System.Text.Json;
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

public sealed class AccountTests : ServerTestEnvironment
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own machine id and uses it
    /// for every call it makes.
    /// </summary>
    private readonly string _machineId = MachineFingerprint.CreateMachineId();

    [Fact]
    public async Task Login_GivesSessionThatStorageKeeps_AndRefreshWorks()
    {
        var service = new AccountService();

        var session = await service.LoginAsync("jana@example.cz", "heslo", _machineId);
        await Storage.SaveAccountAsync(session);
        // Reading through a new LauncherStorage shows that the account comes back from what was
        // saved, not from the instance that saved it.
        var stored = (await new LauncherStorage().LoadAccountAsync())!;

        Assert.Equal("jana@example.cz", stored.Email);
        // The display name is expected to be the part of the e-mail before '@'.
        Assert.Equal("jana", stored.DisplayName);
        Assert.Equal(session.AccessToken, stored.AccessToken);
        Assert.True(stored.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Empty(stored.Entitlements);
        var refreshed = await service.GetSessionAsync(stored, _machineId);
        Assert.Equal("jana@example.cz", refreshed.Email);

        await Storage.ClearAccountAsync();
        Assert.Null(await Storage.LoadAccountAsync());
    }

    [Fact]
    public async Task AfterLogout_RefreshFailsWithSessionExpired()
    {
        var service = new AccountService();
        var session = await service.LoginAsync("jana@example.cz", "heslo", _machineId);

        // After logout the token no longer opens a session, so the refresh must fail with the
        // session-expired text.
        await service.LogoutAsync(session, _machineId);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetSessionAsync(session, _machineId));
        Assert.Contains("Přihlášení vypršelo", error.Message);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoginAsync("jana@example.cz", "", _machineId));
        Assert.Equal("Nesprávný e-mail nebo heslo.", refused.Message);
    }

    [Fact]
    public void DateConverter_ReadsEachShape_AndEmptyAsNull()
    {
        // An empty value leaves expires_at out of the JSON entirely, so the missing property is
        // tested apart from "" and null.
        DateTimeOffset? Read(string value)
            => JsonSerializer.Deserialize<AccountMeResponse>($$"""{"ok":true{{(value.Length == 0 ? "" : ",\"expires_at\":" + value)}}}""")!.ExpiresAt;

        var expected = new DateTimeOffset(2026, 12, 13, 9, 30, 0, TimeSpan.Zero);
        // Each shape names the same instant: an offset of +01:00 at 10:30 equals 09:30 UTC.
        Assert.Equal(expected, Read("\"2026-12-13T10:30:00+01:00\""));
        // Text with no offset is expected to be read as UTC.
        Assert.Equal(expected, Read("\"2026-12-13 09:30:00\""));
        // A bare JSON number is read as Unix seconds.
        Assert.Equal(expected, Read(expected.ToUnixTimeSeconds().ToString()));
        Assert.Null(Read("\"\""));
        Assert.Null(Read("null"));
        Assert.Null(Read(""));
        // Writing uses the round-trip form with seven fractional digits.
        Assert.Contains("\"valid_until\":\"2026-12-13T09:30:00.0000000",
            JsonSerializer.Serialize(new AccountEntitlement { ValidUntil = expected }));
    }
}
