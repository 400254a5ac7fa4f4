/*
 * Provides a settings dialog for a device with two DMX ports. It builds on the single-port dialog
 * base by adding a second set of editable parameters, a standalone-show control and a device-init
 * command. Loading disables the device, sends the init command, reads port 2 into both an
 * on-device snapshot and the editable copy, imports the show header, then runs the base load. The
 * Send button is enabled when either port's edited values differ from what was read. Writing stops
 * a playing show, writes the base values and then port 2, and restarts the show only if it had
 * been playing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DORMEREL.Devices.Data;
using RALBENOR.Audio;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.ProManaged;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

/// <summary>
/// ViewModel for the settings of a specific DMX USB Pro Mk2 device instance.
/// </summary>
public sealed partial class DmxUsbProMk2SettingsDialogViewModel : DmxUsbProDialogViewModel, IStandaloneShowSupportingViewModel
{
    #region Private members

    /// <summary>
    /// The source generator turns this field into the DmxUsbProParamsOnDevicePort2 property, which
    /// raises change notifications. It holds the port 2 values last read from the device, the
    /// baseline that edits are compared against.
    /// </summary>
    [Reactive] private DmxUsbProParamsType _dmxUsbProParamsOnDevicePort2;
    /// <summary>
    /// This class creates and owns this object, so Dispose releases it.
    /// </summary>
    private readonly DmxUsbProParameters _port2Parameters = new();
    private readonly IStandaloneShowControlViewModel _standaloneShowViewModel;
    private readonly ICommand initializeDmxUsbProMk2DeviceCommand;
    private readonly ICommand setBreakTimeDefaultForAllPortsCommand;
    private readonly ICommand setMarkAfterBreakDefaultForAllPortsCommand;
    private readonly ICommand setPacketRefreshRateDefaultForAllPortsCommand;
    private readonly ICommand setPacketRefreshRateFastestForAllPortsCommand;
    private readonly ICommand setBreakTimeDefaultForPort2Command;
    private readonly ICommand setMarkAfterBreakDefaultForPort2Command;
    private readonly ICommand setPacketRefreshRateDefaultForPort2Command;
    private readonly ICommand setPacketRefreshRateFastestForPort2Command;

    #endregion
    
    public DmxUsbProMk2SettingsDialogViewModel(ViewModelServices services, IOutputService outputService,
        DeviceConfigState config, DeviceRuntimeState runtimeState) :
        base(services, outputService, config, runtimeState)
    {
        var dmx1 = Localization.FindLocalizedStringOrReturnTheKey("DMX1");
        var dmx2 = Localization.FindLocalizedStringOrReturnTheKey("DMX2");
        var both = Localization.FindLocalizedStringOrReturnTheKey("BothPortsDmx1AndDmx2");
        
        // Each choice pairs a byte taken from ActiveOutputType with a localized label. These are
        // the output-port options offered by the standalone-show control.
        var standaloneShowActiveOutputTypes = new List<LocalizedValue<byte>>()
        {
            new((byte)ActiveOutputType.DmxUsbProMk2_Dmx1, dmx1),
            new((byte)ActiveOutputType.DmxUsbProMk2_Dmx2, dmx2),
            new((byte)ActiveOutputType.DmxUsbProMk2_Both, both),
        };
        
        // The lambda lets the show control write its chosen port index back to the device through
        // the Mk2 interface.
        _standaloneShowViewModel = new StandaloneShowControlViewModel(services, DeviceAsDmxUsbProMk2, this, 
            standaloneShowActiveOutputTypes, 1, 512,
            updatePortIndex => DeviceAsDmxUsbProMk2.StandaloneShowUpdatePortIndex = updatePortIndex);
        // The property reads the backing field, which is still null at this point in construction,
        // so the task-based init command is created here.
        if (InitializeDmxUsbProMk2DeviceCommand == null)
        {
            initializeDmxUsbProMk2DeviceCommand = InitializeDmxUsbProMk2DeviceCommand_CreateFromTask();
        }

        setBreakTimeDefaultForAllPortsCommand = SetBreakTimeDefaultForAllPortsCommand_Create();
        setMarkAfterBreakDefaultForAllPortsCommand = SetMarkAfterBreakDefaultForAllPortsCommand_Create();
        setPacketRefreshRateDefaultForAllPortsCommand = SetPacketRefreshRateDefaultForAllPortsCommand_Create();
        setPacketRefreshRateFastestForAllPortsCommand = SetPacketRefreshRateFastestForAllPortsCommand_Create();
        setBreakTimeDefaultForPort2Command = SetBreakTimeDefaultForPort2Command_Create();
        setMarkAfterBreakDefaultForPort2Command = SetMarkAfterBreakDefaultForPort2Command_Create();
        setPacketRefreshRateDefaultForPort2Command = SetPacketRefreshRateDefaultForPort2Command_Create();
        setPacketRefreshRateFastestForPort2Command = SetPacketRefreshRateFastestForPort2Command_Create();

        // This runs only after every command field is assigned, so the override below passes the
        // null check and runs the base startup commands.
        InvokeStartupCommands();
    }

    /// <summary>
    /// The cast throws InvalidCastException if the base Device is not a Mk2 device.
    /// </summary>
    private IDmxUsbProMk2Device DeviceAsDmxUsbProMk2 => (IDmxUsbProMk2Device)Device;

    #region Properties

    /// <summary>
    /// The DMX USB Pro parameters handled via the <see cref="DmxUsbProMk2SettingsDialogViewModel"/> for port 2.
    /// </summary>
    public DmxUsbProParameters Port2Parameters => _port2Parameters;

    public IStandaloneShowControlViewModel StandaloneShowViewModel => _standaloneShowViewModel;

    #endregion
    
    /// <summary>
    /// A call made before the constructor assigns the init command finds the field null and does
    /// nothing. The explicit call at the end of the constructor does the real startup.
    /// </summary>
    protected override void InvokeStartupCommands()
    {
        if (initializeDmxUsbProMk2DeviceCommand != null)
        {
            base.InvokeStartupCommands();
        }
    }

    protected override void SetAllParametersToDefaultCommandImplementation()
    {
        // Resets break time, mark-after-break and refresh rate to their defaults on both ports.
        // The "fastest" refresh-rate command is deliberately not part of a reset.
        CommandExecutor.ExecuteCommand(setBreakTimeDefaultForAllPortsCommand);
        CommandExecutor.ExecuteCommand(setMarkAfterBreakDefaultForAllPortsCommand);
        CommandExecutor.ExecuteCommand(setPacketRefreshRateDefaultForAllPortsCommand);
    }

    public override async Task GetAndFillParametersAsync(CancellationToken cancellationToken)
    {
        // Captures the enabled state so the finally block can restore it, whether the load
        // succeeds, throws or is cancelled.
        var config = IsConfigEnabled;

        try
        {
            // Disable sending of DMX while fetching parameters to avoid race condition with send thread overwriting new parameters at the beginning
            Services.Dispatcher.Dispatch(new SetDeviceEnabled(Config.DeviceId, false));

            // The init command completes before any parameter is read from the device.
            await CommandExecutor.ExecuteCommandAsync(InitializeDmxUsbProMk2DeviceCommand).ConfigureAwait(false);
            
            var tmpDmxUsbProParams = await DeviceAsDmxUsbProMk2.GetParametersForPort2Async(cancellationToken)
                .ConfigureAwait(false);
            // Setting the snapshot raises a change that the port 2 observable sees, so freshly
            // loaded values compare equal and do not enable Send.
            DmxUsbProParamsOnDevicePort2 = tmpDmxUsbProParams;
            await FillParametersToViewAsync(tmpDmxUsbProParams, Port2Parameters, cancellationToken)
                .ConfigureAwait(false);
            // The show header is imported while the device is still disabled, before the base
            // class loads its own values.
            await CommandExecutor.ExecuteCommandAsync(StandaloneShowViewModel.ShowImportHeaderFromDeviceCommand).ConfigureAwait(false);
            await base.GetAndFillParametersAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Services.Dispatcher.Dispatch(new SetDeviceEnabled(Config.DeviceId, config));
        }
    }

    protected override IObservable<bool> CreatePortParamsChangedObservable()
    {
        var port1Observable = base.CreatePortParamsChangedObservable();
        // WhenAnyValue emits once at subscription and again whenever any of the three editable
        // values or the snapshot changes. Each emission recomputes whether port 2 differs from the
        // device.
        var port2Observable = this.WhenAnyValue(o => o.Port2Parameters.BreakTime, 
                o => o.Port2Parameters.MarkAfterBreak, o => o.Port2Parameters.PacketRefreshRate,
                o => o.DmxUsbProParamsOnDevicePort2)
            .Select(_ => CalculateCanSetParameters(DmxUsbProParamsOnDevicePort2, Port2Parameters));
        
        // Either of both ports containing different parameters -> Enable the Send button
        return port1Observable.CombineLatest(port2Observable, (a, b) => a || b);
    }

    protected override async Task<Unit> SetParametersToDeviceAsync(CancellationToken cancellationToken)
    {
        // The playing state must be read before the stop command runs, because afterwards it no
        // longer reflects whether the show was playing.
        var wasShowPlayingBeforeParametersChanged = StandaloneShowViewModel.ShowPlaying;
        CommandExecutor.ExecuteCommand(StandaloneShowViewModel.ShowStopCommand);
        
        await base.SetParametersToDeviceAsync(cancellationToken).ConfigureAwait(false);

        // Port 2 is written after the base write finishes. If either write throws, the code never
        // reaches the restart below.
        var dmxUsbProParamsPort2 = CreateDmxUsbProParametersFromProperties(Port2Parameters);
        await DeviceAsDmxUsbProMk2.SetParametersForPort2Async(dmxUsbProParamsPort2, cancellationToken)
            .ConfigureAwait(false);

        
        if (wasShowPlayingBeforeParametersChanged)
        {
            CommandExecutor.ExecuteCommand(StandaloneShowViewModel.ShowStartCommand);
        }
        
        return Unit.Default;
    }

    /// <summary>
    /// Each all-ports helper runs the port 1 command first and then the matching port 2 command.
    /// The port 1 command and the default values come from the base class.
    /// </summary>
    private void SetBreakTimeDefaultForAllPorts()
    {
        CommandExecutor.ExecuteCommand(SetBreakTimeDefaultForPort1Command);
        CommandExecutor.ExecuteCommand(SetBreakTimeDefaultForPort2Command);
    }

    private void SetMarkAfterBreakDefaultForAllPorts()
    {
        CommandExecutor.ExecuteCommand(SetMarkAfterBreakDefaultForPort1Command);
        CommandExecutor.ExecuteCommand(SetMarkAfterBreakDefaultForPort2Command);
    }

    private void SetPacketRefreshRateDefaultForAllPorts()
    {
        CommandExecutor.ExecuteCommand(SetPacketRefreshRateDefaultForPort1Command);
        CommandExecutor.ExecuteCommand(SetPacketRefreshRateDefaultForPort2Command);
    }

    private void SetPacketRefreshRateFastestForAllPorts()
    {
        CommandExecutor.ExecuteCommand(SetPacketRefreshRateFastestForPort1Command);
        CommandExecutor.ExecuteCommand(SetPacketRefreshRateFastestForPort2Command);
    }

    /// <summary>
    /// The port 2 setters assign the base class's default or fastest values. Each change passes
    /// through the observable above and can enable Send.
    /// </summary>
    private void SetBreakTimeDefaultForPort2()
    {
        Port2Parameters.BreakTime = BreakTimeDefault;
    }

    private void SetMarkAfterBreakDefaultForPort2()
    {
        Port2Parameters.MarkAfterBreak = MarkAfterBreakDefault;
    }

    private void SetPacketRefreshRateDefaultForPort2()
    {
        Port2Parameters.PacketRefreshRate = PacketRefreshRateDefault;
    }

    private void SetPacketRefreshRateFastestForPort2()
    {
        Port2Parameters.PacketRefreshRate = PacketRefreshRateFastest;
    }


    /// <summary>
    /// Sends the init API key to the device. It is wrapped in a task-based command so it can be
    /// awaited before parameters are read.
    /// </summary>
    private Task InitializeDmxUsbProMk2Device(CancellationToken cancellationToken)
    {
        return DeviceAsDmxUsbProMk2.SendInitApiKeyAsync(cancellationToken);
    }

    #region Commands

    public ICommand InitializeDmxUsbProMk2DeviceCommand => initializeDmxUsbProMk2DeviceCommand;

    public ICommand SetBreakTimeDefaultForAllPortsCommand => setBreakTimeDefaultForAllPortsCommand;

    public ICommand SetMarkAfterBreakDefaultForAllPortsCommand => setMarkAfterBreakDefaultForAllPortsCommand;

    public ICommand SetPacketRefreshRateDefaultForAllPortsCommand => setPacketRefreshRateDefaultForAllPortsCommand;

    public ICommand SetPacketRefreshRateFastestForAllPortsCommand => setPacketRefreshRateFastestForAllPortsCommand;

    public ICommand SetBreakTimeDefaultForPort2Command => setBreakTimeDefaultForPort2Command;

    public ICommand SetMarkAfterBreakDefaultForPort2Command => setMarkAfterBreakDefaultForPort2Command;

    public ICommand SetPacketRefreshRateDefaultForPort2Command => setPacketRefreshRateDefaultForPort2Command;

    public ICommand SetPacketRefreshRateFastestForPort2Command => setPacketRefreshRateFastestForPort2Command;

    /// <summary>
    /// Each factory wraps its action in a ReactiveCommand and registers exception logging on it.
    /// Errors thrown by the action are therefore reported through LogExceptions.
    /// </summary>
    private ICommand SetBreakTimeDefaultForAllPortsCommand_Create()
    {
        var cmd = ReactiveCommand.Create(SetBreakTimeDefaultForAllPorts);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetMarkAfterBreakDefaultForAllPortsCommand_Create()
    {
        var cmd = ReactiveCommand.Create(SetMarkAfterBreakDefaultForAllPorts);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetPacketRefreshRateDefaultForAllPortsCommand_Create()
    {
        var cmd = ReactiveCommand.Create(SetPacketRefreshRateDefaultForAllPorts);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetBreakTimeDefaultForPort2Command_Create()
    {
        var cmd = ReactiveCommand.Create(SetBreakTimeDefaultForPort2);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetMarkAfterBreakDefaultForPort2Command_Create()
    {
        var cmd = ReactiveCommand.Create(SetMarkAfterBreakDefaultForPort2);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetPacketRefreshRateDefaultForPort2Command_Create()
    {
        var cmd = ReactiveCommand.Create(SetPacketRefreshRateDefaultForPort2);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetPacketRefreshRateFastestForPort2Command_Create()
    {
        var cmd = ReactiveCommand.Create(SetPacketRefreshRateFastestForPort2);
        LogExceptions(cmd);
        return cmd;
    }

    private ICommand SetPacketRefreshRateFastestForAllPortsCommand_Create()
    {
        var cmd = ReactiveCommand.Create(SetPacketRefreshRateFastestForAllPorts);
        LogExceptions(cmd);
        return cmd;
    }

    /// <summary>
    /// CreateFromTask supplies the command's cancellation token to InitializeDmxUsbProMk2Device.
    /// </summary>
    private ICommand InitializeDmxUsbProMk2DeviceCommand_CreateFromTask()
    {
        var cmd = ReactiveCommand.CreateFromTask(InitializeDmxUsbProMk2Device);
        LogExceptions(cmd);
        return cmd;
    }

    #endregion
    
    public override void Dispose()
    {
        // The base class is disposed first, then the port 2 parameters this class created.
        base.Dispose();
        _port2Parameters.Dispose();
    }

}
