using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.ColorScience;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.FaderAttributes
{
    /// <summary>
    /// View model for color/spectral attribute with support for RGB/CMY mixing,
    /// color wheels, and color temperature.
    /// </summary>
    public sealed class FaderColorAttributeViewModel : ReactiveObject, IFaderColorAttributeViewModel
    {
        private readonly ViewModelServices services;
        private readonly IMidiLearnService midiLearnService;
        private readonly IConfigurationStore configStore;
        private readonly ObservableCollection<ColorFaderInfo> colorItems = [];
        private readonly ObservableCollection<ColorWheelViewModel> colorWheelItems = [];
        private readonly ColorEngineService? colorEngine;
        private readonly IDisposable? targetRangeSubscription;
        private readonly IDisposable colorObserverDisposable;
        private IEnumerable<FixturePresenter> engineFixtures = [];
        private VirtualColorWheelViewModel? virtualColorWheel;
        private bool isDisposed;
        private int applyingFromMaster;
        private bool applyingFromModel;
        private bool isOverrideMode;
        private readonly ObservableCollection<PixelItemViewModel> pixelItems = [];
        private int pixelCount;
        private bool showPixelSelector;
        private IReadOnlyList<FixturePresenter> selectedFadersFixtures = [];
        private FaderMoveMode currentMoveMode;
        private CompositeDisposable pixelSubscriptions = new();
        private bool isUpdatingSelectionGuard;
        private static readonly HashSet<ChannelType> compositeColorChannels =
        [
            ChannelType.Red,
            ChannelType.Green,
            ChannelType.Blue,
            ChannelType.White,
            ChannelType.Amber,
            ChannelType.Uv,
            ChannelType.Lime,
            ChannelType.Cyan,
            ChannelType.Magenta,
            ChannelType.Yellow,
            ChannelType.ColorWheel,
            ChannelType.Cto,
            ChannelType.Ctb,
            ChannelType.Ctc,
            ChannelType.Ctp,
            ChannelType.Tint
        ];
        private readonly ReadOnlyObservableCollection<ColorFaderInfo> colorFaders;
        private readonly ReadOnlyObservableCollection<ColorWheelViewModel> colorWheels;
        private readonly IFaderRangeAttributeViewModel red;
        private readonly IFaderRangeAttributeViewModel green;
        private readonly IFaderRangeAttributeViewModel blue;
        private readonly IFaderRangeAttributeViewModel white;
        private readonly IFaderRangeAttributeViewModel amber;
        private readonly IFaderRangeAttributeViewModel uv;
        private readonly IFaderRangeAttributeViewModel lime;
        private readonly IFaderRangeAttributeViewModel cyan;
        private readonly IFaderRangeAttributeViewModel magenta;
        private readonly IFaderRangeAttributeViewModel yellow;
        private readonly IFaderRangeAttributeViewModel colorWheel;
        private readonly IFaderRangeAttributeViewModel cto;
        private readonly IFaderRangeAttributeViewModel ctb;
        private readonly IFaderRangeAttributeViewModel ctc;
        private readonly IFaderRangeAttributeViewModel ctp;
        private readonly IFaderRangeAttributeViewModel tint;
        private bool isRgbMode;
        private bool isCmyMode;
        private bool hasColorWheel;
        private bool hasColorTemperature;
        private bool hasVirtualColorWheel;
        private bool hasUniformSignature;
        private bool isAvailable;
        private bool isInteracting;
        private ColorMixMode selectedMode;
        private readonly ReadOnlyObservableCollection<PixelItemViewModel> pixelItemsReadOnly;
        private readonly ICommand reengageMasterModeCommand;
        private double targetLowRed;
        private double targetHiRed;
        private double targetLowGreen;
        private double targetHiGreen;
        private double targetLowBlue;
        private double targetHiBlue;
        private IReadOnlyList<ChannelType> availableColorChannels = [];

        public FaderColorAttributeViewModel(ViewModelServices services, IMidiLearnService midiLearnService, IConfigurationStore configStore)
        {
            this.services = services;
            this.midiLearnService = midiLearnService;
            this.configStore = configStore;
            colorEngine = services.ColorEngineService;

            // Initialize individual fader ViewModels
            red = new FaderRangeAttributeViewModel(services, ChannelType.Red);
            green = new FaderRangeAttributeViewModel(services, ChannelType.Green);
            blue = new FaderRangeAttributeViewModel(services, ChannelType.Blue);
            white = new FaderRangeAttributeViewModel(services, ChannelType.White);
            amber = new FaderRangeAttributeViewModel(services, ChannelType.Amber);
            uv = new FaderRangeAttributeViewModel(services, ChannelType.Uv);
            lime = new FaderRangeAttributeViewModel(services, ChannelType.Lime);
            cyan = new FaderRangeAttributeViewModel(services, ChannelType.Cyan);
            magenta = new FaderRangeAttributeViewModel(services, ChannelType.Magenta);
            yellow = new FaderRangeAttributeViewModel(services, ChannelType.Yellow);
            colorWheel = new FaderRangeAttributeViewModel(services, ChannelType.ColorWheel);
            cto = new FaderRangeAttributeViewModel(services, ChannelType.Cto);
            ctb = new FaderRangeAttributeViewModel(services, ChannelType.Ctb);
            ctc = new FaderRangeAttributeViewModel(services, ChannelType.Ctc);
            ctp = new FaderRangeAttributeViewModel(services, ChannelType.Ctp);
            tint = new FaderRangeAttributeViewModel(services, ChannelType.Tint);


            // Initialize ReadOnly wrappers
            colorFaders = new ReadOnlyObservableCollection<ColorFaderInfo>(colorItems);
            colorWheels = new ReadOnlyObservableCollection<ColorWheelViewModel>(colorWheelItems);

            pixelItemsReadOnly = new ReadOnlyObservableCollection<PixelItemViewModel>(pixelItems);

            reengageMasterModeCommand = ReactiveCommand.Create(ReengageMasterModeCore);

            // Subscribe to target range changes for color processing
            if (colorEngine != null)
                targetRangeSubscription = SetupTargetRangeObservers();

            // Observe the RGB and CMY children's output ranges to refresh the outputs,
            // the override state and the pixel color display.
            colorObserverDisposable = SetupColorEngineObserver();
        }

        /// <summary>
        /// Collection of color fader group info (channel types and their fader VMs as a pair)
        /// </summary>
        public ReadOnlyObservableCollection<ColorFaderInfo> ColorFaders => colorFaders;

        /// <summary>
        /// Collection of individual color wheel view models
        /// </summary>
        public ReadOnlyObservableCollection<ColorWheelViewModel> ColorWheels => colorWheels;

        /// <summary>
        /// Ordered list of color channel types that the current selection actually has.
        /// Use this to build adaptive overlays and titles — no database knowledge needed in the UI.
        /// </summary>
        public IReadOnlyList<ChannelType> AvailableColorChannels
        {
            get => availableColorChannels;
            private set => availableColorChannels = value;
        }

        public IFaderRangeAttributeViewModel Red => red;
        public IFaderRangeAttributeViewModel Green => green;
        public IFaderRangeAttributeViewModel Blue => blue;
        public IFaderRangeAttributeViewModel White => white;
        public IFaderRangeAttributeViewModel Amber => amber;
        public IFaderRangeAttributeViewModel Uv => uv;
        public IFaderRangeAttributeViewModel Lime => lime;
        public IFaderRangeAttributeViewModel Cyan => cyan;
        public IFaderRangeAttributeViewModel Magenta => magenta;
        public IFaderRangeAttributeViewModel Yellow => yellow;
        public IFaderRangeAttributeViewModel ColorWheel => colorWheel;
        public IFaderRangeAttributeViewModel Cto => cto;
        public IFaderRangeAttributeViewModel Ctb => ctb;
        public IFaderRangeAttributeViewModel Ctc => ctc;
        public IFaderRangeAttributeViewModel Ctp => ctp;
        public IFaderRangeAttributeViewModel Tint => tint;

        /// <summary>
        /// Check whether the current selection has a specific color channel type.
        /// </summary>
        public bool HasChannelType(ChannelType channelType)
            => AvailableColorChannels.Contains(channelType);

        /// <summary>
        /// Get the aggregate fader ViewModel for a specific channel type.
        /// Returns null if the selection doesn't have that channel.
        /// </summary>
        public IFaderRangeAttributeViewModel? GetFaderForType(ChannelType channelType)
        {
            return channelType switch
            {
                ChannelType.Red => red,
                ChannelType.Green => green,
                ChannelType.Blue => blue,
                ChannelType.White => white,
                ChannelType.Amber => amber,
                ChannelType.Uv => uv,
                ChannelType.Lime => lime,
                ChannelType.Cyan => cyan,
                ChannelType.Magenta => magenta,
                ChannelType.Yellow => yellow,
                ChannelType.ColorWheel => colorWheel,
                ChannelType.Cto => cto,
                ChannelType.Ctb => ctb,
                ChannelType.Ctc => ctc,
                ChannelType.Ctp => ctp,
                ChannelType.Tint => tint,
                _ => colorItems.FirstOrDefault(c => c.ChannelType == channelType)?.Fader,
            };
        }

        // ============================================================================
        // PERCENTAGE OUTPUT (for broadcasting/DMX)
        // ============================================================================

        /// <summary>
        /// Get the low percent bound for RGB output (0-100%)
        /// </summary>
        public double OutputLowRed => GetRedPercentage(isLow: true);
        public double OutputHiRed => GetRedPercentage(isLow: false);
        public double OutputLowGreen => GetGreenPercentage(isLow: true);
        public double OutputHiGreen => GetGreenPercentage(isLow: false);
        public double OutputLowBlue => GetBluePercentage(isLow: true);
        public double OutputHiBlue => GetBluePercentage(isLow: false);

        private double GetRedPercentage(bool isLow)
        {
            // RGB wins when both modes are set. When RGB mode is on but the fader is not
            // available, the code falls through to the CMY branch rather than returning 0.
            if (IsRgbMode)
            {
                if (Red.IsAvailable)
                    return ConvertToPercentage(isLow ? Red.PercentLow : Red.PercentHi, Red.PercentMin, Red.PercentMax);
            }

            if (IsCmyMode && Cyan.IsAvailable)
            {
                // CMY is inverted - 100% cyan = 0% red
                var percent = ConvertToPercentage(isLow ? Cyan.PercentLow : Cyan.PercentHi, Cyan.PercentMin, Cyan.PercentMax);
                return 100.0 - percent;
            }
            return 0;
        }

        private double GetGreenPercentage(bool isLow)
        {
            if (IsRgbMode)
            {
                if (Green.IsAvailable)
                    return ConvertToPercentage(isLow ? Green.PercentLow : Green.PercentHi, Green.PercentMin, Green.PercentMax);
            }

            if (IsCmyMode && Magenta.IsAvailable)
            {
                var percent = ConvertToPercentage(isLow ? Magenta.PercentLow : Magenta.PercentHi, Magenta.PercentMin, Magenta.PercentMax);
                return 100.0 - percent;
            }
            return 0;
        }

        private double GetBluePercentage(bool isLow)
        {
            if (IsRgbMode)
            {
                if (Blue.IsAvailable)
                    return ConvertToPercentage(isLow ? Blue.PercentLow : Blue.PercentHi, Blue.PercentMin, Blue.PercentMax);
            }

            if (IsCmyMode && Yellow.IsAvailable)
            {
                var percent = ConvertToPercentage(isLow ? Yellow.PercentLow : Yellow.PercentHi, Yellow.PercentMin, Yellow.PercentMax);
                return 100.0 - percent;
            }
            return 0;
        }

        private static double ConvertToPercentage(double value, double min, double max)
        {
            // A collapsed or inverted range returns 0 rather than dividing by zero or flipping the
            // sign. Example: value 128 in 0..255 gives 128 / 255 * 100 ≈ 50.2.
            if (max <= min) return 0;
            return ((value - min) / (max - min)) * 100.0;
        }

        private IDisposable SetupColorEngineObserver()
        {
            var rgbChanges = Observable.Merge(
                Red.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default),
                Green.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default),
                Blue.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default));

            var cmyChanges = Observable.Merge(
                Cyan.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default),
                Magenta.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default),
                Yellow.WhenAnyValue(x => x.PercentLow, x => x.PercentHi).Select(_ => Unit.Default));

            return Observable.Merge(rgbChanges, cmyChanges)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnColorOutputChanged());
        }

        private void OnColorOutputChanged()
        {
            this.RaisePropertyChanged(nameof(OutputLowRed));
            this.RaisePropertyChanged(nameof(OutputHiRed));
            this.RaisePropertyChanged(nameof(OutputLowGreen));
            this.RaisePropertyChanged(nameof(OutputHiGreen));
            this.RaisePropertyChanged(nameof(OutputLowBlue));
            this.RaisePropertyChanged(nameof(OutputHiBlue));

            // When the user is dragging a color child, engage manual-override mode
            // and snapshot the current target range into the editable properties.
            if (applyingFromMaster == 0)
            {
                IsOverrideMode = true;
                SyncTargetRangeFromCurrentOutputs();
            }

            RefreshPixelColorDisplay();
        }

        private void SyncTargetRangeFromCurrentOutputs()
        {
            // This flag makes OnTargetRangeChanged skip the next notification it receives.
            // WhenAnyValue over six properties can fire once per property write, so only the first
            // of these six writes is swallowed.
            applyingFromModel = true;
            TargetLowRed = OutputLowRed;
            TargetHiRed = OutputHiRed;
            TargetLowGreen = OutputLowGreen;
            TargetHiGreen = OutputHiGreen;
            TargetLowBlue = OutputLowBlue;
            TargetHiBlue = OutputHiBlue;
        }

        // ============================================================================
        // RGB / CMY MODE SWITCHING
        // ============================================================================

        /// <summary>
        /// True when the selected fixtures have RGB channels.
        /// </summary>
        public bool IsRgbMode
        {
            get => isRgbMode;
            internal set => this.RaiseAndSetIfChanged(ref isRgbMode, value);
        }

        /// <summary>
        /// True when the selected fixtures have CMY channels.
        /// </summary>
        public bool IsCmyMode
        {
            get => isCmyMode;
            internal set => this.RaiseAndSetIfChanged(ref isCmyMode, value);
        }

        /// <summary>
        /// True when the selected fixtures have a color wheel.
        /// </summary>
        public bool HasColorWheel
        {
            get => hasColorWheel;
            internal set => this.RaiseAndSetIfChanged(ref hasColorWheel, value);
        }

        /// <summary>
        /// True when the selected fixtures have color temperature control.
        /// </summary>
        public bool HasColorTemperature
        {
            get => hasColorTemperature;
            internal set => this.RaiseAndSetIfChanged(ref hasColorTemperature, value);
        }

        /// <summary>
        /// Virtual color wheel ViewModel
        /// </summary>
        public VirtualColorWheelViewModel? VirtualColorWheel
        {
            get => virtualColorWheel;
            private set => this.RaiseAndSetIfChanged(ref virtualColorWheel, value);
        }

        /// <summary>
        /// True when a virtual color wheel is available.
        /// </summary>
        public bool HasVirtualColorWheel
        {
            get => hasVirtualColorWheel;
            private set => this.RaiseAndSetIfChanged(ref hasVirtualColorWheel, value);
        }

        /// <summary>
        /// True when the color engine reports a uniform color signature for the selection.
        /// </summary>
        public bool HasUniformSignature
        {
            get => hasUniformSignature;
            private set => this.RaiseAndSetIfChanged(ref hasUniformSignature, value);
        }

        /// <summary>
        /// True when the selected fixtures have RGB or CMY color control.
        /// </summary>
        public bool IsAvailable
        {
            get => isAvailable;
            internal set => this.RaiseAndSetIfChanged(ref isAvailable, value);
        }

        /// <summary>
        /// True while the user interacts with the master slider.
        /// </summary>
        public bool IsInteracting
        {
            get => isInteracting;
            set => this.RaiseAndSetIfChanged(ref isInteracting, value);
        }

        /// <summary>
        /// Currently selected color mixing mode.
        /// </summary>
        public ColorMixMode SelectedMode
        {
            get => selectedMode;
            set
            {
                // The mode engine is only updated when the value actually changes.
                var changed = !EqualityComparer<ColorMixMode>.Default.Equals(selectedMode, value);
                this.RaiseAndSetIfChanged(ref selectedMode, value);
                if (changed)
                    OnSelectedModeChanged();
            }
        }

        /// <summary>
        /// True when the user has manually broken the master-slave relationship
        /// by dragging an individual color slider. Cleared by ReengageMasterMode.
        /// </summary>
        public bool IsOverrideMode
        {
            get => isOverrideMode;
            private set => this.RaiseAndSetIfChanged(ref isOverrideMode, value);
        }

        /// <summary>
        /// Current number of pixels in the RGB LED array.
        /// </summary>
        public int PixelCount
        {
            get => pixelCount;
            private set => this.RaiseAndSetIfChanged(ref pixelCount, value);
        }

        /// <summary>
        /// Whether to show the pixel multi-selector.
        /// </summary>
        public bool ShowPixelSelector
        {
            get => showPixelSelector;
            private set => this.RaiseAndSetIfChanged(ref showPixelSelector, value);
        }

        /// <summary>
        /// Individual pixel items that can be toggled.
        /// </summary>
        public ReadOnlyObservableCollection<PixelItemViewModel> PixelItems => pixelItemsReadOnly;

        /// <summary>
        /// Re-engage the master driver after the user broke the master-slave
        /// relationship by dragging individual color sliders.
        /// Does not restore the target range; it stays where it is until the
        /// target sliders next change.
        /// </summary>
        public void ReengageMasterMode()
        {
            IsOverrideMode = false;
        }

        /// <summary>
        /// Command bound to the re-engage hit target in the color section.
        /// </summary>
        public ICommand ReengageMasterModeCommand => reengageMasterModeCommand;

        private void ReengageMasterModeCore() => ReengageMasterMode();

        private void OnSelectedModeChanged()
        {
            if (colorEngine == null) return;
            colorEngine.CurrentMode = selectedMode;
        }

        /// <summary>
        /// Update color management based on selected fixtures using FaderClassification.
        /// </summary>
        /// <param name="classification">The classification of fixtures to use.</param>
        /// <param name="fixtures">The fixtures being processed for range tracking.</param>
        /// <param name="moveMode">The current move mode for applying color.</param>
        public void ChangeFadersClassified(FaderClassification classification, IReadOnlyList<FixturePresenter> fixtures, FaderMoveMode moveMode)
        {
            // Programmatic range changes below must not be treated as user drags
            Interlocked.Increment(ref applyingFromMaster);

            // Update all fader types with existing data first, before potentially disposing them
            ((FaderRangeAttributeViewModel)Red).ChangeFadersClassified(classification.GetSlices(ChannelType.Red), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Green).ChangeFadersClassified(classification.GetSlices(ChannelType.Green), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Blue).ChangeFadersClassified(classification.GetSlices(ChannelType.Blue), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)White).ChangeFadersClassified(classification.GetSlices(ChannelType.White), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Amber).ChangeFadersClassified(classification.GetSlices(ChannelType.Amber), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Uv).ChangeFadersClassified(classification.GetSlices(ChannelType.Uv), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Lime).ChangeFadersClassified(classification.GetSlices(ChannelType.Lime), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Cyan).ChangeFadersClassified(classification.GetSlices(ChannelType.Cyan), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Magenta).ChangeFadersClassified(classification.GetSlices(ChannelType.Magenta), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Yellow).ChangeFadersClassified(classification.GetSlices(ChannelType.Yellow), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)ColorWheel).ChangeFadersClassified(classification.GetSlices(ChannelType.ColorWheel), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Cto).ChangeFadersClassified(classification.GetSlices(ChannelType.Cto), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Ctb).ChangeFadersClassified(classification.GetSlices(ChannelType.Ctb), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Ctc).ChangeFadersClassified(classification.GetSlices(ChannelType.Ctc), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Ctp).ChangeFadersClassified(classification.GetSlices(ChannelType.Ctp), fixtures, moveMode);
            ((FaderRangeAttributeViewModel)Tint).ChangeFadersClassified(classification.GetSlices(ChannelType.Tint), fixtures, moveMode);

            // Now dispose old color faders and rebuild
            DisposeColorItems();

            // Build adaptive channel list — only colors the selection actually has
            var channels = new List<ChannelType>();
            foreach (var channelType in Enum.GetValues<ChannelType>())
            {
                if (channelType.IsColorChannel() && classification.HasType(channelType))
                    channels.Add(channelType);
            }
            // The list is sorted by the enum's numeric value, so the order follows the declaration
            // order of ChannelType.
            channels.Sort((a, b) => ((int)a).CompareTo((int)b));
            AvailableColorChannels = channels;

            // Update mode flags (triggers automatic UI visibility updates)
            IsRgbMode = Red.IsAvailable && Green.IsAvailable && Blue.IsAvailable;
            IsCmyMode = Cyan.IsAvailable && Magenta.IsAvailable && Yellow.IsAvailable;
            HasColorWheel = ColorWheel.IsAvailable;
            HasColorTemperature = Cto.IsAvailable || Ctb.IsAvailable || Ctc.IsAvailable || Ctp.IsAvailable || Tint.IsAvailable;

            // Rebuild color wheel view models
            PopulateColorWheels(fixtures is List<FixturePresenter> fl ? fl : [.. fixtures]);
            PopulateVirtualColorWheel(fixtures is List<FixturePresenter> fl2 ? fl2 : [.. fixtures]);

            // Populate ColorFaders pairing each ChannelType with its range VM
            colorItems.Add(new ColorFaderInfo(ChannelType.Red, red));
            colorItems.Add(new ColorFaderInfo(ChannelType.Green, green));
            colorItems.Add(new ColorFaderInfo(ChannelType.Blue, blue));
            colorItems.Add(new ColorFaderInfo(ChannelType.White, white));
            colorItems.Add(new ColorFaderInfo(ChannelType.Amber, Amber));
            colorItems.Add(new ColorFaderInfo(ChannelType.Uv, Uv));
            colorItems.Add(new ColorFaderInfo(ChannelType.Lime, Lime));
            colorItems.Add(new ColorFaderInfo(ChannelType.Cyan, Cyan));
            colorItems.Add(new ColorFaderInfo(ChannelType.Magenta, Magenta));
            colorItems.Add(new ColorFaderInfo(ChannelType.Yellow, Yellow));
            colorItems.Add(new ColorFaderInfo(ChannelType.ColorWheel, ColorWheel));
            colorItems.Add(new ColorFaderInfo(ChannelType.Cto, Cto));
            colorItems.Add(new ColorFaderInfo(ChannelType.Ctb, Ctb));
            colorItems.Add(new ColorFaderInfo(ChannelType.Ctc, Ctc));
            colorItems.Add(new ColorFaderInfo(ChannelType.Ctp, Ctp));
            colorItems.Add(new ColorFaderInfo(ChannelType.Tint, Tint));

            // Compound channels — grouped fader per compound type in the adaptive list,
            // paired with its channel type; exposed only via ColorFaders.
            foreach (var ct in channels.Where(c => !compositeColorChannels.Contains(c)))
            {
                var slices = classification.GetSlices(ct);
                var group = new FaderRangeAttributeViewModel(services, ct);
                group.ChangeFadersClassified(slices, fixtures, moveMode);
                var info = new ColorFaderInfo(ct, group);
                colorItems.Add(info);
            }

            // Update computed properties
            IsAvailable = IsRgbMode || IsCmyMode;

            // Feed the shared color engine the current fixtures and selection context.
            engineFixtures = fixtures.ToList();
            colorEngine?.RefreshFixtures(engineFixtures, this);
            HasUniformSignature = colorEngine?.HasUniformSignature ?? false;

            // Reset override mode for the new selection.
            IsOverrideMode = false;

            // Cache fixtures for pixel selection processing
            selectedFadersFixtures = fixtures;

            // Pixel multi-selector tracking
            currentMoveMode = moveMode;
            var totalPixels = CountPixels(fixtures);
            PixelCount = totalPixels;
            ShowPixelSelector = totalPixels > 1;

            // Zero or one pixel means no selector. Old pixel subscriptions are dropped so stale
            // items can no longer rebuild the faders.
            if (totalPixels > 1)
                RebuildPixelItems(totalPixels);
            else
            {
                // Reset pixel selection subscriptions
                pixelSubscriptions.Dispose();
                pixelSubscriptions = new CompositeDisposable();
                pixelItems.Clear();
            }

            // Reset the flag once the main thread scheduler has processed the resulting notifications
            RxApp.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
            {
                Interlocked.Decrement(ref applyingFromMaster);
                return Disposable.Empty;
            });
        }

        public double TargetLowRed
        {
            get => targetLowRed;
            set => this.RaiseAndSetIfChanged(ref targetLowRed, value);
        }

        public double TargetHiRed
        {
            get => targetHiRed;
            set => this.RaiseAndSetIfChanged(ref targetHiRed, value);
        }

        public double TargetLowGreen
        {
            get => targetLowGreen;
            set => this.RaiseAndSetIfChanged(ref targetLowGreen, value);
        }

        public double TargetHiGreen
        {
            get => targetHiGreen;
            set => this.RaiseAndSetIfChanged(ref targetHiGreen, value);
        }

        public double TargetLowBlue
        {
            get => targetLowBlue;
            set => this.RaiseAndSetIfChanged(ref targetLowBlue, value);
        }

        public double TargetHiBlue
        {
            get => targetHiBlue;
            set => this.RaiseAndSetIfChanged(ref targetHiBlue, value);
        }

        private IDisposable SetupTargetRangeObservers()
        {
            return this.WhenAnyValue(
                x => x.TargetLowRed, x => x.TargetHiRed,
                x => x.TargetLowGreen, x => x.TargetHiGreen,
                x => x.TargetLowBlue, x => x.TargetHiBlue)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnTargetRangeChanged());
        }

        private void OnTargetRangeChanged()
        {
            if (colorEngine == null || !IsAvailable)
                return;

            // Skip programmatic writes from SyncTargetRangeFromCurrentOutputs — user didn't drag the sliders there
            if (applyingFromModel)
            {
                applyingFromModel = false;
                return;
            }

            // While the user bypasses the master, target changes are not pushed to the color engine
            if (isOverrideMode)
                return;

            // Signal every color ViewModel to suppress its own derivation — master owns this update
            Interlocked.Increment(ref applyingFromMaster);

            // Convert from percent (0-100) to normalized (0.0-1.0)
            double normalizedLowRed = Math.Clamp(TargetLowRed / 100.0, 0.0, 1.0);
            double normalizedLowGreen = Math.Clamp(TargetLowGreen / 100.0, 0.0, 1.0);
            double normalizedLowBlue = Math.Clamp(TargetLowBlue / 100.0, 0.0, 1.0);
            double normalizedHiRed = Math.Clamp(TargetHiRed / 100.0, 0.0, 1.0);
            double normalizedHiGreen = Math.Clamp(TargetHiGreen / 100.0, 0.0, 1.0);
            double normalizedHiBlue = Math.Clamp(TargetHiBlue / 100.0, 0.0, 1.0);

            colorEngine.SetTargetColorRange(normalizedLowRed, normalizedLowGreen, normalizedLowBlue,
                normalizedHiRed, normalizedHiGreen, normalizedHiBlue);

            // Reset the flag once the main thread scheduler has processed the resulting notifications
            RxApp.MainThreadScheduler.Schedule(Unit.Default, (_, _) =>
            {
                Interlocked.Decrement(ref applyingFromMaster);
                return Disposable.Empty;
            });
        }

        private void DisposeColorItems()
        {
            foreach (var item in colorItems)
            {
                // Don't dispose the featured range VMs — they are
                // individually constructed and retained as properties.
                if (item.ChannelType is ChannelType.Red or ChannelType.Green or ChannelType.Blue
                    or ChannelType.White or ChannelType.Amber or ChannelType.Uv or ChannelType.Lime
                    or ChannelType.Cyan or ChannelType.Magenta or ChannelType.Yellow
                    or ChannelType.ColorWheel or ChannelType.Cto or ChannelType.Ctb
                    or ChannelType.Ctc or ChannelType.Ctp or ChannelType.Tint)
                    continue;

                item.Fader.Dispose();
            }
            colorItems.Clear();
        }

        private static int CountPixels(IReadOnlyList<FixturePresenter> fixtures)
        {
            // The pixel count is common to the selection only if every fixture agrees. Example:
            // counts 4, 4, 4 give 4; counts 4, 4, 8 give 1, which hides the selector. A first
            // count of 0 or 1 is returned as is.
            if (fixtures.Count == 0)
                return 0;

            var first = FaderClassification.CountPixels(fixtures[0]);
            if (first <= 1)
                return first;

            for (int i = 1; i < fixtures.Count; i++)
                if (FaderClassification.CountPixels(fixtures[i]) != first)
                    return 1;

            return first;
        }

        private void RebuildPixelItems(int count)
        {
            // Reset subscriptions
            pixelSubscriptions.Dispose();
            pixelSubscriptions = new CompositeDisposable();
            pixelItems.Clear();

            for (int i = 0; i < count; i++)
            {
                PixelItemViewModel pixel = new PixelItemViewModel(i);
                pixelItems.Add(pixel);

                // Subscribe to selection changes for incremental update
                pixel.WhenAnyValue(x => x.IsSelected)
                    .Subscribe(_ => OnPixelSelectionChanged())
                    .DisposeWith(pixelSubscriptions);
            }
        }

        private void RefreshPixelColorDisplay()
        {
            // Pixel structure is read from the first fixture only. CountPixels makes sure all
            // fixtures share the pixel count, but the same channel layout is assumed, not checked.
            if (pixelItems.Count == 0 || selectedFadersFixtures.Count == 0) return;

            // Use first fixture — all have the same structure
            var fixturePresenter = selectedFadersFixtures[0];
            foreach (var px in pixelItems)
            {
                var fadersForPixel = FaderClassification.GetFadersForPixel(fixturePresenter, px.Index);

                byte red = 0, green = 0, blue = 0;
                foreach (var fader in fadersForPixel)
                {
                    var cht = FaderClassification.ResolveChannelType(fader);
                    // Only coarse channels feed the swatch. A fine channel is skipped, and a
                    // channel with no coarse variant is used as it is.
                    if (cht.IsFineVariant()) continue; // skip fine channels
                    var coarseCht = cht.CoarseVariant();
                    var effectiveCht = coarseCht == ChannelType.Nothing ? cht : coarseCht;

                    // The display value is clamped to 0..255 before the byte cast so that
                    // out-of-range values do not wrap around.
                    var raw = (byte)Math.Clamp(fader.DisplayValue, 0, 255);
                    switch (effectiveCht)
                    {
                        case ChannelType.Red: red = raw; break;
                        case ChannelType.Green: green = raw; break;
                        case ChannelType.Blue: blue = raw; break;
                    }
                }

                px.Red = red;
                px.Green = green;
                px.Blue = blue;
            }
        }

        private void OnPixelSelectionChanged()
        {
            if (isUpdatingSelectionGuard) return;
            UpdateFadersFromPixelSelection();
        }

        public void TogglePixelSelection(PixelItemViewModel clickedPixel)
        {
            // The guard stops each IsSelected write below from rebuilding the classification. The
            // single update after the finally block does the work once.
            isUpdatingSelectionGuard = true;
            try
            {
                // Count how many pixels are currently selected
                int selectedCount = 0;
                foreach (var px in pixelItems)
                    if (px.IsSelected) selectedCount++;

                // If all pixels are selected, make only the clicked one selected
                if (selectedCount == pixelItems.Count)
                {
                    foreach (var px in pixelItems)
                        px.IsSelected = ReferenceEquals(px, clickedPixel);
                }
                else if (clickedPixel.IsSelected)
                {
                    // Clicked a selected pixel — deselect it
                    // Deselecting the last selected pixel selects all pixels again
                    if (selectedCount == 1)
                        foreach (var px in pixelItems)
                            px.IsSelected = true;
                    else
                        clickedPixel.IsSelected = false;
                }
                else
                {
                    // Clicked an unselected pixel — select it
                    clickedPixel.IsSelected = true;
                }
            }
            finally
            {
                isUpdatingSelectionGuard = false;
            }

            // Refresh faders once after all mutations
            UpdateFadersFromPixelSelection();
        }

        private void UpdateFadersFromPixelSelection()
        {
            if (selectedFadersFixtures.Count == 0) return;

            // Build selected pixel indices
            var selectedPixels = new HashSet<int>();
            foreach (var px in pixelItems)
                if (px.IsSelected) selectedPixels.Add(px.Index);

            // Rebuild classification filtered to selected pixels only
            var newClassification = FaderClassification.BuildForPixels(selectedFadersFixtures, selectedPixels);

            // Re-call ChangeFadersClassified on the mixing color VMs with new per-channel data
            ((FaderRangeAttributeViewModel)Red).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Red), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Green).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Green), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Blue).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Blue), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)White).ChangeFadersClassified(newClassification.GetSlices(ChannelType.White), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Amber).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Amber), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Uv).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Uv), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Lime).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Lime), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Cyan).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Cyan), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Magenta).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Magenta), selectedFadersFixtures, currentMoveMode);
            ((FaderRangeAttributeViewModel)Yellow).ChangeFadersClassified(newClassification.GetSlices(ChannelType.Yellow), selectedFadersFixtures, currentMoveMode);
            // Notify color engine of updated classification so it derives from filtered pixels
            colorEngine?.RefreshFixtures(selectedFadersFixtures, this);
            HasUniformSignature = colorEngine?.HasUniformSignature ?? false;
        }

        // ============================================================================
        // VIRTUAL COLOR WHEEL POPULATION
        // ============================================================================

        private void PopulateColorWheels(List<FixturePresenter> fixtures)
        {
            // Dispose old color wheel VMs
            foreach (var cw in colorWheelItems)
                cw.Dispose();
            colorWheelItems.Clear();

            if (fixtures.Count == 0) return;

            // Collect color wheel configurations from the fixture channels
            var wheelInfos = CollectColorWheelConfigsFromFixtures(fixtures);

            foreach (var info in wheelInfos)
            {
                var wheelVm = new ColorWheelViewModel(
                    info.WheelName,
                    info.ChannelType,
                    info.ChannelName,
                    fixtures,
                    midiLearnService,
                    configStore,
                    services.Localization
                );

                // Wheels whose VM reports itself unavailable are disposed of by the GC only, never
                // added to the list.
                if (wheelVm.IsAvailable)
                    colorWheelItems.Add(wheelVm);
            }
        }

        /// <summary>
        /// Collect color wheel configurations directly from fixture channel metadata.
        /// Returns one info per unique color wheel path (case-insensitive).
        /// </summary>
        private static List<ColorWheelInfo> CollectColorWheelConfigsFromFixtures(List<FixturePresenter> fixtures)
        {
            var results = new List<ColorWheelInfo>();
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var presenter in fixtures)
            {
                foreach (var faderViewModel in presenter.Faders)
                {
                    // A fader with no settings maps to Nothing and is skipped.
                    var baseChannel = faderViewModel.Settings?.ChannelType ?? ChannelType.Nothing;
                    if (baseChannel is not ChannelType.ColorWheel) continue;

                    var channelPresets = faderViewModel.Settings?.Metadata?.Presets;
                    var wheelName = faderViewModel.Settings?.Name ?? faderViewModel.MappingName ?? "COLOR WHEEL";
                    var channelName = wheelName;

                    // Skip if there are no color presets
                    if (channelPresets is null || !channelPresets.Any(p => p.Category is ChannelFunctionCategory.ColorPre or ChannelFunctionCategory.ColorMacro))
                        continue;

                    // Deduplicate filter shared wheels
                    var path = NormalizeColorWheelPath(channelName);
                    if (!seenPaths.Add(path)) continue;

                    // The normalised path is stored as WheelName, while the raw name goes in
                    // ChannelName.
                    results.Add(new ColorWheelInfo(path, baseChannel, channelName));
                }
            }

            return results;
        }

        /// <summary>
        /// Normalize a color wheel name for grouping.
        /// Converts to uppercase and collapses whitespace for deterministic path matching.
        /// </summary>
        private static string NormalizeColorWheelPath(string name)
        {
            var upper = name.ToUpperInvariant();
            // Extract just the color wheel identifier portion
            var match = System.Text.RegularExpressions.Regex.Match(upper, @"(COLOU?R\s*(?:WHEEL\s*)?\d*|COLOU?R\s*WHEEL)");
            return match.Success
                ? System.Text.RegularExpressions.Regex.Replace(match.Value.Trim(), @"\s+", " ")
                : upper;
        }

        private void PopulateVirtualColorWheel(List<FixturePresenter> fixtures)
        {
            // Dispose old VM
            virtualColorWheel?.Dispose();

            // A virtual wheel is needed when a fader has wheel slots but no color presets
            var hasAny = fixtures.Any(f => f.Faders.Any(fv =>
            {
                var presets = fv.Settings?.Metadata?.Presets;
                if (presets is null)
                    return false;
                return presets.Any(p => p.Category == ChannelFunctionCategory.WheelSlot)
                    && !presets.Any(p => p.Category == ChannelFunctionCategory.ColorPre);
            }));

            if (hasAny)
            {
                var vm = new VirtualColorWheelViewModel(fixtures, midiLearnService, configStore);
                VirtualColorWheel = vm;
            }
            else
            {
                VirtualColorWheel = null;
            }

            HasVirtualColorWheel = VirtualColorWheel?.IsAvailable ?? false;
        }

        /// <summary>
        /// Only the disposing path releases anything. The finalizer path just marks the object
        /// disposed, because managed members may already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (isDisposed) return;

            if (disposing)
            {
                targetRangeSubscription?.Dispose();
                colorObserverDisposable.Dispose();
                pixelSubscriptions.Dispose();
                // The colour engine comes from ViewModelServices but is disposed here, so this
                // view model ends its lifetime.
                colorEngine?.Dispose();

                foreach (var cw in colorWheelItems)
                    cw.Dispose();
                colorWheelItems.Clear();

                virtualColorWheel?.Dispose();
                // DisposeColorItems skips the fixed VMs, so they are disposed one by one below.
                // This avoids disposing them twice.
                DisposeColorItems();

                // Dispose individual fader ViewModels
                red.Dispose();
                green.Dispose();
                blue.Dispose();
                white.Dispose();
                amber.Dispose();
                uv.Dispose();
                lime.Dispose();
                cyan.Dispose();
                magenta.Dispose();
                yellow.Dispose();
                colorWheel.Dispose();
                cto.Dispose();
                ctb.Dispose();
                ctc.Dispose();
                ctp.Dispose();
                tint.Dispose();
            }

            isDisposed = true;
        }

        ~FaderColorAttributeViewModel() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private sealed record ColorWheelInfo(string WheelName, ChannelType ChannelType, string ChannelName);
    }
}
