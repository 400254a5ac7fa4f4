using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using RALBENOR.Data;

namespace RALBENOR.Fixtures.DBNew
{
    /// <summary>
    /// Entity Framework Core DbContext for the RALBENOR fixtures database that opens
    /// an SQLCipher-encrypted connection, applies pending column additions and
    /// reads the database version.
    /// </summary>
    public class FixtureContextLite : FixtureContext
    {
        SqliteConnection _ralbenorDbConnection = null!;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixtureContextLite"/> class.
        /// </summary>
        /// <param name="databasePath">Path to the directory containing the database</param>
        /// <param name="databaseFullname">Full filename of the database file</param>
        public FixtureContextLite(string databasePath,
            string databaseFullname) : base(databasePath, databaseFullname)
        {
        }

        /// <summary>
        /// Configures the SQLite database provider with SQLCipher encryption.
        /// This method opens the database connection and applies the encryption
        /// parameters before handing the connection to Entity Framework.
        /// </summary>
        /// <param name="optionsBuilder">Builder for configuring DbContext options</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Use the actual database file that was found (with correct extension)
            _ralbenorDbConnection = new SqliteConnection($"Data Source={DatabaseFullFileName}");
            Serilog.Log.Debug($"Fixture Data Source={DatabaseFullFileName}");
            _ralbenorDbConnection.Open();
            Serilog.Log.Debug($"Connection open");
            try
            {
                using (var command = _ralbenorDbConnection.CreateCommand())
                {
                    Serilog.Log.Debug($"Command created");
                    // SetDbEncryption also runs the column migration and reads user_version. All
                    // of this happens on each configuration, meaning once per context instance.
                    SetDbEncryption(command);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Can not create DB command");
                _ralbenorDbConnection.Dispose();
                throw;
            }
            Serilog.Log.Debug($"Db open");
            optionsBuilder.UseSqlite(_ralbenorDbConnection);
        }
        
        /// <summary>
        /// Disposes the context and the connection it opened.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _ralbenorDbConnection?.Dispose();
        }

        /// <summary>
        /// Asynchronously disposes the context and the connection it opened.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            _ralbenorDbConnection?.Dispose();
        }

        private void SetDbEncryption(SqliteCommand command)
        {
            // SQLCipher key
            command.CommandText = $"PRAGMA key = '{AppConstraints.RalbenorDBPassword?.Replace("'", "''")}';";
            command.ExecuteNonQuery();
            
            // Additional SQLCipher settings to ensure proper encryption format
            command.CommandText = "PRAGMA cipher_page_size = 8192;";
            command.ExecuteNonQuery();
            
            command.CommandText = "PRAGMA kdf_iter = 1;";
            command.ExecuteNonQuery();
            
            command.CommandText = "PRAGMA cipher_hmac_algorithm = HMAC_SHA1;";
            command.ExecuteNonQuery();
            
            command.CommandText = "PRAGMA cipher_kdf_algorithm = PBKDF2_HMAC_SHA1;";
            command.ExecuteNonQuery();
            
            // === FIXTUREGUID LAZY MIGRATION FOR EXISTING DATABASES ===
            try
            {
                // This runs on every open. SQLite has no ADD COLUMN IF NOT EXISTS, so a duplicate
                // column error is caught and ignored. Existing rows get the all-zero GUID.
                command.CommandText = "ALTER TABLE DmxModes ADD COLUMN FixtureGuid TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000';";
                command.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
                // Column already exists
            }
            
            // === READ DATABASE VERSION FROM USER_VERSION PRAGMA ===
            command.CommandText = "PRAGMA user_version;";
            long userVersion = 0;
            try
            {
                // SQLite returns INTEGER values as long. Any other result type falls back to 0,
                // which becomes "0".
                userVersion = command.ExecuteScalar() is long version ? version : 0L;
            }
            catch (Exception ex)
            {
                Log.Information($"{ex}");
                // If we can't read user_version, default to 0
            }
            
            // === CONVERT INTEGER TO STRING VERSION ===
            DatabaseVersion = FixtureContext.ConvertFromDbUserVersion(userVersion);
        }
        
        /// <summary>
        /// Gets the DatabaseVersion, retrieving it lazily if empty.
        /// </summary>
        public string DatabaseVersion
        {
            get
            {
                // The empty check means the version is read at most once per process after a
                // successful read.
                if (string.IsNullOrEmpty(_sDbVersion))
                    RetrieveDatabaseVersion();
                return _sDbVersion;
            }
            private set => _sDbVersion = value;
        }
        
        /// <summary>
        /// Retrieves and stores the DatabaseVersion from the database.
        /// This is called lazily when DatabaseVersion is empty.
        /// </summary>
        private void RetrieveDatabaseVersion()
        {
            // Running any query forces OnConfiguring, which fills the version as a side effect.
            // The query result itself is not used.
            Database.ExecuteSqlRaw("SELECT 1");
        }

        private static string _sDbVersion = string.Empty;
    }
}
