using RALBENOR.VstPlugin.Ipc;


namespace RALBENOR.VstPlugin;


/// <summary>Rendezvous handle. v1: a Unix socket path.</summary>
public sealed record VstEndpoint(string SocketPath)
{
    /// <summary>The one well-known endpoint both processes (the app and every
    /// plugin instance) auto-use.</summary>
    public static VstEndpoint WellKnown() =>
        new(RendezvousPath.Get());
}
