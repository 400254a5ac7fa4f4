/*
 * Fans each log call out to a set of loggers that is fixed at construction: the Serilog logger
 * from DataFabric, plus a SentryLogger when settings are supplied. The device-interop flag is kept
 * locally and mirrored into every member when set.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Utils.Extensions;
using RALBENOR.Data;
using RALBENOR.Data.Logger;

internal sealed class AppLogger : BaseRalbenorLogger
{
    private bool logDeviceInteropEnabled;

    private IRalbenorLogger[] Loggers { get; }

    public AppLogger(ITimingProvider timingProvider, IAppSettings appSettings)
    {
        List<IRalbenorLogger> loggers = [DataFabric.Instance.GetSerilogLogger()];

        // Without settings, only Serilog receives logs and the interop flag keeps its default of
        // false.
        if (appSettings is not null)
            loggers.Add(new SentryLogger(appSettings));

        Loggers = loggers.ToArray();

        // Set through the property once the list exists, so the flag reaches every logger in it.
        if (appSettings is not null)
            LogDeviceInteropEnabled = appSettings.OutputDebugActive;
    }

    public override bool LogDeviceInteropEnabled
    {
        get => logDeviceInteropEnabled;
        set
        {
            // The flag is stored here so the getter answers without querying the members.
            logDeviceInteropEnabled = value;
            Loggers.ForEach(logger => logger.LogDeviceInteropEnabled = value);
        }
    }

    /// <summary>
    /// Each method forwards its arguments unchanged to every logger in the array.
    /// </summary>
    public override void LogException(Exception ex) => Loggers.ForEach(
        logger => logger.LogException(ex));

    public override void LogInfo(string message) => Loggers.ForEach(
        logger => logger.LogInfo(message));

    public override void LogInfo(string message, IDictionary<string, string> data) => Loggers.ForEach(
        logger => logger.LogInfo(message, data));

    public override void LogDiagnostic(string eventCategory, string message, IDictionary<string, object> context, params string[] fingerprints) => Loggers.ForEach(
        logger => logger.LogDiagnostic(eventCategory, message, context, fingerprints));
}
