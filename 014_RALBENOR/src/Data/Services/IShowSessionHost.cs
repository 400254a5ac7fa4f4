/*
 * Exposes the current show session, which may be null, and registers participants, each
 * registration returning an IDisposable.
 */
using System.Reactive.Disposables;

namespace RALBENOR.Data.Services;

public interface IShowSessionHost
{
    ShowSession? CurrentSession { get; }

    IDisposable Register(IShowSessionParticipant participant);
}
