using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Show;

// A bank is the user's grouping of programs. Each bank also holds a UI-side snapshot of the merge
// order ("base avf") used by MergeProcessManager's override aggregation - see design.md §24. The snapshot
// is not in the state tree: it is recomputed on every programmed-parent or fader-assignment change via
// FaderViewModel.CloneMergeConfigTo.
//
// Routing (design.md §24): faders not covered by any active override route via the snapshot bankOverrides[bankIndex] - NOT live.
//
// Selection, active program, and per-program name/color live native in the state tree
// (BankState.SelectedProgramId, ProgramState.Name/HexColor). See design.md §17 on identity:
// programs are referenced by ProgramId end-to-end; there is no slot-index side channel.
[ShowScoped]
public interface IBankViewModel : IMemento<BankState>, IDisposable
{
    /// <summary>
    /// The bank's id, which state and mutations use to refer to it.
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Whether the bank is the selected one in the UI.
    /// </summary>
    bool Selected { get; set; }

    /// <summary>
    /// True while the name field is being edited inline.
    /// </summary>
    bool IsRenaming { get; set; }

    // First item is the default/home value - automatically linked, not included in this list.
    // Persisted via BankState.LinkedValues (non-identifying string round-trip).
    // UI-side
    List<string> LinkedValues { get; set; }

    /// <summary>
    /// Whether playback wraps around from the last program to the first.
    /// </summary>
    bool Looped { get; set; }

    /// <summary>
    /// The bank's display name, as checked by ValidationFunc.
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// The bank's position among the banks.
    /// </summary>
    int Order { get; set; }

    /// <summary>
    /// Patching text for the bank, as shown on its row.
    /// </summary>
    string Patching { get; set; }

    /// <summary>
    /// The bank's program rows, in display order.
    /// </summary>
    ObservableCollection<IProgramViewModel> Programs { get; set; }

    // Row binding mirror of the tree's SelectedProgramId, null when this bank has no programs or none
    // is selected
    IProgramViewModel? SelectedProgram { get; set; }

    // UI-side flag that suppresses re-entrancy while BankCollectionViewModel swaps SelectedProgram between
    // rows during a dispatched selection.
    bool SelectedProgramIsChanging { get; set; }

    /// <summary>
    /// Checks a proposed bank name and returns false to reject it.
    /// </summary>
    Func<string, bool> ValidationFunc { get; set; }

    /// <summary>
    /// Checks a proposed name for the given program.
    /// </summary>
    Func<IProgramViewModel, string, bool> ProgramValidationFunc { get; set; }

    /// <summary>
    /// The program that runs automatically.
    /// </summary>
    int Autorun { get; set; }

    /// <summary>
    /// The show that owns this bank.
    /// </summary>
    IShowViewModel ParentShow { get; }

    delegate void ProgramChangedHandler(IProgramViewModel program);

    /// <summary>
    /// Raised with the program that changed.
    /// </summary>
    event ProgramChangedHandler ProgramChanged;

    /// <summary>
    /// Adds a program row built from state.
    /// </summary>
    void AddProgram(ProgramState state);

    // Called once after a bank's FadersReplayComplete lands with recordsDirty.
    // Walks Programs and dispatches every entry whose working-tree OrderIndex
    // disagrees with its current rendered position - not
    // AddProgram time, which would stamp OrderIndex on a still-pristine tree the
    // bootstrap baseline depends on
    void RecalculateOrderOfPrograms();

    /// <summary>
    /// Stops the program that is playing.
    /// </summary>
    void StopSelectedProgram();

    /// <summary>
    /// Completes once the switch of program now in flight has settled.
    /// </summary>
    Task WhenProgramSwitchSettled();

    // Dispatch-boundary write: cancel paths must call ProgramViewModel.CancelRename inline
    // instead, AddOnPropertyChangedEvent subscribes to this command
    ICommand RenameCommand { get; }
}
