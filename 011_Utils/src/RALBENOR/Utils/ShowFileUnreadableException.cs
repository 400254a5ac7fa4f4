namespace RALBENOR.Utils;

/// <summary>
///   A Show file could not be read. <see cref="FilePath"/> names the file;
///   the cause is kept as the inner exception.
/// </summary>
public sealed class ShowFileUnreadableException(string filePath, Exception cause)
    : IOException($"'{Path.GetFileName(filePath)}' can't be read: {cause.Message}", cause)
{
    /// <summary>
    /// Kept as given, so FilePath may hold a full path while the message shows only its file name.
    /// </summary>
    readonly string _filePath = filePath;

    /// <summary>
    /// The full path as passed in, for callers that need more than the file name in the message.
    /// </summary>
    public string FilePath => _filePath;

    /// <summary>
    ///   True when the inner exception is one <see cref="IsInUseCause"/>
    ///   accepts.
    /// </summary>
    public bool IsInUse => IsInUseCause(InnerException);

    /// <summary>
    ///   True when the failure is an <c>IOException</c> - the base of every
    ///   sharing violation - or an <c>UnauthorizedAccessException</c>.
    /// </summary>
    public static bool IsInUseCause(Exception? cause)
        => cause is IOException or UnauthorizedAccessException;
}
