using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RALBENOR.Data.Models;

/// <summary>
/// Represents an individual note entry with a title and optional collapsible details content.
/// </summary>
public sealed record NoteEntry(string Title, IReadOnlyList<string>? Details = null)
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = Title;

    [JsonPropertyName("details")]
    public IReadOnlyList<string>? Details { get; init; } = Details;

    [JsonIgnore]
    public bool HasDetails => Details is { Count: > 0 };

    [JsonIgnore]
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    [JsonIgnore]
    public string TitleDisplay => HasTitle
                                      ? $"• {Title}"
                                      : Title;
}

/// <summary>
/// Converts JSON legacy formats to List<NoteEntry>:
/// - Plain string: ["Note 1", "Note 2"]
/// - JsonFormatter encoded: ["@{title=Note 1; details=[\"A\", \"B\"]}", "@{title=Note 2}"]
/// - NoteEntry object: [{"title": "Note 1", "details": ["A", "B"]}]
/// Mixed formats within a single array are supported.
/// </summary>
public sealed class NoteEntryListConverter : JsonConverter<IReadOnlyList<NoteEntry>>
{
    /// <summary>
    /// The lazy title group stops at the first "; details=" section, and Singleline lets titles
    /// span line breaks; anything after the title is discarded.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex s_jsonFormatterPattern = new(
        @"^@\{title=(.*?)(?:;\s*details=.*)?\}$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

    public override IReadOnlyList<NoteEntry>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only an array is accepted; a lone object or string fails here instead of being wrapped.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("Expected start of array");
        }

        var list = new List<NoteEntry>();

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                // The loop ends only on EndArray; running out of tokens first falls through to the
                // exception at the end.
                return list.AsReadOnly();
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                string text = reader.GetString() ?? string.Empty;

                // Check for JsonFormatter encoding: @{title=..., details=...}
                Match match = s_jsonFormatterPattern.Match(text);
                if (match.Success)
                {
                    string title = match.Groups[1].Value.Trim();
                    // Entries in this format always come back without details, even when the
                    // source held some.
                    IReadOnlyList<string>? details = null; // Details are encoded as JSON string in the pattern, not readily decodable here

                    list.Add(new NoteEntry(title, details));
                }
                else
                {
                    // Plain string format: "Note 1"
                    list.Add(new NoteEntry(string.Empty, [text]));
                }
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                // NoteEntry object format: {"title": "...", "details": ["...", "..."]}
                NoteEntry? entry = JsonSerializer.Deserialize<NoteEntry>(ref reader, options);
                // A JSON null element is a Null token and throws below, so this check only drops
                // objects the serializer returns as null.
                if (entry is not null)
                {
                    list.Add(entry);
                }
            }
            else
            {
                throw new JsonException($"Unexpected token {reader.TokenType} in NoteEntry array");
            }
        }

        throw new JsonException("Unexpected end of JSON");
    }

    /// <summary>
    /// The list is written as ordinary NoteEntry objects, so saved data always comes back in the
    /// object format.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IReadOnlyList<NoteEntry> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}
