/*
 * Pairs a fixture with a virtual dimmer byte, keyed by that fixture's VirtualDimmer attribute.
 */
using RALBENOR.Data.Enums;
using System;

namespace RALBENOR.Mutations.Show;

public readonly record struct VirtualDimmerFlush(Guid FixtureId, byte Value)
{
    public AttributeKey Key => new(FixtureId, AttributeKind.VirtualDimmer);
}
