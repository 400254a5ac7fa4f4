/// <summary>
/// Mutable record that ThreadStateRegistry keeps per registered thread and updates in place.
/// </summary>
internal sealed class ThreadStateEntry
{
	public string threadName = string.Empty;
	public int threadId;
	public string? currentOperation;
	public string? location;
	public long stateStartTicks;
}
