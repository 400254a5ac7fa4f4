/*
 * Pairs a zoom channel with the full beam angle, in degrees, at its minimum and maximum.
 */
namespace RALBENOR.Rendering.Stage.Profiles;

public sealed record ZoomCapability(
    ChannelRef Channel,
    float FullAngleAtMinDegrees,
    float FullAngleAtMaxDegrees);
