using System.Reactive.Disposables;

namespace RALBENOR.Data.Services;

// Attaches to the current ShowSession after its Bootstrap stream has been subscribed and
// before the session publishes a start observation. Current-session reads and writes go through
// the supplied session; its bootstrap-close gate is already open.
public interface IShowSessionParticipant
{
    /// <summary>
    /// Decides the order in which this participant is attached, relative to the others.
    /// </summary>
    ShowSessionPhase Phase { get; }

    /// <summary>
    /// Anything added to sessionLifetime is disposed when the session ends.
    /// </summary>
    void Attach(ShowSession session, CompositeDisposable sessionLifetime);
}
