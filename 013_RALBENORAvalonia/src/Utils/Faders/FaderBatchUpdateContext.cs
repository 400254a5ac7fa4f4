/*
 * Batches fader writes per thread. Begin opens a nested scope and returns a disposable, while any
 * scope is open TryCollectVirtualDimmer and TryCollectFlush store writes grouped by writer, and
 * disposing the outermost scope sends them all and runs the callbacks. All state is ThreadStatic,
 * so a scope opened on one thread collects nothing written on another thread.
 */
using RALBENOR.Data.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Avalonia.Utils.Faders;

/// <summary>
/// A batch of fader moves: while open, fader flushes are collected instead of sent, and the
/// outermost scope sends them as one <see cref="FlushFadersBatch"/> per writer, then runs the
/// completion callbacks once.
/// </summary>
public static class FaderBatchUpdateContext
{
    /// <summary>
    /// Nesting depth, writes pending per writer, and callbacks for the current thread; the last two
    /// are null between batches.
    /// </summary>
    [ThreadStatic] private static int _depth;
    [ThreadStatic] private static Dictionary<FaderWriter, Pending>? _pending;
    [ThreadStatic] private static List<Action>? _completed;

    public static bool IsBatchUpdating => _depth > 0;

    public static IDisposable Begin(Action? onCompleted = null)
    {
        _depth++;
        if (onCompleted is not null) (_completed ??= new()).Add(onCompleted);
        return new Scope();
    }

    public static bool TryCollectVirtualDimmer(Guid fixtureId, byte value, FaderWriter writer)
    {
        // A false result tells the caller that no batch is open and it must send the write itself.
        if (!IsBatchUpdating) return false;
        // A later value for the same fixture replaces the earlier one.
        For(writer).Dimmers[fixtureId] = new VirtualDimmerFlush(fixtureId, value);
        return true;
    }

    public static bool TryCollectFlush(Guid id, FaderFields fields, FaderProgramData data, FaderState interaction, AttributeKey? key, FaderWriter writer)
    {
        if (!IsBatchUpdating) return false;
        var flushes = For(writer).Flushes;
        // A fader flushed twice keeps its latest state and the fields of both writes.
        if (flushes.TryGetValue(id, out var earlier)) fields |= earlier.Fields;
        flushes[id] = new FaderFlush(id, fields, data, interaction, key);
        return true;
    }

    private static Pending For(FaderWriter writer)
    {
        _pending ??= new();
        if (!_pending.TryGetValue(writer, out var pending)) _pending[writer] = pending = new();
        return pending;
    }

    private static void End()
    {
        // Inner scopes only lower the depth.
        if (--_depth > 0) return;
        var pending = _pending;
        var completed = _completed;
        // State is detached before anything is sent, so a Send or callback that opens a new batch
        // starts fresh instead of adding to this one.
        _pending = null;
        _completed = null;
        if (pending is not null)
            foreach (var (writer, batch) in pending)
            {
                FaderFields fields = batch.Flushes.Values.Aggregate(FaderFields.None, (all, f) => all | f.Fields);
                // A batch holding only dimmers still reports Value among its changed fields.
                if (batch.Dimmers.Count > 0) fields |= FaderFields.Value;
                writer.Send(new FlushFadersBatch(batch.Flushes.Values.ToList(), batch.Dimmers.Values.ToList()), fields);
            }
        // Callbacks run in registration order, including those added by inner scopes, after every
        // writer has been sent its batch.
        completed?.ForEach(callback => callback());
    }

    private sealed class Pending
    {
        public Dictionary<Guid, FaderFlush> Flushes { get; } = new();
        public Dictionary<Guid, VirtualDimmerFlush> Dimmers { get; } = new();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose is ignored, so the depth drops only once per scope.
            if (_disposed) return;
            _disposed = true;
            End();
        }
    }
}
