/*
 * Private callbacks for the preferences view model, which turn results and errors into
 * notifications, property updates or log entries. A license check becomes a localized
 * notification, selected folders and downloaded database descriptions are stored in properties,
 * and exceptions go to the UI logger. A downloaded database description can be handed on to the
 * replace command, and audio clock changes are raised as property changes. The remaining helpers
 * copy the license ID to the clipboard and add or remove the manual trigger in the audio
 * configuration.
 */
namespace RALBENOR.Dialogs;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Licensing;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.DinPixieV2;
using RALBENOR.ViewModels.Dialogs;
using RALBENOR.ViewModels.Dialogs.Preferences;
using RALBENOR.Utils;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.Utils.Models;
using System.Reactive.Linq;
using DynamicData;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
{
    private async Task CheckLicenseAndNotifyAsync()
    {
        // The service returns a pair; a non-null error message takes precedence, so only the error
        // notification is shown and the entitled flag is not used.
        var (entitled, errorMessage) = await this._licenseService.CheckLicenseAsync();
        if (errorMessage is not null)
        {
            this.Services.NotificationService.Notify("LicenseChecked", errorMessage, NotificationLevel.Error);
            return;
        }

        var tier = this._licenseService.CurrentTier;
        // Both localized templates are passed the current tier through string.Format, so the
        // message names the tier whether the license is entitled or locked.
        var msg = entitled
            ? string.Format(this.FindLocalizedStringOrReturnTheKey("SettingsLicenseConfirmedEntitled"), tier)
            : string.Format(this.FindLocalizedStringOrReturnTheKey("SettingsLicenseConfirmedLocked"), tier);
        this.Services.NotificationService.Notify("LicenseChecked", msg, NotificationLevel.Info);
    }

    private void OnOutputDebugFolderSelected(string folder)
    {
        this.OutputDebugFolder = folder;
    }

    private void LogOutputDebugFolderError(Exception error)
    {
        // The null-conditional call means nothing is logged while UiLogger is null.
        this.UiLogger?.LogException(error);
    }

    private void LogDebugCommandError(Exception error)
    {
        this.UiLogger?.LogException(error);
    }

    private void LogLicenseCommandError(Exception error)
    {
        this.UiLogger?.LogException(error);
    }

    private void LogUpdateCheckError(Exception error)
    {
        this.UiLogger?.LogException(error);
    }

    private void SetLastDownloadedDatabase(DeviceDatabaseUpdateDescription updateDescription)
    {
        this.LastDownloadedDeviceDatabaseUpdateDescription = updateDescription;
    }

    private void LogDatabaseDownloadError(Exception error)
    {
        this.UiLogger?.LogException(error);
    }

    private void ReplaceDownloadedDatabase(DeviceDatabaseUpdateDescription updateDescription)
    {
        // The description is passed as the command parameter, so this callback only starts the
        // replacement.
        CommandExecutor.ExecuteCommand(this.ReplaceRalbenorDatabaseCommand, updateDescription);
    }

    private void LogDatabaseReplaceError(Exception error)
    {
        this.UiLogger.LogException(error);
    }

    private void ShowArtNetConfigsInvalidMessage(bool configsInvalid)
    {
        // The boolean argument is not read, so any call shows the invalid-configs message.
        this.OutputMessage = this.MessageArtNetConfigsInvalid;
    }

    private void ClearOutputMessage(bool configsInvalid)
    {
        // The argument is not read here either, so any call clears the message.
        this.OutputMessage = string.Empty;
    }

    private void RaiseAudioClockPropertiesChanged()
    {
        // Both properties are raised together so bindings reread the state text and the engaged
        // flag.
        this.RaisePropertyChanged(nameof(this.AudioClockStateText));
        this.RaisePropertyChanged(nameof(this.IsAudioClockEngaged));
    }

    private async Task CopyLicenseIdAsync(CancellationToken cancellationToken)
    {
        // A null or empty ID skips both the copy and the delay.
        if (!string.IsNullOrEmpty(this.LicenseId))
        {
            await this._platformInteropProvider.CopyToClipboardAsync(this.LicenseId, cancellationToken).ConfigureAwait(false);
            // After copying, this waits for the USB read/write timeout before finishing, and the
            // token can cancel either step.
            await this.TimingProvider.DelayAsync(AppConstraints.UsbDeviceReadWriteTimeout, cancellationToken).ConfigureAwait(false);
        }
    }

    private void SetManualTriggerEnabled(bool on)
    {
        // Without preferences or an audio config, nothing changes for either value of the flag.
        var ac = Preferences?.AudioConfig;
        if (ac is null)
        {
            return;
        }

        if (on)
        {
            // Index -1 marks the manual trigger, so it is added only when absent, at the head of
            // the list, and never twice.
            if (ac.FindTriggerByIndex(-1) is null)
            {
                ac.Triggers.Insert(0, CreateAutoBeatTrigger());
            }
        }
        else
        {
            var manual = ac.FindTriggerByIndex(-1);
            if (manual is not null)
            {
                // The result of Remove is discarded because the trigger was found just before.
                _ = ac.Triggers.Remove(manual);
            }
        }
    }
}
