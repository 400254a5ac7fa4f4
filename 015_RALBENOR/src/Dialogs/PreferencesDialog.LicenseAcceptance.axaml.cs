/*
 * Sets up the preferences dialog: the constructor registers the window with the open-window and
 * keyboard/mouse controllers and wires two handlers. A license acceptance request shows a modal
 * AboutView, and opening the window switches AboutWindow and ConnectedDevicesWindow to ready.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using RALBENOR.Localization;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    private readonly Guid _openTrackedDialogId;

    public PreferencesDialog(string applicationDirectoryPath, ApplicationSettings applicationSettings, LocalizationStrings localizationStrings)
    {
        InitializeComponent();
        _openTrackedDialogId = RalbenorVisualController.I.RegisterOpenWindow(this);
        VM.Initialize(applicationDirectoryPath, applicationSettings, localizationStrings);
        VM.LicenseAcceptance += VM_LicenseAcceptance;
        Opened += PreferencesDialog_Opened;
        KeyboardMouseEventsController.RegisterWindow(this, enableHighResMidi: true);
    }

    /// <summary>
    /// Completes only after the modal AboutView closes, and always returns true whatever the user
    /// did there.
    /// </summary>
    private async Task<bool> VM_LicenseAcceptance(RALBENOR.Utils.Models.SoftwareVersion newVersion)
    {
        AboutView aboutView = new();
        await aboutView.ShowDialog(this);
        return true;
    }

    private void PreferencesDialog_Opened(object? sender, EventArgs e)
    {
        if (OperatingSystem.IsWindows())
        {
            // Windows only: gives the device tree view an automation name taken from the localized
            // strings.
            global::Avalonia.Automation.AutomationProperties.SetName(ConnectedDevicesWindow.ConnectedDeviceTreeView,
                LocalizationStrings[System.Text.Json.JsonEncodedText.Encode("DeviceTreeViewAvaloniaUIAutomationProperties").ToString()]);
        }
        // Runs from Opened rather than the constructor, so both switch to ready only once the
        // window is shown.
        AboutWindow.SwitchToReady();
        ConnectedDevicesWindow.SwitchToReady();
    }
}
