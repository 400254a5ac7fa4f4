#nullable enable
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.Services;

/// <summary>
/// One row in the automatable parameter catalog: immutable identity / name / path / kind / source / details,
/// plus the mutable <see cref="IsSelected"/> / <see cref="IsReceiving"/> flags. A <see cref="ReactiveObject"/>
/// so a view can bind to the flags directly.
/// </summary>
public sealed class AutomationEntry : ReactiveObject, IAutomationEntry
{
    /// <summary>
    /// Only the two flags are mutable; every other member is init-only, so a row's identity never
    /// changes after creation.
    /// </summary>
    private bool _isSelected;
    private bool _isReceiving;

    /// <summary>The host object's stable ID.</summary>
    public System.Guid TargetId { get; init; }

    /// <summary>Display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Composite key identifying the parameter.</summary>
    public string Path { get; init; } = string.Empty;

    public AutomatableKind Kind { get; init; }

    public AutomationSourceType SourceType { get; init; }

    /// <summary>Per-row subtitle, or <c>""</c>.</summary>
    public string Details { get; init; } = string.Empty;

    /// <summary>The MIDI binding for this parameter, or <c>null</c> if unbound.</summary>
    public MidiAddress? Midi { get; init; }

    public bool IsLiveChange { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        // Raises a change notification only when the value actually differs, so setting the same
        // flag twice leaves bound views untouched.
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public bool IsReceiving
    {
        get => _isReceiving;
        // Same rule as IsSelected; repeated writes of an unchanged receiving state stay silent.
        set => this.RaiseAndSetIfChanged(ref _isReceiving, value);
    }
}
