/*
 * Immutable record holding a processed count, a total count and the current file name.
 */
namespace RALBENOR.Utils.Migration
{
    public sealed record MigrationBackupProgress(int FilesProcessed, int TotalFiles, string CurrentFile);
}
