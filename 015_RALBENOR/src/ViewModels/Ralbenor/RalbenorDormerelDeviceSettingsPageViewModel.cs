/*
 * Reads and writes the parameters of one Dormerel sub-device through a Ralbenor hardware device
 * and exposes them as a TParams view model for a settings page. The constructor builds Parameters
 * and resolves Device from a UDP config. It keeps a second config with the stored type and method,
 * which is used to pick the sub-device's parameters, and then starts a first load. Saving sends
 * Parameters to the device, waits for a device change event or a timeout, and then reloads. IsBusy
 * follows the executing state of both the save and the wait command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Utils;
using DORMEREL.Devices.Ralbenor;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Ralbenor;

public partial class RalbenorDormerelDeviceSettingsPageViewModel<TParams, TDescription> : 
    RalbenorBaseViewModel, IRalbenorDormerelDeviceSettingsPageViewModel<TParams, TDescription>
    where TParams : RalbenorDormerelDeviceParametersViewModel<TDescription>
    where TDescription : IRalbenorDormerelDeviceDescription, new()
{
    private readonly IOutputService _outputService;

    public RalbenorDormerelDeviceSettingsPageViewModel(
        ViewModelServices services,
        DeviceConfigState config,
        DeviceRuntimeState runtimeState)
        : base(services)
    {
        Guard.IsNotNull(config);
        // Activator needs TParams to have a public constructor that takes ViewModelServices, or it
        // throws at runtime.
        Parameters = (TParams)Activator.CreateInstance(typeof(TParams), services)!;
        this.Config = config;
        // IsSubDevice reads Config, so this must come after Config is assigned; the value is
        // copied once, here.
        this.Parameters.IsSubDevice = this.IsSubDevice;
        _outputService = this.Services.OutputService;
        // This config always addresses the unit as a UDP Dormerel node and is only used to resolve
        // the hardware device below, which the classificator gives for the RALBENOR HW type only.
        var outputConfig = new OutputConfig
        {
            Address = config.Address,
            Type = DeviceType.RALBENOR_EQLN_HW,
            Method = OutputMethod.Udp,
            Name = config.DisplayName
        };
        
        // Unlike the UDP config above, this one keeps the stored Type and Method, and
        // GetParametersCommandExecuted uses it to select this sub-device's parameters from the
        // hardware device.
        _outputConfigRalbenorDevice = new OutputConfig
        {
            Address = config.Address,
            Type = config.Type,
            Method = config.Method,
            Name = config.DisplayName
        };

        IOutputDeviceClassificator classificator = new OutputDeviceClassificator();
        Device = classificator.GetRalbenorHwDevice(outputConfig, _outputService.OutputHub);

        var setParametersCommand = this.BuildReactiveCommand(SetParametersCommandExecuted);

        // IsExecuting is observed on the main thread so that IsBusy changes reach the UI there;
        // the subscription ends when Disposables is disposed.
        setParametersCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnSetParametersCommandIsExecutingChanged)
            .DisposeWith(Disposables);
        this.SetParametersCommand = setParametersCommand;


        var waitAndGetParametersCommand = this.BuildReactiveCommand(GetParametersWaitAndExecuted);
        waitAndGetParametersCommand.IsExecuting.ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnWaitAndGetParametersCommandIsExecutingChanged)
            .DisposeWith(Disposables);
        this.WaitAndGetParametersCommand = waitAndGetParametersCommand;
        _getParametersCommand = this.BuildReactiveCommand(GetParametersCommandExecuted);


        // The first load runs at construction, so the page opens with the device's values or with
        // the error Message.
        CommandExecutor.ExecuteCommand(_getParametersCommand);
    }
    
    public TParams Parameters { get; }
    public DeviceConfigState Config { get; }
    /// <summary>
    /// An empty ParentDeviceId marks a top-level device; any non-empty id makes this a sub-device.
    /// </summary>
    public bool IsSubDevice => Config.ParentDeviceId.Length > 0;
    private OutputConfig _outputConfigRalbenorDevice { get; }
    public IRalbenorHwDevice Device { get; }

    public ICommand SetParametersCommand { get; }

    private async Task SetParametersCommandExecuted(CancellationToken cancellationToken)
    {
        // Takes a snapshot of the values currently entered in Parameters.
        var description = (IRalbenorDormerelDeviceDescription)Parameters.GetParameters()!;
        await Device
            .SetDormerelDeviceParametersAsync(description, cancellationToken)
            .ConfigureAwait(true);
        // After writing, the page reloads so it shows what the device reports rather than what was
        // typed.
        await CommandExecutor.ExecuteCommandAsync(WaitAndGetParametersCommand).ConfigureAwait(false);
    }

    public ICommand WaitAndGetParametersCommand { get; }

    /// <summary>
    /// Polls every 300 ms until the device raises DormerelDevicesChanged or DeviceRequestInterval
    /// elapses, whichever is first. For example, an interval of 2 s gives at most about 7 polls.
    /// The reload runs on timeout too.
    /// </summary>
    private async Task GetParametersWaitAndExecuted(CancellationToken cancellationToken)
    {
        bool foundParameters = false;
        // The local function captures foundParameters, so the event only flips the flag that the
        // loop below checks; the list it receives is ignored.
        void OnCallback(object? sender, IEnumerable<IRalbenorDormerelDeviceDescription> list)
        {
            foundParameters = true;
        }

        try
        {
            Device.DormerelDevicesChanged += OnCallback;
            var stopWatch = Stopwatch.StartNew();
            while (!foundParameters && stopWatch.Elapsed < Device.DeviceRequestInterval)
            {
                await TimingProvider.DelayAsync(TimeSpan.FromMilliseconds(300), cancellationToken)
                    .ConfigureAwait(true);
                
            }

            CommandExecutor.ExecuteCommand(_getParametersCommand);
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from staying attached to the device after
            // an exception.
            Device.DormerelDevicesChanged -= OnCallback;
        }
    }

    private readonly ICommand _getParametersCommand;

    private void GetParametersCommandExecuted()
    {
        // Clears any earlier error before each load attempt.
        Message = string.Empty;
        var localParameters = Device.GetParametersForDormerelDevice<TDescription>(_outputConfigRalbenorDevice);
        // A null result leaves Parameters unchanged and shows only the localized error.
        if (localParameters == null)
        {
            Message = Localization.FindLocalizedStringOrReturnTheKey("CantGetTheParamters");   
        }
        else
        {
            Parameters.SetParameters(localParameters);
        }
    }

    [Reactive] private bool _isBusy;

    /// <summary>
    /// Both commands write the same flag, so the command that reports last decides its value.
    /// </summary>
    private void OnSetParametersCommandIsExecutingChanged(bool isExecuting) => IsBusy = isExecuting;
    private void OnWaitAndGetParametersCommandIsExecutingChanged(bool isExecuting) => IsBusy = isExecuting;
}
