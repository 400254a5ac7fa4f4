using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

/// <summary>
/// Bindable view-model for the DinPixieLoadingPage.
/// Threads the <see cref="IDinPixieOperation"/> progress + terminal
/// state through ReactiveUI. Progress / IsLinkLost / IsFinished are
/// ReactiveUI <see cref="ReactiveAttribute"/> fields so source-gen
/// emits the property-change notifier wiring at compile time.
/// </summary>
public sealed partial class DinPixieV2LoadingPageViewModel : ReactiveObject, IDinPixieV2LoadingPageViewModel, IDisposable
{
    private readonly CompositeDisposable _disposables = [];

    [Reactive] private ReadOnlyMemory<byte> _progress;
    [Reactive] private bool _isLinkLost;
    [Reactive] private bool _isFinished;

    public DinPixieV2LoadingPageViewModel(IDinPixieOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Wire up to the operation's three notifications. Each subscribe
        // is delivered on the UI scheduler.
        _disposables.Add(
            Observable
                .FromEventPattern(
                    h => operation.ProgressChanged += h,
                    h => operation.ProgressChanged -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Progress = operation.Progress));

        _disposables.Add(
            Observable
                .FromEventPattern(
                    h => operation.BecameLinkLost += h,
                    h => operation.BecameLinkLost -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => IsLinkLost = true));

        // Operation completion drives the Done button visibility.
        _disposables.Add(
            Observable
                .FromAsync(() => operation.Completion)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => IsFinished = true));

        // These reads come after the subscriptions, so an event raised during wiring is not lost,
        // and state that changed before construction still shows.
        Progress = operation.Progress;
        IsLinkLost = operation.IsLinkLost;
        IsFinished = operation.IsFinished;
    }

    /// <summary>
    /// Disposing detaches the event handlers and the completion subscription so the operation no
    /// longer updates this view-model.
    /// </summary>
    public void Dispose() => _disposables.Dispose();
}
