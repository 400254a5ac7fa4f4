using System.Text.Json.Serialization;
using RALBENOR.Data.Enums;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// One Virtual Dimmer value to seed during a restore, keyed by its fixture.
/// </summary>
public readonly record struct RestoredDimmer(Guid FixtureId, byte? Value) {
    /// <summary>
    /// The dimmer's attribute key.
    /// </summary>
    public AttributeKey Key => new(FixtureId, AttributeKind.VirtualDimmer);
}
