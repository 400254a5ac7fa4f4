// Stand-in for the RALBENOR VST3/AU plug-in: connects to the running app, prints its snapshot and
// sends one fader value, as a drag on the plug-in's fader (by fader index) or as the host's
// automation of a VST parameter (by VST id, to each fader the snapshot binds to it).
// Usage: VstPluginPeer [socketPath] [fader value | host vstId value]
using RalbenorVstIpc;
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
if (args.Length > 3 && args[1] == "host")
{
    var faders = snapshot.Faders.Where(f => f.VstId == ushort.Parse(args[2])).Select(f => (f.Index, byte.Parse(args[3]))).ToArray();
    await peer.SendValuesAsync(faders, SourceTag.Daw);
    Console.WriteLine($"host automation: VST id {args[2]} = {args[3]} to faders [{string.Join(", ", faders.Select(f => f.Index))}]");
}
else if (args.Length > 2)
{
    await peer.SendValuesAsync(new[] { (ushort.Parse(args[1]), byte.Parse(args[2])) });
    Console.WriteLine($"sent fader {args[1]} = {args[2]}");
}
await peer.PingAsync(1);
await peer.Pong.WaitAsync(TimeSpan.FromSeconds(5));
return 0;
