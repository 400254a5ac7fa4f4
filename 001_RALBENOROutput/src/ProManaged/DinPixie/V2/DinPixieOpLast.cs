/*
 * Immutable value record pairing an operation id with a kind byte and a status byte.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public readonly record struct DinPixieOpLast(ushort OpId, byte Kind, byte Status);
