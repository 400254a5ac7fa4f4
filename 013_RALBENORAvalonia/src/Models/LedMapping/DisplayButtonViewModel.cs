/*
 * Wraps one display screen as the view model of a toggle button, taking its name, resolution label
 * and primary flag once from the screen. IsActive and IsEnabled together drive a single
 * ToggleState. The toggle command passes this instance to the supplied callback and can execute
 * only while IsEnabled is true. Dispose releases the command.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Platform;
using RALBENOR.Avalonia.Assets.Icons;
using RALBENOR.Avalonia.Views.Controls;
using ReactiveUI;

namespace RALBENOR.Avalonia.Models.LedMapping;

public sealed class DisplayButtonViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _disposables = new();

    private bool _isActive;
    private bool _isEnabled = true;
    private RalbenorToggleState _toggleState = RalbenorToggleState.Enabled;

    public DisplayButtonViewModel(Screen screen, Action<DisplayButtonViewModel> toggleAction)
    {
        Screen = screen ?? throw new ArgumentNullException(nameof(screen));
        // A screen with no name shows "Unknown Display", and the resolution reads like "1920x1080"
        // from the bounds.
        DisplayName = screen.DisplayName ?? "Unknown Display";
        Resolution = $"{screen.Bounds.Width}x{screen.Bounds.Height}";
        IsPrimary = screen.IsPrimary;

        IconActive = IconType.DisplayDesktopActive;
        IconEnabled = IconType.DisplayDesktopEnabled;
        IconDisabled = IconType.DisplayDesktopDisabled;

        // WhenAnyValue on IsEnabled feeds CanExecute, so setting IsEnabled false also disables the
        // command.
        ToggleCommand = ReactiveCommand.Create(() => toggleAction(this), this.WhenAnyValue(x => x.IsEnabled));
        _disposables.Add(ToggleCommand);
    }

    public Screen Screen { get; }
    public string DisplayName { get; }
    public string Resolution { get; }
    public bool IsPrimary { get; }

    public IconType IconActive { get; }
    public IconType IconEnabled { get; }
    public IconType IconDisabled { get; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // UpdateToggleState runs only when the value actually changes.
            if (this.RaiseAndSetIfChanged(ref _isActive, value))
                UpdateToggleState();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (this.RaiseAndSetIfChanged(ref _isEnabled, value))
                UpdateToggleState();
        }
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ToggleCommand { get; }

    public RalbenorToggleState ToggleState
    {
        get => _toggleState;
        private set => this.RaiseAndSetIfChanged(ref _toggleState, value);
    }

    private void UpdateToggleState()
    {
        // Disabled outranks Active: IsEnabled false with IsActive true yields Disabled.
        if (!IsEnabled)
            ToggleState = RalbenorToggleState.Disabled;
        else if (IsActive)
            ToggleState = RalbenorToggleState.Active;
        else
            ToggleState = RalbenorToggleState.Enabled;
    }

    public void Dispose() => _disposables.Dispose();
}
