/*
 * Exposes the running tempo in BPM and the transport's PPQ position.
 */
namespace RALBENOR.Merge;

public interface IRunningTempo
{
    double Bpm { get; }
}

public interface IRunningTransport
{
    double PpqPosition { get; }
}
