using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations;

/// <summary>
/// A reviewer/summary detail sentence that can carry a translation resource key plus
/// positional arguments. Nested <see cref="Args" /> let a sentence reference another
/// key, allowing the app to build locale-safe changelog rows without concatenating
/// English fragments.
/// </summary>
public sealed record ReviewText(
    string Text,
    string? ResourceKey = null,
    IReadOnlyList<ReviewText>? Args = null
)
{
    /// <summary>English fallback text shown on plain platforms and in tests.</summary>
    public string Text { get; init; } = Text;

    /// <summary>Optional Avalonia resource key resolved by the UI adapter over <see cref="Text" />.</summary>
    public string? ResourceKey { get; init; } = ResourceKey;

    /// <summary>Optional positional arguments for <see cref="ResourceKey" /> format strings.</summary>
    public IReadOnlyList<ReviewText>? Args { get; init; } = Args;

    /// <summary>Creates a literal, already user-facing detail fragment.</summary>
    public static ReviewText Literal(string text) => new(text);

    /// <summary>
    /// Resolves this detail through the supplied resource lookup and recursively resolves
    /// positional arguments. The lookup decouples domain creators from Avalonia resources.
    /// </summary>
    public string Resolve(Func<string, string?> lookup)
    {
        // With no key, or a key the lookup cannot find, the method falls back to the English Text,
        // so a missing resource shows English rather than failing.
        var template = ResourceKey is null ? null : lookup(ResourceKey);
        // The key's args are never consulted on this fallback path; Text already holds the English
        // sentence with its arguments filled in.
        if (template is null) return Text;
        var args = Args;
        // Each argument resolves through the same lookup, so a nested key is translated too. A
        // template with no args comes back verbatim, braces included.
        return args is { Count: > 0 }
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args.Select(a => a.Resolve(lookup)).Cast<object>().ToArray())
            : template;
    }

    /// <summary>Value equality over text, key and the positional arguments element by element.</summary>
    public bool Equals(ReviewText? other) =>
        other is not null
        && Text == other.Text
        && ResourceKey == other.ResourceKey
        && (Args ?? Array.Empty<ReviewText>()).SequenceEqual(other.Args ?? Array.Empty<ReviewText>());

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Text, ResourceKey);

    /// <inheritdoc />
    public override string ToString() => Text;
}
