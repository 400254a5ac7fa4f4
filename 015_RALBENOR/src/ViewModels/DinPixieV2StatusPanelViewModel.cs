using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

/// <summary>
/// Bindable view-model for the DinPixie status panel.
/// Drives one <see cref="DinPixieUnitSnapshot"/> at a time and marshals
/// <see cref="IDinPixieUnit.Changed"/> onto a <see cref="RxApp.MainThreadScheduler"/>
/// observable so that the UI thread never receives a Changed-driven property
/// update off the scheduler. Source-generated <see cref="ReactiveAttribute"/>
/// fields keep all four properties in sync.
/// </summary>
public sealed partial class DinPixieV2StatusPanelViewModel : ReactiveObject, IDinPixieV2StatusPanelViewModel, IDisposable
{
    private readonly CompositeDisposable _disposables = [];

    [Reactive] private DinPixieUnitKind _kind;
    [Reactive] private bool _hasSnapshot;
    [Reactive] private bool _isStale;
    [Reactive] private DateTime _lastFrameTime;

    public DinPixieV2StatusPanelViewModel(IDinPixieUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);

        _disposables.Add(
            Observable
                .FromEventPattern(
                    handler => unit.Changed += handler,
                    handler => unit.Changed -= handler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => ApplySnapshot(unit.Snapshot)));

        // Apply the unit's initial snapshot now so that the panel paints correctly
        // even before the first Changed event has fired.
        ApplySnapshot(unit.Snapshot);
    }

    /// <summary>
    /// All four properties are taken from one snapshot read, so they describe the same moment.
    /// </summary>
    private void ApplySnapshot(DinPixieUnitSnapshot snapshot)
    {
        Kind = snapshot.Kind;
        HasSnapshot = snapshot.HasSnapshot;
        IsStale = snapshot.IsStale;
        LastFrameTime = snapshot.LastFrameTime;
    }

    /// <summary>
    /// Disposing removes the Changed handler, so the unit stops holding a reference to this
    /// view-model.
    /// </summary>
    public void Dispose() => _disposables.Dispose();
}
