namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Bridges the window close event into the platform-neutral output code.
/// </summary>
public static class ExternalDisplayCloseSignal
{
    public static event Action<string>? UserCloseRequested;

    internal static void RaiseUserCloseRequested(string localId)
    {
        // Null or empty ids are dropped without notifying any subscriber.
        if (string.IsNullOrEmpty(localId))
            return;

        try
        {
            // Invocation stops at the first subscriber that throws, so later subscribers miss that
            // close request.
            UserCloseRequested?.Invoke(localId);
        }
        catch
        {
            // Must never let a subscriber exception escape into the window's close handler.
        }
    }
}
