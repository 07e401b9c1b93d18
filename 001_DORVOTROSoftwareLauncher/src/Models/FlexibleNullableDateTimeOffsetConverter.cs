/*
 * Converts nullable timestamps in server JSON. Read chooses a parser by the JSON token type, and
 * Write always emits round-trip text. A value read from any accepted shape is therefore saved back
 * in one form.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVOTRO.Software.Launcher.Models;

/// <summary>
/// Reads the date shapes the server sends: ISO 8601 text, "yyyy-MM-dd HH:mm:ss" text taken as
/// UTC, or Unix seconds as a number. Null and empty text read as null. Writes ISO 8601.
/// </summary>
public sealed class FlexibleNullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                // GetInt64 throws for a fractional or out-of-range number, and FromUnixTimeSeconds
                // throws for seconds outside DateTimeOffset's range.
                return DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64());
            case JsonTokenType.String:
                var text = reader.GetString();
                if (string.IsNullOrWhiteSpace(text)) return null;
                // NumberStyles.None accepts bare digits only, so "1700000000" reads as Unix
                // seconds. A sign, spaces or a date's dashes fall through to date parsing.
                if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
                    return DateTimeOffset.FromUnixTimeSeconds(seconds);
                // Text without an offset is taken as UTC, and text with an offset is converted to
                // UTC.
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
                    return value;
                throw new JsonException("Neznámý formát data: " + text);
            default:
                throw new JsonException("Neočekávaný typ hodnoty data: " + reader.TokenType);
        }
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        // "O" keeps the offset and fractional seconds, a form that Read's date parsing accepts
        // again.
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value.Value.ToString("O", CultureInfo.InvariantCulture));
    }
}
