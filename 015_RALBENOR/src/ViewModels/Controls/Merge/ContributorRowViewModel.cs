using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using ReactiveUI;
using System.ComponentModel;

namespace RALBENOR.ViewModels.Controls.Merge;

/// <summary>
/// View model for a single contributor row in the merge settings panel.
/// </summary>
public sealed class ContributorRowViewModel : ReactiveObject
{
    /// <summary>
    /// The row holds no reference-counted or disposable state; the contributor is shared with the
    /// merge service, so changes made here act on the live merge input.
    /// </summary>
    private readonly IContributor _contributor;
    private BlendMode _blendMode;

    public ContributorRowViewModel(IContributor contributor)
    {
        _contributor = contributor ?? throw new ArgumentNullException(nameof(contributor));
    }

    /// <summary>The underlying contributor.</summary>
    public IContributor Contributor => _contributor;

    /// <summary>The source type identifier.</summary>
    public SourceType SourceType => _contributor.SourceType;

    /// <summary>Display name for the source type.</summary>
    public string DisplayName => _contributor.SourceType switch
    {
        SourceType.FaderBase => "Fader Base",
        SourceType.LedMapping => "LED Mapping",
        SourceType.Oscillator => "Oscillator",
        SourceType.Midi => "MIDI",
        SourceType.Programmer => "Programmer",
        SourceType.Vst => "VST",
        SourceType.Audio => "Audio",
        _ => _contributor.SourceType.ToString(),
    };

    /// <summary>Whether this contributor is currently contributing values.</summary>
    public bool IsActive => _contributor.IsActive;

    /// <summary>
    /// Icon glyph per source type.
    /// </summary>
    public string IconGlyph => _contributor.SourceType switch
    {
        SourceType.FaderBase => "fa-solid fa-bars-staggered",
        SourceType.Audio => "fa-solid fa-music",
        SourceType.LedMapping => "fa-solid fa-table-cells",
        SourceType.Vst => "fa-solid fa-plug",
        SourceType.Midi => "fa-solid fa-sliders",
        SourceType.Oscillator => "fa-solid fa-wave-square",
        SourceType.Programmer => "fa-solid fa-hand",
        _ => "fa-solid fa-circle-question",
    };

    /// <summary>
    /// FaderBase and Programmer are excluded, so blend mode does not apply.
    /// </summary>
    public bool ShowBlendModeSelector =>
        _contributor.SourceType is not (SourceType.FaderBase or SourceType.Programmer);

    /// <summary>The blend modes available to users (Max and LTP only).</summary>
    public static IReadOnlyList<BlendMode> AvailableBlendModes { get; } = [BlendMode.Max, BlendMode.LTP];

    /// <summary>The current blend mode.</summary>
    public BlendMode BlendMode
    {
        // Reads only the cached field; call SyncFromContributor to pick up changes made to the
        // contributor elsewhere.
        get => _blendMode;
        set
        {
            // The early return keeps an unchanged value from being written back to the
            // contributor.
            if (_blendMode == value) return;
            this.RaiseAndSetIfChanged(ref _blendMode, value);
            // The contributor setters take the enum's integer value, so the mode crosses as its
            // raw int.
            var rawValue = (int)value;
            // The write to the contributor comes after the property notification, so bindings
            // already show the new value when the contributor changes.
            SetContributorBlendModeOverride(rawValue);
        }
    }

    /// <summary>
    /// Updates the blend mode from the current contributor state without raising events.
    /// </summary>
    public void SyncFromContributor()
    {
        // Writes the field directly so no PropertyChanged fires and the setter does not push the
        // value back to the contributor.
        _blendMode = GetContributorBlendModeOverride();
    }

    private BlendMode GetContributorBlendModeOverride()
    {
        // ContributorBase is matched first, so any subclass of it takes that arm; a contributor of
        // no listed type reads as Max.
        return _contributor switch
        {
            ContributorBase cb => cb.EffectiveBlendMode,
            AudioContributor a => a.EffectiveBlendMode,
            VstContributor v => v.EffectiveBlendMode,
            MidiContributor mi => mi.EffectiveBlendMode,
            _ => BlendMode.Max,
        };
    }

    private void SetContributorBlendModeOverride(int rawValue)
    {
        // Contributors of any other type are left unchanged, though the row still shows the new
        // mode.
        switch (_contributor)
        {
            case ContributorBase cb:
                cb.SetEffectiveBlendMode(rawValue);
                break;
            case AudioContributor a:
                a.SetEffectiveBlendMode(rawValue);
                break;
            case VstContributor v:
                v.SetEffectiveBlendMode(rawValue);
                break;
            case MidiContributor mi:
                mi.SetEffectiveBlendMode(rawValue);
                break;
        }
    }
}
