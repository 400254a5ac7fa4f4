// Stand-in for the RALBENOR VST3/AU plug-in: connects to the running app, prints its snapshot and
// sends one fader value.  Usage: VstPluginPeer [socketPath] [fader value]
using RALBENOR.VstPlugin.Ipc;
using VstPluginPeer;

string path = args.Length > 0 ? args[0] : RendezvousPath.Get();
await using var peer = new PluginPeer();
await peer.ConnectAsync(path);
await Task.WhenAny(peer.Snapshot, peer.Rejected);
if (peer.Rejected.IsCompleted)
{
    Console.WriteLine($"rejected: {peer.Rejected.Result.Reason} {peer.Rejected.Result.Detail}");
    return 1;
}
var snapshot = await peer.Snapshot;
Console.WriteLine($"show '{snapshot.ShowName}': banks [{string.Join(", ", snapshot.Banks)}], programs [{string.Join(", ", snapshot.Programs)}], {snapshot.Faders.Count} faders");
if (args.Length > 2)
{
    await peer.SendValuesAsync(new[] { (ushort.Parse(args[1]), byte.Parse(args[2])) });
    Console.WriteLine($"sent fader {args[1]} = {args[2]}");
}
await peer.PingAsync(1);
await peer.Pong.WaitAsync(TimeSpan.FromSeconds(5));
return 0;
