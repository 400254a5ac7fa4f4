/*
 * Targets read through IPoisonStore.Read; the eleven members are numbered zero (ChannelMapOffset)
 * to ten (Position) in order.
 */
namespace RALBENOR.Merge.Security;

public enum PoisonTarget
{
    ChannelMapOffset,
    OutputTimingOffset,
    UniverseDriftRate,
    CalibrationOffset,
    UiGamma,
    OutputPixelDrift,
    FixtureImport,
    Frame,
    Speed,
    Intensity,
    Position
}
