using System.Reactive;
using System.Reactive.Linq;
using RALBENOR.Data;
using ReactiveUI;

namespace RALBENOR.Midi;

/// <summary>
/// Port scanning and selection: a selected port is opened (a MIDI port of an output device
/// through the device provider, any other port through the backend), the outcome is published
/// on <see cref="InputSelected"/> and the choice is kept in the MIDI config; after each scan the
/// chosen port is reopened when it comes back.
/// </summary>
public abstract partial class MidiServiceBase
{
    private ReactiveCommand<Unit, Unit> CreateScanForDevicesCommand()
    {
        var command = ReactiveCommand.Create(ScanForDevices);
        command.ThrownExceptions.Subscribe(ex => Logger.LogException(ex));
        return command;
    }

    private void SaveConfig(IAppSettings appSettings, MidiPortItem input)
    {
        // The same port again (e.g. a re-raised property) is already open.
        if (ReferenceEquals(input, selectedPort))
            return;

        var config = MidiConfig;
        if (!ApplySelection(input) || config is null)
            return;
        config.SelectedInputName = input.Name;
        appSettings.MidiConfig = config;
    }

    /// <summary>Opens the port and publishes the outcome on <see cref="InputSelected"/>.</summary>
    private bool ApplySelection(MidiPortItem input)
    {
        selectedPort = input;
        bool succeeded = input == NO_INPUT || TryOpen(input);
        if (!succeeded)
            selectedPort = NO_INPUT;

        inputSelected.OnNext(new MidiInputSelection(input, succeeded));
        return succeeded;
    }

    private bool TryOpen(MidiPortItem input)
    {
        try
        {
            OpenInputDevice(input);
            // A backend that cannot open the port falls back to NO_INPUT.
            return device is not null || SelectedInput == input;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Called by the backends after a scan with the names of the ports now present. The chosen port
    /// (the selected one, else the one named in the config) is reopened when it has come back.
    /// </summary>
    protected void FollowChosenInput(IReadOnlyList<string> availableNames)
    {
        string? chosen = SelectedInput is { } selected && selected != NO_INPUT
            ? selected.Name
            : MidiConfig?.SelectedInputName;
        if (string.IsNullOrEmpty(chosen))
            return;

        if (!availableNames.Contains(chosen))
        {
            // Gone: forget that it is open, so it is reopened once it is back.
            if (selectedPort.Name == chosen)
                selectedPort = NO_INPUT;
            return;
        }

        if (selectedPort.Name == chosen)
            return;

        var port = Inputs.FirstOrDefault(p => p.Name == chosen);
        if (port is null)
            return;

        if (SelectedInput == port)
            ApplySelection(port);
        else
            SelectedInput = port;
    }
}
