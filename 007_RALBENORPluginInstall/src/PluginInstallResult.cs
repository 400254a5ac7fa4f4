namespace RALBENOR.PluginInstall;

/// <summary>
/// How an install ended. <c>InUse</c> means the installed plugin couldn't be moved aside
/// on Windows, where that refusal comes from something holding it open.
/// </summary>
public enum PluginInstallOutcome {
	Installed,
	InUse,
	Failed,
}

/// The outcome, and on failure what went wrong.
public sealed record PluginInstallResult(PluginInstallOutcome Outcome, string? Error = null) {
	public static readonly PluginInstallResult Installed = new(PluginInstallOutcome.Installed);
	/// Writes the outcome: on the first line <c>Installed</c> / <c>InUse</c> /
	/// <c>Failed</c>, the remaining lines the failure text.
	public void WriteTo(string path) => System.IO.File.WriteAllText(path,
		Error is null ? $"{Outcome}" : $"{Outcome}\n{Error}");
	/// <summary>
	/// Returns null when the file is missing or its first line isn't an outcome name; any other
	/// read error propagates.
	/// </summary>
	public static PluginInstallResult? ReadFrom(string path) {
		if (!System.IO.File.Exists(path)) {
			return null;
		}
		var text = System.IO.File.ReadAllText(path);
		var newline = text.IndexOf('\n');
		// Enum.TryParse also accepts numbers and comma lists, so a first line such as 1 parses as
		// InUse.
		if (!Enum.TryParse<PluginInstallOutcome>(newline < 0 ? text : text[..newline], out var outcome)) {
			return null;
		}
		// Text after the first newline is kept whole as the error, even if it spans several lines.
		return new PluginInstallResult(outcome, newline < 0 ? null : text[(newline + 1)..]);
	}
}
