using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Represents a single color segment within a fixture's color wheel.
/// Color preset names are resolved to hex colors via <see cref="ColorNameResolver"/>
/// unless an explicit hex color is supplied.
/// </summary>
public sealed partial class ColorWheelSegmentViewModel : ReactiveObject {
    readonly Action<ColorWheelSegmentViewModel> _selectAction;

    /// <summary>
    /// Initializes a new instance of <see cref="ColorWheelSegmentViewModel"/>.
    /// An optional explicit hex color bypasses name-based resolution.
    /// </summary>
    public ColorWheelSegmentViewModel(string name, int index, byte dmxValue, Action<ColorWheelSegmentViewModel> selectAction, string? colorHex = null, string? secondaryColorHex = null) {
        Name = name;
        Index = index;
        DmxValue = dmxValue;
        _selectAction = selectAction;

        // An explicit hex colour skips name resolution, so such a segment is never numbered and
        // its label is always the raw name.
        if (colorHex is not null) {
            PrimaryColorHex = colorHex;
            SecondaryColorHex = secondaryColorHex;
            // A split is shown only when a second colour is supplied; the primary colour alone
            // gives a solid block.
            IsSplitColor = secondaryColorHex is not null;
            IsNumberedColor = false;
            DisplayLabel = name;
            IsNumberedOnly = false;
        } else {
            var resolution = ColorNameResolver.Resolve(name);
            PrimaryColorHex = resolution.PrimaryColor;
            SecondaryColorHex = resolution.SecondaryColor;
            IsSplitColor = resolution.IsSplitColor;
            IsNumberedColor = resolution.IsNumberedColor;
            DisplayLabel = resolution.DisplayLabel;
            // Numbered-only means nothing can be drawn as colour, e.g. a name that resolves to no
            // primary and is not a split, so only the label is shown.
            IsNumberedOnly = resolution.PrimaryColor is null && !resolution.IsSplitColor;
        }

        // The command only forwards this segment to the owner's action; selection state is set by
        // the owner, not here.
        SelectCommand = ReactiveCommand.Create(Select);
    }

    /// <summary>
    /// The human-readable color preset name (e.g., "Red", "7000K").
    /// </summary>
    public string Name {
        get;
    }

    /// <summary>Wheel slot index (0, 1, 2, …).</summary>
    public int Index {
        get;
    }

    /// <summary>DMX value of this wheel position.</summary>
    public byte DmxValue {
        get;
    }

    /// <summary>
    /// Resolved primary color as a hex string (e.g., "#FF0000"). For split colors this is the
    /// left half. Null when no color could be resolved.
    /// </summary>
    public string? PrimaryColorHex {
        get;
    }

    /// <summary>
    /// Resolved secondary color as a hex string (e.g., "#0000FF") for split colors like
    /// "Red/Blue". Null for primary-only colors or colors without a match.
    /// </summary>
    public string? SecondaryColorHex {
        get;
    }

    /// <summary>True when this block pair represents a split color.</summary>
    public bool IsSplitColor {
        get;
    }

    /// <summary>
    /// True when the block is rendered as a number-colored block.
    /// </summary>
    public bool IsNumberedColor {
        get;
    }

    /// <summary>
    /// True when no primary color was resolved and the segment is not a split color.
    /// </summary>
    public bool IsNumberedOnly {
        get;
    }

    /// <summary>
    /// The label rendered on the block.
    /// </summary>
    public string DisplayLabel {
        get;
    }

    /// <summary>Reactive property exposing whether this segment is the currently selected wheel position.</summary>
    [Reactive]
    bool _isSelected;

    /// <summary>Command triggered when the user clicks this color block.</summary>
    public ICommand SelectCommand {
        get;
    }

    void Select() => _selectAction(this);
}
