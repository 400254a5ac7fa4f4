using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Runtime classification of channel types: the designer's palette families
/// and the crosswalk from <see cref="ChannelType"/> to <see cref="AttributeKind"/>.
/// </summary>
public static class ChannelKinds
{
    // ========== Designer palette family ==========

    /// <summary>
    /// The five categories offered as palette families.
    /// <see cref="AttributeCategory.Unknown"/> and
    /// <see cref="AttributeCategory.Control"/> are not among them.
    /// </summary>
    public static IReadOnlyList<AttributeCategory> PaletteFamilies { get; } =
    [
        AttributeCategory.Intensity, AttributeCategory.Position, AttributeCategory.Colour,
        AttributeCategory.Gobo, AttributeCategory.Beam,
    ];

    /// <summary>
    /// Parses a member name back to its palette family, comparing ordinally
    /// against <see cref="PaletteFamilies"/>. Names outside that list,
    /// "Unknown" included, are rejected.
    /// </summary>
    public static bool TryParsePaletteFamily(string name, out AttributeCategory family)
    {
        // Iterating PaletteFamilies rather than calling Enum.TryParse keeps Unknown, Control and
        // numeric strings such as "2" from parsing as a family.
        foreach (var candidate in PaletteFamilies)
        {
            // Case-sensitive match on the enum member name, so "colour" or "COLOUR" fails and only
            // exact names such as "Colour" succeed; null or empty input never matches.
            if (string.Equals(candidate.ToString(), name, StringComparison.Ordinal))
            {
                // The first match wins; the list holds no duplicates, so order only affects which
                // check runs first.
                family = candidate;
                return true;
            }
        }

        // Unknown is the out value on failure, so callers that ignore the return value still get a
        // category outside PaletteFamilies.
        family = AttributeCategory.Unknown;
        return false;
    }

    // ========== Rung ↔ AttributeKind crosswalk ==========

    /// <summary>
    /// Single-sub-attribute capability per channel type, with the Fine forms
    /// folded into their coarse counterparts. Types without a dedicated
    /// capability map to <see cref="AttributeKind.Other"/>.
    /// </summary>
    public static AttributeKind ToAttributeKind(this ChannelType type) => type switch
    {
        ChannelType.Pan or ChannelType.PanFine              => AttributeKind.Pan,
        ChannelType.Tilt or ChannelType.TiltFine            => AttributeKind.Tilt,
        ChannelType.Red or ChannelType.RedFine              => AttributeKind.Red,
        ChannelType.Green or ChannelType.GreenFine          => AttributeKind.Green,
        ChannelType.Blue or ChannelType.BlueFine            => AttributeKind.Blue,
        ChannelType.White or ChannelType.WhiteFine          => AttributeKind.White,
        ChannelType.Amber or ChannelType.AmberFine          => AttributeKind.Amber,
        ChannelType.Uv or ChannelType.UvFine                => AttributeKind.UltraViolet,
        ChannelType.Lime or ChannelType.LimeFine            => AttributeKind.Lime,
        ChannelType.Cyan or ChannelType.CyanFine            => AttributeKind.Cyan,
        ChannelType.Magenta or ChannelType.MagentaFine      => AttributeKind.Magenta,
        ChannelType.Yellow or ChannelType.YellowFine        => AttributeKind.Yellow,
        ChannelType.Mint or ChannelType.MintFine            => AttributeKind.Mint,
        ChannelType.WarmWhite or ChannelType.WarmWhiteFine  => AttributeKind.WarmWhite,
        ChannelType.Cto or ChannelType.Ctb or ChannelType.Ctc
            or ChannelType.Ctp or ChannelType.Tint          => AttributeKind.ColorCorrection,
        ChannelType.RgbGeneric or ChannelType.CmyGeneric or ChannelType.ColorWheel
                                                            => AttributeKind.Color,
        ChannelType.Gobo or ChannelType.GoboRotation        => AttributeKind.Gobo,
        ChannelType.Prism or ChannelType.PrismRotation      => AttributeKind.Prism,
        ChannelType.Effect or ChannelType.AnimationWheel
            or ChannelType.AnimationWheelRotation           => AttributeKind.GoboEffect,
        ChannelType.Iris                                    => AttributeKind.Iris,
        ChannelType.Shutter or ChannelType.ShutterFine      => AttributeKind.Strobe,
        ChannelType.Zoom                                    => AttributeKind.Zoom,
        ChannelType.Focus                                   => AttributeKind.Focus,
        ChannelType.Frost                                   => AttributeKind.Frost,
        ChannelType.Blade or ChannelType.BladeRotation      => AttributeKind.Framing,
        ChannelType.BeamGeneric                             => AttributeKind.BeamOther,
        ChannelType.VirtualDimmer                           => AttributeKind.VirtualDimmer,
        ChannelType.Dimmer or ChannelType.DimmerFine        => AttributeKind.Intensity,
        ChannelType.PositionSpeed                           => AttributeKind.Speed,
        _                                                   => AttributeKind.Other,
    };

    // ========== Designer palette family ==========

    /// <summary>
    /// The channel type's palette family: the category of its coarse variant,
    /// with <see cref="AttributeCategory.Control"/> reported as
    /// <see cref="AttributeCategory.Unknown"/>.
    /// </summary>
    public static AttributeCategory PaletteFamily(this ChannelType type) =>
        type.CoarseVariant().GetCategory() is { } category and not AttributeCategory.Control
            ? category
            : AttributeCategory.Unknown;
}
