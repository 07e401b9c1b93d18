/*
 * JSON shapes for an account lookup response, bound by their snake_case property names: an ok
 * flag, an error text, the account, an expiry and a list of per-app entitlements that each carry a
 * license key and order number. Both date fields are read through
 * FlexibleNullableDateTimeOffsetConverter.
 */
using System.Text.Json.Serialization;

namespace DORVOTRO.Software.Launcher.Models;

public sealed class AccountMeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; } = null!;

    [JsonPropertyName("account")]
    public AccountInfo Account { get; set; } = new();

    [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
    public DateTimeOffset? ExpiresAt { get; set; }

    [JsonPropertyName("entitlements")]
    public List<AccountEntitlement> Entitlements { get; set; } = [];
}

public sealed class AccountEntitlement
{
    [JsonPropertyName("app_key")]
    public string AppKey { get; set; } = "";

    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = "";

    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("order_number")]
    public string OrderNumber { get; set; } = "";

    [JsonPropertyName("valid_until"), JsonConverter(typeof(FlexibleNullableDateTimeOffsetConverter))]
    public DateTimeOffset? ValidUntil { get; set; }
}
