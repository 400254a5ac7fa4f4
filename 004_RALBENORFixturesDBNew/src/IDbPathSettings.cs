namespace RALBENOR.Fixtures.DBNew
{
    /// <summary>
    /// Where the fixtures database is looked for, read from and created.
    /// </summary>
    public interface IDbPathSettings
    {
        /// <summary>Candidate folders that may contain the database.</summary>
        string[] PossibleDbFolders { get; }

        /// <summary>The directory where the database is expected (or should be created).</summary>
        string DatabasePath { get; }

        /// <summary>The filename of the fixtures database.</summary>
        string DatabaseFilename { get; }

        /// <summary>The full path of the database file that is read.</summary>
        string DatabaseFullFilename { get; }

        /// <summary>The writable destination path for database creation.</summary>
        string WritableDatabaseFullFilename { get; }
    }
}
