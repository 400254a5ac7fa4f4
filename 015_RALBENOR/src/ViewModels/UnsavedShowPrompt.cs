/*
 * Guards loading another show and exporting the current one behind a save prompt when any show
 * data is dirty. Both public methods pass a message key and a window requirement into one shared
 * flow: if nothing is dirty it allows the action at once, otherwise it asks Yes/No/Cancel. Yes
 * runs the injected save delegate, No proceeds without saving, and anything else stops. A save
 * that throws is logged and reported in a notification, and becomes false. A true result means the
 * caller may go on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Logger;
using RALBENOR.Dialogs;
using RALBENOR.Localization;

namespace RALBENOR.ViewModels
{
    /// <summary>
    /// Asks before replacing the loaded show with another workspace.
    /// </summary>
    public sealed class UnsavedShowPrompt : IUnsavedShowPrompt
    {
        private readonly IShowChangeViewModel _showChange;
        private readonly IDialogManager _dialogs;
        /// <summary>
        /// Injected save routine; any exception it throws counts as a failed save and is not passed
        /// on to the caller.
        /// </summary>
        private readonly Func<Task> _saveOpenShowAsync;
        /// <summary>
        /// Maps resource keys such as "SaveShow" to display text for the dialogs.
        /// </summary>
        private readonly Func<string, string> _localize;
        private readonly IRalbenorLogger _logger;

        /// <summary>
        /// Initializes a prompt with injected dialog and save delegates.
        /// </summary>
        public UnsavedShowPrompt(
            IShowChangeViewModel showChange,
            IDialogManager dialogs,
            Func<Task> saveOpenShowAsync,
            Func<string, string> localize,
            IRalbenorLogger logger)
        {
            _showChange = showChange ?? throw new ArgumentNullException(nameof(showChange));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _saveOpenShowAsync = saveOpenShowAsync ?? throw new ArgumentNullException(nameof(saveOpenShowAsync));
            _localize = localize ?? throw new ArgumentNullException(nameof(localize));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Confirms discarding unsaved show changes before loading another show.
        /// </summary>
        public Task<bool> ConfirmLeavingCurrentShowAsync(CancellationToken cancellationToken)
        {
            return ConfirmAndSaveIfNeededAsync(
                "OverwriteCurrentShowBeforeLoadingAnother",
                requireVisibleWindow: true,
                cancellationToken);
        }

        /// <summary>
        /// Confirms exporting the current on-screen show, saving unsaved changes first.
        /// </summary>
        public Task<bool> ConfirmExportingCurrentShowAsync(CancellationToken cancellationToken)
        {
            // Same flow as loading, except it passes false for requireVisibleWindow to the dialog
            // manager.
            return ConfirmAndSaveIfNeededAsync(
                "SaveShowBeforeExportMessage",
                requireVisibleWindow: false,
                cancellationToken);
        }

        private async Task<bool> ConfirmAndSaveIfNeededAsync(
            string messageKey,
            bool requireVisibleWindow,
            CancellationToken cancellationToken)
        {
            // A clean show skips the dialog entirely and allows the action.
            if (!_showChange.IsAnyDirty)
                return true;

            // ConfigureAwait(true) resumes on the captured synchronization context, so the save
            // and any follow-up notification run back on the calling context.
            var result = await _dialogs.ShowYesNoCancelDialogAsync(
                    _localize("SaveShow"),
                    _localize(messageKey),
                    cancellationToken,
                    requireVisibleWindow)
                .ConfigureAwait(true);

            switch (result)
            {
                case DialogResult.Yes:
                    return await TrySaveOpenShowAsync(cancellationToken).ConfigureAwait(true);
                case DialogResult.No:
                    return true;
                // Cancel, or any other DialogResult value, blocks the action without saving.
                default:
                    return false;
            }
        }

        private async Task<bool> TrySaveOpenShowAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _saveOpenShowAsync().ConfigureAwait(true);
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged, shown to the user and swallowed, so the caller gets false
                // rather than an exception.
                _logger.LogException(ex);
                await _dialogs.ShowNotificationAsync(
                        _localize("SaveError"),
                        _localize("CouldNotSaveTheShowBeforeLoadingAnother"),
                        cancellationToken)
                    .ConfigureAwait(true);
                return false;
            }
        }
    }
}
