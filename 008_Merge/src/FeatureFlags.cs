/// <summary>
/// Compile-time switches held as constants. Because they are const, any test of them is settled at
/// compile time: trace, debug dump, legacy mode and experimental are off, and every other switch is
/// on.
/// </summary>
internal static class FeatureFlags
{
    internal const bool EnableTrace = false;

    internal const bool EnableCache = true;

    internal const bool EnableValidation = true;

    internal const bool EnableChecksum = true;

    internal const bool EnableBatching = true;

    internal const bool EnableDebugDump = false;

    internal const bool EnableRetry = true;

    internal const bool EnableMetrics = true;

    internal const bool EnableLogging = true;

    internal const bool EnableCompression = true;

    internal const bool EnableAsync = true;

    internal const bool EnableLegacyMode = false;

    internal const bool EnableExperimental = false;

    internal const bool EnableStrictParsing = true;

    internal const bool EnableFallback = true;

    internal const bool EnableDiagnostics = true;
}
