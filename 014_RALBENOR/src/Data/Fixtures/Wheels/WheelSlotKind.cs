namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// The kind of element a wheel slot is — a paint, a gobo, or a prism. Controls which synthetic
/// wheel-specific slot colors apply and how a filter or prism indicator is stamped over a slot.
/// </summary>
public enum WheelSlotKind
{
    /// <summary>
    /// Values are explicit so they stay stable if members are reordered.
    /// </summary>
    Colour = 0,
    Gobo = 1,
    Prism = 2,
    Effect = 3,
    /// <summary>A physical wheel's slots (gobo and animation wheels); the same as <see cref="Gobo"/>.</summary>
    Wheel = Gobo,
    /// <summary>Prism positions; the same as <see cref="Prism"/>.</summary>
    Position = Prism,
}
