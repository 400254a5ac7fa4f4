/*
 * Immutable value record holding an operation id, a kind byte and two uint millisecond-named
 * fields.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public readonly record struct DinPixieOpRunning(
    ushort OpId,
    byte Kind,
    uint WorstMs,
    uint StartedMs);
