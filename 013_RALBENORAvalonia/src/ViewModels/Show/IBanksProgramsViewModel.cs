/*
 * Contract for the view model that lists a show's banks and their programs. It has commands to
 * step to the first, last, previous, next or a random program or bank. It can also copy a bank
 * into another show and reorder programs or banks by index.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.Avalonia.ViewModels.Show;

public interface IBanksProgramsViewModel
{
    ObservableCollection<IBankViewModel> Banks { get; set; }
    
    IBankViewModel? SelectedBank { get; set; }
    
    void Open(IBankViewModel bank, IProgramViewModel program);
    
    ReactiveCommand<Unit, Unit> FirstProgramCommand { get; }
    
    ReactiveCommand<Unit, Unit> LastProgramCommand { get; }
    
    ReactiveCommand<Unit, Unit> RandomProgramCommand { get; }
    
    /// <summary>
    /// Unlike the first, last and random program commands, Previous and Next are nullable, so
    /// callers must handle a missing command.
    /// </summary>
    ReactiveCommand<Unit, Unit>? PrevProgramCommand { get; }
    
    ReactiveCommand<Unit, Unit>? NextProgramCommand { get; set; }

    ReactiveCommand<Unit, Unit>? NextBankCommand { get; set; }

    ReactiveCommand<Unit, Unit>? PrevBankCommand { get; set; }

    ReactiveCommand<Unit, Unit>? FirstBankCommand { get; set; }

    ReactiveCommand<Unit, Unit>? LastBankCommand { get; set; }

    ReactiveCommand<Unit, Unit>? RandomBankCommand { get; set; }

    /// <summary>
    /// This flag is settable from outside, alongside SelectedBank.
    /// </summary>
    bool SelectedBankChanging { get; set; }

    IShowViewModel? SelectedShow { get; set; }
    
    bool IsSelectedProgramFadeLiveOverride { get; }
    
    bool CanCopy(IShowViewModel targetShow, IBankViewModel bank);

    bool TargetHasEmptySlotsForFixturesFromSource(IShowViewModel target, IShowViewModel source);

    /// <summary>
    /// The CancellationToken lets a running copy be stopped before it finishes.
    /// </summary>
    Task CopyBankAsync(IShowViewModel targetShow, IBankViewModel bank, CancellationToken cancellationToken);

    void NotifyShowUpdated();

    void ReorderProgramsInActiveBank(int fromIndex, int toIndex);

    void ReorderBanksInShow(int fromIndex, int toIndex);
}
