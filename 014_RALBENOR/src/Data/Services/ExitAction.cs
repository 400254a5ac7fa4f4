namespace RALBENOR.Data.Services;

/// <summary>
/// Stay keeps the user in the editor.
/// </summary>
public enum ExitAction
{
    Save,
    Discard,
    Stay,
    /// <summary>A prompt closed without a decision; like Stay, the user stays in the editor.</summary>
    Cancel = Stay,
}
