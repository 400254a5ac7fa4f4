/*
 * Routes MIDI and VST bank and program changes, and direct program triggers, to the bank and
 * program selected on ProgramViewModel, and also holds fixture-group and automation-list handlers.
 * VST changes enter through OnVstProgramChange, which calls OnVstProgramChangeAsync; that method
 * checks the license gate before calling OnBankOrProgramChange. Every selection is assigned
 * through TimingProvider.ExecuteInUIThreadAsync, and breadcrumbs record the start, the selection
 * and the end of each path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels.Show;
using Microsoft.Extensions.Logging;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, IPageNavigator, IShowSessionParticipant
{
    // Bank/Program Change -> select Bank and Program (MIDI-driven)
    private async Task OnBankOrProgramChange(ProgramChange programChange)
    {
        Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.Start", $"{programChange.ProgramChangeType}:{programChange.Value}");
        try
        {
            // The view model and its bank are read into locals once, so both lambdas below assign
            // to the same objects this call checked.
            var programVm = ProgramViewModel;
            var bankVm = programVm?.SelectedBank;
            if (programVm != null && bankVm != null)
            {
                var banks = programVm.Banks;
                // A Bank change is ignored when Value is not below the bank count; for example,
                // Value 4 with four banks selects nothing.
                if (banks != null && programChange.ProgramChangeType == Data.ProgramChangeType.Bank && programChange.Value < banks.Count)
                {
                    var selectedBank = banks[(int)programChange.Value];
                    // Skips the UI-thread assignment when the requested bank is already the
                    // selected one.
                    if (!bankVm.Equals(selectedBank))
                    {
                        Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.SelectBank");
                        await TimingProvider.ExecuteInUIThreadAsync(
                            () => programVm.SelectedBank = selectedBank, CancellationToken.None);
                        Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.BankSelected");
                    }
                }

                var programs = bankVm.Programs;
                // Bank and Program types are handled by separate branches, so one message changes
                // either the bank or the program, never both.
                if (programChange.ProgramChangeType == Data.ProgramChangeType.Program)
                {
                    var selectedProgram = PreselectProgram(programChange, programs);
                    if (selectedProgram != null)
                    {
                        Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.SelectProgram");
                        await TimingProvider.ExecuteInUIThreadAsync(
                            () => bankVm.SelectedProgram = selectedProgram, CancellationToken.None);
                        Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.ProgramSelected");
                    }
                }
            }
        }
        finally
        {
            // Written in finally so the End breadcrumb is recorded even when a selection throws.
            Breadcrumbs.Drop("MIDI", "ChangeBankOrProgram.End");
        }
    }
    
    /// <summary>
    /// Enumerates fixture manager groups for which no fixtures are found.
    /// </summary>
    private IEnumerable<IFixturesLogicalGroupViewModel> GetGroupsWithFixtures()
    {
        var allLogicalGroups = FixtureManagerGroups.ToArray();
        foreach (var group in allLogicalGroups)
        {
            var fixturesInGroup = GetFixturesFromGroup(group);
            // Groups that have any fixture are skipped, and a null result from
            // GetFixturesFromGroup counts as empty.
            if (fixturesInGroup != null && fixturesInGroup.Any()) continue;
            yield return group;
        }
    }
    private async Task OnCreateGroupFromSelected(System.Threading.CancellationToken token, string watermark = "")
    {
        // The selection is copied into an array so the emptiness check and later use see the same
        // set.
        var selected = _fixturePresenterCache?.SelectedFixtures?.ToArray();
        if (selected == null || !selected.Any())
        {
            await Services.DialogManager.ShowNotificationAsync(
                Localization.FindLocalizedStringOrReturnTheKey("Warning"),
                Localization.FindLocalizedStringOrReturnTheKey("YouMustSelectSomeFixtures"),
                token
            ).ConfigureAwait(false);
            return;
        }
    
        var notificationText = Localization.FindLocalizedStringOrReturnTheKey("EnterNewGroupName");
        // CreateNodeGroup runs only when the user confirms, and cancelling does nothing; the
        // watermark is passed as the input tip.
        await Services.DialogManager.ShowInputAsync(
            title: notificationText,
            message: string.Empty,
            tip: watermark,
            okPressed: CreateNodeGroup,
            cancelPressed: () => {},
            cancellationToken: token,
            okButtonText: "Create"
        ).ConfigureAwait(false);
    }
    
    /// <summary>
    /// The method is async void, so it catches every exception itself; otherwise a fault would
    /// escape to the synchronization context with no caller to observe it.
    /// </summary>
    private async void OnVstProgramChange(ProgramChange programChange)
    {
        // The crash-detection scope lasts until the method returns and is tagged with the change
        // type.
        using var scope = Utils.Analytics.CrashDetection.ThreadScope($"ProgramChange:{programChange.ProgramChangeType}");
        Breadcrumbs.Drop("MIDI", "ProgramChange.Start", $"{programChange.ProgramChangeType}:{programChange.Value}");
        try
        {
            await OnVstProgramChangeAsync(programChange);
        }
        catch (Exception e)
        {
            Breadcrumbs.Drop("MIDI", "ProgramChange.Error", e.Message);
            UiLogger.LogException(e);
        }
        // Because all exceptions are caught above, the End breadcrumb follows both success and
        // failure.
        Breadcrumbs.Drop("MIDI", "ProgramChange.End");
    }

    private async Task OnVstProgramChangeAsync(ProgramChange programChange)
    {
        try
        {
            UiLogger.LogDebug(
                $"Main: OnVstProgramChange {nameof(programChange.ProgramChangeType)}: {programChange.ProgramChangeType} {nameof(programChange.Value)}: {programChange.Value}");

            Breadcrumbs.Drop("MIDI", "ProgramChange.CheckLicense");
            var licensed = Services.LicenseGate.CanSwitchVstBanksAndPrograms;
            Utils.ClaudeDebugLog.Write($"  [GateCheck] CanSwitchVstBanksAndPrograms={licensed} caller=OnVstProgramChangeAsync");
            // Without the license the change is not applied, and the user sees only the localized
            // status message.
            if (!licensed)
            {
                var noLicense = Localization.FindLocalizedStringOrReturnTheKey(
                        "BankAndProgamSwitchingFromVstPluginLimitedByLicense");
                Status = noLicense;
            }
            else
            {
                await OnBankOrProgramChange(programChange);
            }
        }
        catch (Exception exception)
        {
            UiLogger.LogException(exception);
        }
    }
    
    private async Task OnVideoScreenSelectOneVideoEzouSyncClicked(object parameter)
    {
        var listService = AutomationListService;
        if (listService == null) return;
        
        // Collects the target ids from the parameter and the currently selected VST entries.
        var toRemove = TargetIdsOf(parameter, listService.SelectedVstEntries);
    
        // Removal, clearing the selection and refreshing the routes happen only when at least one
        // id was found.
        if (toRemove.Count > 0)
        {
            await listService.RemoveVstAutomationAsync(toRemove);
            listService.SelectedVstEntries.Clear();
            UpdateAutomationRoutesAction();
        }
    }

    public async void OnProgramTriggered(int programIndex, string? source)
    {
        var bankVm = ProgramViewModel?.SelectedBank;
        if (bankVm == null) return;

        var programs = bankVm.Programs;
        // Out-of-range indexes are ignored; for example, index 3 with three programs returns
        // without a selection.
        if (programIndex < 0 || programIndex >= programs.Count) return;

        var selectedProgram = programs[programIndex];
        // Uses reference equality, so the same program object is not selected again and no
        // breadcrumb is dropped.
        if (ReferenceEquals(bankVm.SelectedProgram, selectedProgram)) return;

        // The breadcrumb shows the trigger source, or the program name when no source is given.
        Breadcrumbs.Drop("MIDI", "ProgramTrigger.Select", source ?? selectedProgram.Name);
        await TimingProvider.ExecuteInUIThreadAsync(
            () => bankVm.SelectedProgram = selectedProgram, CancellationToken.None).ConfigureAwait(false);
        Breadcrumbs.Drop("MIDI", "ProgramTrigger.Selected");
    }

    private async void TriggerDelayedTestCrash()
    {
        // After a 20-second delay the method throws; being async void, the exception reaches the
        // synchronization context instead of a caller.
        await Task.Delay(20000);
        throw new Exception("Special crash after pressing E key for 3+ times");
    }
}
