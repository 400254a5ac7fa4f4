namespace RALBENOR.VstPlugin.Ipc;

/// <summary>
/// The well-known Unix domain socket path the app listens on and every plugin instance of the
/// same user connects to: the per-user runtime directory when the OS has one, else the temp
/// directory. Kept short, since socket paths are limited to about 100 bytes.
/// </summary>
public static class RendezvousPath
{
    private const string SocketFileName = "ralbenor-vst.sock";

    public static string Get()
    {
        string? runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        string dir = !string.IsNullOrEmpty(runtimeDir) && Directory.Exists(runtimeDir)
            ? runtimeDir
            : Path.GetTempPath();
        return Path.Combine(dir, SocketFileName);
    }
}
