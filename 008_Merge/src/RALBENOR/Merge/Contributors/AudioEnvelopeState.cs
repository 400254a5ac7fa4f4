/*
 * Mutable value pair holding an envelope level and the timestamp of its last update.
 */
namespace RALBENOR.Merge.Contributors;

public struct AudioEnvelopeState
{
    public double Value;
    public long LastTimestamp;
}
