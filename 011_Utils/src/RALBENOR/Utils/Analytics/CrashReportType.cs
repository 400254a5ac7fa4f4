namespace RALBENOR.Utils.Analytics;

/// <summary>Kind of a crash report.</summary>
public enum CrashReportType
{
    UnhandledException,
    FatalException,
    Freeze
}

/// <summary>Which loop stopped responding in a freeze.</summary>
public enum FreezeType
{
    UiThread,
    FrameLoop,
    Combined
}
