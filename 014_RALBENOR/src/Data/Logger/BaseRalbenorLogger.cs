/*
 * Adds shared logging helpers on top of four abstract methods that subclasses implement.
 * Device-interop messages pass through only while the switch is on, and byte payloads are turned
 * into hex text. A stack trace can be logged as its own entry ahead of the message. Every helper
 * ends in LogInfo(string).
 */
using System.Diagnostics;

using CommunityToolkit.Diagnostics;

namespace RALBENOR.Data.Logger;

public abstract class BaseRalbenorLogger : IRalbenorLogger
{
    /// <summary>
    /// Off by default, so interop logging stays silent until it is switched on.
    /// </summary>
    private bool _logDeviceInteropEnabled = false;

    public abstract void LogException(Exception exception);

    public abstract void LogInfo(string message);

    public abstract void LogInfo(string message, IDictionary<string, string> properties);

    public abstract void LogDiagnostic(string category, string message, IDictionary<string, object>? context, params string[] fingerprint);

    /// <summary>
    /// Joins fader ids with "; ", so two faders give "a; b". Guard throws on a null sequence, while
    /// an empty one yields an empty string.
    /// </summary>
    public string ConvertFadersToMessage(IEnumerable<RALBENOR.ViewModels.Show.IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);

        return string.Join("; ", faders.Select(f => f.Id.ToString()));
    }

    public virtual bool LogDeviceInteropEnabled { get => _logDeviceInteropEnabled; set => _logDeviceInteropEnabled = value; }

    public void LogDeviceInterop(string message)
    {
        if (LogDeviceInteropEnabled)
            LogInfo(message);
    }

    public void LogDeviceInterop(string message, byte[] data)
    {
        if (LogDeviceInteropEnabled)
        {
            // BitConverter.ToString writes dash-separated hex pairs, so bytes 0x01 and 0xAB become
            // "01-AB".
            string dataString = BitConverter.ToString(data);

            string summary = $"{message} data: {dataString}";

            LogInfo(summary);
        }
    }

    public void LogInfo(string message, bool includeStackTrace)
    {
        if (includeStackTrace)
        {
            StackTrace stackTrace = new();
            // Skip(1) drops this method's own frame, so the trace starts at the caller, with one
            // "Type.Method" entry per line.
            string stackTraceString = string.Join(Environment.NewLine,
                stackTrace.GetFrames().Skip(1).Select(frame =>
                    {
                        System.Reflection.MethodBase? method = frame.GetMethod();
                        return $"{method!.ReflectedType!.Name}.{method.Name}";
                    }));

            LogInfo(stackTraceString);
        }

        LogInfo(message);
    }

    public void LogDebug(string message)
    {
    }
}
