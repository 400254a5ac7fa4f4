/*
 * Maps each resolved channel type to the attribute category it feeds, and answers colour-mix
 * membership and coarse/fine pairing questions about a type. Category lookup uses a fixed
 * dictionary, and any type missing from it yields Unknown. Fine types such as RedFine or PanFine
 * are not in that dictionary, so a caller wanting a fine byte's category should pass it through
 * CoarseVariant first. For each of the 16 types that IsFineVariant accepts,
 * FineVariant(CoarseVariant(x)) returns x again. VirtualDimmer is the exception to that round
 * trip: CoarseVariant turns it into Dimmer, whose fine partner is DimmerFine.
 */
namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Which <see cref="AttributeCategory"/> a resolved <see cref="ChannelType"/> feeds, plus helpers
/// for colour-mix membership and coarse/fine channel pairing.
/// </summary>
public static class ChannelTypeExtensions
{
    /// <summary>
    /// The channel type → attribute category map. Types not listed fall back to
    /// <see cref="AttributeCategory.Unknown"/>.
    /// </summary>
    private static readonly IReadOnlyDictionary<ChannelType, AttributeCategory> _byType =
        new Dictionary<ChannelType, AttributeCategory>
        {
            [ChannelType.Dimmer] = AttributeCategory.Intensity,
            [ChannelType.Shutter] = AttributeCategory.Intensity,
            [ChannelType.VirtualDimmer] = AttributeCategory.Intensity,

            [ChannelType.Pan] = AttributeCategory.Position,
            [ChannelType.Tilt] = AttributeCategory.Position,
            [ChannelType.PositionSpeed] = AttributeCategory.Position,

            [ChannelType.Red] = AttributeCategory.Colour,
            [ChannelType.Green] = AttributeCategory.Colour,
            [ChannelType.Blue] = AttributeCategory.Colour,
            [ChannelType.White] = AttributeCategory.Colour,
            [ChannelType.Amber] = AttributeCategory.Colour,
            [ChannelType.Uv] = AttributeCategory.Colour,
            [ChannelType.Lime] = AttributeCategory.Colour,
            [ChannelType.Mint] = AttributeCategory.Colour,
            [ChannelType.WarmWhite] = AttributeCategory.Colour,
            [ChannelType.RgbGeneric] = AttributeCategory.Colour,
            [ChannelType.Cyan] = AttributeCategory.Colour,
            [ChannelType.Magenta] = AttributeCategory.Colour,
            [ChannelType.Yellow] = AttributeCategory.Colour,
            [ChannelType.CmyGeneric] = AttributeCategory.Colour,
            [ChannelType.Cto] = AttributeCategory.Colour,
            [ChannelType.Ctb] = AttributeCategory.Colour,
            [ChannelType.ColorWheel] = AttributeCategory.Colour,
            [ChannelType.Ctc] = AttributeCategory.Colour,
            [ChannelType.Ctp] = AttributeCategory.Colour,
            [ChannelType.Tint] = AttributeCategory.Colour,

            [ChannelType.Gobo] = AttributeCategory.Gobo,
            [ChannelType.GoboRotation] = AttributeCategory.Gobo,
            [ChannelType.Prism] = AttributeCategory.Gobo,
            [ChannelType.PrismRotation] = AttributeCategory.Gobo,
            [ChannelType.Effect] = AttributeCategory.Gobo,
            [ChannelType.AnimationWheel] = AttributeCategory.Gobo,
            [ChannelType.AnimationWheelRotation] = AttributeCategory.Gobo,

            [ChannelType.Focus] = AttributeCategory.Beam,
            [ChannelType.Zoom] = AttributeCategory.Beam,
            [ChannelType.Iris] = AttributeCategory.Beam,
            [ChannelType.Frost] = AttributeCategory.Beam,
            [ChannelType.Blade] = AttributeCategory.Beam,
            [ChannelType.BladeRotation] = AttributeCategory.Beam,
            [ChannelType.BeamGeneric] = AttributeCategory.Beam,

            [ChannelType.Control] = AttributeCategory.Control,
            [ChannelType.SpeedTime] = AttributeCategory.Control,
            [ChannelType.Macro] = AttributeCategory.Control,
        };

    /// <summary>The category this channel feeds, or <see cref="AttributeCategory.Unknown"/> for an unmapped type.</summary>
    public static AttributeCategory GetCategory(this ChannelType type) =>
        _byType.TryGetValue(type, out AttributeCategory category) ? category : AttributeCategory.Unknown;

    /// <summary>True for one component of an additive mix (R/G/B, W/A/UV/L/MN/WW), its fine byte, or a generic RGB channel.</summary>
    public static bool IsRgbComponent(this ChannelType type)
    {
        // This check is narrower than "category is Colour". Cto, Ctb, Ctc, Ctp, Tint and
        // ColorWheel all map to Colour in the category table but are rejected here, so
        // IsColorChannel is also false for them. Fine bytes, which have no category entry, are
        // accepted, so RedFine passes even though GetCategory(RedFine) is Unknown. RgbGeneric is
        // accepted although FineVariant gives it no fine partner.
        return type is ChannelType.Red or ChannelType.Green or ChannelType.Blue
                    or ChannelType.White or ChannelType.Amber or ChannelType.Uv
                    or ChannelType.Lime or ChannelType.Mint or ChannelType.WarmWhite
                    or ChannelType.RgbGeneric
                    or ChannelType.RedFine or ChannelType.GreenFine or ChannelType.BlueFine
                    or ChannelType.WhiteFine or ChannelType.AmberFine or ChannelType.UvFine
                    or ChannelType.LimeFine or ChannelType.MintFine or ChannelType.WarmWhiteFine;
    }

    /// <summary>True for one component of a CMY subtractive mix (C/M/Y, their fine bytes, generic CMY).</summary>
    public static bool IsCmyComponent(this ChannelType type) =>
        type is ChannelType.Cyan or ChannelType.Magenta or ChannelType.Yellow
            or ChannelType.CmyGeneric
            or ChannelType.CyanFine or ChannelType.MagentaFine or ChannelType.YellowFine;

    /// <summary>True for a colour-mixing channel (RGB or CMY component).</summary>
    public static bool IsColorChannel(this ChannelType type) =>
        type.IsRgbComponent() || type.IsCmyComponent();

    /// <summary>True for an 8-bit-plus-fine-byte partner channel.</summary>
    public static bool IsFineVariant(this ChannelType type) =>
        type is ChannelType.DimmerFine or ChannelType.ShutterFine or ChannelType.PanFine
            or ChannelType.TiltFine or ChannelType.RedFine or ChannelType.GreenFine
            or ChannelType.BlueFine or ChannelType.WhiteFine or ChannelType.AmberFine
            or ChannelType.UvFine or ChannelType.LimeFine or ChannelType.MintFine
            or ChannelType.WarmWhiteFine or ChannelType.CyanFine or ChannelType.MagentaFine
            or ChannelType.YellowFine;

    /// <summary>
    /// The fine byte's paired 8-bit channel type; a virtual dimmer maps to the dimmer;
    /// identity for anything else.
    /// </summary>
    public static ChannelType CoarseVariant(this ChannelType type) => type switch
    {
        ChannelType.DimmerFine => ChannelType.Dimmer,
        ChannelType.ShutterFine => ChannelType.Shutter,
        ChannelType.PanFine => ChannelType.Pan,
        ChannelType.TiltFine => ChannelType.Tilt,
        ChannelType.RedFine => ChannelType.Red,
        ChannelType.GreenFine => ChannelType.Green,
        ChannelType.BlueFine => ChannelType.Blue,
        ChannelType.WhiteFine => ChannelType.White,
        ChannelType.AmberFine => ChannelType.Amber,
        ChannelType.UvFine => ChannelType.Uv,
        ChannelType.LimeFine => ChannelType.Lime,
        ChannelType.MintFine => ChannelType.Mint,
        ChannelType.WarmWhiteFine => ChannelType.WarmWhite,
        ChannelType.VirtualDimmer => ChannelType.Dimmer,
        ChannelType.CyanFine => ChannelType.Cyan,
        ChannelType.MagentaFine => ChannelType.Magenta,
        ChannelType.YellowFine => ChannelType.Yellow,
        _ => type,
    };

    /// <summary>
    /// The fine-resolution partner of <paramref name="type"/>, or null when there is none.
    /// </summary>
    public static ChannelType? FineVariant(this ChannelType type) => type switch
    {
        ChannelType.Dimmer => ChannelType.DimmerFine,
        ChannelType.Shutter => ChannelType.ShutterFine,
        ChannelType.Pan => ChannelType.PanFine,
        ChannelType.Tilt => ChannelType.TiltFine,
        ChannelType.Red => ChannelType.RedFine,
        ChannelType.Green => ChannelType.GreenFine,
        ChannelType.Blue => ChannelType.BlueFine,
        ChannelType.White => ChannelType.WhiteFine,
        ChannelType.Amber => ChannelType.AmberFine,
        ChannelType.Uv => ChannelType.UvFine,
        ChannelType.Lime => ChannelType.LimeFine,
        ChannelType.Mint => ChannelType.MintFine,
        ChannelType.WarmWhite => ChannelType.WarmWhiteFine,
        ChannelType.Cyan => ChannelType.CyanFine,
        ChannelType.Magenta => ChannelType.MagentaFine,
        ChannelType.Yellow => ChannelType.YellowFine,
        _ => null,
    };
}
