/*
 * Immutable update state holding a version and its download progress percentage.
 */
namespace RALBENOR.Data.Models;

public sealed record DownloadingState(string Version, int ProgressPercent) : UpdateState;
