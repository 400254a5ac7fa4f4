namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// Raised when a tour of <see cref="PageId"/> ends; <see cref="Completed"/> is true only when it
/// was finished and marked as completed.
/// </summary>
public sealed class TutorialCompletedEventArgs(string pageId, bool completed) : EventArgs
{
    public string PageId { get; } = pageId;

    public bool Completed { get; } = completed;
}
