namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Snap setting of a GDTF logical channel.
/// </summary>
public enum SnapMode
{
    No,
    Yes,
    On,
    Off
}
