using RALBENOR.Data;
using RALBENOR.Data.DmxValueCalculator;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Mutations;
using RALBENOR.ViewModels.Show;
using System.ComponentModel;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// One fader's view model, scoped to the show: its value, bounds, bindings and events.
/// </summary>
[ShowScoped]
public interface IFaderViewModel : INotifyPropertyChanged, IMidiControl
{
    /// <summary>
    /// The fader's id in the state tree.
    /// </summary>
    Guid Id { get; set; }

    /// <summary>
    /// The DMX channel the fader drives.
    /// </summary>
    int DmxAddress { get; set; }

    // Identity of the actuator living on this fader, NOT a property of any one
    // virtual or physical. A normal fader's actuator is a real DimmerForHq channel; a
    // virtual one is the VD minted for it. Every reader must come through here

    bool IsVirtual { get; }

    /// <summary>
    /// Null when the fader is not virtual.
    /// </summary>
    Guid? VirtualDimmerFixtureId { get; }

    /// <summary>
    /// The name of the fader's mapping.
    /// </summary>
    string MappingName { get; set; }

    /// <summary>
    /// The displayed value, which changes every frame while a source drives the fader.
    /// </summary>
    double DisplayValue { get; set; }

    /// <summary>
    /// DisplayValue formatted for the readout.
    /// </summary>
    string DisplayText { get; }

    /// <summary>
    /// The source that drives the fader at the moment.
    /// </summary>
    SourceType ActiveSource { get; set; }

    /// <summary>
    /// The readable name of ActiveSource.
    /// </summary>
    string ActiveSourceDisplay { get; }

    // Stored 0–100 value the fader returns to when the operator double-clicks to reset.
    // Not to be confused with DisplayValue, which is the GPU render input and changes
    // every frame for sourced faders (manual / MIDI / VST / oscillator)

    double UserValue { get; set; }

    // Fires when manual thumb release commits UserValue. Subscribers (e.g. OutputDmxMergerProcessManager)
    // treat it as a "TransitPhaseUpdated" trigger for oscillator reset.
    bool IsMoved { get; set; }

    /// <summary>
    /// Raised when a manual drag of the thumb ends.
    /// </summary>
    event Action? DragEnded;

    void SetFaderValueByUserAction(double faderValue);  // sets UserValue, IsMoved, and FaderMoved (programmer-model-aware store refresh)

    /// <summary>
    /// Moves the value by a relative amount, as the wheel and nudge do.
    /// </summary>
    void MoveValue(double difference);

    /// <summary>
    /// The lower edge of the fader's range.
    /// </summary>
    double Minimum { get; set; }

    /// <summary>
    /// The upper edge of the fader's range.
    /// </summary>
    double Maximum { get; set; }

    /// <summary>
    /// Flips the direction in which the value maps.
    /// </summary>
    bool Inverted { get; set; }

    /// <summary>
    /// A locked fader ignores moves from the user.
    /// </summary>
    bool IsLocked { get; set; }

    // True while a cue's un-channelized level data is active on this fader and no single
    // path is winning - set by the operational view. The icon on a locked lane's head is
    // how that selection is targeted; once a path takes over the value it clears, and
    // clicking the icon puts it back. Handlers may consult it.
    bool IsLiveOverride { get; }

    /// <summary>
    /// Shows the readout as a percentage.
    /// </summary>
    bool ShowPercent { get; set; }

    /// <summary>
    /// The DMX output is clamped to LowerBound and UpperBound.
    /// </summary>
    byte UpperBound { get; set; }

    /// <summary>
    /// The lower clamp on DMX output, paired with UpperBound.
    /// </summary>
    byte LowerBound { get; set; }

    /// <summary>
    /// The fader's channel configuration.
    /// </summary>
    DmxChannelConfigViewModel Settings { get; set; }

    /// <summary>
    /// Turns the fader value into DMX output.
    /// </summary>
    IDmxValueCalculator DmxValueCalculator { get; set; }

    /// <summary>
    /// Clamps value into lowerBound to upperBound, which by default cover the full byte range of 0
    /// to 255.
    /// </summary>
    delegate byte CalculateDmxValue(byte value, double clamp, byte lowerBound = 0, byte upperBound = 255);

    delegate void ClickHandler(IFaderViewModel fader, FaderClick click);
    /// <summary>
    /// Raised by Click with the kind of click.
    /// </summary>
    event ClickHandler OnClick;

    delegate void DoubleClickHandler(IFaderViewModel fader);
    /// <summary>
    /// Raised on a double click, which resets the fader.
    /// </summary>
    event DoubleClickHandler OnDoubleClick;

    delegate void ValueMoveEventHandler(IFaderViewModel fader, double differenece);
    /// <summary>
    /// Raised with the relative move passed to MoveValue.
    /// </summary>
    event ValueMoveEventHandler ValueMoveEvent;

    /// <summary>
    /// The programmer that holds this fader's channel values.
    /// </summary>
    IProgrammerState ProgrammerState { get; set; }

    /// <summary>
    /// Resolves the kind of the fader's channel.
    /// </summary>
    IChannelKindResolver Resolver { get; set; }

    /// <summary>
    /// Consulted for mode, so that writes behave for edit or live.
    /// </summary>
    IModeService ModeService { get; set; }

    /// <summary>
    /// Holds the fader's configuration.
    /// </summary>
    IConfigurationStore ConfigStore { get; set; }

    /// <summary>
    /// The path through which the fader's changes are dispatched.
    /// </summary>
    IMutationDispatcher Dispatcher { get; set; }

    // DMX address line index for GPU rendering
    void SetFaderIndex(int index);

    // Reads the current render state from GPU and updates all properties
    void CommitState();

    /// <summary>
    /// Takes a new state from the tree and applies it to the fader.
    /// </summary>
    void RefreshState(FaderState newState);

    // Live render push - sets DispValue/byte(100-value) without persisting, marking dirty, or forcing a
    // defer-and-push cycle. VirtualDimmer.TransitPhaseUpdated reads this on every transit tick. Persisting the
    // tween like RefreshState -> CommitState -> Dispatch -> WriteCommit -> RefreshState would collapse tweens to single-frame
    void RefreshVirtualDimmerValue(byte value);

    /// <summary>
    /// Clamps and maps a raw value into the fader's range.
    /// </summary>
    double NormalizeValue(double value);

    /// <summary>
    /// The fader's home value.
    /// </summary>
    byte GetHomeValue();

    void ResetValue();  // Resets to DefaultValue and pushes to GPU

    /// <summary>
    /// Formats a value the same way DisplayText is formatted.
    /// </summary>
    string FormatDisplayText(double value);

    /// <summary>
    /// Sets the rendered value and the source together; RenderStateApplied fires afterwards.
    /// </summary>
    void ApplyRenderState(double displayValue, SourceType activeSource);

    // Called after DispValue and ActiveSource are written to _state for this fader
    event Action? RenderStateApplied;

    /// <summary>
    /// A handler for a fader being set.
    /// </summary>
    delegate void SetHandler(IFaderViewModel fader);

    /// <summary>
    /// A handler that takes a fader.
    /// </summary>
    delegate void FaderHandler(IFaderViewModel fader);

    /// <summary>
    /// A handler for binding a fader to VST.
    /// </summary>
    delegate void BindToVstHandler(IFaderViewModel fader);

    /// <summary>
    /// A handler for pointer movement, carrying the y position.
    /// </summary>
    delegate void MouseMoveEventHandler(IFaderViewModel fader, double yPosition);

    // LIVE fixture fader - one DMX channel, DMX value = calculated percentage.
    // Bank/program dimensions are carried by the state tree, not by ref-counted subscriptions
    // on the fader (design.md §5, §6, §34); its selection is IMidiControl's IsSelected.

    /// <summary>
    /// The selection before the current change, used for range selection.
    /// </summary>
    bool WasSelected { get; set; }

    /// <summary>
    /// Visually emphasised, without being selected.
    /// </summary>
    bool IsHighlighted { get; set; }

    /// <summary>
    /// The opacity of the fader in the view.
    /// </summary>
    double Transparency { get; set; }

    /// <summary>
    /// Bound to double clicks in the view.
    /// </summary>
    ICommand DoubleClickCommand { get; }

    void Click(FaderClick click);  // Fires OnClick with the specific click type

    /// <summary>
    /// MidiEventType, MidiEventId and MidiEventChannel together describe the fader's MIDI binding.
    /// </summary>
    MidiEventType MidiEventType { get; set; }

    /// <summary>
    /// The note or controller number of the binding.
    /// </summary>
    byte MidiEventId { get; set; }

    /// <summary>
    /// The MIDI channel of the binding.
    /// </summary>
    byte MidiEventChannel { get; set; }

    /// <summary>
    /// While this is true, the next incoming MIDI event becomes the binding.
    /// </summary>
    bool MidiLearn { get; set; }

    /// <summary>
    /// The fader's audio band.
    /// </summary>
    Band Band { get; }

    /// <summary>
    /// The index of the fader's audio band.
    /// </summary>
    int BandIndex { get; set; }

    // Sound tab (args.are volatile). UI-only values applied live (engine/GPU as in legacy) but not saved
    // through the mutation/state log - reset each session. Like all engine
    // params, this fader is an independent hot instance: there is no shared parameter record to propagate from.
    // VstId is the judgment call in this tab - drives engine traffic on set like the others; if
    // routing requires audio input this becomes a continuous effect
    int SoundLevel { get; set; }

    /// <summary>
    /// The attack time of the sound automation; volatile like SoundLevel.
    /// </summary>
    int SoundAttack { get; set; }

    /// <summary>
    /// The release time of the sound automation; volatile like SoundLevel.
    /// </summary>
    int SoundRelease { get; set; }

    void SetSoundAutomation(FaderState state);  // Engage path - writes bind+Level together

    /// <summary>
    /// Binds the fader to the MIDI event: its type, note or controller and channel.
    /// </summary>
    void SetAutomation(MidiEventRalbenor midiEvent);

    /// <summary>
    /// The VST parameter id that is bound to the fader.
    /// </summary>
    ushort VstId { get; set; }

    MidiMappingData EffectiveMidi { get; }  // The binding - store, falling back to what MidiEventType/MidiEventId/MidiEventChannel say

    /// <summary>
    /// The VST id that is actually in effect, after fallbacks.
    /// </summary>
    ushort EffectiveVstId { get; }

    /// <summary>
    /// The sound level that is actually in effect.
    /// </summary>
    int EffectiveSoundLevel { get; }

    // Which live automation a mapping would give this fader, when it would
    // A map does not partition (RalbenorRules section 5): MIDI, VST and Sound can sit on one fader together,
    // gated at the reader they all route through - so an express write has
    // to be turned back at the writer's door, which is why the refusal is
    // here and not only on the surface that called it
    MapBlock MapBlockedBy(LiveAutomationKind adding);

    /// <summary>
    /// A readable explanation of MapBlockedBy, for the refusal message.
    /// </summary>
    string MapBlockedReason(LiveAutomationKind adding);

    // Reapplies every effective binding as if it had just been committed - the post-hydrate equivalent of
    // a fader_result transaction, which is what a program switch uses on the committed show and which the
    // log replay has no captured equivalent for
    void RefreshBindings(FaderState committed);

    // Fires when any of this fader's three live bindings shifts, however it got there - committed,
    // imported from another computer's show, or lost to a vanished device. The readouts subscribe to
    // this rather than to a commit, because a commit is only one of the ways a binding appears.
    //
    // The one caller is the hydration that seeds a show in from behind a splash, where a change falling
    // on either side of the seed has no commit to catch it: above, the viewmodels were constructed empty
    // and carried the empty reading for the rest of the day, which a manual edit is about the only thing
    // that ever repaired; below, asking whether a mapping could exist outlived the process that held the
    // devices it asked about.
    void NotifyEffectiveBindingsChanged();

    // Whether the user has configured live MIDI routing.
    bool HasMidiAutomation();

    // Strips this fader's effective-store impact before the fader is hidden, repositioned, resized, shifted,
    // or otherwise structurally retargeted. The fader record itself stays intact.
    // May touch both the committed show and the derived live tree to avoid a resurrection window in which those trees disagree.
    // Does not alter physical faders, LTP/programmer state, event maps, SRC2/native DMX routing, or CONTROL assignments.
    void RemoveAutomation();
}
