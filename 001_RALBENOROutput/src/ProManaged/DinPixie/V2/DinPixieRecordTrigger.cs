/*
 * Pairs a channel number with a minimum byte value for triggering a recording.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieRecordTrigger(int Channel, byte Minimum);
