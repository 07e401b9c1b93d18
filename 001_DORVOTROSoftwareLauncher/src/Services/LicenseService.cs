/*
 * Ties each licence record to a lease signed by the server. Each online call (activate, trial,
 * refresh) loads the pinned trust record, posts to the server, verifies the returned lease and
 * copies its fields into the record through ApplyLeaseAsync. ValidateStoredLeaseAsync works
 * offline. It checks the record's own fields first and then verifies the stored lease again
 * against the same clock. The trust record also keeps the latest signed server time, which only
 * moves forward. Licence records are returned or changed in place but not saved here; only the
 * trust record is written.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

/// <summary>
/// Activates, renews, checks and deactivates licences and trials. Every lease the server returns
/// is verified with the pinned public key before any field of a licence record is set from it.
/// </summary>
public sealed class LicenseService
{
    private readonly LauncherStorage _storage;
    /// <summary>
    /// Every lease must carry exactly this id, compared ordinally, and ApplyLeaseAsync stamps it
    /// onto each record.
    /// </summary>
    private readonly string _machineId;

    public LicenseService(LauncherStorage storage, string machineId)
    {
        _storage = storage;
        _machineId = machineId;
    }

    public async Task<LicenseRecord> ActivatePaidAsync(string appKey, string licenseKey)
    {
        // Trust is loaded before the network call, so a trust file that fails its checks stops
        // activation before the licence key is sent.
        var trust = await LoadTrustAsync();
        var response = await LauncherApi.PostAsync<LicenseResponse>("license/activate",
            new { app_key = appKey, machine_id = _machineId, license_key = licenseKey }, LicenseErrorText);
        // A bad lease throws before the record is built, so no record holding the licence key
        // comes back from a failed activation.
        var payload = VerifyLease(trust, response.Lease, appKey);
        var record = new LicenseRecord
        {
            AppKey = appKey,
            LicenseKind = "paid",
            LicenseKey = licenseKey,
            ActivationToken = response.ActivationToken,
            ActivatedAt = DateTimeOffset.UtcNow
        };
        // Fills the lease fields into the new record and may advance the trusted server time.
        await ApplyLeaseAsync(trust, record, response, payload);
        return record;
    }

    public async Task<LicenseRecord> StartTrialAsync(string appKey)
    {
        var trust = await LoadTrustAsync();
        // Only the app and the machine are sent; refusals such as trial_already_used come back as
        // mapped error texts.
        var response = await LauncherApi.PostAsync<LicenseResponse>("license/trial",
            new { app_key = appKey, machine_id = _machineId }, LicenseErrorText);
        var payload = VerifyLease(trust, response.Lease, appKey);
        var record = new LicenseRecord
        {
            AppKey = appKey,
            LicenseKind = "trial",
            TrialToken = response.TrialToken,
            ActivatedAt = DateTimeOffset.UtcNow
        };
        await ApplyLeaseAsync(trust, record, response, payload);
        return record;
    }

    /// <summary>
    /// Renews the lease for the release about to run or install, and updates the record in place.
    /// </summary>
    public async Task RefreshAsync(LicenseRecord license, int releaseId)
    {
        var trust = await LoadTrustAsync();
        var response = await LauncherApi.PostAsync<LicenseResponse>("license/refresh",
            new { app_key = license.AppKey, machine_id = _machineId, token = BootstrapToken(license), release_id = releaseId },
            LicenseErrorText);
        var payload = VerifyLease(trust, response.Lease, license.AppKey);
        // The caller's record is changed in place and not saved here, so the caller has to persist
        // it or the new lease is lost on restart.
        await ApplyLeaseAsync(trust, license, response, payload);
    }

    public async Task DeactivateAsync(LicenseRecord license)
    {
        // No lease is verified here; the reply only has to carry a success status and parse.
        await LauncherApi.PostAsync<LicenseResponse>("license/deactivate",
            new { app_key = license.AppKey, machine_id = _machineId, token = BootstrapToken(license) }, LicenseErrorText);
    }

    /// <summary>
    /// The offline check before launch. Time is judged by a clock that never goes back before the
    /// last server time the launcher trusted, so turning the system clock back does not help.
    /// </summary>
    public async Task ValidateStoredLeaseAsync(LicenseRecord license, string mainExecutableSha256)
    {
        var trust = await LoadTrustAsync();
        // The record's own fields are checked first, each with its own message, before any
        // signature work.
        if (string.IsNullOrWhiteSpace(license.LeaseToken))
            throw new InvalidOperationException("Licence nemá uložený podepsaný lease. Připoj počítač k internetu a obnov licenci.");
        if (!license.MachineId.Equals(_machineId, StringComparison.Ordinal))
            throw new InvalidOperationException("Licence patří jinému zařízení.");
        if (!license.PublicKeyFingerprint.Equals(LicenseTrustConfiguration.PinnedPublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Licence byla ověřena jiným klíčem, než jaký launcher důvěřuje.");
        // The caller passes the hash of the installed main executable, which must equal the hash
        // the lease carried when it was applied, in any letter case.
        if (!license.MainExecutableSha256.Equals(mainExecutableSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Nainstalovaný program neodpovídá licencované verzi. Oprav instalaci.");

        var now = DateTimeOffset.UtcNow;
        // If the system clock is two days behind the latest signed issue time, now becomes that
        // issue time, so a clock turned back cannot pull now below a server-signed time.
        if (trust.LastTrustedServerTimeUtc > now) now = trust.LastTrustedServerTimeUtc.Value;
        var offlineUntil = license.OfflineUntil;
        // The deadline is the earlier of offline_until and the last successful check plus the
        // grace days. For example, a check on day 0 with 7 grace days and offline_until on day 10
        // gives day 7. If offline_until is null, the comparison is false, so the deadline stays
        // null and CheckTimes rejects it.
        if (license.LastSuccessfulCheckAt is { } lastCheck && lastCheck.AddDays(license.OfflineGraceDays) < offlineUntil)
            offlineUntil = lastCheck.AddDays(license.OfflineGraceDays);
        CheckTimes(license.IsTrial, offlineUntil, license.TrialEndsAt, license.ValidUntil, now);

        // The stored lease is verified again, so edited record fields cannot extend validity,
        // because the signed times face the same now.
        var payload = VerifyLease(trust, license.LeaseToken, license.AppKey);
        if (!payload.MainExecutableSha256.Equals(mainExecutableSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Nainstalovaný program neodpovídá licencované verzi. Oprav instalaci.");
        // Trial status here comes from the signed license_kind, not from the record's IsTrial.
        CheckTimes(payload.LicenseKind == "trial", payload.OfflineUntil, payload.TrialEndsAt, payload.ValidUntil, now);
    }

    private static void CheckTimes(bool trial, DateTimeOffset? offlineUntil, DateTimeOffset? trialEndsAt, DateTimeOffset? validUntil, DateTimeOffset now)
    {
        // A missing offline deadline fails, a missing trial end fails only for trials, and a
        // missing valid_until means no end date. The comparisons are strict, so a now equal to a
        // deadline still passes.
        if (offlineUntil is null || now > offlineUntil)
            throw new InvalidOperationException("Offline platnost licence vypršela. Připoj počítač k internetu a obnov licenci.");
        if (trial && (trialEndsAt is null || now > trialEndsAt))
            throw new InvalidOperationException("Trial verze už vypršela.");
        if (validUntil is not null && now > validUntil)
            throw new InvalidOperationException("Licence už není platná.");
    }

    private async Task ApplyLeaseAsync(LicenseTrustRecord trust, LicenseRecord record, LicenseResponse response, LeasePayload payload)
    {
        // The raw lease is kept so that ValidateStoredLeaseAsync can verify it again offline.
        record.LeaseToken = response.Lease;
        record.MachineId = _machineId;
        record.MainExecutableSha256 = payload.MainExecutableSha256;
        record.PublicKeyFingerprint = trust.Fingerprint;
        record.ValidUntil = payload.ValidUntil;
        record.TrialEndsAt = payload.TrialEndsAt;
        record.LeaseExpiresAt = payload.ExpiresAt;
        record.OfflineUntil = payload.OfflineUntil;
        record.RefreshAfter = payload.RefreshAfter;
        // This time comes from the local clock, not from the lease, and ValidateStoredLeaseAsync
        // adds the grace days to it.
        record.LastSuccessfulCheckAt = DateTimeOffset.UtcNow;
        // Tokens are replaced only by non-empty ones, so a refresh reply without tokens keeps the
        // stored tokens.
        if (!string.IsNullOrWhiteSpace(response.ActivationToken)) record.ActivationToken = response.ActivationToken;
        if (!string.IsNullOrWhiteSpace(response.TrialToken)) record.TrialToken = response.TrialToken;

        // Only a newer issue time is saved, so the trusted time never moves back. A lease without
        // issued_at compares false and changes nothing.
        if (payload.IssuedAt > (trust.LastTrustedServerTimeUtc ?? DateTimeOffset.MinValue))
        {
            trust.LastTrustedServerTimeUtc = payload.IssuedAt;
            await _storage.SaveLicenseTrustAsync(trust);
        }
    }

    /// <summary>
    /// Pins the shipped key on first use. A stored record whose key or fingerprint is not the
    /// pinned one is refused. The fingerprint is the hex SHA-256 of the PEM text itself.
    /// </summary>
    private async Task<LicenseTrustRecord> LoadTrustAsync()
    {
        var trust = await _storage.LoadLicenseTrustAsync();
        // Only a freshly created default is saved at the end, and only after it passes the checks
        // below.
        var pinNow = trust is null;
        trust ??= new LicenseTrustRecord
        {
            PublicKeyPem = LicenseTrustConfiguration.PinnedPublicKeyPemBase64,
            Fingerprint = LicenseTrustConfiguration.PinnedPublicKeyFingerprint,
            PinnedAt = DateTimeOffset.UtcNow
        };

        string fingerprint;
        try
        {
            // PublicKeyPem holds the Base64 of the PEM text, and the hash covers the decoded
            // bytes. Text that is not valid Base64 gives an empty fingerprint, which fails the
            // check below.
            fingerprint = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(trust.PublicKeyPem))).ToLowerInvariant();
        }
        catch (FormatException)
        {
            fingerprint = "";
        }
        // The recomputed fingerprint must equal the pinned value exactly, and the stored
        // fingerprint must match it in any case. A file with either the key or the fingerprint
        // changed is therefore refused.
        if (!fingerprint.Equals(LicenseTrustConfiguration.PinnedPublicKeyFingerprint, StringComparison.Ordinal)
            || !trust.Fingerprint.Equals(LicenseTrustConfiguration.PinnedPublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Uložený licenční klíč neodpovídá klíči, kterému launcher důvěřuje. Licence nelze ověřit.");

        if (pinNow) await _storage.SaveLicenseTrustAsync(trust);
        return trust;
    }

    /// <summary>
    /// A lease is the Base64Url payload JSON, a dot, and the Base64Url RSA-SHA256 (PKCS#1 v1.5)
    /// signature of the payload part. It must name this app, this machine and the pinned key.
    /// </summary>
    private LeasePayload VerifyLease(LicenseTrustRecord trust, string lease, string appKey)
    {
        // A null lease becomes empty text, which splits into one part and so fails the two-part
        // test.
        var parts = (lease ?? "").Split('.');
        LeasePayload? payload = null;
        try
        {
            // The key is read from the trust record, which LoadTrustAsync has already matched to
            // the pinned fingerprint.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Encoding.ASCII.GetString(Convert.FromBase64String(trust.PublicKeyPem)));
            // The signature covers the ASCII bytes of the encoded payload text, not the decoded
            // JSON.
            if (parts.Length == 2 && rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url.DecodeFromChars(parts[1]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                payload = JsonSerializer.Deserialize<LeasePayload>(Base64Url.DecodeFromChars(parts[0]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException) { }

        // Bad Base64, bad JSON, crypto errors and a wrong signature all leave payload null and end
        // in this same error.
        if (payload is null)
            throw new InvalidDataException("Podpis licence neodpovídá důvěryhodnému klíči launcheru.");
        // The app key may differ in case, the machine id must match exactly, and the key
        // fingerprint is compared to the trust record in any case.
        if (!payload.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase)
            || !payload.MachineId.Equals(_machineId, StringComparison.Ordinal)
            || !payload.KeyFingerprint.Equals(trust.Fingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Podepsaná licence je vydaná pro jinou aplikaci, zařízení nebo klíč.");
        return payload;
    }

    /// <summary>
    /// Trials use the trial token and paid licences use the activation token; refresh and
    /// deactivate send whichever applies.
    /// </summary>
    private static string BootstrapToken(LicenseRecord license) => license.IsTrial ? license.TrialToken : license.ActivationToken;

    private static string LicenseErrorText(string? error, HttpStatusCode status)
    {
        // Known server codes map to fixed texts. Any other code, or none, reports the status
        // number, for example 500 with no code gives "(500): neznámá chyba".
        return error switch
        {
            "license_invalid" or "license_not_found" => "Licenční klíč není platný.",
            "license_expired" => "Licence už není platná.",
            "activation_limit_reached" => "Licence je už aktivovaná na maximálním počtu zařízení.",
            "activation_not_found" => "Aktivace tohoto zařízení nebyla nalezena. Aktivuj licenci znovu.",
            "machine_mismatch" => "Licence patří jinému zařízení.",
            "trial_unavailable" or "trial_already_used" => "Trial pro toto zařízení není dostupný.",
            "trial_expired" => "Trial verze už vypršela.",
            _ => $"Licenční server odmítl požadavek ({(int)status}): {error ?? "neznámá chyba"}."
        };
    }

    private sealed class LicenseResponse
    {
        [JsonPropertyName("activation_token")]
        public string ActivationToken { get; set; } = "";

        [JsonPropertyName("trial_token")]
        public string TrialToken { get; set; } = "";

        [JsonPropertyName("lease")]
        public string Lease { get; set; } = "";
    }

    /// <summary>
    /// Mirrors the signed JSON. Missing text fields stay empty, so they fail the comparisons in
    /// VerifyLease rather than match.
    /// </summary>
    private sealed class LeasePayload
    {
        [JsonPropertyName("app_key")]
        public string AppKey { get; set; } = "";

        [JsonPropertyName("machine_id")]
        public string MachineId { get; set; } = "";

        /// <summary>
        /// "paid" or "trial".
        /// </summary>
        [JsonPropertyName("license_kind")]
        public string LicenseKind { get; set; } = "";

        [JsonPropertyName("main_executable_sha256")]
        public string MainExecutableSha256 { get; set; } = "";

        [JsonPropertyName("key_fingerprint")]
        public string KeyFingerprint { get; set; } = "";

        /// <summary>
        /// The server's time when it signed the lease.
        /// </summary>
        [JsonPropertyName("issued_at"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? IssuedAt { get; set; }

        [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? ExpiresAt { get; set; }

        [JsonPropertyName("offline_until"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? OfflineUntil { get; set; }

        [JsonPropertyName("refresh_after"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? RefreshAfter { get; set; }

        [JsonPropertyName("valid_until"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? ValidUntil { get; set; }

        [JsonPropertyName("trial_ends_at"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? TrialEndsAt { get; set; }
    }
}
