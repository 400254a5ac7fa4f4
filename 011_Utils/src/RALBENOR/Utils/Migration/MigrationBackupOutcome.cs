namespace RALBENOR.Utils.Migration
{
    /// <summary>How a pre-migration backup of the shows folder ended.</summary>
    public enum MigrationBackupOutcome
    {
        /// <summary>The zip was written and the marker set.</summary>
        Completed,

        /// <summary>The marker was already there; nothing was done.</summary>
        AlreadyDone,

        /// <summary>The folder held nothing to back up; only the marker was written.</summary>
        SkippedEmpty,

        /// <summary>The backup could not be written.</summary>
        Failed
    }
}
