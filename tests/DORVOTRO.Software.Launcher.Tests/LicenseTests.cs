/*
 * Drives LicenseService against the test server and the storage of a fresh home. It covers pinning
 * of the stored trust record, activation and trial requests the server refuses, an install blocked
 * for want of a lease, and stored leases refused for a foreign signature or an elapsed offline
 * window. StoredLicense builds a record that matches the one machine id and executable hash used
 * throughout, so each refusal comes from the field a test changes. After a validation, storage
 * holds a trust record with the pinned key, which tests read back and alter.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using DORVOTRO.Software.Launcher.Models;
using DORVOTRO.Software.Launcher.Services;
using DORVOTRO.Software.Launcher.ViewModels;
using Xunit;

namespace DORVOTRO.Software.Launcher.Tests;

/// <summary>
/// The licence jobs through LicenseService. The stand-in licence server refuses every call, so
/// no lease here is ever signed by the pinned key and every check must refuse.
/// </summary>
public sealed class LicenseTests : ServerTestEnvironment
{
    /// <summary>
    /// A 64-character string, the length of a hex SHA-256, put into the stored record and also
    /// passed as the hash to check, so the two always agree.
    /// </summary>
    private static readonly string ExecutableSha256 = new('e', 64);
    private readonly string _machineId = MachineFingerprint.CreateMachineId();
    private readonly LicenseService _service;

    public LicenseTests()
    {
        // The service gets the same machine id every stored record here carries, so no refusal
        // comes from a machine mismatch.
        _service = new LicenseService(Storage, _machineId);
    }

    /// <summary>
    /// A record correct on every field but the lease: pinned fingerprint, matching machine and
    /// hash, and an offline window three days ahead.
    /// </summary>
    private LicenseRecord StoredLicense(string lease) => new()
    {
        AppKey = "licensed-app",
        LicenseKey = "DORVOTRO-TEST-TEST-TEST",
        ActivationToken = "token",
        LeaseToken = lease,
        MachineId = _machineId,
        MainExecutableSha256 = ExecutableSha256,
        PublicKeyFingerprint = LicenseTrustConfiguration.PinnedPublicKeyFingerprint,
        OfflineUntil = DateTimeOffset.UtcNow.AddDays(3),
        LastSuccessfulCheckAt = DateTimeOffset.UtcNow
    };

    [Fact]
    public async Task Pinning_AcceptsShippedKey_AndRefusesStoredRecordWithOtherFingerprint()
    {
        var license = StoredLicense("e30.AAAA");
        // The lease carries no signature from the pinned key, so the signature check refuses it.
        var unsigned = await Assert.ThrowsAsync<InvalidDataException>(() => _service.ValidateStoredLeaseAsync(license, ExecutableSha256));
        Assert.StartsWith("Podpis licence", unsigned.Message);
        // The validation has left a trust record in storage holding the shipped key and its
        // fingerprint.
        var trust = await Storage.LoadLicenseTrustAsync();
        Assert.Equal(LicenseTrustConfiguration.PinnedPublicKeyFingerprint, trust!.Fingerprint);
        Assert.Equal(LicenseTrustConfiguration.PinnedPublicKeyPemBase64, trust.PublicKeyPem);

        // Changing only the fingerprint makes the stored trust disagree with the pinned one, which
        // gives a different message than the signature failure.
        trust.Fingerprint = new string('a', 64);
        await Storage.SaveLicenseTrustAsync(trust);
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => _service.ValidateStoredLeaseAsync(license, ExecutableSha256));
        Assert.StartsWith("Uložený licenční klíč neodpovídá", refused.Message);
        // This is InvalidDataException, not the InvalidOperationException a server refusal gives
        // in the next test, so the trust mismatch stops activation first.
        await Assert.ThrowsAsync<InvalidDataException>(() => _service.ActivatePaidAsync("licensed-app", "DORVOTRO-TEST-TEST-TEST"));
    }

    [Fact]
    public async Task ActivationAndTrial_RefusedByServer_FailWithCzechMessagesAndStoreNothing()
    {
        var activation = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ActivatePaidAsync("licensed-app", "DORVOTRO-TEST-TEST-TEST"));
        Assert.Equal("Licenční klíč není platný.", activation.Message);
        var trial = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.StartTrialAsync("licensed-app"));
        Assert.Equal("Trial pro toto zařízení není dostupný.", trial.Message);

        // Neither failure leaves a licence record behind.
        Assert.Empty((await Storage.LoadStateAsync()).Licenses);
    }

    [Fact]
    public async Task InstallingLicensedAppWithoutLease_IsStopped()
    {
        var catalog = await new CatalogService(Storage).GetCatalogAsync("stable");
        var app = catalog.Apps.Single(x => x.AppKey == "licensed-app");
        var installer = new InstallationService(Storage);
        // Even with no installed record and no licence, the view model reports this app as needing
        // one.
        Assert.True(new AppItemViewModel(app, null, null).RequiresLicense);

        var noLease = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            installer.InstallOrUpdateAsync(app, InstallMode.Install, new LicenseRecord { AppKey = app.AppKey, MachineId = _machineId }));
        Assert.Equal("Licence nemá platný podepsaný lease pro stažení.", noLease.Message);
        // With no licence passed at all, the installer refuses with a different message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallOrUpdateAsync(app, InstallMode.Install));
        Assert.Equal("Licence už není platná.", refused.Message);

        // Neither attempt creates the apps folder or records an installed app.
        Assert.False(Directory.Exists(Storage.AppsDirectory));
        Assert.Empty((await Storage.LoadStateAsync()).Applications);
    }

    [Fact]
    public async Task StoredLease_NotSignedByPinnedKey_OrPastItsOfflineWindow_IsRefused()
    {
        // A payload matching StoredLicense on every field, as base64url JSON, signed with a fresh
        // 2048-bit key, so only the signer differs from a lease the server would issue.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            $$"""{"app_key":"licensed-app","machine_id":"{{_machineId}}","license_kind":"paid","main_executable_sha256":"{{ExecutableSha256}}","key_fingerprint":"{{LicenseTrustConfiguration.PinnedPublicKeyFingerprint}}","offline_until":"{{DateTimeOffset.UtcNow.AddDays(3):O}}"}"""));
        using var otherKey = RSA.Create(2048);
        // The signature covers the ASCII bytes of the encoded payload, not the raw JSON; the lease
        // is payload, a dot and signature.
        var signature = Base64Url.EncodeToString(otherKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var license = StoredLicense(payload + "." + signature);

        var forged = await Assert.ThrowsAsync<InvalidDataException>(() => _service.ValidateStoredLeaseAsync(license, ExecutableSha256));
        Assert.StartsWith("Podpis licence", forged.Message);

        license.OfflineUntil = DateTimeOffset.UtcNow.AddMinutes(-1);
        // With the window one minute past, the same forged lease now gives the expiry error rather
        // than the signature one, so expiry is checked before the signature.
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ValidateStoredLeaseAsync(license, ExecutableSha256));
        Assert.StartsWith("Offline platnost licence vypršela", expired.Message);

        // Turning the clock back: the last trusted server time is past the offline window.
        license.OfflineUntil = DateTimeOffset.UtcNow.AddDays(3);
        var trust = (await Storage.LoadLicenseTrustAsync())!;
        // The window is three days ahead again, but the stored server time is five days ahead,
        // past it, so expiry must also be judged against the last trusted server time, not only
        // the local clock.
        trust.LastTrustedServerTimeUtc = DateTimeOffset.UtcNow.AddDays(5);
        await Storage.SaveLicenseTrustAsync(trust);
        var rolledBack = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ValidateStoredLeaseAsync(license, ExecutableSha256));
        Assert.StartsWith("Offline platnost licence vypršela", rolledBack.Message);
    }
}
