/*
 * Holds one fixture's fixed identity and display text plus two change-notifying states: group
 * membership, and an optional note. When the note is set, the row counts as hidden on main, and
 * the note is added to the row's accessible name.
 */
using System;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// One row in the group-membership checklist: a fixture whose checkbox toggles membership of
/// the group currently staged in the editor.
/// </summary>
public sealed class GroupMemberRow : ReactiveObject
{
    private bool _isInGroup;
    private string? _hiddenNote;

    public GroupMemberRow(Guid fixtureId, string name, string address)
    {
        FixtureId = fixtureId;
        Name = name;
        Address = address;
    }

    public Guid FixtureId { get; }

    public string Name { get; }

    public string Address { get; }

    public bool IsMember
    {
        get => _isInGroup;
        set => this.RaiseAndSetIfChanged(ref _isInGroup, value);
    }

    public string? HiddenNote
    {
        get => _hiddenNote;
        set
        {
            // Returning early means the two dependent notifications below fire only when the note
            // actually changes.
            if (_hiddenNote == value) return;
            this.RaiseAndSetIfChanged(ref _hiddenNote, value);
            // These computed properties have no backing field, so their change is raised by hand
            // after the note is stored.
            this.RaisePropertyChanged(nameof(IsHiddenOnMain));
            this.RaisePropertyChanged(nameof(AccessibleName));
        }
    }

    public bool IsHiddenOnMain => _hiddenNote is not null;

    /// <summary>
    /// For example, the note "off" on a row named "Spot 3" gives "Spot 3, off".
    /// </summary>
    public string AccessibleName =>
        _hiddenNote is null ? Name : $"{Name}, {_hiddenNote}";
}
