using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Mutations;

namespace RALBENOR.Commands.Mutations;
// Undoable command for a mutation bundle: execute dispatches the bundle and
// keeps the inverse bundle the dispatcher returns; undo dispatches that inverse.

public sealed class BundleUndoCommand : IUndoableCommand
{
    private readonly IMutationDispatcher _dispatcher;
    private readonly IMutationBundle _bundle;
    /// <summary>
    /// Undo before execute therefore does nothing.
    /// </summary>
    private IMutationBundle? _inverse; // null until ExecuteAsync captures it

    public BundleUndoCommand(IMutationDispatcher dispatcher, IMutationBundle bundle)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
    }

    private BundleUndoCommand(IMutationDispatcher dispatcher, IMutationBundle bundle, IMutationBundle inverse)
        : this(dispatcher, bundle) => _inverse = inverse;

    // Coalescing bundles merge into one undo step; the merged command carries
    // the joined bundles and their joined inverses.
    public bool CanMergeWith(IUndoableCommand previous) =>
        _bundle is ICoalescingBundle coalescing
        && previous is BundleUndoCommand prev
        && coalescing.CoalescesWith(prev._bundle);

    public IUndoableCommand? MergeWith(IUndoableCommand previous)
    {
        if (previous is not BundleUndoCommand prev || _bundle is not ICoalescingBundle coalescing)
            return null;
        // The merged command is built with its inverse already set, so undo works without
        // executing it again; the previous inverse is passed first.
        return new BundleUndoCommand(_dispatcher,
            coalescing.JoinedWith(prev._bundle),
            coalescing.JoinInverses(prev._inverse, _inverse));
    }

    // True when the captured inverse restores nothing, i.e. the dispatch
    // changed nothing.
    public bool ChangedNothing => _inverse is RestoreStatesBundle { IsNothing: true };

    public string Description => _bundle.Description;

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        // Each execute replaces the inverse, so redo captures a fresh one from the state at that
        // time.
        _inverse = _dispatcher.Dispatch(_bundle);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        if (_inverse is not null)
            _dispatcher.Dispatch(_inverse);
        return Task.CompletedTask;
    }
}
