using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Fixtures.DBNew.Tables;
using RALBENOR.Utils.Interfaces;
using Serilog;

namespace RALBENOR.Utils;

/// <summary>
/// Enriches fixture metadata with channel data from GDTF fixtures, V2 custom fixtures
/// or the Talvolia database, so that TalvoliaTypeName and ChannelType are available.
/// Results are cached per fixture type to avoid redundant DB queries across
/// controllers and repeated syncs.
/// </summary>
public sealed class ChannelMetadataEnricher : IChannelMetadataEnricher
{
    private readonly IFixtureService fixtureService;
    private volatile ICustomFixtureV2Lookup? customFixtureV2Lookup;
    private volatile IGdtfFixtureLookup? gdtfFixtureLookup;

    public ChannelMetadataEnricher(IFixtureService fixtureService)
    {
        Guard.IsNotNull(fixtureService, nameof(fixtureService));
        this.fixtureService = fixtureService;
    }

    public void SetCustomFixtureV2Lookup(ICustomFixtureV2Lookup lookup)
    {
        this.customFixtureV2Lookup = lookup;
    }

    public void SetGdtfFixtureLookup(IGdtfFixtureLookup lookup)
    {
        this.gdtfFixtureLookup = lookup;
    }

    /// <summary>
    /// Per-instance cache of metadata resolutions.
    /// Key: (FixtureId, DmxMode name, Faders.Count)
    /// Value: the resolved enrichment as a complete metadata list.
    /// 
    /// This eliminates redundant database queries when the same fixture type is enriched
    /// multiple times (colors, positions, attributes), or across repeated syncs.
    /// </summary>
    private readonly ConcurrentDictionary<(int fixtureId, string modeName, int faderCount), IReadOnlyList<ChannelMetadata>?> metadataCache = new();

    /// <summary>
    /// Per-instance cache of fully enriched per-fader metadata.
    /// Key: fixture id, mode and fader names.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<ChannelMetadata>> enrichmentCache = new();

    /// <summary>
    /// Per-instance cache of GUID-to-ID resolutions to avoid repeated database lookups for the same fixture.
    /// Key: DatabaseId (GUID)
    /// Value: resolved fixture ID
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> guidToIdCache = new();

    /// <summary>
    /// Resolve the integer fixture ID, using the DatabaseId GUID when the fixture has no ID.
    /// Returns 0 when it cannot be resolved.
    /// </summary>
    private int ResolveFixtureId(FixtureGroupState fixture)
    {
        if (fixture.Id != 0)
        {
            return fixture.Id;
        }

        if (fixture.DatabaseId == Guid.Empty)
        {
            return 0;
        }

        if (this.guidToIdCache.TryGetValue(fixture.DatabaseId, out int cachedId))
        {
            return cachedId;
        }

        // A GUID the service cannot resolve is not cached, so every later call for it queries the
        // service again.
        if (this.fixtureService.ResolveFixtureIdsFromGuids(new[] { fixture.DatabaseId }).TryGetValue(fixture.DatabaseId, out int resolvedId))
        {
            this.guidToIdCache.TryAdd(fixture.DatabaseId, resolvedId);
            return resolvedId;
        }

        return 0;
    }

    public FixtureGroupState EnrichFixtureMetadata(FixtureGroupState fixture)
    {
        Guard.IsNotNull(fixture, nameof(fixture));

        if (fixture.Faders.Count == 0)
        {
            return fixture;
        }

        // ── GDTF fast path: direct metadata clone from gdtf-converter DB ───────────────
        var gdtf = this.gdtfFixtureLookup;
        // GDTF metadata wins over V2 and the database. An empty mode is passed when Mode is null,
        // and a null result falls through to the next source.
        if (gdtf is not null && fixture.DatabaseId != Guid.Empty)
        {
            var gdtfMetadata = gdtf.GetMetadataForMode(fixture.DatabaseId, fixture.Mode ?? "");
            if (gdtfMetadata is not null)
            {
                return ApplyMetadataDirectToFaders(gdtfMetadata, fixture);
            }
        }

        // ── V2 custom fixture fast path: construct metadata from V2 definition ────────────────
        // V2 has authoritative names, DMX offsets, defaults, and presets.
        if (this.customFixtureV2Lookup is not null && fixture.DatabaseId != Guid.Empty)
        {
            var v2 = this.customFixtureV2Lookup.GetFixtureV2ById(fixture.DatabaseId);
            if (v2 is not null)
            {
                return ApplyV2Metadata(v2, fixture);
            }
        }

        // Resolve the integer fixture ID from the DatabaseId GUID.
        int fixtureId = this.ResolveFixtureId(fixture);

        // Check cache first — avoid all DB queries if we've already enriched this fixture type.
        var enrichmentCacheKey = BuildEnrichmentCacheKey(fixture, fixtureId);
        if (this.enrichmentCache.TryGetValue(enrichmentCacheKey, out var cachedFaders))
        {
            return ApplyEnrichmentToFixture(fixture, cachedFaders);
        }

        Log.Information($"Enriching metadata for fixture '{fixture.FixtureName}' (Id={fixtureId}, Mode={fixture.Mode})");

        var mergedFaders = this.BuildMergedFaders(fixture, fixtureId);
        // Reconcile runs after the database merge and skips any fader that already has metadata,
        // so name-based pairing and fallbacks only fill gaps the database left.
        mergedFaders = ReconcileSixteenBitPairs(mergedFaders);
        var resolvedMetadata = mergedFaders
            .Select(f => f.Settings?.Metadata)
            .ToList();
        // Only fully resolved lists are cached. If any fader still lacked metadata, caching would
        // replay a partial result, and the cache hit path cannot tell it apart from a complete
        // one.
        var allMetadataResolved = resolvedMetadata.All(m => m is not null);
        if (allMetadataResolved)
        {
            this.enrichmentCache.TryAdd(enrichmentCacheKey, resolvedMetadata!);
        }

        // Enrichment returns a new record; the input fixture is left unchanged.
        return fixture with { Faders = Utils.WithValueSemantics(mergedFaders.ToImmutableList()) };
    }

    /// <summary>
    /// Enriches multiple fixtures in a lazy enumeration — enriches one at a time so
    /// callers can process each fixture as soon as its enrichment completes.
    /// </summary>
    public IEnumerable<FixtureGroupState> EnrichFixturesMetadata(IEnumerable<FixtureGroupState> fixtures)
    {
        Guard.IsNotNull(fixtures, nameof(fixtures));

        foreach (var fixture in fixtures)
        {
            yield return this.EnrichFixtureMetadata(fixture);
        }
    }

    /// <summary>
    /// Pre-populate the metadata and GUID caches in bulk to avoid expensive per-fixture EF queries.
    /// This is called after LoadProjectState, before EnrichFixturesMetadata.
    /// For N unique (fixtureId, modeName, faderCount) combinations, this reduces
    /// N separate database round-trips to one batch query.
    /// </summary>
    public void PrePopulateCache(IEnumerable<FixtureGroupState> fixtures)
    {
        Guard.IsNotNull(fixtures, nameof(fixtures));

        var fixtureList = fixtures as IList<FixtureGroupState> ?? fixtures.ToList();

        // Step 1: Batch resolve all GUIDs to IDs in one query
        var guidsToResolve = new HashSet<Guid>();
        foreach (var fixture in fixtureList)
        {
            // Only fixtures without an integer Id need a GUID lookup. GUIDs already cached are
            // skipped, and the set removes duplicates, so each GUID is asked for at most once.
            if (fixture.Id == 0 && fixture.DatabaseId != Guid.Empty && !this.guidToIdCache.ContainsKey(fixture.DatabaseId))
            {
                guidsToResolve.Add(fixture.DatabaseId);
            }
        }

        if (guidsToResolve.Count > 0)
        {
            foreach (var (guid, id) in this.fixtureService.ResolveFixtureIdsFromGuids(guidsToResolve))
            {
                this.guidToIdCache.TryAdd(guid, id);
            }
        }

        // Step 2: Collect unique cache keys that need metadata resolution
        var uncachedKeys = new Dictionary<(int fixtureId, string modeName, int faderCount), bool>();

        foreach (var fixture in fixtureList)
        {
            // Fader-less fixtures are skipped here just as EnrichFixtureMetadata returns them
            // early, so no key with a zero fader count is ever requested.
            if (fixture.Faders.Count == 0)
            {
                continue;
            }

            int fixtureId = this.ResolveFixtureId(fixture);
            // Unresolved fixtures use id 0, so they share keys with each other per mode and fader
            // count.
            var cacheKey = (fixtureId, fixture.Mode ?? string.Empty, fixture.Faders.Count);

            if (!this.metadataCache.ContainsKey(cacheKey))
            {
                uncachedKeys[cacheKey] = true;
            }
        }

        if (uncachedKeys.Count == 0)
        {
            return;
        }

        Log.Information($"Pre-populating metadata cache for {uncachedKeys.Count} unique fixture types in single DB connection");

        // Step 3: Batch-query ALL uncached fixtures in ONE DbContext, then populate cache
        var bulkKeys = uncachedKeys.Keys.ToList();
        // Every key is sent in one batch call; keys the result leaves out stay uncached and are
        // fetched lazily later by GetMetadata.
        var allModes = this.fixtureService.GetDmxModesBatch(bulkKeys);

        if (allModes is null)
        {
            return;
        }

        foreach (var ((fixtureId, modeName, faderCount), dmxMode) in allModes)
        {
            var cacheKey = (fixtureId, modeName, faderCount);

            if (dmxMode?.Channels is null)
            {
                // A null entry records that the mode has no channels, so later lookups return null
                // without asking the service again.
                this.metadataCache.TryAdd(cacheKey, null);
            }
            else
            {
                var metadata = BuildMetadataList(dmxMode);
                // TryAdd keeps any entry another thread has already stored for the same key.
                this.metadataCache.TryAdd(cacheKey, metadata);
            }
        }
    }

    /// <summary>
    /// Get or fetch metadata for the given DMX mode of a fixture, or null if the mode has no channels.
    /// Used by controllers that need to look up metadata without circular dependencies.
    /// </summary>
    public IReadOnlyList<ChannelMetadata>? GetMetadataForDmxMode(DmxMode dmxMode, int fixtureId)
    {
        Guard.IsNotNull(dmxMode, nameof(dmxMode));

        string modeName = dmxMode.Name ?? string.Empty;
        int faderCount = dmxMode.Channels?.Count ?? 0;

        // A mode with no channels, or a null channel list, is treated as having no metadata and is
        // neither fetched nor cached.
        if (faderCount == 0)
        {
            return null;
        }

        return this.GetMetadata(fixtureId, modeName, faderCount, dmxMode);
    }

    /// <summary>
    /// Get or fetch metadata for a (fixtureId, modeName, faderCount) key.
    /// Uses the per-instance metadataCache as the single source of truth — populated by:
    /// - PrePopulateCache() in bulk before enrichment
    /// - Lazy fetches in GetMetadata() for lookups outside enrichment
    /// Pass an already-fetched dmxMode when available to avoid a redundant service call.
    /// </summary>
    private IReadOnlyList<ChannelMetadata>? GetMetadata(int fixtureId, string modeName, int faderCount, DmxMode? dmxMode = null)
    {
        var cacheKey = (fixtureId, modeName ?? string.Empty, faderCount);

        if (this.metadataCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // A caller-supplied mode is trusted to match the key; otherwise the service is queried
        // with the fader count included in the key.
        var resolvedMode = dmxMode ?? this.fixtureService.GetDmxModeByFixtureIdAndModeName(fixtureId, modeName, faderCount);

        if (resolvedMode?.Channels is null)
        {
            // Negative results are cached too, so unknown fixture types are queried only once per
            // instance.
            this.metadataCache[cacheKey] = null;
            return null;
        }

        var metadata = BuildMetadataList(resolvedMode);
        this.metadataCache[cacheKey] = metadata;
        return metadata;
    }

    /// <summary>
    /// Build metadata list from a DmxMode's resolved channel graph.
    /// Channels are ordered by AttribId (absolute DMX offset from fixture start).
    /// </summary>
    /// <remarks>
    /// 16-bit handling: SixteenBitHelper analyzes LowByte/HighByte of each channel.
    /// A coarse-only channel is flagged Is16BitCoarse; a channel that is both coarse and
    /// fine is flagged Is16BitFine and its ChannelType is rewritten to the fine variant
    /// (e.g. Intensity → IntensityFine).
    /// </remarks>
    private static IReadOnlyList<ChannelMetadata> BuildMetadataList(DmxMode dmxMode)
    {
        var talvoliaChannels = dmxMode.Channels!;
        // Channels are sorted by DMX offset so list index i matches fader i; BuildMergedFaders
        // depends on that positional match.
        var orderedChannels = talvoliaChannels
            .OrderBy(c => c.AttribId)
            .ToList();

        var channels = new List<ChannelMetadata>(orderedChannels.Count);
        foreach (var channel in orderedChannels)
        {
            string talvoliaTypeName = channel.Type?.Name ?? string.Empty;
            ChannelType baseType = ChannelTypeParser.Parse(talvoliaTypeName, channel.Name);

            // 16-bit analysis: which of (LowByte, HighByte) is non-null?
            var (isCoarse, isFine, pairedAttribId) = SixteenBitHelper.Analyze(channel.LowByte, channel.HighByte);

            var presets = (channel.Presets ?? [])
                .Select(ConvertPresetToMetadata)
                .ToList();

            ChannelFunctionCategorizer.CategorizeChannelFunctions(presets, baseType);

            // Wheel override: promote the channel to Wheel based on its preset slots.
            //
            // This MUST run after CategorizeChannelFunctions and BEFORE fine-variant rewrite
            // so 16-bit channels still pick up Wheel.
            baseType = ChannelFunctionCategorizer.WheelTypeBySlots(baseType, presets);

            // For wheel channels, replace missing preset colors with ColorNameResolver's
            // palette whenever a color wheel preset's name matches a well-known color.
            if (baseType == ChannelType.Wheel)
            {
                OverrideWheelColorHexes(presets);
            }

            // The fine rewrite comes last so the Wheel promotion above still applies to 16-bit
            // channels; when the type has no fine variant the base type is kept.
            ChannelType finalType = (isCoarse && isFine)
                ? baseType.FineVariant() ?? baseType
                : baseType;

            var metadata = new ChannelMetadata
            {
                Name = channel.Name,
                ChannelType = finalType,
                TalvoliaChannelId = channel.Id,
                TalvoliaTypeId = channel.Type?.Id,
                TalvoliaTypeName = talvoliaTypeName,
                AttribId = channel.AttribId,
                DefaultValue = (byte)Math.Clamp(channel.Default, 0, 255),
                Is16BitCoarse = isCoarse && !isFine,
                Is16BitFine = isCoarse && isFine,
                PairedChannelId = pairedAttribId,
                Presets = presets,
            };

            channels.Add(metadata);
        }

        return channels;
    }

    private static void OverrideWheelColorHexes(List<ChannelPreset> presets)
    {
        for (int i = 0; i < presets.Count; i++)
        {
            var p = presets[i];
            // A preset that already has a colour keeps it; only missing colours are filled in.
            if (p.ColorHex is not null)
            {
                continue;
            }
            if (p.Category != ChannelFunctionCategory.ColorDmxWheel
                && p.Category != ChannelFunctionCategory.ColorMacroWheel
                && p.Category != ChannelFunctionCategory.ColorWheel)
            {
                continue;
            }
            var resolution = ColorNameResolver.Resolve(p.Name);
            // The preset is replaced only when the name resolves to a primary colour, so an
            // unknown name keeps a null ColorHex.
            if (resolution.PrimaryColor is not null)
            {
                presets[i] = p with
                {
                    ColorHex = resolution.PrimaryColor,
                    SecondaryColorHex = resolution.SecondaryColor,
                };
            }
        }
    }

    private static ChannelPreset ConvertPresetToMetadata(Preset talvoliaPreset)
    {
        var metadata = new ChannelPreset
        {
            Name = talvoliaPreset.Name ?? string.Empty,
            MinValue = (byte)Math.Clamp(talvoliaPreset.Min, 0, 255),
            MaxValue = (byte)Math.Clamp(talvoliaPreset.Max, 0, 255),
            // Non-positive attrib ids are normalized to null; positive values are preserved.
            AttribId = talvoliaPreset.AttribId > 0 ? talvoliaPreset.AttribId : null,
            // Every preset starts out as Parameter; CategorizeChannelFunctions assigns the real
            // categories afterwards.
            Category = ChannelFunctionCategory.Parameter,
        };

        return metadata;
    }

    /// <summary>
    /// Zero-DB-query enrichment for V2 custom fixtures.
    /// V2 has authoritative channel names, DMX offsets, defaults, and mapping presets.
    /// </summary>
    private static FixtureGroupState ApplyV2Metadata(CustomFixtureV2 v2, FixtureGroupState fixture)
    {
        var faders = fixture.Faders;
        if (faders.Count == 0 || v2.Channels.Length == 0)
        {
            return fixture;
        }

        var enrichedFaders = new List<FixtureFaderState>(faders.Count);
        for (int i = 0; i < faders.Count; i++)
        {
            var fader = faders[i];
            // Faders beyond the definition's channel count are passed through without metadata.
            if (i >= v2.Channels.Length)
            {
                enrichedFaders.Add(fader);
                continue;
            }

            var metadata = BuildChannelMetadataFromV2(v2, i);
            var settings = fader.Settings ?? new DmxChannelConfigState();
            enrichedFaders.Add(fader with
            {
                Settings = settings with { Metadata = metadata },
            });
        }

        Log.Information($"Enriched metadata for V2 custom fixture '{fixture.FixtureName}' (DatabaseId={fixture.DatabaseId})");
        return fixture with { Faders = Utils.WithValueSemantics(enrichedFaders.ToImmutableList()) };
    }

    /// <summary>
    /// Pure mapping: one channel of a CustomFixtureV2 → ChannelMetadata.
    /// </summary>
    public static ChannelMetadata BuildChannelMetadataFromV2(CustomFixtureV2 v2, int index)
    {
        var ch = v2.Channels[index];
        // Fine channel types sit exactly 100 above their coarse type, so any type value above 100
        // is read as the fine half; a coarse channel is flagged only when its +100 partner exists
        // somewhere in the same definition.
        bool isFine = (int)ch.ChannelType > 100;
        return new ChannelMetadata
        {
            Name = ch.Name,
            ChannelType = ch.ChannelType,
            DefaultValue = ch.DefaultValue,
            Is16BitFine = isFine,
            Is16BitCoarse = !isFine && v2.Channels.Any(c => c.ChannelType == ch.ChannelType + 100),
            AttribId = index + 1,
            Presets = [.. ch.Mappings.Select(m => new ChannelPreset
            {
                Name = m.Name ?? string.Empty,
                MinValue = m.MinValue,
                MaxValue = m.MaxValue,
            })],
        };
    }

    /// <summary>
    /// Zero-DB-query enrichment for GDTF fixtures.
    /// GDTF metadata is derived directly from the GDTF file at import time and has
    /// authoritative channel names, DMX addresses, defaults, and ChannelFunction presets.
    /// </summary>
    private static FixtureGroupState ApplyMetadataDirectToFaders(
        IReadOnlyList<ChannelMetadata> metadataList,
        FixtureGroupState fixture)
    {
        var faders = fixture.Faders;
        if (faders.Count == 0 || metadataList.Count == 0)
        {
            return fixture;
        }

        var enrichedFaders = new List<FixtureFaderState>(faders.Count);
        for (int i = 0; i < faders.Count; i++)
        {
            var fader = faders[i];
            // Extra faders beyond the GDTF channel list are kept without metadata.
            if (i >= metadataList.Count)
            {
                enrichedFaders.Add(fader);
                continue;
            }

            var settings = fader.Settings ?? new DmxChannelConfigState();
            enrichedFaders.Add(fader with
            {
                Settings = settings with { Metadata = metadataList[i] },
            });
        }

        Log.Information($"Enriched metadata for GDTF fixture '{fixture.FixtureName}' (DatabaseId={fixture.DatabaseId})");
        return fixture with { Faders = Utils.WithValueSemantics(enrichedFaders.ToImmutableList()) };
    }

    /// <summary>
    /// Build the merged fader list for a fixture by pairing parsed show data with
    /// Talvolia DB channel metadata. When metadata is missing or channel counts don't match,
    /// the faders are returned unenriched.
    /// </summary>
    private List<FixtureFaderState> BuildMergedFaders(
        FixtureGroupState fixture,
        int fixtureId)
    {
        List<FixtureFaderState> enrichedFaders = [.. fixture.Faders];
        var metadata = this.GetMetadata(fixtureId, fixture.Mode, enrichedFaders.Count);
        if (metadata is null)
        {
            return enrichedFaders;
        }

        // Metadata is matched by position, so a count mismatch leaves every fader unenriched
        // rather than risking misaligned channels.
        if (metadata.Count != enrichedFaders.Count)
        {
            Log.Warning(
                $"Channel count mismatch for '{fixture.FixtureName}': " +
                $"show has {enrichedFaders.Count}, Talvolia has {metadata.Count}. Skipping enrichment.");
            return enrichedFaders;
        }

        List<FixtureFaderState> updated = [];
        for (int i = 0; i < enrichedFaders.Count; i++)
        {
            var fader = enrichedFaders[i];
            var talvoliaChannel = metadata[i];
            var faderName = GetFaderDisplayName(fader);

            // A name mismatch is only logged; metadata is still assigned by position.
            if (!string.Equals(faderName, talvoliaChannel.Name, StringComparison.OrdinalIgnoreCase))
            {
                Log.Debug($"Name mismatch at position {i}: fader='{faderName}', Talvolia='{talvoliaChannel.Name}'");
            }

            var settings = fader.Settings ?? new DmxChannelConfigState();
            var enrichedFader = fader with { Settings = settings with { Metadata = talvoliaChannel } };
            updated.Add(enrichedFader);
        }

        Log.Information($"Enriched metadata for fixture '{fixture.FixtureName}' ({fixtureId}, {fixture.Mode}) from Talvolia database");
        return updated;
    }

    private static string GetFaderDisplayName(FixtureFaderState fader)
    {
        string? settingName = fader.Settings?.Name;
        // The settings name is preferred over MappingName; an empty settings name counts as
        // missing.
        if (!string.IsNullOrEmpty(settingName))
        {
            return settingName;
        }

        return fader.MappingName ?? string.Empty;
    }

    /// <summary>
    /// Post-enrichment pass for faders that still have no metadata.
    /// 
    /// Detects 16-bit pairs by name: any channel whose name is a fine channel name is paired
    /// with the coarse channel that shares the same normalized base name.
    /// All remaining faders get metadata built from their name and position.
    /// </summary>
    private static List<FixtureFaderState> ReconcileSixteenBitPairs(List<FixtureFaderState> faders)
    {
        var mappingNameToIndex = new Dictionary<string, (int index, FixtureFaderState fader)>(StringComparer.OrdinalIgnoreCase);
        var explicitFineIndices = new Dictionary<string, (int index, FixtureFaderState fader)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < faders.Count; i++)
        {
            var fader = faders[i];
            if (fader.Settings?.Metadata is not null)
            {
                continue;
            }

            string name = GetFaderDisplayName(fader);
            string normalized = NormalizeChannelName(name);

            // Fine names are keyed by their normalized base so they can meet their coarse partner.
            // A later duplicate with the same base overwrites an earlier one, so the last fader at
            // each base wins.
            if (IsFineChannelName(name))
            {
                explicitFineIndices[normalized] = (i, fader);
            }
            else if (!string.IsNullOrEmpty(normalized))
            {
                mappingNameToIndex[normalized] = (i, fader);
            }
        }

        var result = new List<FixtureFaderState>(faders);
        var updatedByIndex = new Dictionary<int, ChannelMetadata>();

        foreach (var (baseName, fine) in explicitFineIndices)
        {
            if (!mappingNameToIndex.TryGetValue(baseName, out var coarse))
            {
                continue;
            }

            // These AttribIds are 1-based fader positions, matching the offsets used elsewhere;
            // for example, coarse at index 2 and fine at index 3 get AttribIds 3 and 4 and point
            // at each other.
            int coarseAttribId = coarse.index + 1;
            int fineAttribId = fine.index + 1;

            string coarseName = GetFaderDisplayName(coarse.fader);
            string fineName = GetFaderDisplayName(fine.fader);

            updatedByIndex[coarse.index] = new ChannelMetadata
            {
                Name = coarseName,
                ChannelType = ChannelTypeParser.Parse(null, coarseName),
                Is16BitCoarse = true,
                PairedChannelId = fineAttribId,
                AttribId = coarseAttribId,
            };

            var fineChannelType = ChannelTypeParser.Parse(null, fineName);
            updatedByIndex[fine.index] = new ChannelMetadata
            {
                Name = fineName,
                ChannelType = fineChannelType.FineVariant() ?? fineChannelType,
                Is16BitFine = true,
                PairedChannelId = coarseAttribId,
                AttribId = fineAttribId,
            };

            Log.Debug($"Name-based 16-bit pairing: '{coarse.fader.MappingName}' (coarse) <-> '{fine.fader.MappingName}' (fine)");
        }

        for (int i = 0; i < result.Count; i++)
        {
            var fader = result[i];
            var settings = fader.Settings ?? new DmxChannelConfigState();
            if (settings.Metadata is not null)
            {
                continue;
            }

            ChannelMetadata metadata;
            if (updatedByIndex.TryGetValue(i, out var existingMetadata))
            {
                metadata = existingMetadata;
            }
            else
            {
                // FALLBACK: For fixtures without Talvolia DB metadata, construct a ChannelMetadata
                // directly from the fader's name and channel offset.
                string name = GetFaderDisplayName(fader);
                var channelType = ChannelTypeParser.Parse(null, name);

                // Default means the parser found no type for this name; the fader still gets
                // metadata with that default type.
                if (channelType != default)
                {
                    Log.Debug($"Name-based ChannelType: '{name}' -> {channelType}");
                }

                metadata = new ChannelMetadata
                {
                    Name = name,
                    ChannelType = channelType,
                    AttribId = i + 1,
                };
            }

            result[i] = fader with { Settings = settings with { Metadata = metadata } };
        }

        return result;
    }

    /// <summary>
    /// Determines whether a channel name represents a fine (16-bit LSB) channel.
    /// E.g. "DIM FINE", "Dimmer Fine", "Pan Fine 1", "GOBO FINE" are all fine channels.
    /// </summary>
    private static bool IsFineChannelName(string name)
    {
        var normalized = name.ToUpperInvariant();
        // The bare "FINE" suffix test also matches names with no space such as "DIMFINE", and it
        // already covers the " FINE" case; " FINE " catches numbered forms like "Pan Fine 1".
        return normalized.EndsWith(" FINE", StringComparison.Ordinal) ||
               normalized.EndsWith("FINE", StringComparison.Ordinal) ||
               normalized.Contains(" FINE ");
    }

    /// <summary>
    /// Upper-cases the name and strips a trailing " FINE", or otherwise any trailing digits,
    /// returning the "base" channel name used for pairing.
    /// Examples: "DIM FINE" -> "DIM", "Dimmer Fine" -> "DIMMER", "Pan 1" -> "PAN"
    /// </summary>
    private static string NormalizeChannelName(string name)
    {
        var trimmed = name.ToUpperInvariant().Trim();
        if (trimmed.EndsWith(" FINE", StringComparison.Ordinal))
        {
            // Removes the five characters of " FINE". A name like "Pan Fine 1" does not end in "
            // FINE", so it falls through to digit stripping and normalizes to "PAN FINE".
            return trimmed[..^5].TrimEnd();
        }

        var words = trimmed.TrimEnd();
        // Trailing digits are stripped one at a time, trimming spaces each time, so "Pan 1" and
        // "Pan 12" both normalize to "PAN". A name made only of digits normalizes to empty.
        while (words.Length > 0 && char.IsDigit(words[^1]))
        {
            words = words[..^1].TrimEnd();
        }

        return words;
    }

    private static string BuildEnrichmentCacheKey(FixtureGroupState fixture, int fixtureId)
    {
        var sb = new StringBuilder(64 + fixture.Faders.Count * 16);
        sb.Append(fixtureId).Append('|')
          .Append(fixture.Mode ?? string.Empty);
        foreach (var f in fixture.Faders)
        {
            sb.Append('|').Append(GetFaderDisplayName(f));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Apply cached enrichment metadata to a fixture without any database queries.
    /// </summary>
    private static FixtureGroupState ApplyEnrichmentToFixture(FixtureGroupState fixture, IReadOnlyList<ChannelMetadata>? cachedFaders)
    {
        // A null or mismatched cached list returns the fixture unchanged, with no re-enrichment on
        // this call despite the log text.
        if (cachedFaders is null || cachedFaders.Count != fixture.Faders.Count)
        {
            Log.Warning($"Enrichment cache count mismatch for '{fixture.FixtureName}' — re-enriching");
            return fixture;
        }

        var enriched = new List<FixtureFaderState>(fixture.Faders.Count);
        for (int i = 0; i < fixture.Faders.Count; i++)
        {
            var fader = fixture.Faders[i];
            var settings = fader.Settings ?? new DmxChannelConfigState();
            enriched.Add(fader with { Settings = settings with { Metadata = cachedFaders[i] } });
        }

        return fixture with { Faders = Utils.WithValueSemantics(enriched.ToImmutableList()) };
    }
}
