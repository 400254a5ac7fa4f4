namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// An item that should look as though there is a selection on it.
/// </summary>
public interface ISelectedLook
{
    /// <summary>
    /// Should the item be given a selection border?
    /// </summary>
    bool LooksSelected { get; }
}
