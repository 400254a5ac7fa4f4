/*
 * Exposes one stream of program changes that follows whichever bank is currently selected.
 */
namespace RALBENOR.ViewModels;

using System;
using System.Linq;
using System.Reactive.Linq;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

public static class SelectedBankObservables
{
    /// <summary>
    /// Switch unsubscribes the previous bank's ProgramChanged handler on each selection change, and
    /// a null selection yields Never, so nothing is emitted until another bank is chosen.
    /// </summary>
    public static IObservable<IProgramViewModel> ProgramChangesOfTheSelectedBank(this IBanksProgramsViewModel banks) =>
        banks
        .WhenAnyValue(x => x.SelectedBank)
        .Select(bank => bank is null
            ? Observable.Never<IProgramViewModel>()
            : Observable.FromEvent<IBankViewModel.ProgramChangedHandler, IProgramViewModel>(
                a => bank.ProgramChanged += a,
                a => bank.ProgramChanged -= a))
        .Switch();
}
