/*
 * Connects the standalone show controls to the rendering engine's output-profile subscription and
 * builds the reactive commands that act on it. Outside design mode the constructor subscribes to
 * changes in the profile list, the profile selection and cancellable-command activity, then seeds
 * the selected profile from the subscription. Most commands are enabled only while at least one
 * output profile is selected and loading has finished, and each command's IsExecuting stream is
 * passed to a handler. Two derived observables summarise the command states, and a throttled watch
 * on the channel percentage re-runs the load-and-set command once the value settles.
 */
namespace RALBENOR.ViewModels.Controls;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Sentry;
using System.Reactive.Linq;
using Timer = System.Timers.Timer;

public partial class StandaloneShowControlViewModel : ReactiveObject, IStandaloneShowControlViewModel
{
	private IRenderingEngine? _renderingEngine;
	private ILogger _logger;
	private IUserInterface? _userInterface;
	private IStandaloneSubscription? _subscription;
	private readonly Lock _isUpdatingSelectionFromEngine = new();
	private readonly Lock _loadAndSetValueCommand = new();
    private readonly CommandWaitHandle _loadAndSetValueCommandWaitHandle = new();
    private BlackoutSettings _blackoutSettings = new();
    private Timer? _blackoutTimer;
    private RalbenorChannelValue _currentRalbenorChannelValue = RalbenorChannelValue.Min;
    private bool _isEnabled = true;
    private bool _isBlackoutActive;
    /// <summary>
    /// Starts true, which keeps every command gated on IsLoading disabled and makes the percentage
    /// watcher below ignore changes until loading is cleared.
    /// </summary>
    private bool _isLoading = true;
    private bool _isSelectingFromEngine;
    private IFixtureConfig? _selectedFixtureConfig;
    private OutputProfile? _selectedOutputProfile;
	private bool _atLeastOneOutputProfileSelected;
	private bool _isCancellableCommandExecuting;
	private string? _outputProfileLabel;
    private UiCommandState _loadAndSetValueCommandState = UiCommandState.Normal;
    private double _outputFadeValue = 1.0;
    private UiCommandState _pauseOutputCommandState = UiCommandState.Normal;
    private UiCommandState _releaseAllPagesCommandState = UiCommandState.Normal;
    private UiCommandState _repairFixturesCommandState = UiCommandState.Normal;
    private string _selectedFixtureMode = string.Empty;
    private string? _selectedFixtureName;
    private UiCommandState _stopCurrentOperationCommandState = UiCommandState.Normal;
    private UiCommandState _stopLoopCommandState = UiCommandState.Normal;
    private UiCommandState _unblackoutCommandState = UiCommandState.Normal;

    public StandaloneShowControlViewModel()
	{
        // The engine is resolved only outside design mode, and the later `_renderingEngine!`
        // access is safe only because it sits inside the same check.
        if (!IsDesignMode)
			_renderingEngine = App.Services.GetRequiredService<IRenderingEngine>();

		_logger = App.LoggerFactory.CreateLogger(typeof(StandaloneShowControlViewModel).FullName);
		// Unlike the engine, the user interface service is resolved in design mode too.
		_userInterface = App.Services.GetRequiredService<IUserInterface>();

		if (!IsDesignMode)
		{
            // The subscriber gets this view model's logger, and the returned subscription supplies
            // the collections and events hooked up next.
            _subscription = _renderingEngine!.OutputProcesses.SubscribeToOutputProfile(new StandaloneSubscriber(_logger));
			_subscription.OutputProfileList.CollectionChanged += OutputProfileList_OnCollectionChanged;
			_subscription.OutputProfileSelected += OutputProfileSelected;
			_subscription.IsCancellableCommandExecuting.CollectionChanged += IsCancellableCommandExecutingCollectionChanged;
			_selectedOutputProfile = _subscription?.OutputProfile;
		}

        _logger.LogDebug("Creating commands {Context}", nameof(StandaloneShowControlViewModel));

        // Enabled only while at least one output profile is selected and IsLoading is false, so it
        // stays disabled while the initial load keeps IsLoading true.
        LoadAndSetValueCommand = ReactiveCommand.CreateFromObservable(LoadAndSetIntensityValueCommand, this.WhenAnyValue(
            x => x.AtLeastOneOutputProfileSelected,
            x => x.IsLoading,
            (atLeastOneOutputProfileSelected, isLoading) => atLeastOneOutputProfileSelected && isLoading == false
        ));
        // Each IsExecuting transition, true on start and false on completion, is passed to the
        // handler.
        LoadAndSetValueCommand.IsExecuting.Subscribe(IsLoadAndSetValueCommandExecuting);

        // Takes a double argument and is enabled only while IsBlackoutActive is true.
        UnblackoutCommand = ReactiveCommand.Create<double>(UnblackoutProfileCommand, this.WhenAnyValue(
            x => x.IsBlackoutActive,
            isBlackout => isBlackout
        ));
        UnblackoutCommand.IsExecuting.Subscribe(IsUnblackoutCommandExecuting);

        PauseOutputCommand = ReactiveCommand.CreateFromTask(PauseOutputProfileCommand, this.WhenAnyValue(
            x => x.AtLeastOneOutputProfileSelected,
            x => x.IsLoading,
            (atLeastOneOutputProfileSelected, isLoading) => atLeastOneOutputProfileSelected && isLoading == false
        ));
        PauseOutputCommand.IsExecuting.Subscribe(IsPauseOutputCommandExecuting);

        StopLoopCommand = ReactiveCommand.CreateFromTask(StopLoopProfileCommand, this.WhenAnyValue(
            x => x.AtLeastOneOutputProfileSelected,
            x => x.IsLoading,
            (atLeastOneOutputProfileSelected, isLoading) => atLeastOneOutputProfileSelected && isLoading == false
        ));
        StopLoopCommand.IsExecuting.Subscribe(IsStopLoopCommandExecuting);

        // Enabled purely by IsCancellableCommandExecuting, so unlike the profile commands it does
        // not depend on IsLoading.
        StopCurrentOperationCommand = ReactiveCommand.CreateFromTask(CancelCurrentOperation, this.WhenAnyValue(
            x => x.IsCancellableCommandExecuting,
            isCancellable => isCancellable
        ));
        StopCurrentOperationCommand.IsExecuting.Subscribe(IsStopCurrentOperationCommandExecuting);

        ReleaseAllPagesCommand = ReactiveCommand.CreateFromTask(ReleaseAllPagesProfileCommand, this.WhenAnyValue(
            x => x.AtLeastOneOutputProfileSelected,
            x => x.IsLoading,
            (atLeastOneOutputProfileSelected, isLoading) => atLeastOneOutputProfileSelected && isLoading == false
        ));
        ReleaseAllPagesCommand.IsExecuting.Subscribe(IsReleaseAllPagesCommandExecuting);

        // Needs only a selected profile; it ignores IsLoading and has no IsExecuting subscription.
        RepairFixturesCommand = ReactiveCommand.Create(RepairFixturesCommandExecution, this.WhenAnyValue(
            x => x.AtLeastOneOutputProfileSelected,
            (a) => a
        ));

        // True only when a profile is selected, blackout is not slow and none of the four draw
        // command states is Executing; for example, PauseOutputCommandState at Executing with the
        // others at Normal gives false.
        DrawCommandsAreAvailable = this.WhenAnyValue(
            x => x.LoadAndSetValueCommandState,
            x => x.PauseOutputCommandState,
            x => x.StopLoopCommandState,
            x => x.ReleaseAllPagesCommandState,
            x => x.AtLeastOneOutputProfileSelected,
            x => x.BlackoutIsSlow,
            (loadCmdState, pauseCmdState, stopCmdState, releaseCmdState, atLeastOneProfile, blackoutSlow) =>
                atLeastOneProfile &&
                !blackoutSlow &&
                loadCmdState != UiCommandState.Executing &&
                pauseCmdState != UiCommandState.Executing &&
                stopCmdState != UiCommandState.Executing &&
                releaseCmdState != UiCommandState.Executing
        );

        // True as soon as any one of the same four states is Executing; the unblackout and
        // stop-current states do not count.
        CommandsCanBeCancelledManually = this.WhenAnyValue(
            vm => vm.LoadAndSetValueCommandState,
            vm => vm.PauseOutputCommandState,
            vm => vm.StopLoopCommandState,
            vm => vm.ReleaseAllPagesCommandState,
            (loadCmdState, pauseCmdState, stopCmdState, releaseCmdState) =>
                loadCmdState == UiCommandState.Executing
                || pauseCmdState == UiCommandState.Executing
                || stopCmdState == UiCommandState.Executing
                || releaseCmdState == UiCommandState.Executing
        );

        // The 50 ms throttle on the UI scheduler collapses a burst of percentage changes, such as
        // a slider drag, into one execution after the value has been still for 50 ms.
        this.WhenAnyValue(x => x.CurrentRalbenorChannelValue.Percentage)
            .Throttle(TimeSpan.FromMilliseconds(50), RxApp.MainThreadScheduler)
			.Subscribe(async _ =>
			{
				// Reads the field directly, so changes that arrive while loading are dropped
				// rather than queued.
				if (_isLoading)
					return;

				// During a blackout the new value is not sent; otherwise the command runs with
				// argument 0 and is awaited.
				if (IsBlackoutActive == false)
                    await LoadAndSetValueCommand.Execute(0);
            });
	}

    /// <summary>
    /// Controls whether StopCurrentOperationCommand can execute.
    /// </summary>
    public bool IsCancellableCommandExecuting
    {
        get => _isCancellableCommandExecuting;
        set => this.RaiseAndSetIfChanged(ref _isCancellableCommandExecuting, value);
    }
}
