/*
 * Reference record pairing an outcome and status byte with optional detail bytes and an optional
 * invalid value.
 */
using System;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieOperationResult(
    DinPixieOperationOutcome Outcome,
    byte Status,
    ReadOnlyMemory<byte> Detail = default,
    DinPixieInvalidValue? InvalidValue = null)
{
    /// <summary>
    /// Not a positional parameter, so it stays at its default unless set in an initializer or a
    /// with expression.
    /// </summary>
    public DinPixieSettleRule SettledBy { get; init; }
}
