using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Summary of a single crash or freeze report.
/// </summary>
public sealed class CrashReportSummary
{
	/// <summary>
	/// Empty rather than null so a summary built without an id or file path still serializes and
	/// compares as a string.
	/// </summary>
	public string ReportId { get; set; } = string.Empty;
	public DateTime Timestamp { get; set; }
	public CrashReportType Type { get; set; }
	/// <summary>
	/// Null when the report is not a freeze, so readers must check it before using the freeze kind.
	/// </summary>
	public FreezeType? FreezeType { get; set; }
	public double DurationMs { get; set; }
	public string FilePath { get; set; } = string.Empty;
}
