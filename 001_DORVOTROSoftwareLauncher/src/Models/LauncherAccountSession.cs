/*
 * AccountInfo maps the account part of a server reply by JSON name. The session class has no such
 * names, so it is stored and read under its C# property names.
 */
using System.Text.Json.Serialization;

namespace DORVOTRO.Software.Launcher.Models;

public sealed class AccountInfo
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// The signed-in account as the launcher stores it between starts.
/// </summary>
public sealed class LauncherAccountSession
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<AccountEntitlement> Entitlements { get; set; } = [];
}
