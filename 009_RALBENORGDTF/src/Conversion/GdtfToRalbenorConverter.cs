/*
 * Turns a parsed GDTF fixture type into a fixture-library entry. Convert builds one mode
 * definition per DMX mode and copies the wheels along with slot images and facet counts. It takes
 * the largest valid model box as the body and leaves beam data to GdtfBeamConverter. Inside a
 * mode, the kept DMX channels get consecutive slot indices, and a 16-bit channel becomes a coarse
 * entry plus a fine entry. Each channel's first logical channel supplies its type, name, default
 * and function groups; those groups become presets whose 8-bit ranges end one below where the next
 * sibling starts. Base category mapping comes from GdtfAttributeMap, and this class adjusts it by
 * preset name and channel type.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.GDTF.Models;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace RALBENOR.GDTF.Conversion;

/// <summary>
/// Converts a parsed <see cref="GdtfFile"/> into a <see cref="GdtfFixtureEntry"/>
/// suitable for inclusion in an RALBENOR fixture library.
/// </summary>
public static class GdtfToRalbenorConverter
{
    /// <summary>
    /// Captures the first run of digits anywhere in the string, so "Color3Mode12" yields 3 and
    /// ignores the later 12.
    /// </summary>
    private static readonly Regex InstanceNumberRegex = new(@"(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Converts a GDTF file to an RALBENOR fixture entry.
    /// </summary>
    public static GdtfFixtureEntry Convert(GdtfFile gdtfFile)
    {
        var ft = gdtfFile.FixtureType;
        // An unparseable fixture type id falls back to a new random Guid, so converting the same
        // file twice gives two different ids in that case.
        var fixtureTypeId = Guid.TryParse(ft.FixtureTypeId, out var guid) ? guid : Guid.NewGuid();

        var modes = new List<GdtfModeDefinition>(ft.DmxModes.Count);
        foreach (var mode in ft.DmxModes)
        {
            // The wheel list is passed into every mode so that presets can look up slot colors by
            // wheel name and slot index.
            modes.Add(ConvertMode(mode, ft.Wheels));
        }

        return new GdtfFixtureEntry
        {
            FixtureTypeId = fixtureTypeId,
            Name = ft.Name,
            ShortName = ft.ShortName,
            Manufacturer = ft.Manufacturer,
            ImportedAt = DateTime.UtcNow,
            GdtfVersion = ft.Version.ToString(),
            Modes = modes,
            Wheels = ConvertWheels(ft.Wheels, gdtfFile),
            Beam = Conversion.GdtfBeamConverter.Convert(ft),
            // Long descriptive name for header/list UI — null if absent.
            LongName = string.IsNullOrWhiteSpace(ft.LongName) ? null : ft.LongName,
            Description = string.IsNullOrWhiteSpace(ft.Description) ? null : ft.Description,
            Body = BodyOf(ft)
        };
    }

    /// <summary>
    /// Largest real bounding box across the fixture's models.
    ///
    /// A model is skipped when any dimension is zero or negative, or when
    /// its volume is not finite (NaN / Infinity).
    /// </summary>
    private static GdtfBodySize? BodyOf(FixtureType fixtureType)
    {
        // Stays null when there are no models or when none passes the checks below; the caller
        // then stores a null Body.
        GdtfBodySize? best = null;
        // Track volume in float (not int) so extreme dimensions don't
        // overflow int.MaxValue.
        float bestVolume = 0f;

        foreach (var model in fixtureType.Models)
        {
            // The product alone can't reject bad models, because two negative dimensions give a
            // positive volume; the separate per-dimension checks catch that.
            float volume = model.Length * model.Width * model.Height;
            if (model.Length <= 0f || model.Width <= 0f || model.Height <= 0f
                || !float.IsFinite(volume))
            {
                continue;
            }

            // A strict comparison keeps the first model when volumes tie. For example, 0.3×0.2×0.5
            // (0.03) loses to 0.4×0.4×0.4 (0.064).
            if (volume > bestVolume)
            {
                bestVolume = volume;
                best = new GdtfBodySize(model.Length, model.Width, model.Height);
            }
        }

        return best;
    }

    private static GdtfModeDefinition ConvertMode(Models.DmxModes.DmxMode mode, IReadOnlyList<Models.Wheels.Wheel> wheels)
    {
        var channels = new List<GdtfChannelDefinition>();

        // Running DMX slot index; a 16-bit channel takes two slots
        // (coarse, then fine).
        int dmxSlotIndex = 0;

        // Skipped channels consume no slot, so DmxSlotIndex is the position in the produced list,
        // not an offset read from the GDTF data.
        foreach (var dmxChannel in mode.DmxChannels)
        {
            if (dmxChannel.DmxBreak != 1)
            {
                continue; // Only first break is the active control surface
            }

            if (dmxChannel.LogicalChannels.Count == 0)
            {
                continue;
            }

            // Only the first logical channel is used; any further logical channels on the same DMX
            // channel are ignored for type, name, default and presets.
            var primaryLc = dmxChannel.LogicalChannels[0];
            var channelType = ResolveChannelType(primaryLc.Attribute);
            var instanceNumber = ExtractInstanceNumber(primaryLc.Attribute);
            var defaultValue = GetDefaultValue(primaryLc);
            var functionGroups = ConvertFunctionGroups(primaryLc, channelType, wheels);

            var coarseName = GetPrettyName(channelType, instanceNumber, primaryLc.Attribute);
            // The id is "Geometry_Attribute"; the fine entry below gets no DmxChannelId.
            var coarseChannelId = $"{dmxChannel.Geometry}_{primaryLc.Attribute}";

            // The initializer runs in order, so DmxSlotIndex takes the current index and
            // PairedSlotIndex reads the value after the increment. For a 16-bit channel at slot 4,
            // the coarse entry is 4 with pair 5. The fine entry then takes 5, the counter becomes
            // 6, and its pair is 6−2=4.
            channels.Add(new GdtfChannelDefinition
            {
                Name = coarseName,
                ChannelType = channelType,
                DmxSlotIndex = dmxSlotIndex++,
                DefaultValue = ClampToByte(defaultValue),
                Is16BitCoarse = dmxChannel.Is16Bit,
                Is16BitFine = false,
                PairedSlotIndex = dmxChannel.Is16Bit ? dmxSlotIndex : (int?)null,
                FunctionGroups = functionGroups,
                InstanceNumber = instanceNumber,
                GdtfAttributeName = primaryLc.Attribute,
                DmxChannelId = coarseChannelId
            });

            if (dmxChannel.Is16Bit)
            {
                // The fine channel uses the type's fine variant where one
                // exists, otherwise the coarse type.
                var fineName = coarseName + " Fine";
                // The fine entry has default 0 and no function groups; all presets stay on the
                // coarse entry.
                var fineChannel = new GdtfChannelDefinition
                {
                    Name = fineName,
                    ChannelType = channelType.FineVariant() ?? channelType,
                    DmxSlotIndex = dmxSlotIndex++,
                    DefaultValue = 0,
                    Is16BitCoarse = false,
                    Is16BitFine = true,
                    PairedSlotIndex = dmxChannel.Is16Bit ? dmxSlotIndex - 2 : (int?)null,
                    FunctionGroups = [],
                    InstanceNumber = instanceNumber,
                    GdtfAttributeName = primaryLc.Attribute + " " + "(Fine)"
                };

                channels.Add(fineChannel);
            }
        }

        // ChannelCount includes fine entries, so a mode with three 16-bit channels and two 8-bit
        // ones reports 8.
        return new GdtfModeDefinition
        {
            Name = mode.Name,
            ChannelCount = channels.Count,
            Channels = channels
        };
    }

    /// <summary>
    /// Maps a GDTF attribute name to a channel type: exact match first,
    /// then prefix match refined by sub-function.
    /// </summary>
    internal static ChannelType ResolveChannelType(string attribute)
    {
        // Null or empty attributes map to Unknown without touching the attribute map.
        if (string.IsNullOrEmpty(attribute))
        {
            return ChannelType.Unknown;
        }

        // Exact match first
        if (GdtfAttributeMap.ExactMatch.TryGetValue(attribute, out var exact))
        {
            return exact;
        }

        // Prefix match
        ChannelType? matched = null;
        // The first prefix that matches wins with a case-sensitive comparison, so the order of
        // PrefixMatch decides between overlapping prefixes.
        foreach (var (prefix, type) in GdtfAttributeMap.PrefixMatch)
        {
            if (attribute.StartsWith(prefix, StringComparison.Ordinal))
            {
                matched = type;
                break;
            }
        }

        if (matched.HasValue)
        {
            return GdtfAttributeMap.RefineBySubFunction(attribute, matched.Value);
        }

        return ChannelType.Unknown;
    }

    internal static ChannelFunctionCategory ResolveFunctionCategory(string funcAttr, string lcAttr, ChannelType channelType)
    {
        // An empty function attribute is settled here as Unknown before the map is consulted.
        if (string.IsNullOrEmpty(funcAttr))
        {
            return ChannelFunctionCategory.Unknown;
        }

        // Delegate entirely to GdtfAttributeMap — it owns all mapping logic
        return GdtfAttributeMap.ResolveFunctionCategory(funcAttr, lcAttr, channelType);
    }

    /// <summary>
    /// Builds one group per channel function of the logical channel, with presets for its channel
    /// sets or a single preset covering the whole function.
    /// </summary>
    private static List<GdtfChannelFunctionGroup> ConvertFunctionGroups(
        Models.DmxModes.LogicalChannel lc, ChannelType channelType, IReadOnlyList<Models.Wheels.Wheel> wheels)
    {
        var groups = new List<GdtfChannelFunctionGroup>();

        var functions = lc.ChannelFunctions;
        for (int i = 0; i < functions.Count; i++)
        {
            var cf = functions[i];

            // Skip NoFeature markers.
            if (cf.Attribute.StartsWith("NoFeature", StringComparison.Ordinal))
            {
                // No group is produced for a skipped function, but its DmxFrom still caps the
                // previous function's range, because the bound below reads functions[i+1]
                // regardless of whether that function is kept.
                continue;
            }

            var category = ResolveFunctionCategory(cf.Attribute, lc.Attribute, channelType);

            // An "Index" control function without any wheel-slot reference
            // becomes a size function.
            if (category == ChannelFunctionCategory.ControlValue
                && cf.Name.Contains("Index", StringComparison.OrdinalIgnoreCase)
                && !cf.ChannelSets.Any(cs => cs.WheelSlotIndex is > 0))
            {
                // A WheelSlotIndex that is null or 0 counts as no slot reference here, so only
                // sets pointing at a real slot keep the function as ControlValue.
                category = ChannelFunctionCategory.AmbienceSize;
            }

            // A gobo-rotation function on a prism channel whose name mentions "Rotation" is
            // reclassified as prism rotation.
            if (category == ChannelFunctionCategory.GoboWheelRotation
                && channelType is ChannelType.Prism or ChannelType.PrismRot
                && cf.Name.Contains("Rotation", StringComparison.OrdinalIgnoreCase))
            {
                category = ChannelFunctionCategory.PrismWheelRotation;
            }

            string wheelName = cf.Wheel;

            var presets = new List<ChannelPreset>();
            // Each function ends one below the next function's 8-bit start, for example a next
            // start of 128 gives 127. The last function and functions with a mode dependency keep
            // 255. A next start of 0 would give −1, which clamps to 0.
            byte maxFuncDmx = 255;
            if (i + 1 < functions.Count && !cf.HasModeDependency)
            {
                maxFuncDmx = ClampToByte(functions[i + 1].DmxFrom.To8Bit - 1);
            }

            if (cf.ChannelSets.Count > 0)
            {
                for (int csIdx = 0; csIdx < cf.ChannelSets.Count; csIdx++)
                {
                    var cs = cf.ChannelSets[csIdx];
                    byte sMin = ClampToByte(cs.DmxFrom.To8Bit);
                    // Sets within a function follow the same rule: each set ends one below the
                    // next set's start, and the last set ends at the function's bound.
                    byte sMax = csIdx + 1 < cf.ChannelSets.Count
                        ? ClampToByte(cf.ChannelSets[csIdx + 1].DmxFrom.To8Bit - 1)
                        : maxFuncDmx;
                    // Keeps MinValue ≤ MaxValue when two neighbouring sets share an 8-bit start,
                    // for example starts of 40 and 40 give a raw max of 39, which is raised to 40.
                    if (sMax < sMin) sMax = sMin;

                    // A set without a usable name takes the function's name, so refinement and
                    // display still have text to work with.
                    string rawName = !string.IsNullOrWhiteSpace(cs.Name) ? cs.Name! : cf.Name;
                    var refinedCategory = RefinePresetCategory(category, rawName, channelType);
                    string? colorHex = ResolveWheelSlotColorHex(wheelName, cs.WheelSlotIndex, wheels);
                    // Rainbow / Multi-Color gradient: resolve the secondary color from
                    // the wheel's next slot.
                    string? secondaryColorHex = null;
                    // For gradient presets, the secondary color comes from the wheel slot after
                    // the set's slot; it stays null when that slot has no color.
                    if (refinedCategory == ChannelFunctionCategory.Rainbow && cs.WheelSlotIndex is int _wsi)
                    {
                        secondaryColorHex = ResolveWheelSlotColorHex(wheelName, _wsi + 1, wheels);
                    }

                    // Physical values use the set's own value when it is nonzero. Otherwise they
                    // fall back to the function's values only if it is the sole set, and are null
                    // for multiple sets. A set whose real physical value is 0 therefore also falls
                    // back.
                    presets.Add(new ChannelPreset
                    {
                        Name = rawName,
                        MinValue = sMin,
                        MaxValue = sMax,
                        Category = refinedCategory,
                        ColorHex = colorHex,
                        SecondaryColorHex = secondaryColorHex,
                        WheelName = wheelName,
                        WheelSlotIndex = cs.WheelSlotIndex,
                        PhysicalFrom = cs.PhysicalFrom != 0f ? cs.PhysicalFrom : cf.ChannelSets.Count == 1 ? cf.PhysicalFrom : (float?)null,
                        PhysicalTo = cs.PhysicalTo != 0f ? cs.PhysicalTo : cf.ChannelSets.Count == 1 ? cf.PhysicalTo : (float?)null
                    });
                }
            }
            else
            {
                // With no channel sets, one preset spans from the function's start to its bound,
                // with the same min/max guard as for sets.
                byte fMin = ClampToByte(cf.DmxFrom.To8Bit);
                byte fMax = maxFuncDmx < fMin ? fMin : maxFuncDmx;

                presets.Add(new ChannelPreset
                {
                    Name = cf.Name,
                    MinValue = fMin,
                    MaxValue = fMax,
                    Category = RefinePresetCategory(category, cf.Name, channelType),
                    WheelName = wheelName,
                    PhysicalFrom = cf.PhysicalFrom,
                    PhysicalTo = cf.PhysicalTo
                });
            }

            // Mode ranges are stored as clamped 8-bit values. The group keeps the unrefined
            // function category, while each preset carries its own refined one.
            groups.Add(new GdtfChannelFunctionGroup
            {
                ModeMasterChannelId = cf.ModeMaster,
                ModeFromDmx = cf.ModeFrom.HasValue ? ClampToByte(cf.ModeFrom.Value.To8Bit) : (byte?)null,
                ModeToDmx = cf.ModeTo.HasValue ? ClampToByte(cf.ModeTo.Value.To8Bit) : (byte?)null,
                Category = category,
                Presets = presets
            });
        }

        // Prism channels: groups following a prism insertion inherit its wheel slot index
        if (channelType == ChannelType.Prism)
        {
            // Runs only for Prism, not PrismRot, after all groups of the channel are built.
            PropagatePrismWheelSlots(groups);
        }

        return groups;
    }

    /// <summary>
    /// Function groups that follow a prism insertion group inherit that
    /// group's wheel slot index, so the UI can resolve facet assignments
    /// from any of them.
    /// </summary>
    private static void PropagatePrismWheelSlots(List<GdtfChannelFunctionGroup> groups)
    {
        // A single forward pass over the groups. The remembered slot carries over across groups
        // and is only replaced when a later insertion group has a positive slot. Example:
        // [PrismInsert with slot 2, OrientationChange with null slots] gives every preset of the
        // second group slot 2.
        int? lastInsertedSlot = null;
        for (int i = 0; i < groups.Count; i++)
        {
            var group = groups[i];

            // Remember the real wheel slot from prism insertion groups
            if (group.Category is ChannelFunctionCategory.OpenBeam
                or ChannelFunctionCategory.PrismInsert)
            {
                var realSlot = group.Presets
                    .Select(p => p.WheelSlotIndex)
                    .FirstOrDefault(s => s is > 0);
                if (realSlot is not null) lastInsertedSlot = realSlot;
                continue;
            }

            // Propagate to the groups that follow a prism group
            if (group.Category is ChannelFunctionCategory.OrientationChange
                or ChannelFunctionCategory.SymmetryChange)
            {
                if (group.Presets.All(p => p.WheelSlotIndex is null or 0)
                    && lastInsertedSlot is not null)
                {
                    // Records are immutable, so a copied group with copied presets replaces the
                    // list entry; the caller's list itself is changed.
                    groups[i] = group with
                    {
                        Presets = group.Presets.Select(p =>
                            p with { WheelSlotIndex = lastInsertedSlot }).ToList()
                    };
                }
            }
        }
    }

    /// <summary>
    /// Public entry point for <see cref="PropagatePrismWheelSlots"/>.
    /// </summary>
    public static void PropagatePrismWheelSlotsPublic(List<GdtfChannelFunctionGroup> groups)
        => PropagatePrismWheelSlots(groups);

    /// <summary>
    /// Checks run in a fixed order. The shutter and prism rules return as soon as they match, and
    /// the stop-rotation rules then apply to any channel type. Unmatched presets keep the
    /// function's category.
    /// </summary>
    private static ChannelFunctionCategory RefinePresetCategory(ChannelFunctionCategory functionCategory, string presetName, ChannelType channelType)
    {
        // Shutter: closed / blackout presets
        if (channelType == ChannelType.Shutter && functionCategory == ChannelFunctionCategory.RampUp)
        {
            // "close" and "blackout" match anywhere in the name, but "led off" only as the whole
            // name.
            var lowerName = presetName.ToLowerInvariant();
            if (lowerName.Contains("close") || lowerName.Contains("blackout")
                || lowerName == "led off")
            {
                return ChannelFunctionCategory.Close;
            }
        }

        // Prism: any range that isn't open/off inserts the prism
        if (channelType == ChannelType.Prism && functionCategory == ChannelFunctionCategory.OpenBeam)
        {
            var lower = presetName.ToLowerInvariant();
            // Example: "3-Facet" becomes PrismInsert, while "Open" or "No Function" keep OpenBeam.
            if (!lower.Contains("open") && !lower.Contains("off") && !lower.Contains("no func") && !lower.Contains("hole"))
            {
                return ChannelFunctionCategory.PrismInsert;
            }
        }

        var name = presetName.ToLowerInvariant();

        // Stopped rotation
        if (presetName.StartsWith("Stop", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("no rotation") || name.Contains("no rot"))
        {
            if (functionCategory is ChannelFunctionCategory.RotateClockwise or ChannelFunctionCategory.RotateCounter)
            {
                return ChannelFunctionCategory.StopRotation;
            }

            if (functionCategory == ChannelFunctionCategory.IndexRotate)
            {
                return ChannelFunctionCategory.PrismIndexing;
            }

            if (functionCategory is ChannelFunctionCategory.OrientationChange or ChannelFunctionCategory.SymmetryChange)
            {
                return ChannelFunctionCategory.StopCountRotation;
            }

            if (functionCategory is ChannelFunctionCategory.CosWave or ChannelFunctionCategory.SinWave)
            {
                return ChannelFunctionCategory.StopObjectRotate;
            }
        }

        return functionCategory;
    }

    private static string? ResolveWheelSlotColorHex(
        string? wheelName, int? wheelSlotIndex, IReadOnlyList<Models.Wheels.Wheel> wheels)
    {
        // WheelSlotIndex is 1-based, so null, 0 and negative values give no color.
        if (wheelSlotIndex is null or < 1) return null;

        // Find the actual wheel by name first, then fall back to matching by slot count
        Models.Wheels.Wheel? wheel = null;
        if (wheelName is not null)
        {
            // The wheel name is matched case-insensitively, and the first match in list order is
            // used.
            wheel = wheels.FirstOrDefault(w =>
                w.Name.Equals(wheelName, StringComparison.OrdinalIgnoreCase));
        }
        if (wheel is null)
        {
            // Try to find a wheel that has this slot (1-based indexing)
            var slotIdx = wheelSlotIndex.Value - 1;
            // Without a name match, it takes the first wheel that has at least that many slots.
            // For example, slot index 3 needs a wheel with three or more slots.
            wheel = wheels.FirstOrDefault(w => slotIdx < w.Slots.Count);
        }
        if (wheel is null) return null;

        // GDTF slots are 0-based in GetSlot, but WheelSlotIndex is 1-based
        var slot = wheel.GetSlot(wheelSlotIndex.Value - 1);
        if (slot?.Color is not { } color) return null;

        // Components are written as two uppercase hex digits each, so (255, 128, 0) becomes
        // "#FF8000".
        var (r, g, b) = color.ToRgb();
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Extracts instance number from GDTF attribute name.
    /// e.g. "Blade1B" → 1, "Pan2Fine" → 2, "Color3" → 3, "Gobo" → null
    /// </summary>
    internal static int? ExtractInstanceNumber(string attribute)
    {
        var match = InstanceNumberRegex.Match(attribute);
        // Returns null when the attribute has no digits, so the caller shows the bare base name.
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    private static int GetDefaultValue(Models.DmxModes.LogicalChannel lc)
    {
        // The first function that declares a default wins, in the order of the function list. The
        // value is in 8-bit terms and is clamped by the caller.
        foreach (var cf in lc.ChannelFunctions)
        {
            if (cf.Default.HasValue)
            {
                return cf.Default.Value.To8Bit;
            }
        }

        return 0;
    }

    private static string GetPrettyName(ChannelType channelType, int? instanceNumber, string? gdtfAttribute = null)
    {
        // Blade: preserve the letter suffix from the attribute (Blade1A vs Blade1B)
        if (channelType == ChannelType.Blade
            && gdtfAttribute != null && instanceNumber.HasValue)
        {
            var instance = instanceNumber.Value;
            // Strips "Blade" and the leading digits to keep the letter part. Example: "Blade1B" →
            // "1B" → "B", giving "Blade 1B". "Blade3Rot" keeps "Rot" (three letters) and gives
            // "Blade 3Rot". A suffix longer than three characters is dropped.
            var suffix = (gdtfAttribute.StartsWith("Blade", StringComparison.Ordinal) ? gdtfAttribute["Blade".Length..] : "")
                .TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            return suffix.Length > 0 && suffix.Length <= 3 ? $"Blade {instance}{suffix}" : $"Blade {instance}";
        }

        // Types not listed fall back to "Channel", which is then numbered by the same instance
        // rules.
        var baseName = channelType switch
        {
            ChannelType.Dimmer => "Dimmer",
            ChannelType.Shutter => "Shutter",
            ChannelType.Pan => "Pan",
            ChannelType.Tilt => "Tilt",
            ChannelType.Red => "Red",
            ChannelType.Green => "Green",
            ChannelType.Blue => "Blue",
            ChannelType.White => "White",
            ChannelType.Amber => "Amber",
            ChannelType.UV => "UV",
            ChannelType.Lime => "Lime",
            ChannelType.Mint => "Mint",
            ChannelType.Cyan => "Cyan",
            ChannelType.Magenta => "Magenta",
            ChannelType.Yellow => "Yellow",
            ChannelType.CTO => "CTO",
            ChannelType.CTB => "CTB",
            ChannelType.CTC => "CTC",
            ChannelType.CTP => "CTP",
            ChannelType.Tint => "Tint",
            ChannelType.ColorMacro => "Color",
            ChannelType.GoboWheel => "Gobo",
            ChannelType.Prism => "Prism",
            ChannelType.GoboIndex => "Gobo Rot",
            ChannelType.PrismIndex => "Prism Rot",
            ChannelType.Effect => "Effect",
            ChannelType.Animation => "Animation",
            ChannelType.AnimationIndex => "Animation Rot",
            ChannelType.Focus => "Focus",
            ChannelType.Zoom => "Zoom",
            ChannelType.Iris => "Iris",
            ChannelType.Frost => "Frost",
            ChannelType.Blade => "Blade",
            ChannelType.BladeRot => "Blade Rot",
            ChannelType.Control => "Control",
            ChannelType.Speed => "Speed",
            ChannelType.Macro => "Macro",
            _ => "Channel"
        };

        // Blade channels always show their instance number, even the first one.
        bool instanced = channelType is ChannelType.Blade or ChannelType.BladeRot;
        // Blade Rot uses the same numbering, for example "Blade Rot 1". A blade channel without
        // digits in its attribute stays "Blade".
        if (instanced && instanceNumber.HasValue)
        {
            return $"{baseName} {instanceNumber.Value}";
        }

        // Other types hide instance 1: "Pan1" shows as "Pan", while "Color3" shows as "Color 3".
        if (instanceNumber.HasValue && instanceNumber.Value > 1)
        {
            return $"{baseName} {instanceNumber.Value}";
        }

        return baseName;
    }

    /// <summary>
    /// Out-of-range values saturate, for example −1 → 0 and 300 → 255.
    /// </summary>
    private static byte ClampToByte(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// Keeps the wheel and slot order of the source. An image is loaded only for slots that name a
    /// media file.
    /// </summary>
    private static List<GdtfWheelData> ConvertWheels(IReadOnlyList<Models.Wheels.Wheel> wheels, GdtfFile gdtfFile)
    {
        var data = new List<GdtfWheelData>();
        foreach (var wheel in wheels)
        {
            var slots = new List<GdtfWheelSlotData>();
            foreach (var slot in wheel.Slots)
            {
                byte[]? imageData = null;
                if (!string.IsNullOrEmpty(slot.MediaFileName))
                {
                    imageData = gdtfFile.GetWheelImage(slot.MediaFileName);
                }

                int? facetCount = null;
                // An explicit facet list takes priority over a count parsed from the slot name. A
                // slot with neither has a null FacetCount.
                if (slot.PrismFacets is { Count: > 0 })
                {
                    facetCount = slot.PrismFacets.Count;
                }
                else if (TryParseFacetCountFromName(slot.Name, out int nameFacetCount))
                {
                    facetCount = nameFacetCount;
                }

                slots.Add(new GdtfWheelSlotData
                {
                    Name = slot.Name,
                    ImageData = imageData,
                    FacetCount = facetCount
                });
            }

            data.Add(new GdtfWheelData
            {
                Name = wheel.Name,
                Slots = slots
            });
        }

        return data;
    }

    private static bool TryParseFacetCountFromName(string name, out int count)
    {
        // Match: "3-Facet", "4-Facet", "5-Facet", "9-facet"
        var match = System.Text.RegularExpressions.Regex.Match(name, @"(\d+)\s*-?\s*[Ff]acet");
        if (match.Success && int.TryParse(match.Groups[1].Value, out count))
        {
            return true;
        }
        count = 0;
        return false;
    }

    /// <summary>
    /// Refines a function category for a single preset by its name and
    /// channel type.
    /// </summary>
    public static ChannelFunctionCategory RefinePresetCategoryPublic(
        ChannelFunctionCategory functionCategory,
        string presetName,
        ChannelType channelType) => RefinePresetCategory(functionCategory, presetName, channelType);
}
