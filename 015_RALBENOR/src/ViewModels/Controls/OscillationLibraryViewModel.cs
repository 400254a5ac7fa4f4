using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using DynamicData.Binding;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.ViewModels;
using RALBENOR.Dialogs;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls;

/// <summary>
/// ViewModel for managing the oscillator library, including selection, creation, and deletion of oscillators.
/// </summary>
public partial class OscillationLibraryViewModel : RalbenorBaseViewModel, IOscillationLibraryViewModel, IMemento<OscillationLibraryState>
{
    /// <summary>
    /// The main window ViewModel, providing access to global application state and services.
    /// </summary>
    private readonly IMainWindowViewModel _mainWindowViewModel;

    /// <summary>
    /// The application settings instance.
    /// </summary>
    private readonly IAppSettings _appSettings;

    /// <summary>
    /// Subject to trigger throttle events for state saving.
    /// Used with Throttle to avoid repeatedly saving state on rapid changes.
    /// </summary>
    private readonly Subject<Unit> _throttleStateSubject = new();

    /// <summary>
    /// Gets the observable collection of oscillator entries in the library, each representing an available oscillator.
    /// This is what's returned by <see cref="Oscillators"/>.
    /// </summary>
    private readonly ObservableCollection<SelectableOscillatorInLibrary> _oscillators = [];

    /// <summary>
    /// Gets the read-only observable collection of oscillator entries in the library, each representing an available oscillator.
    /// This is the public API for accessing the underlying oscillators collection.
    /// </summary>
    private readonly ReadOnlyObservableCollection<SelectableOscillatorInLibrary> _oscillatorsReadOnly;

    /// <summary>
    /// The currently selected oscillator entry, or <c>null</c> if none is selected.
    /// </summary>
    [Reactive]
    private SelectableOscillatorInLibrary? _selected;

    /// <summary>
    /// Gets the command that renames the currently selected oscillator.
    /// </summary>
    private readonly ICommand _renameSelectedOscillationCommand;

    /// <summary>
    /// Gets the command that deletes the currently selected oscillation.
    /// </summary>
    private readonly ICommand _deleteSelectedOscillationCommand;

    /// <summary>
    /// Gets the command that applies the currently selected oscillation to the selected faders.
    /// </summary>
    private readonly ICommand _applySelectedOscillationCommand;

    /// <summary>
    /// The current value displayed in the oscillation speed slider.
    /// </summary>
    [Reactive]
    private string _oscillationSpeed = string.Empty;

    /// <summary>
    /// Command to decrease the oscillation speed in the UI.
    /// </summary>
    private readonly ICommand _decreaseOscillationSpeedCommand;

    /// <summary>
    /// Command to increase the oscillation speed in the UI.
    /// </summary>
    private readonly ICommand _increaseOscillationSpeedCommand;

    /// <summary>
    /// Index for the current oscillation speed in the speed list.
    /// </summary>
    private int _oscillationSpeedIndex
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            // Index 0 shows an empty label instead of a speed. Any other index shows the entry
            // from OscillationSpeeds followed by the localized suffix.
            var oscillationSpeed = _oscillationSpeedIndex != 0
                ? AppConstraints.OscillationSpeeds[_oscillationSpeedIndex] + " " + FindLocalizedStringOrReturnTheKey("MainOscillationBarSuffix")
                : string.Empty;
            OscillationSpeed = oscillationSpeed;
        }
    }

    /// <summary>
    /// Index for the current oscillation function type.
    /// </summary>
    private int _oscillationType;

    /// <summary>
    /// Gets or sets the index of the oscillation function type.
    /// </summary>
    public int OscillationType
    {
        get => _oscillationType;
        set
        {
            // A changed value is pushed into the selected oscillator before the property is
            // raised. That change fires PropertyChanged on the oscillator, which schedules a
            // throttled save.
            if (_oscillationType != value)
            {
                var selectedOscillation = Selected?.Value;
                if (selectedOscillation is not null)
                {
                    selectedOscillation.Func = (OscillationFunc)value;
                }
                this.RaiseAndSetIfChanged(ref _oscillationType, value);
            }
        }
    }

    public OscillationLibraryViewModel(
        ViewModelServices services,
        IMainWindowViewModel mainWindowViewModel
        ) : base(services)
    {
        _mainWindowViewModel = mainWindowViewModel;
        _oscillatorsReadOnly = new(_oscillators);
        _appSettings = Services.AppSettings;
        _oscillators.CollectionChanged += OnOscillatorsCollectionChanged;

        // Load oscillators from saved settings
        SetMemento(_appSettings.OscillatorsLibrary);
        // This is set after SetMemento, so the speed label starts at index 7 no matter what was
        // loaded. It changes only when a selection matches a known speed.
        _oscillationSpeedIndex = 7;

        // Every library command is enabled only while an entry is selected, and each method also
        // re-checks for null.
        var canApplyOscillationCommand = this.WhenAnyValue(a => a.Selected).Select(a => a is not null);
        _increaseOscillationSpeedCommand = BuildReactiveCommand(IncreaseOscillationSpeed, canApplyOscillationCommand);
        _decreaseOscillationSpeedCommand = BuildReactiveCommand(DecreaseOscillationSpeed, canApplyOscillationCommand);
        _renameSelectedOscillationCommand = BuildReactiveCommand(RenameSelectedOscillationAsync, canApplyOscillationCommand);
        _deleteSelectedOscillationCommand = BuildReactiveCommand(DeleteSelectedOscillation, canApplyOscillationCommand);
        _applySelectedOscillationCommand = BuildReactiveCommand(ApplySelectedOscillation, canApplyOscillationCommand);

        // Library selection handling
        this.WhenAnyValue(a => a.Selected).Subscribe(OnSelectionChanged).DisposeWith(Disposables);

        // Save the state when the library changes
        _throttleStateSubject.Throttle(AppConstraints.UserInteractionThrottle).Subscribe(_ => SaveState()).DisposeWith(Disposables);
        // Skip(1) ignores the value WhenAnyValue emits on subscribe, so this runs only on later
        // language changes. Assigning the index to itself still runs the setter body, which
        // rebuilds OscillationSpeed with the suffix in the new language.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(_ => _oscillationSpeedIndex = _oscillationSpeedIndex) // a little trick to reload oscillation speed string in current localization
            .DisposeWith(Disposables);
    }

    private void OnSelectionChanged(SelectableOscillatorInLibrary? selected)
    {
        foreach (var oscillator in _oscillators)
        {
            oscillator.IsSelected = oscillator == selected;
        }

        // Selected is already the new entry here, so the OscillationType setter writes the entry's
        // own Func back to it. A null selection resets the type to 0 without touching any
        // oscillator.
        OscillationType = (int?)selected?.Value?.Func ?? 0;
        // The selected speed is matched against OscillationSpeedCalculated to 4-digit precision.
        // When nothing is selected, it is compared with 0. If nothing matches (-1), the previous
        // index and label are kept.
        var speedIndex = AppConstraints.OscillationSpeedCalculated.FindIndex(speed => Utils.Utils.Equals4DigitPrecision(speed, selected?.Value?.Speed ?? 0));
        if (speedIndex != -1)
        {
            _oscillationSpeedIndex = speedIndex;
        }
    }

    private void OnOscillatorsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only items that arrive through Add events get a PropertyChanged handler. Their edits are
        // what trigger the throttled save.
        foreach (var newItem in e.NewItems ?? Array.Empty<object>())
        {
            var selectableOscillator = (SelectableOscillatorInLibrary)newItem;
            var oscillator = selectableOscillator.Value;
            if (oscillator is not null)
            {
                // Subscribe to item changes
                oscillator.PropertyChanged += OnOscillatorChanged;
            }
        }

        foreach (var oldItem in e.OldItems ?? Array.Empty<object>())
        {
            var selectableOscillator = (SelectableOscillatorInLibrary)oldItem;
            var oscillator = selectableOscillator.Value;
            if (oscillator is not null)
            {
                // Unsubscribe from item changes
                oscillator.PropertyChanged -= OnOscillatorChanged;
            }
        }

        // Adds and removes save at once, unlike property edits on items, which are throttled.
        // Every Add in SetMemento therefore saves the state again.
        SaveState();
    }

    /// <summary>
    /// Saves the current state of libraries to application settings.
    /// </summary>
    public void SaveState()
    {
        var memento = CreateMemento();
        _appSettings.OscillatorsLibrary = memento;
    }

    private void OnOscillatorChanged(object? sender, PropertyChangedEventArgs a)
    {
        // Rapid edits such as repeated speed clicks collapse into one save after
        // AppConstraints.UserInteractionThrottle of quiet.
        _throttleStateSubject.OnNext(Unit.Default);
    }

    #region IOscillationLibraryViewModel interface implementation

    #region IItemsLibraryViewModel<ISelectableOscillatorInLibrary> interface implementation

    public ReadOnlyObservableCollection<SelectableOscillatorInLibrary> Oscillators => _oscillatorsReadOnly;

    public void SetMemento(OscillationLibraryState state)
    {
        // Items are added one at a time rather than replacing the collection. That way each one
        // raises an Add event and gets its change handler.
        _oscillators.Clear();
        var newElements = state.Oscillators
            .Select(a =>
            {
                var vm = new OscillatorInLibraryViewModel(Services);
                vm.SetMemento(a);
                return new SelectableOscillatorInLibrary(vm);
            })
            .ToArray();
        foreach (var vm in newElements)
        {
            _oscillators.Add(vm);
        }
    }

    public OscillationLibraryState CreateMemento()
    {
        var immutableArray = ImmutableArray.ToImmutableArray(_oscillators.Select(a =>
        {
            var oscillator = a.Value;
            // Every library entry must wrap a non-null oscillator. A null Value throws here and
            // aborts the save.
            Guard.IsNotNull(oscillator);
            return oscillator.CreateMemento();
        }));
        // WithValueSemantics makes two states with the same oscillators compare equal by content.
        return new OscillationLibraryState() { Oscillators = immutableArray.WithValueSemantics() };
    }

    /// <summary>
    /// The command to apply the currently selected oscillator to the selected faders.
    /// </summary>
    public ICommand ApplySelectedOscillationCommand => _applySelectedOscillationCommand;

    private void ApplySelectedOscillation()
    {
        var selected = Selected?.Value;
        // The group is disposed at the end of the method. Adding the oscillator and copying its
        // properties therefore undo as one step.
        using var _ = Services.UndoableDispatch?.BeginGroup("Apply library oscillation");
        if (selected is not null)
        {
            var faders = _mainWindowViewModel.GetFadersForOscillation().ToArray();
            var target = _mainWindowViewModel.OscillationManager;
            if (target is not null)
            {
                // The copies below rely on Add leaving the newly created oscillator as the
                // manager's Selected. Add receives only faders, Func and Speed, so the remaining
                // settings are copied afterwards.
                target.Add(faders, selected.Func, selected.Speed);
                var latestAdded = target.Selected;
                if (latestAdded is not null)
                {
                    latestAdded.Amount = selected.Amount;
                    latestAdded.Chase = selected.Chase;
                    latestAdded.Shape = selected.Shape;
                    latestAdded.Phase = selected.Phase;
                    // The library name becomes BaseName of the applied oscillator.
                    latestAdded.BaseName = selected.Name;
                }
            }
        }
    }

    /// <summary>
    /// The command to delete the currently selected oscillator.
    /// </summary>
    public ICommand DeleteSelectedOscillationCommand => _deleteSelectedOscillationCommand;

    private void DeleteSelectedOscillation()
    {
        var selected = Selected;
        if (selected is not null)
        {
            // Removing the entry raises a Remove event, which detaches its change handler and
            // saves the library.
            _oscillators.Remove(selected);
        }
    }

    /// <summary>
    /// The command to rename the currently selected oscillator.
    /// </summary>
    public ICommand RenameSelectedOscillationCommand => _renameSelectedOscillationCommand;

    private async Task RenameSelectedOscillationAsync(CancellationToken cancellationToken)
    {
        var selected = Selected;
        if (selected is not null)
        {
            // ConfigureAwait(false) means nothing after this await may assume the UI thread.
            await RenameAsync(selected, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Renames the selected oscillation using a dialog.
    /// </summary>
    /// <param name="selected">The selected oscillation.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task RenameAsync(SelectableOscillatorInLibrary selected, CancellationToken cancellationToken)
    {
        var oscillator = selected?.Value;
        if (oscillator is not null)
        {
            // Cancelling the dialog runs the empty callback, so the name stays unchanged. Only OK
            // calls Rename.
            await Services.DialogManager.ShowInputAsync(
                FindLocalizedStringOrReturnTheKey("OscillatorInLibrary"),
                oscillator.Name,
                OkPressed,
                static () => { },
                cancellationToken,
                okButtonText: "Create").ConfigureAwait(false);

            void OkPressed(string result)
            {
                Rename(oscillator, result);
            }
        }
    }

    /// <summary>
    /// Adds an oscillation using a dialog for naming.
    /// </summary>
    /// <param name="oscillator">The oscillation to add.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task AddAsync(IOscillatorViewModel oscillator, CancellationToken cancellationToken)
    {
        // The dialog is prefilled with the source oscillator's name. The entry is created only if
        // OK is pressed.
        await Services.DialogManager.ShowInputAsync(
            FindLocalizedStringOrReturnTheKey("OscillatorInLibrary"),
            oscillator.Name,
            OkPressed,
            static () => { },
            cancellationToken,
            okButtonText: "Create").ConfigureAwait(false);

        void OkPressed(string result)
        {
            Add(oscillator, result);
        }
    }

    /// <summary>
    /// Adds the specified oscillation oscillator to the library with the given name.
    /// </summary>
    /// <param name="oscillator">The oscillation to add to the library. Cannot be null.</param>
    /// <param name="name">The name to associate with the added oscillation. Must not be null or empty.</param>
    public void Add(IOscillatorViewModel oscillator, string name)
    {
        var vm = new SelectableOscillatorInLibrary(CreateOscillatorInLibraryViewModel(oscillator, name));
        // Adding raises CollectionChanged, which subscribes to the new entry and saves the library
        // immediately.
        _oscillators.Add(vm);
    }

    /// <summary>
    /// Renames the specified oscillation to the given name.
    /// </summary>
    /// <param name="oscillation">The oscillation instance to rename. Cannot be null.</param>
    /// <param name="name">The new name to assign to the oscillation. Cannot be null.</param>
    public void Rename(IOscillatorInLibraryViewModel oscillation, string name)
    {
        oscillation.Name = name;
    }

    /// <summary>
    /// Creates a new instance of IOscillatorInLibraryViewModel from the specified IOscillatorViewModel with the given
    /// name.
    /// </summary>
    /// <param name="oscillator">The IOscillatorViewModel instance from which custom values will be pulled.</param>
    /// <param name="name">The name to assign to the resulting IOscillatorInLibraryViewModel. Cannot be null or whitespace.</param>
    /// <returns>An IOscillatorInLibraryViewModel instance with its properties based on the specified IOscillatorViewModel and
    /// name.</returns>
    public IOscillatorInLibraryViewModel CreateOscillatorInLibraryViewModel(IOscillatorViewModel oscillator, string name)
    {
        Guard.IsNotNull(oscillator);
        // Empty or whitespace names throw, so OK with a blank name adds nothing.
        Guard.IsNotNullOrWhiteSpace(name);
        // Values are copied, so later edits to the source oscillator do not change the library
        // entry.
        var r = new OscillatorInLibraryViewModel(Services)
        {
            Amount = oscillator.Amount,
            Chase = oscillator.Chase,
            Name = name,
            Phase = oscillator.Phase,
            Shape = oscillator.Shape,
            Speed = oscillator.Speed,
            Func = oscillator.Func,
        };
        return r;
    }

    #endregion

    public ICommand DecreaseSpeedCommand => _decreaseOscillationSpeedCommand;

    public ICommand IncreaseSpeedCommand => _increaseOscillationSpeedCommand;

    private void IncreaseOscillationSpeed()
    {
        // Stepping up wraps from the last index back to 0. For example, with 10 speeds, index 9
        // goes to 0, whose label is empty.
        var _oscillationSpeedIndex = this._oscillationSpeedIndex < AppConstraints.OscillationSpeeds.Count - 1
            ? this._oscillationSpeedIndex + 1
            : (this._oscillationSpeedIndex = 0);
        this._oscillationSpeedIndex = _oscillationSpeedIndex;
        var selected = Selected?.Value;
        if (selected is not null)
        {
            // OscillationSpeeds supplies the label and OscillationSpeedCalculated the stored value
            // for the same index. Both lists must stay aligned.
            selected.Speed = AppConstraints.OscillationSpeedCalculated[_oscillationSpeedIndex];
        }
    }

    private void DecreaseOscillationSpeed()
    {
        // Stepping down from 0 wraps to the last index, Count - 1.
        var _oscillationSpeedIndex = this._oscillationSpeedIndex <= 0
            ? AppConstraints.OscillationSpeeds.Count - 1
            : this._oscillationSpeedIndex - 1;
        this._oscillationSpeedIndex = _oscillationSpeedIndex;
        var selected = Selected?.Value;
        if (selected is not null)
        {
            selected.Speed = AppConstraints.OscillationSpeedCalculated[_oscillationSpeedIndex];
        }
    }

    #endregion
}
