/*
 * View model of one logical fixture group: it carries the group's id, name, colour and member
 * fixture ids. It exposes commands for clicking, double-clicking, deleting, committing a rename
 * and cancelling naming, and declares matching events for an owner to handle. It also reports MIDI
 * learn state and which automation kinds are present (MIDI, VST, oscillation, audio), and saves
 * and restores itself through FixturesLogicalGroupState via IMemento.
 */
using RALBENOR.Data;
using RALBENOR.Data.Midi;
using RALBENOR.Data.Models.State;
using ReactiveUI;
using System.Reactive;

namespace RALBENOR.ViewModels.Show;

public interface IFixturesLogicalGroupViewModel : IMemento<FixturesLogicalGroupState>
{
    delegate void ClickHandler(IFixturesLogicalGroupViewModel group);
    event ClickHandler OnClick;

    delegate void DoubleClickHandler(IFixturesLogicalGroupViewModel group);
    event DoubleClickHandler OnDoubleClick;

    delegate void DeleteHandler(IFixturesLogicalGroupViewModel group);
    event DeleteHandler OnDelete;

    /// <summary>
    /// Carries the group id and the new name rather than the view model, unlike the other handlers.
    /// </summary>
    delegate void RenameCommittedHandler(Guid groupId, string newName);
    event RenameCommittedHandler OnRenameCommitted;

    delegate void NamingCancelledHandler(IFixturesLogicalGroupViewModel group);
    event NamingCancelledHandler OnNamingCancelled;

    /// <summary>
    /// Click commands take Avalonia's pointer event, so a handler can read the pressed button and
    /// the held modifiers.
    /// </summary>
    ReactiveCommand<global::Avalonia.Input.PointerPressedEventArgs, Unit> ClickCommand { get; }

    ReactiveCommand<global::Avalonia.Input.PointerPressedEventArgs, Unit> DoubleClickCommand { get; }

    ReactiveCommand<Unit, Unit> DeleteCommand { get; }

    ReactiveCommand<string, Unit> CommitRenameCommand { get; }

    // Member fixture IDs - nothing UI-side needs to know their identity (FixturesLogicalGroupState does)
    IEnumerable<Guid> Fixtures { get; set; }

    Guid Id { get; set; }

    /// <summary>
    /// IsSelected is read-only on this contract, unlike IsHighlighted.
    /// </summary>
    bool IsSelected { get; }

    bool IsHighlighted { get; set; }

    string Name { get; set; }

    global::Avalonia.Media.IBrush GroupColor { get; set; }

    /// <summary>
    /// HeaderBackground, BorderBrush and BodyBackground have getters only, while GroupColor is the
    /// settable brush.
    /// </summary>
    global::Avalonia.Media.IBrush HeaderBackground { get; }

    global::Avalonia.Media.IBrush BorderBrush { get; }

    global::Avalonia.Media.IBrush BodyBackground { get; }

    Guid LearnTargetId { get; }

    bool IsMidiLearnTarget { get; set; }

    string MidiAssignment { get; set; }

    // Inline edit mode - the header label switches to a TextBox while this is true
    bool IsNaming { get; set; }

    ReactiveCommand<Unit, Unit> CancelNamingCommand { get; }

    // Stacks the details of every type that is enabled for the fader
    string TooltipText { get; set; }

    bool HasMidi { get; }

    bool HasVst { get; }

    bool HasOscillation { get; }

    bool HasAudio { get; }

    IMidiEventValueToClickConverter MidiEventValueToClickConverter { get; }
}
