/*
 * Checks that nested batch scopes hold back virtual dimmer writes and pass them to the dispatcher
 * as one batch when the outermost scope closes. A DispatchProxy implements the dispatcher and
 * records the first argument of every call. The test can then count what was sent and inspect the
 * batch, and confirm that the completion callback ran once.
 */
using System.Reflection;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using Xunit;

namespace RALBENOR.Tests.Fader;

public class FaderBatchUpdateTests
{
    public class RecordingDispatcher : DispatchProxy
    {
        public List<object> Sent { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Sent.Add(args![0]!);
            return null;
        }
    }

    [Fact]
    public void Batch_collects_writes_and_sends_them_once_when_the_outer_scope_ends()
    {
        var dispatcher = DispatchProxy.Create<IMutationDispatcher, RecordingDispatcher>();
        var sent = ((RecordingDispatcher)(object)dispatcher).Sent;
        var writer = new FaderWriter(dispatcher, null, null);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        int completed = 0;

        // Outside any scope the write is not collected and the call returns false; the single send
        // asserted later shows nothing was dispatched for it.
        Assert.False(FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 10, writer));
        using (FaderBatchUpdateContext.Begin(() => completed++))
        {
            using (FaderBatchUpdateContext.Begin())
                Assert.True(FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 10, writer));
            Assert.True(FaderBatchUpdateContext.IsBatchUpdating);
            FaderBatchUpdateContext.TryCollectVirtualDimmer(second, 20, writer);
            FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 30, writer);
            Assert.Empty(sent);
        }

        var batch = Assert.IsType<FlushFadersBatch>(Assert.Single(sent));
        // The first id was written twice, so it keeps its last value, 30, and its first position,
        // ahead of the second id.
        Assert.Equal(new[] { new VirtualDimmerFlush(first, 30), new VirtualDimmerFlush(second, 20) }, batch.VirtualDimmers);
        Assert.Equal(1, completed);
        Assert.False(FaderBatchUpdateContext.IsBatchUpdating);
    }
}
