using Avalonia.Threading;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Mutations;
using RALBENOR.ViewModels;
using System;
using System.Threading.Tasks;

namespace RALBENOR.Services;

/// <summary>
/// Asks the user how to leave edit mode with pending changes. The decision is
/// read from <see cref="EditModeExitDialogViewModel"/> once the dialog closes.
/// </summary>
public sealed class AvaloniaExitConfirmationPresenter : IExitConfirmationPresenter
{
    private readonly IDialogService _dialogs;
    private readonly ILocalizationViewModel _localization;

    public AvaloniaExitConfirmationPresenter(IDialogService dialogs, ILocalizationViewModel localization)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    }

    public async Task<EditExitDecision> RequestExitDecisionAsync(EditChangeReview review)
    {
        ArgumentNullException.ThrowIfNull(review);

        // The view model is created before the dialog and read after it closes. The dialog writes
        // the user's choice into vm.Result.
        var vm = new EditModeExitDialogViewModel(review, _localization.Strings);

        // Marshals the dialog onto the UI thread and waits until it is closed, so this method may
        // be called from any thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
            _dialogs.ShowAsync(new EditModeExitDialog(vm)));

        // A closed window that produced no decision is treated as a cancel so
        // the user stays in edit mode rather than silently losing state.
        return vm.Result ?? new EditExitDecision(ExitAction.Cancel, Array.Empty<ChangeSelection>());
    }
}
