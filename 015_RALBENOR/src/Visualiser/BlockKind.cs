/*
 * Build block kinds Truss, Deck and Floor; default(BlockKind) is Truss, value 0.
 */
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Output.ProManaged.StandaloneShow;
using ReactiveUI;

namespace RALBENOR.Visualiser;

public enum BlockKind
{
    Truss,
    Deck,
    Floor
}
