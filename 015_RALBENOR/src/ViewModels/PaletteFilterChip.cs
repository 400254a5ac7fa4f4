using System;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// One on/off chip of the Presets sidebar's type filter.
/// </summary>
public sealed class PaletteFilterChip : ReactiveObject
{
    private bool isOn;
    private string label;

    public PaletteFilterChip(
        Data.Fixtures.AttributeCategory? family,
        string label,
        string? icon,
        Action<PaletteFilterChip> choose)
    {
        // The argument is checked eagerly because the command only calls it on click, which would
        // otherwise fail late.
        ArgumentNullException.ThrowIfNull(choose);
        Family = family;
        this.label = label ?? throw new ArgumentNullException(nameof(label));
        Icon = icon;
        // The chip passes itself to the callback, so a single handler can decide which chips to
        // turn on or off.
        ChooseCommand = ReactiveCommand.Create(() => choose(this));
    }

    /// <summary>The family this chip toggles; null for the All/None control chips.</summary>
    public Data.Fixtures.AttributeCategory? Family { get; }

    /// <summary>Chip text.</summary>
    public string Label { get => label; set => this.RaiseAndSetIfChanged(ref label, value ?? throw new ArgumentNullException(nameof(value))); }

    /// <summary>FontAwesome markup or null.</summary>
    public string? Icon { get; }

    public bool HasIcon => Icon is not null;

    /// <summary>Stable per family.</summary>
    public string AutomationId => RALBENOR.Avalonia.Automation.AutomationIds.PalettesFilter(Family);

    /// <summary>
    /// The chip never toggles itself. The owner sets IsOn, typically from the choose callback.
    /// </summary>
    public bool IsOn { get => isOn; set => this.RaiseAndSetIfChanged(ref isOn, value); }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ChooseCommand { get; }
}
