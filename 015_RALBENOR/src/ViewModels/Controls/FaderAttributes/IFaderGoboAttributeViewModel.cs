/*
 * Gobo contract exposing gobo, prism and animation wheel collections; ChangeFaders takes the
 * fixture selection and a move mode explicitly.
 */
using System.Collections.ObjectModel;
using RALBENOR.Data.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IFaderGoboAttributeViewModel : IDisposable
{
    ReadOnlyObservableCollection<GoboWheelViewModel> Wheels { get; }
    ReadOnlyObservableCollection<PrismWheelViewModel> PrismWheels { get; }
    ReadOnlyObservableCollection<AnimationWheelViewModel> AnimationWheels { get; }
    /// <summary>
    /// Declared directly here, so this type does not inherit IFaderAttributeBase.
    /// </summary>
    bool IsAvailable { get; }

    void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode);
}
