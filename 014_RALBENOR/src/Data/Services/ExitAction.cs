namespace RALBENOR.Data.Services;

/// <summary>
/// Stay keeps the user in the editor.
/// </summary>
public enum ExitAction
{
    Save,
    Discard,
    Stay
}
