using System;
using System.IO;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using System.Runtime.InteropServices;

namespace RALBENOR.Fixtures.DBNew
{
    /// <summary>
    /// Provides the configuration and file system paths used to locate, create, and consume
    /// the RALBENOR fixtures database.
    /// </summary>
    /// <remarks>
    /// On initialization the class resolves several candidate paths (current directory,
    /// common documents, and user documents RALBENOR folders) and attempts to select a suitable
    /// database directory. If an explicit <paramref name="databasePath"/> is provided, it
    /// is used as-is; otherwise the class will try to create/find a Documents\RALBENOR folder
    /// and fall back to the current directory when necessary.
    /// </remarks>
    public class DbPathSettings : IDbPathSettings
    {
        /// <summary>
        /// Default candidate database directories that the class may check during discovery.
        /// Order: current directory, CommonDocuments\RALBENOR, My Documents\RALBENOR.
        /// </summary>
        private readonly string[] _possibleDbFolders =
        [
            System.IO.Directory.GetCurrentDirectory(),
            System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonDocuments),
                "RALBENOR"
            ),
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "RALBENOR"
            )
        ];

        private readonly string _databasePath;
        private readonly string _databaseFilename;
        private readonly string _databaseFullFilename;
        private readonly string _writableDatabaseFullFilename;

        /// <summary>
        /// Initializes a new instance of the <see cref="DbPathSettings"/> class.
        /// </summary>
        /// <param name="databasePath">
        /// Optional explicit database directory path. If provided, this path is used directly;
        /// otherwise the class will attempt to discover a suitable location (creating
        /// a "Documents\RALBENOR" directory when possible).
        /// </param>
        /// <param name="logger">
        /// Optional <see cref="RALBENOR.Data.Logger.IRalbenorLogger"/> used to log unexpected exceptions encountered
        /// during path discovery or directory creation. If <c>null</c>, exceptions are swallowed.
        /// </param>
        public DbPathSettings(string? databasePath = null, IRalbenorLogger? logger = null)
        {
            // A null or empty path both trigger discovery; any non-empty string is taken verbatim
            // without checking that it exists or is writable.
            if (string.IsNullOrEmpty(databasePath))
            {
                try
                {
                    // FindWritableRalbenorDb catches its own failures, so this catch only sees
                    // exceptions thrown outside its try blocks, such as from the final
                    // GetCurrentDirectory call.
                    _databasePath = FindWritableRalbenorDb();
                }
                catch (Exception e)
                {
                    // With no logger the exception is dropped silently and the current directory
                    // is used.
                    logger?.LogException(e);
                    // Fallback to current directory only if all else fails
                    _databasePath = Environment.CurrentDirectory;
                }
            }
            else
            {
                _databasePath = databasePath;
            }

            // The filename is always the constant; only the directory varies between instances.
            _databaseFilename = AppConstraints.RalbenorDatabaseFile;

            _databaseFullFilename = Path.Combine(DatabasePath, DatabaseFilename);
            // The writable path is fixed here, before the fallback below, so it keeps pointing at
            // the chosen directory even when an existing file is then read from the current
            // directory.
            _writableDatabaseFullFilename = _databaseFullFilename;
            
            // Check if database exists, if not try current directory as fallback
            if (!File.Exists(_databaseFullFilename))
            {
                // The current directory is checked only when the selected location has no database
                // file; if neither exists, the full filename stays at the selected location so a
                // new file is created there.
                var currentDirPath = Path.Combine(Directory.GetCurrentDirectory(), DatabaseFilename);
                if (File.Exists(currentDirPath))
                {
                    _databaseFullFilename = currentDirPath;
                }
            }
        }

        /// <summary>
        /// Determines the writable database directory to use. This method first checks for
        /// a platform-appropriate location (Windows: CommonDocuments\RALBENOR; others:
        /// MyDocuments\RALBENOR). If those folders do not exist, it will attempt to create them;
        /// if that fails it falls back to the current directory.
        /// </summary>
        /// <returns>The filesystem path to the RALBENOR database directory.</returns>
        private static string FindWritableRalbenorDb()
        {
            // Windows prefers the shared CommonDocuments folder so all users see one database;
            // other platforms use the per-user Documents folder.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var commonDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                    var RALBENORPath = Path.Combine(commonDocuments, "RALBENOR");
                    
                    // GetFolderPath returns an empty string when the special folder is not
                    // defined, and Combine would then yield a relative "RALBENOR" path, so the parent
                    // must be non-empty and exist before RALBENOR is created under it.
                    if (!string.IsNullOrEmpty(commonDocuments) && Directory.Exists(commonDocuments))
                    {
                        // Try to create or access the RALBENOR directory
                        if (Directory.Exists(RALBENORPath) || TryCreateDirectory(RALBENORPath))
                        {
                            return RALBENORPath;
                        }
                    }
                }
                catch
                {
                    // CommonDocuments not available, fall through to the current directory
                }
            }
            else
            {
                try
                {
                    var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var RALBENORPath = Path.Combine(myDocuments, "RALBENOR");
                    
                    // Same guard as on Windows: without it an undefined Documents folder would
                    // produce a relative "RALBENOR" folder under the current directory.
                    if (!string.IsNullOrEmpty(myDocuments) && Directory.Exists(myDocuments))
                    {
                        // Try to create or access the RALBENOR directory
                        if (Directory.Exists(RALBENORPath) || TryCreateDirectory(RALBENORPath))
                        {
                            return RALBENORPath;
                        }
                    }
                }
                catch
                {
                    // MyDocuments not available, fall through to the current directory
                }
            }
            
            // Final fallback - current directory
            return Directory.GetCurrentDirectory();
        }
        
        /// <summary>
        /// Attempts to create the directory at <paramref name="path"/>.
        /// </summary>
        /// <param name="path">Absolute directory path to create.</param>
        /// <returns><c>true</c> if the directory was created or already exists; otherwise <c>false</c>.</returns>
        private static bool TryCreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    // CreateDirectory also creates missing parents and does nothing when the
                    // folder exists; the Exists check only skips the call.
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch
            {
                // Any failure, such as access denied or an invalid path, counts as not writable,
                // and the caller falls back to the current directory.
                return false;
            }
        }

        /// <summary>
        /// Candidate folders that may contain the database.
        /// </summary>
        public string[] PossibleDbFolders => _possibleDbFolders;

        /// <summary>
        /// The directory path where the database is expected (or should be created).
        /// </summary>
        public string DatabasePath => _databasePath;

        /// <summary>
        /// The filename of the RALBENOR fixtures database.
        /// </summary>
        public string DatabaseFilename => _databaseFilename;

        /// <summary>
        /// The full path to the database file (<see cref="DatabasePath"/> combined with <see cref="DatabaseFilename"/>),
        /// or the file in the current directory when only that one exists.
        /// </summary>
        public string DatabaseFullFilename => _databaseFullFilename;

        /// <summary>
        /// The writable destination path for database creation. May differ from
        /// <see cref="DatabaseFullFilename"/> when the existing database was found
        /// in the current directory instead of the selected database directory.
        /// </summary>
        public string WritableDatabaseFullFilename => _writableDatabaseFullFilename;
    }
}
