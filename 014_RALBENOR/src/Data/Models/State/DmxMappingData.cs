/*
 * Positional record holding a DMX universe and channel, with an optional trigger value that
 * defaults to null.
 */
namespace RALBENOR.Data.Models.State;

public sealed record DmxMappingData(ushort Universe, ushort Channel, byte? TriggerValue = null);
