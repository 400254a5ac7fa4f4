/*
 * Deletes a fixed list of custom fixtures from the provider by id, and on undo puts the same
 * fixture objects back with add-or-replace. Both directions walk the whole list and then call the
 * completion callback once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Utils;

namespace RALBENOR.Commands.Fixtures;

// Delete custom fixtures command
public sealed class DeleteCustomFixturesCommand : IUndoableCommand
{
    private readonly ICustomFixtureProvider provider;
    /// <summary>
    /// The whole fixture objects are kept, not just their ids, because undo re-adds them as they
    /// were when the command was built.
    /// </summary>
    private readonly IReadOnlyList<CustomFixtureV2> fixtures;
    private readonly Action onComplete;

    public DeleteCustomFixturesCommand(
        ICustomFixtureProvider provider,
        IReadOnlyList<CustomFixtureV2> fixtures,
        Action onComplete)
    {
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        this.fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        this.onComplete = onComplete ?? throw new ArgumentNullException(nameof(onComplete));
    }

    /// <summary>
    /// With an empty list, execute deletes nothing but still calls onComplete, and this reads
    /// "Delete 0 custom fixture(s)".
    /// </summary>
    public string Description => $"Delete {fixtures.Count} custom fixture(s)";

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        foreach (var fixture in fixtures)
        {
            provider.DeleteV2(fixture.Id);
        }
        onComplete();
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        foreach (var fixture in fixtures)
        {
            provider.AddOrReplaceV2(fixture);
        }
        onComplete();
        return Task.CompletedTask;
    }
}
