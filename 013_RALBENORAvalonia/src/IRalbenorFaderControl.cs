using Avalonia;

namespace RALBENOR.Avalonia;

/// <summary>
/// What the fader's shared pointer handling (ProcessClick, ProcessMouseMove) reads and moves on a
/// fader control: its state, the region it lives in, the drag anchor and its thumb.
/// </summary>
public interface IRalbenorFaderControl
{
    bool Enabled { get; set; }
    bool IsSelected { get; set; }
    bool IsInverted { get; set; }
    bool IsMoved { get; set; }
    Rect FixturesRegion { get; set; }
    double MousePressedY { get; set; }
    double ThumbPosition { get; set; }
    double ThumbPositionMin { get; set; }
    double ThumbPositionMax { get; set; }
    void UpdateThumbYPosition();
}
