/*
 * Holds the name, loop delay and loop count for a recorded show.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieRecordShow(string Name, byte LoopDelay, ushort LoopCount);
