/*
 * Shows the save-palette dialog and returns the answer its view model holds once the dialog
 * finishes. The constructor requires a non-null dialog service and localization source, whose
 * strings feed the view model.
 */
using Avalonia.Threading;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.ViewModels;
using System;
using System.Threading.Tasks;

namespace RALBENOR.Services;

/// <summary>
/// Opens the "save changes to a new palette" dialog and returns the user's
/// answer from its view model.
/// </summary>
public sealed class AvaloniaPaletteSavePrompt : IPaletteSavePrompt
{
    private readonly IDialogService _dialogs;
    private readonly ILocalizationViewModel _localization;

    public AvaloniaPaletteSavePrompt(IDialogService dialogs, ILocalizationViewModel localization)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    }

    public async Task<PaletteSaveAnswer> AskAsync(PaletteDraft draft, string suggestedName)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var vm = new SavePaletteDialogViewModel(draft, suggestedName, _localization.Strings);

        // Showing goes through the UI dispatcher, so this works from any thread. Awaiting it
        // ensures Result is read only after the dialog task completes.
        await Dispatcher.UIThread.InvokeAsync(() =>
            _dialogs.ShowAsync(new SavePaletteDialog(vm)));

        return vm.Result;
    }
}
