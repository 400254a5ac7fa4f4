namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Per-function "home" value of a channel.
/// </summary>
/// <remarks>
/// Lookup order with two knobs:
/// <list type="number">
///   <item>Use the per-channel <c>EnrichedMetadata.DefaultValue</c> if non-null. Override
///         authored in the fixture definitions catalog takes precedence.</item>
///   <item>Fall back to channel-type convention: Pan / Tilt (and their fine channels) center = <c>128</c>;
///         everything else uses the channel's <c>Metadata.DefaultValue</c>.</item>
/// </list>
/// </remarks>
public static class HomePosition
{
    /// <summary>Home value of the virtual dimmer master.</summary>
    public const byte VirtualDimmerHome = 255;

    /// <summary>
    /// Computes the home value of a channel.
    /// </summary>
    /// <returns>The home <c>byte</c> (0-255).</returns>
    public static byte ForChannel(ChannelRecord channel)
        => ForMetadata(channel.Metadata.Function, channel.EnrichedMetadata?.DefaultValue, channel.Metadata.DefaultValue);

    /// <summary>
    /// Variant that accepts the channel type and the default values directly so callers
    /// without a <c>ChannelRecord</c> can compute a home without constructing one.
    /// </summary>
    public static byte ForMetadata(ChannelType channelType, byte? enrichedDefault, byte ledDefault = 0)
        => Compute(channelType, enrichedDefault, ledDefault);

    private static byte Compute(ChannelType function, byte? enrichedDefault, byte ledDefault)
    {
        // An enriched default wins even for Pan and Tilt, so an authored 0 there overrides the 128
        // centre.
        if (enrichedDefault.HasValue) return enrichedDefault.Value;
        // 128 is the midpoint of 0-255, so coarse and fine channels both rest there; a 16-bit pan
        // therefore homes to 128*256+128 = 32896, not exactly 32768.
        if (function is ChannelType.Pan or ChannelType.Tilt or ChannelType.PanFine or ChannelType.TiltFine) return 128;
        // With ForMetadata's default of 0, a caller that omits ledDefault homes every other
        // channel to 0.
        return ledDefault;
    }
}
