using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Data.Logger;
using RALBENOR.Output;
using RALBENOR.Output.Network;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>Faults met while running the program as a user would.</summary>
public class RunFaultsTests
{
    /// <summary>
    /// A device scan listens on a port and then removes its listener, which closes the port's
    /// client under the pending receive. That ends the receive loop; it is no error to log.
    /// </summary>
    [Fact]
    public async Task Removing_the_last_listener_of_a_port_ends_its_receive_without_an_error()
    {
        var fabric = new OutputFabric();
        var logger = DispatchProxy.Create<IRalbenorLogger, Recording>();
        fabric.UdpHub.Logger = logger;
        var handler = DispatchProxy.Create<ISourceMessageHandler, Recording>();
        ushort port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        fabric.UdpHub.AddListener(port, handler);
        await Task.Delay(200);
        await fabric.UdpHub.RemoveListenerAsync(port, handler, CancellationToken.None);

        Assert.DoesNotContain(nameof(IRalbenorLogger.LogException), ((Recording)(object)logger).Calls);
    }

    /// <summary>
    /// Disposing the hub closes the clients of the ports it listens on; the receive loop of each
    /// such port must then end rather than retry the closed client.
    /// </summary>
    [Fact]
    public async Task Disposing_the_hub_ends_the_receive_loop_of_a_listened_port()
    {
        var hub = (UdpHub)new OutputFabric().UdpHub;
        hub.Logger = DispatchProxy.Create<IRalbenorLogger, Recording>();
        var handler = DispatchProxy.Create<ISourceMessageHandler, Recording>();
        ushort port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        hub.AddListener(port, handler);
        var receiveTasks = (ConcurrentDictionary<ushort, Task>)typeof(UdpHub)
            .GetField("_receiveTasks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hub)!;
        var receive = receiveTasks[port];
        hub.Dispose();

        Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(10))));
    }

    /// <summary>
    /// A device that registers on a port while the port's last old listener is being removed gets
    /// the datagrams sent to that port afterwards, and the removal ends.
    /// </summary>
    [Fact]
    public async Task A_listener_added_while_the_last_old_one_is_removed_receives()
    {
        var hub = new OutputFabric().UdpHub;
        hub.Logger = DispatchProxy.Create<IRalbenorLogger, Recording>();
        var old = DispatchProxy.Create<ISourceMessageHandler, Recording>();
        var added = DispatchProxy.Create<ISourceMessageHandler, Recording>();
        using var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        ushort port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        hub.AddListener(port, old);
        var removal = hub.RemoveListenerAsync(port, old, CancellationToken.None);
        hub.AddListener(port, added);

        Assert.Same(removal, await Task.WhenAny(removal, Task.Delay(TimeSpan.FromSeconds(10))));
        var calls = ((Recording)(object)added).Calls;
        for (var i = 0; i < 100 && calls.IsEmpty; i++)
        {
            node.Send([1, 2, 3], 3, new IPEndPoint(IPAddress.Loopback, port));
            await Task.Delay(20);
        }

        Assert.Contains(nameof(ISourceMessageHandler.Handle), calls);
    }

    public class Recording : DispatchProxy
    {
        public ConcurrentQueue<string> Calls { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Calls.Enqueue(targetMethod!.Name);
            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null;
        }
    }
}
