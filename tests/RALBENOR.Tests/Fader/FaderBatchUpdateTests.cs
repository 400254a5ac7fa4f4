/*
 * Unit tests for fader batching and fader classification. A DispatchProxy implementing
 * IMutationDispatcher records the first argument of every call. This lets the first test check
 * that FaderBatchUpdateContext collects virtual-dimmer writes across nested scopes and sends a
 * single FlushFadersBatch when the outermost scope ends. The second test checks that a fader whose
 * only colour hint is its mapping name "Red" is classed as red and chosen by the coarse red
 * selector but not the fine one.
 */
using System.Reflection;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests.Fader;

public class FaderBatchUpdateTests
{
    public class RecordingDispatcher : DispatchProxy
    {
        public List<object> Sent { get; } = new();

        /// <summary>
        /// Every call on the proxy, whatever its method, records its first argument and returns
        /// null.
        /// </summary>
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

        // Outside any batch scope the write is not collected.
        Assert.False(FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 10, writer));
        using (FaderBatchUpdateContext.Begin(() => completed++))
        {
            // An inner scope collects the write but sends nothing when it ends, since the outer
            // scope is still open.
            using (FaderBatchUpdateContext.Begin())
                Assert.True(FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 10, writer));
            Assert.True(FaderBatchUpdateContext.IsBatchUpdating);
            FaderBatchUpdateContext.TryCollectVirtualDimmer(second, 20, writer);
            // The first fader is written twice. The flush keeps the last value, 30, while keeping
            // the fader's first position, so it stays ahead of the second fader.
            FaderBatchUpdateContext.TryCollectVirtualDimmer(first, 30, writer);
            Assert.Empty(sent);
        }

        var batch = Assert.IsType<FlushFadersBatch>(Assert.Single(sent));
        Assert.Equal(new[] { new VirtualDimmerFlush(first, 30), new VirtualDimmerFlush(second, 20) }, batch.VirtualDimmers);
        // The outer scope's completion callback runs exactly once.
        Assert.Equal(1, completed);
        Assert.False(FaderBatchUpdateContext.IsBatchUpdating);
    }

    [Fact]
    public void A_fader_named_only_by_its_mapping_is_picked_by_the_coarse_colour_selector_as_by_its_family()
    {
        var fader = new FaderViewModel(new FixtureFaderState { Id = Guid.NewGuid(), DmxAddress = 1, MappingName = "Red", Maximum = 255 }, null!, null!)
        {
            // The channel's settings name "Ch 1" gives no colour hint, so only the mapping name
            // can make the fader red.
            Settings = new DmxChannelConfigViewModel { Name = "Ch 1" },
        };
        var selectors = new FaderSelectorFabric(new FaderClassificatorFabric());

        Assert.True(new FaderClassificatorFabric().GetChannelTypeClassificator(ChannelType.Red).BelongsToThisClass(fader));
        Assert.Equal([fader], selectors.GetRedCoarseSelector().Select([fader]));
        // The fine red selector must not pick up the same fader.
        Assert.Empty(selectors.GetRedFineSelector().Select([fader]));
    }
}
