/*
 * Pairs a required fader view model with a FaderIndex whose changes are announced through the
 * generated reactive property. The fader is fixed at construction.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Data.ViewModels;

public partial class FaderInFixtureViewModel : ReactiveObject, IFaderInFixtureViewModel
{
    [Reactive]
    private ushort _faderIndex;
    private readonly IFaderViewModel _fader;

    public FaderInFixtureViewModel(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);
        _fader = fader;
    }

    public IFaderViewModel Fader => _fader;
}
