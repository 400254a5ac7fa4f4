using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.Commands.Mutations;

/// <summary>
/// Undoable removal of global MIDI automation entries, optionally followed by
/// a Show part. Undo runs the Show part first, then re-inserts the removed
/// entries at their original indices.
/// </summary>
public sealed class RemoveMidiMapsCommand : IUndoableCommand
{
    private readonly IGlobalAutomationService _global;
    private readonly IReadOnlySet<System.Guid> _globalIds;
    private readonly BundleUndoCommand? _showPart;
    /// <summary>
    /// Replaced on every execute, so undo restores only what the latest execute removed.
    /// </summary>
    private List<(int Index, AutomationMapping Mapping)> _removed = new();

    public RemoveMidiMapsCommand(
        IGlobalAutomationService global,
        IReadOnlySet<System.Guid> globalIds,
        BundleUndoCommand? showPart
    )
    {
        _global = global ?? throw new System.ArgumentNullException(nameof(global));
        _globalIds = globalIds ?? throw new System.ArgumentNullException(nameof(globalIds));
        _showPart = showPart;
    }

    public string Description => _showPart?.Description ?? "Remove MIDI maps";

    public async Task ExecuteAsync(CancellationToken ct = default)
    {
        // Capture only the entries whose target id belongs to this command.
        _removed = _global
            .Mappings.Select((m, i) => (Index: i, Mapping: m))
            .Where(p => _globalIds.Contains(p.Mapping.TargetId))
            .ToList();
        // Removal goes by target id, so every entry sharing that id is removed, not only the
        // captured one.
        foreach (var entry in _removed)
            _global.RemoveMapping(entry.Mapping.TargetId);

        if (_showPart is not null)
            await _showPart.ExecuteAsync(ct);
    }

    public async Task UndoAsync(CancellationToken ct = default)
    {
        // Undo the Show part first, then restore the Global entries in their
        // original order at their original indices.
        if (_showPart is not null)
            await _showPart.UndoAsync(ct);

        // Ascending index order matters: inserting lower indices first puts each later entry back
        // at its old position.
        foreach (var entry in _removed)
            _global.InsertMapping(entry.Index, entry.Mapping);
    }
}
