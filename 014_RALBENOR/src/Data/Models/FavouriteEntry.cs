using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models;

/// <summary>
/// User-marked fixture-mode. Either a snapshot of a database row
/// (when <see cref="Source"/> is <see cref="FixtureSource.Database"/>)
/// or a full inline channel list
/// (when <see cref="Source"/> is anything else — typically
/// <see cref="FixtureSource.Local"/>).
/// </summary>
/// <remarks>
/// <para>
/// The pre-0.72 shape held only <c>ChannelCount</c> + <c>Color</c>
/// referencing a database row by <c>DatabaseId</c> — which meant
/// local-source favourites either broke at resolve time
/// or had to be silently filtered out at load.
/// </para>
/// <para>
/// Pairing every <c>Favourite</c> with its own snapshot of the
/// channel names lets <c>AddressBookViewModel</c> resolve without
/// consulting the (empty) local source registry. Database-source
/// entries carry the same snapshot for forward-compat with stable
/// IDs in a future release.
/// </para>
/// </remarks>
public sealed record FavouriteEntry
{
    /// <summary>Database row id at mark-time. Empty for non-database fixtures.</summary>
    public Guid DatabaseId { get; init; }

    /// <summary>Which loader produced this fixture.</summary>
    public FixtureSource Source { get; init; }

    /// <summary>Manufacturer name (always populated).</summary>
    public string Manufacturer { get; init; } = string.Empty;

    /// <summary>Fixture model name (always populated).</summary>
    public string FixtureName { get; init; } = string.Empty;

    /// <summary>Mode name within the fixture.</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>Total channel count for this mode.</summary>
    public ushort ChannelCount { get; init; }

    /// <summary>
    /// Ordered channel names — index 0..N-1. Snapshot at mark-time so
    /// the entry resolves even when the source registry can't be
    /// consulted (local-import paths).
    /// </summary>
    public string[] ChannelNames { get; init; } = System.Array.Empty<string>();

    /// <summary>UI accent color (0xRRGGBB).</summary>
    public uint Color { get; init; }

    /// <inheritdoc/>
    public bool Equals(FavouriteEntry? other)
    {
        // A null other is never equal; reference identity short-circuits the field-by-field
        // comparison.
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;

        // Array fields compare by reference in a generated record equality, so ChannelNames is
        // compared element by element here; two entries with equal names in separate arrays are
        // equal.
        return DatabaseId == other.DatabaseId
            && Source == other.Source
            && Manufacturer == other.Manufacturer
            && FixtureName == other.FixtureName
            && Mode == other.Mode
            && ChannelCount == other.ChannelCount
            && Color == other.Color
            && ChannelNames.SequenceEqual(other.ChannelNames);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(DatabaseId);
        hash.Add(Source);
        hash.Add(Manufacturer);
        hash.Add(FixtureName);
        hash.Add(Mode);
        hash.Add(ChannelCount);
        hash.Add(Color);
        // Each channel name is hashed in order to match the sequence comparison in Equals; equal
        // entries must give equal hashes even when their arrays are distinct instances. Mutating
        // ChannelNames after the entry is placed in a hashed collection changes its hash.
        foreach (var name in ChannelNames) hash.Add(name);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Best-effort migration from a pre-0.72
    /// <see cref="FixtureGroup"/>. Returns an entry stamped with
    /// <see cref="FixtureSource.Database"/> — the only kind of
    /// favourite the legacy schema could express.
    /// </summary>
    public static FavouriteEntry FromLegacy(FixtureGroup group)
    {
        return new FavouriteEntry
        {
            DatabaseId = group.DatabaseId,
            Source = FixtureSource.Database,
            Manufacturer = group.Manufacturer,
            FixtureName = group.FixtureName,
            Mode = group.Mode,
            ChannelCount = (ushort)(group.Faders?.Length ?? 0),
            ChannelNames = group.Faders?.Select(f => f.MappingName).ToArray()
                           ?? System.Array.Empty<string>(),
            Color = group.Color,
        };
    }

    /// <summary>
    /// Reads the pre-0.72 <c>PreferencesModel.Favourites</c> array out
    /// of an existing <c>Preferences.json</c> and returns it as a list
    /// of <see cref="FavouriteEntry"/> ready to be added to
    /// <see cref="PreferencesModel.FavouriteEntries"/>. Returns
    /// <see langword="null"/> when the file isn't a recognisable
    /// legacy schema (no <c>Favourites</c> property, already
    /// migrated, etc.) so the caller can no-op.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Decodes with <see cref="JsonDocument"/> rather than
    /// <see cref="JsonSerializer.Deserialize{T}"/> against
    /// <see cref="PreferencesModel"/> because the legacy JSON's
    /// <c>Favourites</c> array shape (objects with
    /// <c>DatabaseId</c> / <c>ChannelCount</c> / <c>Color</c>)
    /// doesn't bind to the new <see cref="FavouriteEntry"/> list
    /// directly. Bypasses the legacy <c>HashSet&lt;FixtureGroup&gt;</c>
    /// field (which has its own POCO-comparer problem).
    /// </para>
    /// <para>
    /// The migrated entries are stamped
    /// <see cref="FixtureSource.Database"/> because the legacy
    /// schema could only express database-source favourites.
    /// </para>
    /// </remarks>
    public static List<FavouriteEntry>? MigrateFromLegacyJson(string preferencesPath)
    {
        if (!File.Exists(preferencesPath)) return null;

        try
        {
            // The whole file is read into memory and parsed once; any parse or IO failure lands in
            // the catch and yields null rather than throwing to the caller.
            using var doc = JsonDocument.Parse(File.ReadAllText(preferencesPath));
            var root = doc.RootElement;

            if (!root.TryGetProperty("Favourites", out var favouritesEl)) return null;
            if (favouritesEl.ValueKind != JsonValueKind.Array) return null;
            // An empty array has no first entry to test for shape, so it is treated as nothing to
            // migrate.
            if (favouritesEl.GetArrayLength() == 0) return null;

            // Detect whether the existing `Favourites` is already in the
            // new shape — if its first entry has a `ChannelNames` string
            // array, we've already migrated and should no-op.
            var firstEl = favouritesEl[0];
            // A first entry carrying ChannelNames means the file is already in the new shape, so
            // nothing is migrated. Only the first element is inspected; a mixed array is judged by
            // it alone.
            if (firstEl.TryGetProperty("ChannelNames", out _)) return null;
            // Without Faders there are no channel names to snapshot, so the entry is not a
            // recognisable legacy favourite and migration is skipped.
            if (!firstEl.TryGetProperty("Faders", out _)) return null;

            // Deserialise the Favourites array standalone against a
            // FixtureGroup list (the legacy schema), reading enums
            // written as names.
            var legacyFixtures = JsonSerializer.Deserialize<List<FixtureGroup>>(
                favouritesEl.GetRawText(),
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters =
                    {
                        new JsonStringEnumConverter(),
                    },
                });

            // An empty or null deserialised list returns null rather than an empty list, keeping
            // the "nothing to migrate" signal uniform for the caller.
            if (legacyFixtures is null || legacyFixtures.Count == 0) return null;

            // Convert each one into the new shape stamped as a database
            // favourite (the only kind the legacy schema could express).
            return legacyFixtures.Select(FromLegacy).ToList();
        }
        catch
        {
            return null;
        }
    }
}
