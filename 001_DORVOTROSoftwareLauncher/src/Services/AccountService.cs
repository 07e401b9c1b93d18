/*
 * Turns a login or a stored token into a LauncherAccountSession. LoginAsync posts the credentials
 * and takes only the token and expiry from the reply. Both LoginAsync and GetSessionAsync then
 * load the account and its entitlements from account/me with that token. Failed calls surface as
 * exceptions whose Czech text comes from the error mappers here. After login, a 401 or an
 * expired-token code becomes the session-expired text.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORVOTRO.Software.Launcher.Models;

namespace DORVOTRO.Software.Launcher.Services;

/// <summary>
/// Signs in to the DORVOTRO account and reads its purchases (entitlements) with a bearer token.
/// </summary>
public sealed class AccountService
{
    /// <summary>
    /// MainWindow drops the stored session when a message contains "Přihlášení vypršelo".
    /// </summary>
    private const string SessionExpiredText = "Přihlášení vypršelo. Přihlas se znovu v Nastavení.";

    public async Task<LauncherAccountSession> LoginAsync(string email, string password, string machineId)
    {
        var login = await LauncherApi.PostAsync<LoginResponse>("account/login",
            new { email, password, machine_id = machineId },
            (error, status) => error switch
            {
                "invalid_credentials" => "Nesprávný e-mail nebo heslo.",
                "account_locked" => "Účet je dočasně zablokovaný. Zkus to později.",
                _ => $"Server odmítl přihlášení ({(int)status}): {error ?? "neznámá chyba"}."
            });
        // Login itself yields only the token, and the account details come from the same path that
        // GetSessionAsync uses.
        return await LoadSessionAsync(login.AccessToken, login.ExpiresAt, machineId);
    }

    /// <summary>
    /// Renews the account and its entitlements with the stored token.
    /// </summary>
    public Task<LauncherAccountSession> GetSessionAsync(LauncherAccountSession session, string machineId)
        => LoadSessionAsync(session.AccessToken, session.ExpiresAt, machineId);

    public async Task LogoutAsync(LauncherAccountSession session, string machineId)
    {
        // The reply is read as a raw JsonElement and dropped, because only success or failure
        // matters here.
        await LauncherApi.PostAsync<JsonElement>("account/logout", new { machine_id = machineId }, AccountErrorText, session.AccessToken);
    }

    private static async Task<LauncherAccountSession> LoadSessionAsync(string token, DateTimeOffset? expiresAt, string machineId)
    {
        // An empty token is treated as an expired session without calling the server.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException(SessionExpiredText);
        var me = await LauncherApi.GetAsync<AccountMeResponse>(
            "account/me?" + LauncherApi.Query(("machine_id", machineId)), AccountErrorText, token);
        // The expiry is taken from account/me first, then from the caller's value, and otherwise
        // from the current time.
        return new LauncherAccountSession
        {
            AccessToken = token,
            ExpiresAt = me.ExpiresAt ?? expiresAt ?? DateTimeOffset.UtcNow,
            Email = me.Account.Email,
            DisplayName = me.Account.DisplayName,
            Entitlements = me.Entitlements
        };
    }

    /// <summary>
    /// A 401, or the codes unauthorized or token_expired, give the session-expired text. Any other
    /// failure reports the status number and code, for example 403 with code "x" gives "(403): x".
    /// </summary>
    private static string AccountErrorText(string? error, HttpStatusCode status)
        => status == HttpStatusCode.Unauthorized || error is "unauthorized" or "token_expired"
            ? SessionExpiredText
            : $"Server odmítl požadavek účtu ({(int)status}): {error ?? "neznámá chyba"}.";

    private sealed class LoginResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
