/*
 * Starts a VstConnector on a temp socket, connects a PluginPeer as the plug-in, and waits for each
 * step of the handshake. The fixture store and mode service are DispatchProxy instances of Quiet,
 * which answer every call with an empty or silent value. The connector must start its link without
 * a failure. The peer must then get a welcome and a snapshot, and the connector must raise its
 * introduced and connected events. Each wait is capped at 5 seconds so that a broken link fails
 * the test instead of hanging it.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Merge.Service;
using RALBENOR.Services;
using RALBENOR.VstPlugin;
using VstPluginPeer;
using Xunit;

namespace RALBENOR.Tests.VstLink;

/// <summary>
/// The program's VstConnector, as ServiceRegistration builds it, with the plug-in stand-in
/// (stubs/VstPluginPeer) on the other end of its socket.
/// </summary>
public sealed class VstConnectorTests
{
    /// <summary>Fixture store and mode service: their streams say nothing and the show has no fixtures.</summary>
    public class Quiet : DispatchProxy
    {
        /// <summary>
        /// Picks the answer from the return type: Observable.Never for IObservable&lt;T&gt;, an
        /// empty T[] for IEnumerable&lt;T&gt;, the default for other value types, and null for void
        /// and reference types.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            // GetMethod with one generic parameter and no arguments selects the parameterless
            // Never<T>() overload, which is then closed over the stream's element type.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IObservable<>))
                return typeof(Observable).GetMethod(nameof(Observable.Never), 1, Type.EmptyTypes)!
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, null);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    [Fact]
    public async Task Plugin_IsWelcomed_GetsTheShow_AndIsReportedConnected()
    {
        var dir = Directory.CreateTempSubdirectory("ralbenor-vstc-").FullName;
        var socket = Path.Combine(dir, "link.sock");
        var fixtures = DispatchProxy.Create<IFixtureStore, Quiet>();
        var mode = DispatchProxy.Create<IModeService, Quiet>();
        using var merge = new MergeService(1);
        // RunContinuationsAsynchronously keeps the test's awaiting code off the thread that raises
        // the connector's events.
        var introduced = new TaskCompletionSource<ConnectedPlugin>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // ImmediateScheduler delivers the connector's notifications inline on the calling
            // thread.
            using var connector = new VstConnector(ImmediateScheduler.Instance, new TaskRunBackgroundWork(),
                new ConfigurationStore(fixtures), fixtures, merge, mode, socket);
            using var _ = connector.PluginIntroduced.Subscribe(p => introduced.TrySetResult(p));
            // Only a true notification completes the task; any false value is ignored.
            using var __ = connector.PluginConnected.Where(c => c).Subscribe(c => connected.TrySetResult(c));
            // A null failure means the connector's socket server started.
            Assert.Null(connector.LinkStartFailure);

            await using var peer = new PluginPeer();
            // The second argument is the source id, which must come back as the introduced
            // plug-in's SourceId.
            await peer.ConnectAsync(socket, "RalbenorVst.test");

            Assert.StartsWith("sess-", await peer.Welcome.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.NotNull(await peer.Snapshot.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("RalbenorVst.test", (await introduced.Task.WaitAsync(TimeSpan.FromSeconds(5))).SourceId);
            Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            // The connector and peer are disposed when the try block ends, before the temp folder
            // is deleted.
            Directory.Delete(dir, recursive: true);
        }
    }
}
