using System.Text.Json;

using Serilog;
using Serilog.Core;

namespace RALBENOR.Data.Logger;

public class LoggingLevelSwitches
{
    /// <summary>
    /// Used to control the level of Microsoft logging at runtime.
    /// </summary>
    public static readonly LoggingLevelSwitch MicrosoftLevelSwitch = new() { MinimumLevel = Serilog.Events.LogEventLevel.Warning };

    /// <summary>
    /// Used to control the level of Microsoft hosting logging at runtime.
    /// </summary>
    public static readonly LoggingLevelSwitch MicrosoftHostingLifetimeLevelSwitch = new() { MinimumLevel = Serilog.Events.LogEventLevel.Information };
}

/// <summary>
/// Implements <see cref="IRalbenorLogger"/> using Serilog.
/// </summary>
public sealed class SerilogLogger : BaseRalbenorLogger
{
    // Sinks registered BEFORE the log pipeline is first built. The pipeline
    // is assembled lazily on first use, so registration must precede it.
    private static readonly List<ILogEventSink> _sinks = [];
    private static readonly Lazy<Serilog.ILogger> _pipeline = new(() =>
    {
        // File names roll daily, so each day gets its own log file derived from emulog.txt.
        LoggerConfiguration configuration = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(AppConstraints.LogsFolderPath, "emulog.txt"),
                outputTemplate: "[{Timestamp:HH:mm:ss.ffffff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day)
            .WriteTo.Trace(outputTemplate: "{Area}: {Message}");

        // Taken under the same lock as AddSink, so a sink cannot be added while the list is read
        // here.
        lock (_sinks)
        {
            foreach (ILogEventSink sink in _sinks)
                configuration = configuration.WriteTo.Sink(sink);
        }

        // Also set as Serilog's global logger, so static Log calls elsewhere share this pipeline.
        Log.Logger = configuration.CreateLogger();

        return Log.Logger;
    });

    // Singleton pattern implementation
    private static readonly Lazy<SerilogLogger> _instance = new(() => new SerilogLogger());

    // Singleton pattern implementation
    private SerilogLogger()
    {
    }

    /// <summary>
    /// Accesses the singleton instance of the SerilogLogger.
    /// </summary>
    public static SerilogLogger Instance => _instance.Value;

    /// <summary>The shared log pipeline.</summary>
    public static Serilog.ILogger Pipeline => _pipeline.Value;

    /// <summary>
    /// Adds a sink to the log pipeline. Sinks must be added before the
    /// pipeline is first built — i.e. before anything logs — since Serilog's
    /// logger is immutable once created.
    /// </summary>
    public static void AddSink(ILogEventSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sinks)
        {
            // Checked under the lock, since a sink added after the pipeline is built would
            // silently receive nothing.
            if (_pipeline.IsValueCreated)
                throw new InvalidOperationException("The log pipeline is already built; add sinks before anything logs.");

            _sinks.Add(sink);
        }
    }

    public sealed override void LogException(Exception exception)
    {
        Pipeline.Error(exception, exception.Message);
    }

    public override void LogInfo(string message)
    {
        Pipeline.Information(message);
    }

    public override void LogInfo(string message, IDictionary<string, string> properties)
    {
        // The properties are serialised to a JSON string first, so the sink receives text rather
        // than structured fields.
        Pipeline.Information(message + ". {@properties}", JsonSerializer.Serialize(properties));
    }

    public override void LogDiagnostic(string category, string message, IDictionary<string, object>? context, params string[] fingerprint)
    {
        // A null context is logged as "{}" so the template always gets a value; the fingerprint is
        // not written.
        Pipeline.Warning("[{Category}] {Message} {@Context}", category, message, context is null ? "{}" : JsonSerializer.Serialize(context));
    }
}
