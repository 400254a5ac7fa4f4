namespace RALBENOR.Services;

/// <summary>Runs once when the app is shutting down.</summary>
public interface IAppShutdown
{
    /// <summary>
    /// The cleanup action is run as part of the shutdown.
    /// </summary>
    void Shutdown(Action cleanup);
}
