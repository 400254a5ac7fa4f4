/*
 * Immutable outcome record whose zip path and error message default to null when omitted.
 */
namespace RALBENOR.Utils.Migration
{
    public sealed record MigrationBackupResult(MigrationBackupOutcome Outcome, string BackupZipPath = null, string ErrorMessage = null);
}
