/*
 * Holds a show header in which each frame record is one byte longer than its slots, and a present
 * OutputConfig selects the Psa2 format.
 */
namespace RALBENOR.Output.ProManaged.StandaloneShow;

public sealed record DinPixieShowHeader (string Name, uint SceneCount, ushort FrameRecordSize, byte? OutputConfig, bool PowerOn, byte LoopDelay, ushort LoopCount)
{
    public int SlotsPerFrame => FrameRecordSize - 1;

    public DinPixieShowFormat Format => OutputConfig.HasValue == true ? DinPixieShowFormat.Psa2 : DinPixieShowFormat.Psa1;
}
