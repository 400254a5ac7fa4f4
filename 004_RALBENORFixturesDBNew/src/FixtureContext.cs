using System;
using RALBENOR.Fixtures.DBNew.Tables;
using Microsoft.EntityFrameworkCore;
using Type = RALBENOR.Fixtures.DBNew.Tables.Type;

namespace RALBENOR.Fixtures.DBNew
{
    /// <summary>
    /// Entity Framework Core DbContext for the RALBENOR fixtures database.
    /// This context configures access to the SQLite database file
    /// and provides DbSet collections for all fixture-related entities.
    /// </summary>
    public class FixtureContext : DbContext
    {
        /// <summary>
        /// Gets or sets the collection of manufacturers in the fixture database.
        /// </summary>
        public DbSet<Manufacturer> FixtureManufactures { get; set; } = null!;

        /// <summary>
        /// Gets or sets the collection of fixtures in the database.
        /// </summary>
        public DbSet<Fixture> Fixtures { get; set; } = null!;

        /// <summary>
        /// Gets or sets the collection of DMX modes in the database.
        /// </summary>
        public DbSet<DmxMode> DmxModes { get; set; } = null!;

        /// <summary>
        /// Gets or sets the collection of channels in the database.
        /// </summary>
        public DbSet<Channel> Channels { get; set; } = null!;

        /// <summary>
        /// Gets or sets the collection of channel types in the database.
        /// </summary>
        public DbSet<Type> ChannelsTypes { get; set; } = null!;

        /// <summary>
        /// Gets or sets the collection of channel presets in the database.
        /// </summary>
        public DbSet<Preset> ChannelsPresets { get; set; } = null!;

        private string _databasePath = null!;
        private string _databaseFullFilename = null!;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixtureContext"/> class.
        /// This constructor sets up the database context with the specified path and filename.
        /// </summary>
        /// <param name="databasePath">Path to the directory containing the database</param>
        /// <param name="databaseFullname">Full filename of the database file</param>
        public FixtureContext(string databasePath, string databaseFullname)
            : base(new DbContextOptions<FixtureContext>())
        {
            // The paths are stored before any query, because OnConfiguring, in this class and in
            // derived ones, reads DatabaseFullFileName on first use.
            InitializeDatabase(databasePath, databaseFullname);
        }

        /// <summary>
        /// Gets or sets the database path used by this context instance.
        /// </summary>
        public string DatabasePath
        {
            get => _databasePath;
            private set => _databasePath = value;
        }

        /// <summary>
        /// Gets or sets the database full file path used by this context instance.
        /// </summary>
        public string DatabaseFullFileName
        {
            get => _databaseFullFilename;
            private set => _databaseFullFilename = value;
        }

        /// <summary>
        /// Configures Entity Framework to use the SQLite database file
        /// and enables sensitive data logging.
        /// </summary>
        /// <param name="optionsBuilder">Builder for configuring DbContext options</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Use the full filename of the database given to this context
            optionsBuilder.UseSqlite($"Data Source={DatabaseFullFileName}");
            
            // Sensitive data logging puts parameter values into EF Core logs and exception
            // messages.
            optionsBuilder.EnableSensitiveDataLogging(true);
        }

        /// <summary>
        /// Sets the path of the database.
        /// </summary>
        /// <param name="dbPath">
        /// Folder path to the database.
        /// </param>
        /// <param name="dbFullname">
        /// Full filename of the database.
        /// </param>
        private void InitializeDatabase(string dbPath, string dbFullname)
        {
            // Store the paths directly
            DatabasePath = dbPath;
            DatabaseFullFileName = dbFullname;
        }

        /// <summary>
        /// Converts a string version to an integer version by removing all dots.
        /// This method uses simple string replacement to convert version strings like "01.02.03"
        /// to integer values like 10203 for database storage and comparison purposes.
        /// </summary>
        /// <param name="versionString">Version string in format XX.XX.XX</param>
        /// <returns>Integer version made of the digits without dots, for DB storage</returns>
        public static int ConvertToDbUserVersion(string versionString)
        {
            // Every dot is removed with no padding, so "01.02.03" becomes 10203 and "1.2.3"
            // becomes 123. The leading zero is lost, and a non-numeric part makes int.Parse throw
            // FormatException.
            return int.Parse(versionString.Replace(".", string.Empty));
        }

        /// <summary>
        /// Converts an integer version back to string version by adding dots.
        /// This method reverses the conversion process, transforming database integer
        /// versions back into readable version strings for display or logging purposes.
        /// </summary>
        /// <param name="dbVersion">Integer version from DB</param>
        /// <returns>Version string in format XX.XX.XX</returns>
        public static string ConvertFromDbUserVersion(long dbVersion)
        {
            // Convert to string, then insert dots after every two leading digits
            var versionStr = dbVersion.ToString();
            // With 4 digits the result is "XX.XX", for example 1020 becomes "10.20".
            if (versionStr.Length == 4)
            {
                // Lengths under 4 are returned unchanged, so 0 gives "0".
                versionStr = versionStr.Substring(0, 2) + "." + versionStr.Substring(2);
            }
            else if (versionStr.Length > 4)
            {
                // Handle cases where version has more than 4 digits
                versionStr = versionStr.Substring(0, 2) + "." + versionStr.Substring(2, 2) + "." + versionStr.Substring(4);
            }
            
            return versionStr;
        }
    }
}
