using System.Reactive.Disposables;
using Avalonia.Metadata;
using RALBENOR.Data.Extensions;
using ReactiveUI;
using Splat;

namespace RALBENOR.Data.Models.Selection;

/// <summary>
/// High-level manager that coordinates selection strategies and provides a unified interface.
/// </summary>
public class SelectionManager : ReactiveObject, ISelectionManager
{
    private readonly CompositeDisposable _disposables = [];
    private readonly Dictionary<SelectionMethod, ISelectionStrategy> _strategies;
    private SelectionMethod _currentMethod;
    private ISelectionStrategy _currentStrategy;

    /// <summary>
    /// Both strategies are created once and reused, so switching methods back and forth returns the
    /// same instances.
    /// </summary>
    public SelectionManager()
    {
        _strategies = new Dictionary<SelectionMethod, ISelectionStrategy>
        {
            // Standard selection strategy (current implementation)
            [SelectionMethod.Standard] = new SingleSelectionStrategy(),

            // Sticky selection strategy (current implementation)
            [SelectionMethod.StickyAction] = new StickySelectionStrategy()
        };

        // The field is set directly so the CurrentMethod setter's equality check and reset logic
        // are not run during construction.
        _currentMethod = SelectionMethod.Standard;

        // Initialize to default strategy
        SetSelectionStrategyDirectly(GetStrategy(_currentMethod));

        // Forward property changes by using WhenAnyValue to listen for strategy changes
        this.WhenAnyValue(x => x.CurrentStrategy)
            .Subscribe(OnStrategyChanged).DisposeWith(_disposables);

        // This second subscription and the one above both fire when CurrentStrategy changes,
        // including once on subscribe with the initial value.
        this.WhenAnyValue(x => x.CurrentStrategy)
            .Subscribe(OnCurrentStrategyChanged).DisposeWith(_disposables);
    }

    /// <summary>Gets or sets the current selection method.</summary>
    public SelectionMethod CurrentMethod
    {
        get => _currentMethod;
        set
        {
            // Setting the same method again does nothing, so the current strategy's state is not
            // reset.
            if (_currentMethod != value)
            {
                // Resolved before the old strategy is reset; an unknown method falls back to
                // another registered strategy.
                var strategy = GetStrategy(value);

                // Clean up old strategy
                _currentStrategy?.ResetState();

                // Update current method
                this.RaiseAndSetIfChanged(ref _currentMethod, value);

                // Set new strategy directly without triggering CurrentMethod setter again
                SetSelectionStrategyDirectly(strategy);
            }
        }
    }

    /// <summary>Gets or sets the current selection strategy instance.</summary>
    public ISelectionStrategy CurrentStrategy
    {
        get => _currentStrategy;
        set
        {
            if (!ReferenceEquals(_currentStrategy, value))
            {
                // Assigning a strategy only selects its Method; the registered instance for that
                // method becomes current, not necessarily the instance passed in. A null value is
                // ignored.
                if (value != null)
                    CurrentMethod = value.Method;
            }
        }
    }

    private void SetSelectionStrategyDirectly(ISelectionStrategy strategy)
    {
        // Raises the change under CurrentStrategy because the backing field is written directly.
        this.RaiseAndSetIfChanged(ref _currentStrategy, strategy, nameof(CurrentStrategy));
    }

    /// <summary>Gets all available selection strategies.</summary>
    public IEnumerable<ISelectionStrategy> AvailableStrategies => _strategies.Values;

    /// <summary>Gets whether the current strategy has active state.</summary>
    public bool HasActiveState => CurrentStrategy.HasActiveState;

    /// <summary>Gets a description of the current strategy state.</summary>
    public string StateDescription => CurrentStrategy.GetStateDescription();

    /// <summary>Handles selection of a group using the current strategy.</summary>
    public IEnumerable<object> HandleGroupSelection(object group, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys = KeyboardModifiers.None)
    {
        return CurrentStrategy.OnGroupSelected(group, currentlySelected, modifierKeys);
    }

    /// <summary>Handles the start of a drag operation.</summary>
    public void HandleDragStarted(object group, IEnumerable<object> currentlySelected)
    {
        CurrentStrategy.OnDragStarted(group, currentlySelected);
        // The strategy's state may have changed inside the call without notifying, so both
        // dependent properties are raised here.
        this.RaisePropertyChanged(nameof(HasActiveState));
        this.RaisePropertyChanged(nameof(StateDescription));
    }

    /// <summary>Handles the completion of a drag operation.</summary>
    public IEnumerable<object> HandleDragCompleted(object group, bool wasDroppedOnCanvas, IEnumerable<object> currentlySelected)
    {
        var result = CurrentStrategy.OnDragCompleted(group, wasDroppedOnCanvas, currentlySelected);
        this.RaisePropertyChanged(nameof(HasActiveState));
        this.RaisePropertyChanged(nameof(StateDescription));
        return result;
    }

    /// <summary>Handles rectangle selection using the current strategy.</summary>
    public IEnumerable<object> HandleRectangleSelection(IEnumerable<object> itemsInBounds, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys = KeyboardModifiers.None)
    {
        return CurrentStrategy.OnRectangleSelection(itemsInBounds, currentlySelected, modifierKeys);
    }

    /// <summary>Resets the current strategy state.</summary>
    public void ResetState()
    {
        CurrentStrategy.ResetState();
        this.RaisePropertyChanged(nameof(HasActiveState));
        this.RaisePropertyChanged(nameof(StateDescription));
    }

    /// <summary>Changes the current selection method.</summary>
    public void ChangeMethod(SelectionMethod method)
    {
        CurrentMethod = method;
    }

    /// <summary>Gets available method names for UI population.</summary>
    public IEnumerable<string> GetAvailableMethodNames()
    {
        return AvailableStrategies.Select(s => s.DisplayName);
    }

    /// <summary>Gets a selection method by its display name.</summary>
    public SelectionMethod? GetMethodByDisplayName(string displayName)
    {
        var foundStrategy = AvailableStrategies.FirstOrDefault(s => s.DisplayName == displayName);
        // An unknown display name falls back to the first available method instead of returning
        // null.
        return foundStrategy?.Method ?? AvailableStrategies.SafeFirst()?.Method;
    }

    /// <summary>Gets a strategy by method (internal use).</summary>
    private ISelectionStrategy GetStrategy(SelectionMethod method)
    {
        // Falls back to the first registered strategy, or a new single strategy if none exist, so
        // CurrentStrategy is never null.
        return _strategies.TryGetValue(method, out var strategy)
            ? strategy
            : _strategies.Values.SafeFirst() ?? new SingleSelectionStrategy();
    }

    /// <summary>Disposes of resources.</summary>
    public void Dispose()
    {
        _disposables?.Dispose();
    }

    private void OnStrategyChanged(ISelectionStrategy strategy)
    {
        this.RaisePropertyChanged(nameof(StateDescription));
    }
    private void OnCurrentStrategyChanged(ISelectionStrategy strategy)
    {
        this.RaisePropertyChanged(nameof(HasActiveState));
    }
}
