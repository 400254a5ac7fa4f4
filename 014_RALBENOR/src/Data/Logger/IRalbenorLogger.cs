using System.Collections.Generic;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.Logger
{
    /// <summary>
    /// Application logging port; device wire traces are kept apart from the ordinary app logs.
    /// </summary>
    public interface IRalbenorLogger
    {
        /// <summary>
        /// Device-level wire tracing (DMX/ArtNet/USB/serial). Off by default — enable via the
        /// Settings → General toggle when diagnosing hardware. Lives in its own rolling file
        /// (`Logs/device-.log`) so production app logs stay clear of binary frame dumps.
        /// </summary>
        bool LogDeviceInteropEnabled { get; set; }

        /// <summary>
        /// Manual logging for third-party device SDKs or controllers that are not data processors.
        /// Suppressed when <see cref="LogDeviceInteropEnabled"/> is false.
        /// </summary>
        void LogDeviceInterop(string message);

        /// <summary>
        /// Manual logging for third-party device SDKs or controllers that are not data processors.
        /// Suppressed when <see cref="LogDeviceInteropEnabled"/> is false.
        /// </summary>
        void LogDeviceInterop(string message, byte[] data);

        /// <summary>
        /// The bool overload lets a caller attach the current stack trace to an info entry that has
        /// no exception.
        /// </summary>
        void LogInfo(string message);
        void LogInfo(string message, bool includeStackTrace);
        /// <summary>
        /// Properties go on the entry as structured fields rather than into the message text.
        /// </summary>
        void LogInfo(string message, IDictionary<string, string> properties);
        void LogDebug(string message);
        void LogException(System.Exception exception);

        /// <summary>
        /// Report a non-exception operational anomaly (e.g. a device failed to initialize and the
        /// rig is running on its built-in fallback). Grouped by the static
        /// <paramref name="fingerprint"/> segments so reports land in one stable issue regardless
        /// of which specific device or exception text varies per session. <paramref name="category"/>
        /// stamps a `diagnostic-category` tag so queries can filter to this class specifically.
        /// </summary>
        void LogDiagnostic(
            string category,
            string message,
            IDictionary<string, object>? context,
            params string[] fingerprint);

        /// <summary>
        /// Builds a single log text describing a set of faders, so a group can be logged as one
        /// entry.
        /// </summary>
        string ConvertFadersToMessage(IEnumerable<IFaderViewModel> faders);
    }
}
