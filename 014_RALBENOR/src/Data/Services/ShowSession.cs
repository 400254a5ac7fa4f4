/*
 * Binds a numbered show view model to a CompositeDisposable lifetime and an optional callback for
 * tracking tasks. Disposing the session disposes everything added to Lifetime, after which Track
 * drops work instead of forwarding it.
 */
namespace RALBENOR.Data.Services;

using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using RALBENOR.ViewModels.Show;

public sealed class ShowSession : IDisposable
{
    private readonly CompositeDisposable lifetime = [];
    private readonly Action<Task>? track;
    private readonly ShowSelection? carriedSelection;

    public ShowSession(
        int number,
        IShowViewModel show,
        Action<Task>? track = null,
        ShowSelection? carriedSelection = null)
    {
        ArgumentNullException.ThrowIfNull(show);

        Number = number;
        Show = show;
        this.track = track;
        this.carriedSelection = carriedSelection;
    }

    public ShowSelection? CarriedSelection => carriedSelection;

    public int Number { get; }

    public IShowViewModel Show { get; }

    public string ShowName => Show.Name;

    public CompositeDisposable Lifetime => lifetime;

    /// <summary>
    /// True once Dispose has run, read from the disposable rather than kept as a separate flag.
    /// </summary>
    public bool IsEnded => lifetime.IsDisposed;

    public void Track(Task work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (IsEnded)
        {
            return;
        }

        // Without a callback, the work is accepted but not tracked.
        track?.Invoke(work);
    }

    public void Dispose() => lifetime.Dispose();

    public override string ToString() => $"#{Number} '{ShowName}'";
}
