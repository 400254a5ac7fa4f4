/*
 * Reads fixture data from a local encrypted SQLite database and from a remote fixture-library web
 * API. Each local query opens its own short-lived FixtureContextLite (or raw SqliteConnection)
 * from the folder and file that DbPathSettings resolved in the constructor, so no connection state
 * survives between calls. Results come back either as EF entities, meaning a Fixture plus a
 * DmxMode with Channels, their Type and Presets, or as tree Node objects for browsing
 * manufacturers, fixtures, modes and channels. Remote methods build query-string URLs, fetch text
 * through the shared FetchStringFromUrl helpers and deserialize JSON with Newtonsoft. The value
 * returned by GetEncryptedPassword is what the other remote methods expect as their
 * encryptedPassword argument.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Fixtures.DBNew.Tables;
using RALBENOR.Fixtures.Model;
using RALBENOR.Utils.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ReactiveUI;
using Serilog;
using DB = RALBENOR.Fixtures.DBNew.Tables;
using Fixture = RALBENOR.Fixtures.DBNew.Tables.Fixture;
using DmxMode = RALBENOR.Fixtures.DBNew.Tables.DmxMode;
using Manufacturer = RALBENOR.Fixtures.DBNew.Tables.Manufacturer;
using Channel = RALBENOR.Fixtures.DBNew.Tables.Channel;
using Preset = RALBENOR.Fixtures.DBNew.Tables.Preset;
using File = System.IO.File;

namespace RALBENOR.Utils
{
    /// <summary>
    /// Instances hold only the two resolved paths and the browser cache. Every query method creates
    /// and disposes its own context or connection, so separate calls share no database session.
    /// </summary>
    public sealed class FixtureService : IFixtureService, IDisposable
    {
        private readonly string  _databaseFoolder;
        private readonly string _databaseFullFilename;
        private readonly IFixtureBrowserCache _browserCache;
        /// <summary>
        /// FetchStringFromUrl&lt;T&gt; checks each response against this prefix with an ordinal
        /// StartsWith. A matching response becomes an InvalidOperationException carrying the full
        /// text, instead of being handed to the JSON parser.
        /// </summary>
        private const string LicenseExpiredPrefix = "0,Your subscription at www.fixture-library.example has expired as of";
        private const string GuidGroupName = "guid";
        /// <summary>
        /// Matches 32 hex digits grouped 8-4-4-4-12, where each hyphen is optional. A fully
        /// hyphenated GUID and the bare 32-digit form both match, and so does a mix where only some
        /// hyphens are present.
        /// </summary>
        private static readonly string GuidPattern = @"(?<guid>[0-9A-Fa-f]{8}-?(?:[0-9A-Fa-f]{4}-?){3}[0-9A-Fa-f]{12})";
        /// <summary>
        /// Compiled once per process and shared by all instances. It is only used in
        /// TryGetFixtureGuid.
        /// </summary>
        private static readonly Regex GuidRegex = new Regex(GuidPattern, RegexOptions.Compiled);

        /// <summary>
        /// When appSettings is null, a null folder is passed to DbPathSettings, which alone decides
        /// the folder and file name. Both fields are set from it before the browser cache is built
        /// from the full filename.
        /// </summary>
        public FixtureService(IRalbenorLogger logger, IAppSettings? appSettings = null, IFixtureDatabaseRecoveryService? recovery = null)
        {
            var pathSettings = new DbPathSettings(
                appSettings?.FixturesDatabaseFolder,
                logger);
            _databaseFoolder = pathSettings.DatabasePath;
            logger.LogInfo("DatabasePath: " + DatabasePath);
            _databaseFullFilename = pathSettings.DatabaseFullFilename;

            // The recovery service may be null. It is passed through unchanged, and whatever it
            // does is up to FixtureBrowserCache.
            _browserCache = new FixtureBrowserCache(DatabaseFullFilename, recovery);
        }

        private string DatabasePath => _databaseFoolder;

        private string DatabaseFullFilename => _databaseFullFilename;

        public IFixtureBrowserCache BrowserCache => _browserCache;

        /// <summary>
        /// Only Initialize sets this flag, and nothing in this class reads it. Callers that care
        /// about it must check it themselves.
        /// </summary>
        public bool IsInitialized { get; private set; } = false;

        public void Initialize()
        {
            this.IsInitialized = true;
        }

        public string GetDatabaseVersion()
        {
            // Opens a whole context only to read the version it exposes, then disposes it right
            // after.
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            return context.DatabaseVersion;
        }

        /// <summary>
        /// First throws InvalidOperationException when no mode has this id. The fixture half of the
        /// tuple is null when no Fixture row carries the mode's FixtureGuid. Channels are included
        /// twice so that both Type and Presets can be chained with ThenInclude.
        /// </summary>
        public Tuple<Fixture, DmxMode> GetFixtureAndDmxModeFromDbByModeId(int id)
        {
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            var dmxMode = context.DmxModes
                .Include(var => var.Channels)
                .ThenInclude(var => var.Type)
                .Include(var => var.Channels)
                .ThenInclude(var => var.Presets)
                .First(var => var.Id == id);

            return new Tuple<Fixture, DmxMode>(
                context.Fixtures.FirstOrDefault(var => var.GuidId == dmxMode.FixtureGuid), dmxMode);
        }

        /// <summary>
        /// Runs separate queries for each id, in input order, so a duplicated id yields a
        /// duplicated entry. The third tuple item echoes the requested id. A missing id makes First
        /// throw and abandons the whole list.
        /// </summary>
        public List<Tuple<Fixture, DmxMode, int>> GetFixtureAndDmxModeFromDbByModeId(List<int> ids)
        {
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            var list = new List<Tuple<Fixture, DmxMode, int>>();
            foreach (var id in ids)
            {
                // The mode is loaded untracked, so its Channels navigation stays unset until the
                // separate channel query below fills it.
                var mode = context.DmxModes.AsNoTracking().First(var => var.Id == id);
                var channels = context.Channels.AsNoTracking().Where(ch => ch.DmxModeId == id)
                    .Include(o => o.Type)
                    .Include(o => o.Presets).ToList();
                // The channels are attached by hand because the untracked mode was not loaded with
                // an Include. Callers therefore receive the mode with each channel's Type and
                // Presets filled in.
                mode.Channels = channels;

                // May be null when no fixture matches the mode's FixtureGuid. The tuple is added
                // anyway.
                var fixture = context.Fixtures.FirstOrDefault(var =>
                    var.GuidId == mode.FixtureGuid);
                list.Add(new Tuple<Fixture, DmxMode, int>(
                    fixture, mode, id));
            }

            return list;
        }

        /// <summary>
        /// Returns null in three cases: the GUID matches no fixture, no mode matches, or any
        /// exception occurs (which is logged). Otherwise the tuple's int is the chosen mode's Id.
        /// </summary>
        public Tuple<Fixture, DmxMode, int> GetFixtureAndDmxModeByGuidAndModeName(Guid fixtureGuidId,
            string modeName)
        {
            try
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                var fixture = context.Fixtures.AsNoTracking().FirstOrDefault(f => f.GuidId == fixtureGuidId);
                if (fixture is null)
                    return null;

                // This query is only composed here. Nothing reaches the database until
                // FirstOrDefault runs below.
                var modes = context.DmxModes.AsNoTracking().Where(m => m.FixtureGuid == fixtureGuidId);
                var modesWithChannels = modes
                    .Include(m => m.Channels)
                    .Include(c => c.Channels)
                    .ThenInclude(c => c.Type)
                    .Include(m => m.Channels)
                    .Include(m => m.Channels)
                    .ThenInclude(m => m.Presets);

                DmxMode? dmxMode;
                if (!string.IsNullOrEmpty(modeName))
                {
                    // Matching is case-insensitive: the argument is lowered invariantly, and the
                    // stored name is lowered by the translated ToLower in SQL. For example,
                    // "Standard" and "STANDARD" select the same mode.
                    var lowerModeName = modeName.ToLowerInvariant();
                    dmxMode = modesWithChannels.FirstOrDefault(m =>
                        m.Name.ToLower() == lowerModeName);
                }
                else
                {
                    // With no mode name, the first mode the database returns is taken. There is no
                    // OrderBy, so which of the fixture's modes that is depends on the database.
                    dmxMode = modesWithChannels.FirstOrDefault();
                }

                if (dmxMode is null)
                    return null;

                return new Tuple<Fixture, DmxMode, int>(fixture, dmxMode, dmxMode.Id);
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Error GetFixtureAndDmxModeByGuidAndModeName({fixtureGuidId}, {modeName}): {e}");
                return null;
            }
        }

        public string GetEncryptedPassword()
        {
            // Blocks on .Result of the async fetch. Because FetchStringFromUrl swallows network
            // errors, a failure shows up here as an empty string rather than an exception.
            var fileContents = FetchStringFromUrl(
                "https://www.fixture-library.example/apipt.jsp?disp=verifyaccountstatus&usrname=api-user@mail.example&pwrd=YOUR_PASSWORD&id=&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin",
                CancellationToken.None)
                .Result;

            string encryptedPassword = null;

            // An empty response leaves the result null.
            if (!string.IsNullOrEmpty(fileContents))
            {
                // The response is treated as comma-separated, and the fourth field is returned.
                // For "r0,r1,r2,r3,r4" this gives "r3". A non-empty response with fewer than four
                // fields throws IndexOutOfRangeException.
                var parts = fileContents.Split(',');
                encryptedPassword = parts[3];
            }
            
            return encryptedPassword;
        }

        /// <summary>
        /// dType and encryptedPassword go straight into the query string. Returns null when the
        /// fetch yields an empty string. JSON errors from Newtonsoft propagate to the caller.
        /// </summary>
        public async Task<List<ManufactureCrescModel>> GetManufactureList(string encryptedPassword, string dType = "fx")
        {
            var url =
                $"https://www.fixture-library.example/apipt?disp=lightshopwsAPI&action=manuflisting&format=dormerel&dtype={dType}&output=json&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin&usrname=api-user@mail.example&pwrd={encryptedPassword}";
            List<ManufactureCrescModel> jsonModel = null;
            var fileContents = await FetchStringFromUrl(url, CancellationToken.None).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(fileContents))
            {
                jsonModel =
                    JsonConvert.DeserializeObject<List<ManufactureCrescModel>>(fileContents);
            }
            

            return jsonModel;
        }

                /// <summary>
                /// Returns null when the fetch yields an empty string, and otherwise the list
                /// deserialized from the JSON array. Deserialization exceptions propagate.
                /// </summary>
                public async Task<IEnumerable<FixtureCrescModel>> GetFixtureListAsync(string encryptedPassword,
            string manufactureId, string dType = "fx",
            CancellationToken cancellationToken = default)
        {
            var url =
                $"https://www.fixture-library.example/apipt?disp=lightshopwsAPI&action=fxdmxmodes&manuid={manufactureId}&format=dormerel&dtype={dType}&output=json&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin&usrname=api-user@mail.example&pwrd={encryptedPassword}";

            List<FixtureCrescModel>? jsonModel = null;
            var fileContents = await FetchStringFromUrl(url, CancellationToken.None).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(fileContents))
            {
                jsonModel = JsonConvert.DeserializeObject<List<FixtureCrescModel>>(fileContents);
            }

            return jsonModel;
        }

        /// <summary>
        /// Retrieve all fixtures belonging to a manufacturer.
        /// </summary>
        public async Task<IEnumerable<FixtureInfo>> GetFixtureInfoAsync(string encryptedPassword, string manufacturerId,
            CancellationToken cancellationToken)
        {
            // The URL is built by concatenation and ends with filter=dmxmode. The arguments are
            // inserted as given.
            var url =
                "https://fixture-library.example/apipt.jsp?disp=lightshopwsAPI&action=itemlisting&format=entecc&dtype=all&manuid=" +
                manufacturerId +
                "&output=json" +
                "&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin&usrname=api-user@mail.example&pwrd=" +
                encryptedPassword + "&filter=dmxmode";

            // Unlike the other remote calls, this one goes through the generic helper. An
            // expired-license reply therefore throws InvalidOperationException, and a JSON failure
            // is wrapped in an Exception that includes the raw response.
            var responseString = await FetchStringFromUrl(url, JsonConvert.DeserializeObject<List<FixtureInfo>>,
                cancellationToken).ConfigureAwait(false);

            return responseString;
        }

        /// <summary>
        /// Returns null when the response is empty or equals the exact error text checked below.
        /// Otherwise it strips any trailing server error text before parsing.
        /// </summary>
        public async Task<ModeCrescModel?> GetModesForFixtureAsync(string encryptedPassword, string fixtureId,
            string dType, CancellationToken cancellationToken)
        {
            var url =
                $"https://www.fixture-library.example/apipt?disp=lightshopwsAPI&action=itemdetail&itemid={fixtureId}&format=dormerel&dtype={dType}&output=json&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin&usrname=api-user@mail.example&pwrd={encryptedPassword}";

            ModeCrescModel jsonModel = null;
            var fileContents = await FetchStringFromUrl(url, cancellationToken).ConfigureAwait(false);
            // The dump file name is built from the arguments: fixtureId "42" with dType "fx" gives
            // "fixtureId-42-dType-fx.json". It is a relative path, so it resolves against the
            // process's current directory.
            var fileName = "fixtureId" + "-" + fixtureId + "-" + "dType" + "-" + dType + ".json";
            if (!string.IsNullOrEmpty(fileContents) && !fileContents.Equals("0,Ivalid data type.", StringComparison.Ordinal))
            {
                // Cut before parsing so that server text appended after the JSON does not make an
                // otherwise complete payload fail to deserialize.
                fileContents = CleanMySQLGoneAwayMessage(fileContents);
                try
                {
                    jsonModel = JsonConvert.DeserializeObject<ModeCrescModel>(fileContents);
                }
                catch (Exception e)
                {
                    // The raw response is written out before rethrowing, so the payload that
                    // failed can be inspected. The original exception and stack trace still reach
                    // the caller through throw.
                    File.WriteAllText(fileName, fileContents);
                    throw;
                }
            }


            return jsonModel;
        }

        /// <summary>
        /// Same flow as GetModesForFixtureAsync, but it also sends modeId and defaults dType to
        /// "product". string.Equals without a comparison argument is already ordinal.
        /// </summary>
        public async Task<ModeCrescModel?> GetModeDetailsAsync(string encryptedPassword, string fixtureId,
            string modeId, string dType = "product",
            CancellationToken cancellationToken = default)
        {
            
            var url =
                    $"https://www.fixture-library.example/apipt?disp=lightshopwsAPI&action=itemdetail&itemid={fixtureId}&modeid={modeId}&format=dormerel&dtype={dType}&output=json&product=YOUR_PRODUCT_ID&application=YOUR_APPLICATION_ID&source=desktopwin&usrname=api-user@mail.example&pwrd={encryptedPassword}";

            

            ModeCrescModel jsonModel = null;
            var fileContents = await FetchStringFromUrl(url, cancellationToken).ConfigureAwait(false);
            // For fixtureId "42", modeId "7" and the default dType this yields
            // "fixtureId-42-modeId-7-dType-product.json" in the current directory.
            var fileName = "fixtureId" + "-" + fixtureId + "-" + "modeId" + "-" + modeId + "-" + "dType" + "-" + dType +".json";
            if (!string.IsNullOrEmpty(fileContents) && !fileContents.Equals("0,Ivalid data type."))
            {
                fileContents = CleanMySQLGoneAwayMessage(fileContents);
                try
                { 
                    jsonModel = JsonConvert.DeserializeObject<ModeCrescModel>(fileContents);

                }
                catch (Exception e)
                {
                    File.WriteAllText(fileName, fileContents);
                    throw;
                }
            }
            

            return jsonModel;
        }

   /// <summary>
   /// Adds two checks on top of the plain fetch: an expired-license reply throws
   /// InvalidOperationException, and any exception from the parser is rethrown with the full
   /// response text and the original as inner exception. An empty response is still passed to the
   /// parser.
   /// </summary>
   private static async Task<T?> FetchStringFromUrl<T>(string url, Func<string, T?> parser,
                CancellationToken cancellationToken) where T : class
        {
            var responseString = await FetchStringFromUrl(url, cancellationToken).ConfigureAwait(false);

            if (responseString.StartsWith(LicenseExpiredPrefix, StringComparison.Ordinal))
                throw new InvalidOperationException("License expired: " + responseString);

            try
            {
                return parser(responseString);
            }
            catch (Exception e)
            {
                throw new Exception("Can't parse response: " + responseString, e);
            }
        }

        /// <summary>
        /// Creates a new HttpClient for each call. A non-success status, a whitespace-only body, or
        /// any exception, including cancellation, all produce an empty string. Callers therefore
        /// only see a network failure as empty text.
        /// </summary>
        private static async Task<string> FetchStringFromUrl(string url, CancellationToken cancellationToken)
        {
            var responseString = string.Empty;
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
                    // On a non-success status the body is never read, and the empty initial value
                    // is returned.
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        responseString = await response.Content.ReadAsStringAsync(cancellationToken)
                            .ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(responseString))
                            responseString = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed here, so no exception leaves this method except
                // the license InvalidOperationException raised in this block.
                Serilog.Log.Error("Can't parse response: " + responseString);
                if (!string.IsNullOrEmpty(responseString) &&
                    responseString.StartsWith(LicenseExpiredPrefix, StringComparison.Ordinal))
                    throw new InvalidOperationException("License expired: " + responseString);

                Serilog.Log.Error("Error in fetching :" + e);
            }

            return responseString;
        }

        /// <summary>
        /// Keeps everything before the first occurrence of the marker text. For example,
        /// "[{...}]MySQL server has gone away ..." becomes "[{...}]". Text without the marker is
        /// returned unchanged.
        /// </summary>
        private static string CleanMySQLGoneAwayMessage(string message)
        {
            var messageEndIndex = message.IndexOf("MySQL server has gone away");
            if (messageEndIndex != -1) message = message.Substring(0, messageEndIndex);

            return message;
        }

        /// <summary>
        /// Performs no lookup. It returns a new model object whose only set property is Model,
        /// equal to the given name.
        /// </summary>
        public RALBENOR.Fixtures.Model.Fixture GetFixtureByName(string name)
        {
            var out_ = new RALBENOR.Fixtures.Model.Fixture
            {
                Model = name
            };
            return out_;
        }

        public Task<List<Node>> LoadManufacturesFromLocalDb()
        {
            // Runs the synchronous database read on the thread pool so the caller's thread is not
            // blocked.
            return Task.Run(LoadManufacturersFromLocalDbSync);
        }

        private List<Node> LoadManufacturersFromLocalDbSync()
        {
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            Serilog.Log.Verbose($"Loading Manufactures from local DB...");
            try
            {
                // ToArray loads every manufacturer row first, so the Select that follows runs in
                // memory.
                var companies = context.FixtureManufactures.ToArray()
                    .Select(m => new FixtureCompanyNode
                    {
                        Id = m.Id, ShortName = m.ShortName
                    });

                var items = companies.Select(c => new Node(c)
                    {
                        Id = c.Id,
                        Name = c.ShortName,
                        Tooltip = c.ShortName
                    })
                    .ToArray();
                // companies is a lazy in-memory projection over the loaded array. Count() re-runs
                // that projection without querying the database again.
                Serilog.Log.Verbose($"Complete, loaded {companies.Count()} companies from Local DB.");
                // Sorted by Name, which is the manufacturer's ShortName. For example, "Beta" and
                // "Alpha" come back as Alpha then Beta.
                return items.OrderBy(n => n.Name).ToList();
            }
            catch (Exception e)
            {
                // Any failure returns an empty list without logging, so to a caller an empty
                // database and a broken one look the same.
                return new List<Node>();
            }
        }

        /// <summary>
        /// Called inside the final Select of the LoadManufacturer query. EF Core runs such a method
        /// on the client after reading each matching row.
        /// </summary>
        private static FixtureCompanyNode ManufactureToFixtureCompanyNode(Manufacturer manufacturer)
        {
            return new FixtureCompanyNode
            {
                Id = manufacturer.Id, ShortName = manufacturer.ShortName
            };
        }

        /// <summary>
        /// Load information about Manufacturer of a fixture
        /// </summary>
        public async Task<FixtureCompanyNode> LoadManufacturerAsync(int manufacturerId,
            CancellationToken cancellationToken)
        {
            // The token only stops the work from starting if it is already cancelled when the task
            // is scheduled. Once LoadManufacturer runs, it is not observed.
            return await Task.Run(() =>
            {
                return LoadManufacturer(manufacturerId);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when no manufacturer has this id or when the query throws. Only the
        /// throwing case is logged.
        /// </summary>
        private FixtureCompanyNode LoadManufacturer(int manufacturerId)
        {
            FixtureCompanyNode manufacturer = null;
            try
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                manufacturer = context.FixtureManufactures.Where(fixture => fixture.Id == manufacturerId).Select(
                        fixture => ManufactureToFixtureCompanyNode(fixture))
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "error");
            }

            return manufacturer;
        }

        /// <summary>
        /// Node.Id is the fixture's database Id. Unlike LoadFixturesFromLocalDbByName, the
        /// FixtureNode built here does not carry the fixture GUID.
        /// </summary>
        public async Task<List<Node>> LoadFixturesFromLocalDb(int manufacturerId)
        {
            return await Task.Run(() =>
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                Serilog.Log.Verbose($"Loading Fixtures from local DB by id = {manufacturerId}...");
                var fixtures =
                    context.Fixtures
                        .Where(var => var.ManufacturerId == manufacturerId)
                        .ToArray()
                        .Select(var => new FixtureNode
                        {
                            ManufacturerId = manufacturerId,
                            FixtureId = var.Id,
                            Model = var.Name
                        })
                        .ToArray();

                var items = fixtures.Select(fixture => new Node(fixture)
                    {
                        Id = fixture.FixtureId,
                        Name = fixture.Model,
                        Tooltip = fixture.Model
                    })
                    .ToList();

                return items;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Load fixtures by name.
        /// </summary>
        public async Task<List<Node>> LoadFixturesFromLocalDbByName(string name)
        {
            return await Task.Run(() =>
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                Serilog.Log.Verbose($"Loading Fixtures from local DB by name = {name}...");
                // Case-insensitive substring match, done by lowering both the stored name and the
                // argument. For example, "spot" finds "Mega Spot 300".
                var fixtures =
                    context.Fixtures.Where(var => var.Name.ToLower().Contains(name.ToLower()))
                        .ToArray()
                        .Select(var => new FixtureNode
                        {
                            ManufacturerId = var.ManufacturerId,
                            FixtureId = var.Id,
                            FixtureGuidId = var.GuidId,
                            Model = var.Name
                        })
                        .ToArray();

                // The nodes keep database order, since no sorting is applied after the query.
                var items = fixtures.Select(fixture => new Node(fixture)
                    {
                        Id = fixture.FixtureId,
                        Name = fixture.Model,
                        Tooltip = fixture.Model
                    })
                    .ToList();

                return items;
            }).ConfigureAwait(false);
        }

        public async Task<List<Node>> LoadModesFromLocalDbAsync(int refId, string? name,
            CancellationToken cancellationToken)
        {
            // The token only matters before the task starts. Exceptions from LoadModesFromLocalDb,
            // such as the one Single throws, surface when the returned task is awaited.
            return await Task.Run(() => { return LoadModesFromLocalDb(refId, name); }, cancellationToken)
                .ConfigureAwait(false);
        }

        private List<Node> LoadModesFromLocalDb(int refId, string? name)
        {
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            Serilog.Log.Verbose($"Loading Modes from local DB by refId = {refId}, name={name}...");
            // Single requires exactly one fixture with both this id and this exact name. No match
            // or several matches throw InvalidOperationException, which this method does not
            // catch.
            var fixture = context.Fixtures.Single(fixture => fixture.Id == refId && fixture.Name == name);
            // Modes are linked to their fixture by GUID, not by the fixture's integer id.
            return context.DmxModes.Where(var => var.FixtureGuid == fixture.GuidId)
                .ToArray()
                .Select(var => new ModeNode
                {
                    Id = var.Id,
                    Name = var.Name,
                    Channels = ""
                })
                .ToArray()
                .Select(mode => new Node(mode)
                {
                    Id = mode.Id,
                    Name = $"{mode.Name} {mode.Channels}",
                    Tooltip = $"{mode.Name} {mode.Channels}"
                })
                .ToList();

        }

        /// <summary>
        /// Runs synchronously on the caller's thread. Each node carries only the channel name, in
        /// the order the database returns the rows.
        /// </summary>
        public List<Node> LoadChannelsFromLocalDb(int id)
        {
            using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
            Serilog.Log.Verbose($"Loading Channels from local DB by id = {id}...");
            return context.Channels.Where(var => var.DmxModeId == id)
                .ToArray()
                .Select(var => new ChannelNode()
                {
                    Name = var.Name
                })
                .ToArray()
                .Select(channel => new Node(channel)
                {
                    Name = $"{channel.Name}",
                })
                .ToList();
        }

        /// <summary>
        /// Checks with Any first, so a missing mode returns null instead of throwing from First. If
        /// no fixture carries the mode's GUID, First on Fixtures throws; that is caught, logged and
        /// also ends in null.
        /// </summary>
        public Tuple<Fixture, DmxMode> GetFixtureFromDbByModeId(int modeId)
        {
            try
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                var isExists = context.DmxModes.Any(x => x.Id == modeId);

                if (isExists)
                {
                    var mode = context.DmxModes
                        .Include(var => var.Channels)
                        .Include(var => var.Channels)
                        .ThenInclude(var => var.Type)
                        .Include(var => var.Channels)
                        .ThenInclude(var => var.Presets)
                        .Include(var => var.Channels)
                        .ThenInclude(var => var.Type)
                        .Include(var => var.Channels)
                        .ThenInclude(var => var.Presets).First(var => var.Id == modeId);

                    var _fixtureGuidId = mode.FixtureGuid;
                    return new Tuple<Fixture, DmxMode>(context.Fixtures.First(var => var.GuidId == _fixtureGuidId),
                        mode);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Error FixtureManager GetFixtureById: " + e);
            }

            return null;
        }

        /// <summary>
        /// GUID Extractor API:
        /// Extracts a fixture GUID found in the input string.
        /// </summary>
        /// <param name="talvoliaGuid">The input string containing the GUID.</param>
        /// <param name="fixtureGuid">The extracted GUID.</param>
        /// <returns>True if a GUID was found and parsed, False otherwise.</returns>
        public bool TryGetFixtureGuid(string talvoliaGuid, out Guid fixtureGuid)
        {
            // The out value is set to Guid.Empty first, so it is defined on every false return,
            // including for null or empty input.
            fixtureGuid = Guid.Empty;
            if (string.IsNullOrEmpty(talvoliaGuid))
                return false;

            var match = GuidRegex.Match(talvoliaGuid);

            // Only the first GUID-shaped substring is considered. A match with only some hyphens
            // passes the regex but fails Guid.TryParse, so the method returns false with
            // fixtureGuid left empty.
            return match.Success && Guid.TryParse(match.Groups[GuidGroupName].Value, out fixtureGuid);
        }

        public DmxMode? GetDmxModeByFixtureIdAndModeName(int fixtureId, string modeName)
        {
            // Passes no channel count, so only the name match can succeed.
            return GetDmxModeByFixtureIdAndModeName(fixtureId, modeName, null);
        }

        /// <summary>
        /// Tries a case-insensitive name match first. If that finds nothing, or the name is blank,
        /// it falls back to the first mode whose channel list has exactly channelCount entries.
        /// Missing fixtures, no match and exceptions all return null.
        /// </summary>
        public DmxMode? GetDmxModeByFixtureIdAndModeName(int fixtureId, string modeName, int? channelCount)
        {
            try
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                var fixtureRow = context.Fixtures.AsNoTracking().FirstOrDefault(f => f.Id == fixtureId);
                if (fixtureRow is null)
                {
                    return null;
                }

                // A null mode name becomes an empty string, so a blank name skips straight to the
                // channel-count fallback.
                string normalized = modeName?.ToLowerInvariant() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    var dmxMode = context.DmxModes
                        .AsNoTracking()
                        .Where(m => m.FixtureGuid == fixtureRow.GuidId && m.Name.ToLower() == normalized)
                        .Include(m => m.Channels)
                        .ThenInclude(c => c.Type)
                        .Include(m => m.Channels)
                        .ThenInclude(c => c.Presets)
                        .FirstOrDefault();

                    if (dmxMode is not null)
                    {
                        return dmxMode;
                    }
                }

                // Fallback: match by channel count if provided
                if (channelCount.HasValue && channelCount.Value > 0)
                {
                    // Every mode of the fixture is loaded with its channels, then counted in
                    // memory after AsEnumerable. For example, channelCount 12 picks the first mode
                    // that has 12 channels, in database order.
                    var dmxMode = context.DmxModes
                        .AsNoTracking()
                        .Where(m => m.FixtureGuid == fixtureRow.GuidId)
                        .Include(m => m.Channels)
                        .ThenInclude(c => c.Type)
                        .Include(m => m.Channels)
                        .ThenInclude(c => c.Presets)
                        .AsEnumerable()
                        .FirstOrDefault(m => m.Channels.Count == channelCount.Value);

                    if (dmxMode is not null)
                    {
                        Serilog.Log.Information($"Matched fixture {fixtureId} to mode '{dmxMode.Name}' by channel count ({channelCount})");
                        return dmxMode;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Error GetDmxModeByFixtureIdAndModeName({fixtureId}, {modeName}, {channelCount}): {e}");
                return null;
            }
        }

        /// <summary>
        /// Batch resolve multiple DmxModes in minimal queries.
        /// Returns dictionary keyed by (FixtureId, ModeName, ChannelCount).
        /// </summary>
        public Dictionary<(int FixtureId, string ModeName, int ChannelCount), DmxMode?> GetDmxModesBatch(
            IReadOnlyList<(int FixtureId, string ModeName, int ChannelCount)> requests)
        {
            var results = new Dictionary<(int, string, int), DmxMode?>();
            if (requests == null || requests.Count == 0)
                return results;

            try
            {
                // Raw ADO.NET is used instead of the EF context, on one connection that serves
                // every query below and is disposed when the method returns.
                using var conn = CreateSqliteConnection();

                // Step 1: Find mode IDs for each request
                var modeIdLookup = new Dictionary<(int, string, int), int>();
                var allModeIds = new List<int>();

                foreach (var (fixtureId, modeName, channelCount) in requests)
                {
                    // Normalised the same way as in GetDmxModeByFixtureIdAndModeName, so name
                    // matching is case-insensitive here too.
                    string normalized = modeName?.ToLowerInvariant() ?? string.Empty;
                    int? modeId = null;

                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "SELECT Id FROM DmxModes WHERE FixtureId = @fid AND LOWER(Name) = @name LIMIT 1";
                        cmd.Parameters.AddWithValue("@fid", fixtureId);
                        cmd.Parameters.AddWithValue("@name", normalized);
#pragma warning disable CA2100 // Parameters are properly parameterized above
                        var result = cmd.ExecuteScalar();
#pragma warning restore CA2100
                        // SQLite returns integer columns as long. Any other result, including null
                        // when there is no row, leaves modeId unset so the channel-count fallback
                        // can run.
                        if (result is long longId)
                            modeId = (int)longId;
                    }

                    // Fallback: match by channel count
                    if (!modeId.HasValue && channelCount > 0)
                    {
                        using var cmd = conn.CreateCommand();
                        // This fallback reads a stored ChannelCount column instead of counting
                        // channel rows as the single-mode version does.
                        cmd.CommandText = "SELECT Id FROM DmxModes WHERE FixtureId = @fid AND ChannelCount = @cc LIMIT 1";
                        cmd.Parameters.AddWithValue("@fid", fixtureId);
                        cmd.Parameters.AddWithValue("@cc", channelCount);
#pragma warning disable CA2100 // Parameters are properly parameterized above
                        var result = cmd.ExecuteScalar();
#pragma warning restore CA2100
                        if (result is long longId)
                        {
                            modeId = (int)longId;
                            Serilog.Log.Information($"Matched fixture {fixtureId} to mode by channel count ({channelCount})");
                        }
                    }

                    // Resolved requests wait for the shared fetch in step 2. Unresolved ones are
                    // recorded as null right away, and step 3 does not touch them again.
                    if (modeId.HasValue)
                    {
                        modeIdLookup[(fixtureId, modeName ?? string.Empty, channelCount)] = modeId.Value;
                        allModeIds.Add(modeId.Value);
                    }
                    else
                    {
                        results[(fixtureId, modeName ?? string.Empty, channelCount)] = null;
                    }
                }

                if (allModeIds.Count == 0)
                    return results;

                // Step 2: Load all modes with channels in one query
                string idList = string.Join(",", allModeIds.Select((id, i) => $"@m{i}"));
                // One placeholder per collected id: three ids produce "@m0,@m1,@m2", and each is
                // bound to its value in the loop below. Duplicate ids just repeat a value inside
                // IN.
                using var fetchCmd = conn.CreateCommand();
                // The LEFT JOINs yield one row per channel and preset pair, or a single row for a
                // channel with no presets. The reader uses fixed column positions, so reordering
                // the SELECT list breaks the GetInt32 and GetString calls below.
                fetchCmd.CommandText = $@"
                SELECT
                    c.DmxModeId, c.Id AS ChannelId, c.Name AS ChannelName, c.AttribId,
                    c.[Default], c.LowByte, c.HighByte, c.DmxModeId,
                    t.Id AS TypeId, t.Name AS TypeName,
                    p.Id AS PresetId, p.Name AS PresetName, p.AttribId AS PresetAttribId, p.Min, p.Max
                FROM Channels c
                LEFT JOIN ChannelsTypes t ON t.Id = c.TypeId
                LEFT JOIN ChannelsPresets p ON p.ChannelId = c.Id
                WHERE c.DmxModeId IN ({idList})
                ORDER BY c.DmxModeId, c.AttribId, p.Id";

                for (int i = 0; i < allModeIds.Count; i++)
                    fetchCmd.Parameters.AddWithValue($"@m{i}", allModeIds[i]);

                var modesById = new Dictionary<int, DmxMode>();
                var channelsById = new Dictionary<int, Channel>();

                using var reader = fetchCmd.ExecuteReader();
                while (reader.Read())
                {
                    // Column 0 is the channel's DmxModeId. Column 7 repeats it and is never read.
                    int modeId = reader.GetInt32(0);
                    int channelId = reader.GetInt32(1);

                    // The dictionaries de-duplicate the repeated join rows: each mode and each
                    // channel is created only on the first row that mentions it. Channels are
                    // added in AttribId order because of the ORDER BY.
                    if (!modesById.TryGetValue(modeId, out var mode))
                    {
                        mode = new DmxMode { Id = modeId, Channels = new List<Channel>() };
                        modesById[modeId] = mode;
                    }

                    if (!channelsById.TryGetValue(channelId, out var channel))
                    {
                        channel = new Channel
                        {
                            Id = channelId,
                            Name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            AttribId = reader.GetInt32(3),
                            Default = reader.GetInt32(4),
                            LowByte = reader.GetInt32(5),
                            HighByte = reader.GetInt32(6),
                            DmxModeId = modeId,
                            Presets = new List<Preset>()
                        };
                        // A null TypeId leaves channel.Type unset rather than creating an empty
                        // type.
                        if (!reader.IsDBNull(8))
                        {
                            channel.Type = new DB.Type
                            {
                                Id = reader.GetInt32(8),
                                Name = reader.IsDBNull(9) ? string.Empty : reader.GetString(9)
                            };
                        }
                        channelsById[channelId] = channel;
                        mode.Channels.Add(channel);
                    }

                    // Add preset if exists
                    if (!reader.IsDBNull(10))
                    {
                        // Each joined row with a preset adds one preset to the channel found or
                        // created above. For example, a channel with three presets arrives as
                        // three rows and ends up with three presets.
                        channel.Presets.Add(new Preset
                        {
                            Id = reader.GetInt32(10),
                            Name = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                            AttribId = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                            Min = reader.GetInt32(13),
                            Max = reader.GetInt32(14),
                            ChannelId = channelId
                        });
                    }
                }

                // Step 3: Map results back to original requests
                foreach (var kvp in modeIdLookup)
                {
                    // A resolved mode id with no channel rows never appears in the reader, so
                    // modesById lacks it and the request maps to null.
                    var (fixtureId, modeName, channelCount) = kvp.Key;
                    int modeId = kvp.Value;
                    results[(fixtureId, modeName, channelCount)] = modesById.TryGetValue(modeId, out var mode) ? mode : null;
                }
            }
            catch (Exception ex)
            {
                // On failure every request not yet in results is added as null. Entries already
                // recorded keep their values, and the caller still gets a key for each request.
                Serilog.Log.Error($"Error in GetDmxModesBatch: {ex}");
                // Populate failures
                foreach (var req in requests)
                    results.TryAdd(req, null);
            }

            return results;
        }

        /// <summary>
        /// Runs one lookup per GUID. GUIDs with no fixture are left out of the map. If an exception
        /// occurs, the entries found before it are still returned.
        /// </summary>
        public Dictionary<Guid, int> ResolveFixtureIdsFromGuids(IReadOnlyCollection<Guid> guids)
        {
            var mapping = new Dictionary<Guid, int>();
            if (guids == null || guids.Count == 0)
                return mapping;

            try
            {
                using var context = new FixtureContextLite(this.DatabasePath, this.DatabaseFullFilename);
                foreach (var guid in guids)
                {
                    var fixtureRow = context.Fixtures.AsNoTracking().FirstOrDefault(f => f.GuidId == guid);
                    if (fixtureRow is not null)
                    {
                        mapping[guid] = fixtureRow.Id;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Error in ResolveFixtureIdsFromGuids: {ex}");
            }

            return mapping;
        }

        private SqliteConnection CreateSqliteConnection()
        {
            // The returned connection is already open, and the caller owns and must dispose it, as
            // GetDmxModesBatch does with using.
            var conn = new SqliteConnection($"Data Source={this.DatabaseFullFilename}");
            conn.Open();
            using (var pragmaCmd = conn.CreateCommand())
            {
                pragmaCmd.CommandText = $"PRAGMA key = '{AppConstraints.RalbenorDBPassword}';";
                pragmaCmd.ExecuteNonQuery();
                // These cipher settings must match the ones the database file was encrypted with
                // for reads to succeed, so changing any one of them makes existing files
                // unreadable through this connection.
                pragmaCmd.CommandText = "PRAGMA cipher_page_size = 8192;";
                pragmaCmd.ExecuteNonQuery();
                pragmaCmd.CommandText = "PRAGMA kdf_iter = 1;";
                pragmaCmd.ExecuteNonQuery();
                pragmaCmd.CommandText = "PRAGMA cipher_hmac_algorithm = HMAC_SHA1;";
                pragmaCmd.ExecuteNonQuery();
                pragmaCmd.CommandText = "PRAGMA cipher_kdf_algorithm = PBKDF2_HMAC_SHA1;";
                pragmaCmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// Releases no resources. It only calls GC.SuppressFinalize.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
