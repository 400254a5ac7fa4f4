using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Models.State.MidiRemote;
using RALBENOR.Data.Models.State.Remote;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.Utils.OutputFormats;
using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>
/// Kinds of build pieces in the 3D stage view.
/// </summary>
public enum BlockKind
{
    Truss,
    Deck,
    Floor
}
