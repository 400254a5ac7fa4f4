namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Master setting of a GDTF logical channel.
/// </summary>
public enum MasterMode
{
    None,
    Grand,
    Group
}
