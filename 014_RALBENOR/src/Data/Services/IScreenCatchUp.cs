namespace RALBENOR.Data.Services;

// One page's catch-up, as the coordinator sees it: whether it has noticed a show load
// it has not yet rebuilt from, and how to make it once it is on screen.
//
// REQ: the work is kept out of BaseLoadingViewModel and distributed over CatchUpWorker
// because rebuilding a heavy page takes long enough to read as a hang. The coordinator
// also needs this much: a load that lands while the rebuild is on screen sets the flag
// after the rebuild started, so it must be asked again after the one in hand.
public interface IScreenCatchUp
{
    /// <summary>
    /// True while any registered screen still has a show load it has not rebuilt from.
    /// </summary>
    bool IsCatchingUp { get; }

    // Registered by BaseLoadingViewModel for itself. Disposing the registration is what
    // the base does when its screen stops being the presented one.
    IDisposable Register(Func<bool> isCatchingUp);

    // Also says what must happen between two halves of one catch-up, for a screen whose
    // rebuild does not stop when a half runs out of budget but only gets far through the
    // pass the half before it began (see BaseLoadingViewModel.AddOnLoadedEvent).
    IDisposable Register(Func<bool> isCatchingUp, Func<bool> requestFrame);

    // Resolves once the frame in which every catching-up screen takes its half has been
    // rendered - the broadcast helpers wait on it rather than guessing at a sleep.
    Task NextFrameAsync();

    // For the ones that take no half: rendered phases, which the wait needs to know how
    // long a frame that includes them could go on.
    void Notify();
}
