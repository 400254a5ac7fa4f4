/*
 * Reads JSON booleans leniently (true/false tokens, null as false, any nonzero integer as true,
 * and a string of "true" in any case or "1" as true) and always writes a plain JSON boolean.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class BooleanJsonConverter : JsonConverter<bool> {
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        if (reader.TokenType == JsonTokenType.True) return true;
        if (reader.TokenType == JsonTokenType.False) return false;
        if (reader.TokenType == JsonTokenType.Null) return false;

        // Handle number (0/1)
        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt64 throws for a fractional or out-of-range number such as 1.5, so only whole
            // numbers reach the comparison.
            return reader.GetInt64() != 0;
        }

        // Handle string ("true"/"false" or "1"/"0")
        if (reader.TokenType == JsonTokenType.String)
        {
            string text = reader.GetString();
            // Any other string, such as "yes" or "0", reads as false instead of failing.
            return text != null && (text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text == "1");
        }

        throw new JsonException($"Cannot convert {reader.TokenType} to Boolean");
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) {
        writer.WriteBooleanValue(value);
    }
}
