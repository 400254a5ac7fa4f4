using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Models.LedMapping;

/// <summary>
/// One LED pixel on the mapping canvas as the arrangers move it: its place (relative centres), its
/// first DMX address, the faders it follows and its lock, visible and selected flags; its state is
/// taken and put back as a <see cref="LedPointState"/>.
/// </summary>
public interface ILedPoint : IMemento<LedPointState>
{
    double HorizontalRelativeCenter { get; set; }
    double VerticalRelativeCenter { get; set; }
    uint StartAddress { get; }
    ImmutableListWithValueSemantics<Guid> FaderIds { get; }
    bool IsLocked { get; set; }
    bool IsVisible { get; set; }
    bool IsSelected { get; set; }
}
