using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils.Interfaces;
using Microsoft.Data.Sqlite;
using Serilog;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace RALBENOR.Utils;

// Browses a fixture library database from memory. A handful of SELECTs on first use read the
// manufacturers, fixtures and modes; every later lookup is served from frozen dictionaries.
public sealed class FixtureBrowserCache : IFixtureBrowserCache
{
    /// <summary>
    /// A display name for a manufacturer, used when its fixtures pass <see cref="Verify"/>.
    /// </summary>
    private sealed record ManufacturerNameFixup(string Name, Func<IReadOnlyList<BrowserFixture>, bool> Verify);

    internal readonly record struct BrowserManufacturer(int Id, string ShortName);

    internal readonly record struct BrowserFixture(int Id, string Name, int ManufacturerId, Guid GuidId);

    internal readonly record struct BrowserMode(int Id, string Name, int FixtureId, int ChannelCount);

    /// <summary>
    /// Brand-specific names, keyed by manufacturer id.
    /// </summary>
    private static readonly FrozenDictionary<int, ManufacturerNameFixup> ManufacturerNameFixups =
        new Dictionary<int, ManufacturerNameFixup>
        {
            [1338] = new ManufacturerNameFixup("Briteq", fixtures =>
                fixtures.Any(f => f.Name.StartsWith("BT-", StringComparison.OrdinalIgnoreCase)))
        }.ToFrozenDictionary();

    /// <summary>
    /// The id and effective name of a manufacturer.
    /// </summary>
    private (int ManufacturerId, string Name) Resolve(BrowserManufacturer m) =>
        (m.Id, EffectiveManufacturerName(m));

    private readonly string _connectionString;

    /// <summary>Null when the UI didn't wire one; corruption then just means no library panel.</summary>
    private readonly IFixtureDatabaseRecoveryService? _recovery;
    /// <summary>
    /// One permit serializes the async and synchronous load paths.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private volatile bool _loaded;
    private volatile bool _faulted;

    private FrozenDictionary<int, BrowserManufacturer> _manufacturers = FrozenDictionary<int, BrowserManufacturer>.Empty;
    private FrozenDictionary<int, IReadOnlyList<BrowserFixture>> _fixturesByManufacturer = FrozenDictionary<int, IReadOnlyList<BrowserFixture>>.Empty;
    private FrozenDictionary<int, IReadOnlyList<BrowserMode>> _modesByFixture = FrozenDictionary<int, IReadOnlyList<BrowserMode>>.Empty;

    /// <summary>
    /// This is a file path rather than a connection string; OpenConnection adds the data source
    /// prefix, and recovery receives the same path.
    /// </summary>
    public FixtureBrowserCache(string databaseFullname, IFixtureDatabaseRecoveryService? recovery = null)
    {
        _connectionString = databaseFullname;
        _recovery = recovery;
    }

    public async Task EnsureLoadedAsync()
    {
        // Checked without the lock first so later calls skip the semaphore, then checked again
        // inside it because another caller may have finished or faulted while this one waited.
        if (_loaded || _faulted) return;
        await _loadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded || _faulted) return;
            Load();
            _loaded = true;
        }
        catch (Exception ex)
        {
            // Set before recovery runs, so until recovery reports success no later call tries to
            // load again. Recovery is awaited while the lock is held, so concurrent callers wait
            // for its outcome.
            _faulted = true;
            Log.Error(ex, "FixtureBrowserCache: the fixture library could not be loaded");
            // A restored library lives at the same path, so a successful recovery lets the next call load again.
            if (_recovery is not null && await _recovery.OnLibraryFaultedAsync(_connectionString, ex).ConfigureAwait(false))
                _faulted = false;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// The manufacturers under their effective names, sorted case-insensitively.
    /// </summary>
    public async Task<List<Node>> GetManufacturerNodesAsync()
    {
        await EnsureLoadedAsync().ConfigureAwait(false);

        // Effective names read the fixtures dictionary, so they are resolved only after loading
        // has filled it.
        return _manufacturers.Values
            .Select(m => Resolve(m))
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(m => new Node(new FixtureCompanyNode { Id = m.ManufacturerId, ShortName = m.Name })
            {
                Id = m.ManufacturerId,
                Name = m.Name,
                Tooltip = m.Name
            })
            .ToList();
    }

    public async Task<List<Node>> GetFixtureNodesAsync(int manufacturerId)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);

        // A manufacturer without fixtures, or an unknown id, gives an empty list rather than an
        // error.
        if (!_fixturesByManufacturer.TryGetValue(manufacturerId, out var browserFixtures))
            return [];

        return browserFixtures
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new Node(new FixtureNode
            {
                ManufacturerId = f.ManufacturerId,
                FixtureId = f.Id,
                Model = f.Name
            })
            {
                Id = f.Id,
                Name = f.Name,
                Tooltip = f.Name
            })
            .ToList();
    }

    /// <summary>
    /// The only mode with the requested channel count, or null when there is none or more than one.
    /// Loads synchronously on first use.
    /// </summary>
    public (Guid FixtureId, string ModeName)? TryFindFixtureMode(string? manufacturer, string? fixtureName, int channelCount)
    {
        // A zero or negative count returns early, so modes without channel rows, counted as zero,
        // can never be matched.
        if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(fixtureName) || channelCount <= 0)
            return null;
        // This synchronous path blocks on the same semaphore as the async load, so the library is
        // still loaded at most once. Once a load has faulted it returns null without retrying; it
        // never asks the recovery service, so with one wired its own failures leave that to the
        // async path.
        if (!_loaded && !TryEnsureLoadedForLookup())
            return null;

        (Guid FixtureId, string ModeName)? match = null;
        foreach (var browserManufacturer in _manufacturers.Values)
        {
            // This compares the stored short name, not the effective name, so a brand-specific
            // name from the fixups is never matched here.
            if (!browserManufacturer.ShortName.Equals(manufacturer, StringComparison.OrdinalIgnoreCase) ||
                !_fixturesByManufacturer.TryGetValue(browserManufacturer.Id, out var fixtures))
                continue;

            foreach (var fixture in fixtures)
            {
                // Fixtures without a GUID are skipped because the result identifies the fixture
                // only by its GUID.
                if (!fixture.Name.Equals(fixtureName, StringComparison.OrdinalIgnoreCase) ||
                    fixture.GuidId == Guid.Empty ||
                    !_modesByFixture.TryGetValue(fixture.Id, out var modes))
                    continue;

                foreach (var mode in modes)
                {
                    // Two variants with the same channel count would be a gamble: every model
                    // with shared names would resolve to an arbitrary variant.
                    if (mode.ChannelCount != channelCount) continue;
                    // A second match ends the search at once with null, even when the two modes
                    // belong to different manufacturers or fixtures sharing the same names; only a
                    // single match across the whole library is returned.
                    if (match is not null) return null;
                    match = (fixture.GuidId, mode.Name);
                }
            }
        }

        return match;
    }

    /// <summary>
    /// The modes of a fixture, sorted case-insensitively by name.
    /// </summary>
    public async Task<List<Node>> GetModeNodesAsync(int fixtureId)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);

        // An unknown fixture id, or one without modes, gives an empty list.
        if (!_modesByFixture.TryGetValue(fixtureId, out var browserModes))
            return [];

        return browserModes
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(m => new Node(new ModeNode
            {
                Id = m.Id,
                Name = m.Name,
                Channels = ""
            })
            {
                Id = m.Id,
                Name = m.Name,
                Tooltip = m.Name
            })
            .ToList();
    }

    private void Load()
    {
        var sw = Stopwatch.StartNew();
        // A single connection serves all four queries and is disposed when Load returns, whether
        // it succeeds or throws.
        using var connection = OpenConnection();

        // Single scans of manufacturers, fixtures, channel counts and modes. No per-row queries here.
        var manufacturersById = new Dictionary<int, BrowserManufacturer>();
        var fixturesByManufacturer = new Dictionary<int, List<BrowserFixture>>();
        var modesByFixture = new Dictionary<int, List<BrowserMode>>();

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, ShortName FROM FixtureManufactures";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                manufacturersById[id] = new BrowserManufacturer(id, name);
            }
        }

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name, ManufacturerId, GuidId FROM Fixtures";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                var mfId = reader.GetInt32(2);
                var guid = reader.IsDBNull(3) ? Guid.Empty : reader.GetGuid(3);
                var f = new BrowserFixture(id, name, mfId, guid);
                // Fixtures are grouped by whatever manufacturer id they carry, even if no such
                // manufacturer row was read. Such a group can be reached only through an explicit
                // id.
                if (!fixturesByManufacturer.TryGetValue(mfId, out var list))
                {
                    list = [];
                    fixturesByManufacturer[mfId] = list;
                }
                list.Add(f);
            }
        }

        var channelCountByMode = new Dictionary<int, int>();
        using (var cmd = connection.CreateCommand())
        {
            // One row per mode that has channels; for example, three channel rows with DmxModeId 5
            // give the entry 5 → 3.
            cmd.CommandText = "SELECT DmxModeId, COUNT(*) FROM Channels GROUP BY DmxModeId";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                channelCountByMode[reader.GetInt32(0)] = reader.GetInt32(1);
        }

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name, FixtureId FROM DmxModes";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                var fixtureId = reader.GetInt32(2);
                // A mode without channel rows counts as zero channels.
                var channelCount = channelCountByMode.TryGetValue(id, out var n) ? n : 0;
                var mode = new BrowserMode(id, name, fixtureId, channelCount);
                if (!modesByFixture.TryGetValue(fixtureId, out var list))
                {
                    list = [];
                    modesByFixture[fixtureId] = list;
                }
                list.Add(mode);
            }
        }

        // The fields are assigned only after every query has succeeded, so a failing load leaves
        // the previous empty dictionaries in place rather than a partial library.
        _manufacturers = manufacturersById.ToFrozenDictionary();
        _fixturesByManufacturer = fixturesByManufacturer.ToFrozenDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<BrowserFixture>)kvp.Value);
        _modesByFixture = modesByFixture.ToFrozenDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<BrowserMode>)kvp.Value);

        sw.Stop();
        Log.Information("FixtureBrowserCache loaded {Manufacturers} manufacturers, {Fixtures} fixtures, {Modes} modes in {ElapsedMs}ms",
            manufacturersById.Count, fixturesByManufacturer.Values.Sum(f => f.Count), modesByFixture.Values.Sum(f => f.Count), sw.ElapsedMilliseconds);
    }

    private SqliteConnection OpenConnection()
    {
        // Opens the encrypted library and applies its cipher settings; the caller disposes it.
        var c = new SqliteConnection("Data Source=" + _connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // The key has to be applied before anything reads from the file. The cipher settings that
        // follow must match the ones the library was written with, or opening and reading will
        // fail.
        cmd.CommandText = "PRAGMA key = '" + AppConstraints.RalbenorDBPassword + "';";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "PRAGMA cipher_page_size = 8192;";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "PRAGMA kdf_iter = 1;";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "PRAGMA cipher_hmac_algorithm = HMAC_SHA1;";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "PRAGMA cipher_kdf_algorithm = PBKDF2_HMAC_SHA1;";
        cmd.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// The manufacturer's short name when it has one; otherwise a brand-specific name whose
    /// verification passes against the manufacturer's fixtures, or else the short name as is.
    /// </summary>
    private string EffectiveManufacturerName(BrowserManufacturer m)
    {
        // A brand-specific name is used only when the stored short name is blank. A NULL name was
        // read as an empty string, which also qualifies.
        if (!string.IsNullOrWhiteSpace(m.ShortName))
            return m.ShortName;

        if (ManufacturerNameFixups.TryGetValue(m.Id, out var fixup) &&
            _fixturesByManufacturer.TryGetValue(m.Id, out var fixtures) && fixup.Verify(fixtures))
            return fixup.Name;

        return m.ShortName;
    }

    /// <summary>Synchronous load for lookups that cannot await.</summary>
    private bool TryEnsureLoadedForLookup()
    {
        // A fault is checked before waiting so that lookups after a failed load return at once.
        if (_faulted) return false;
        _loadLock.Wait();
        try
        {
            if (!_loaded)
            {
                Load();
                _loaded = true;
            }
            return true;
        }
        catch (Exception ex)
        {
            // With a recovery service wired, the flag is left for the async path, which asks it.
            _faulted = _recovery is null;
            Log.Error(ex, "FixtureBrowserCache: the fixture library could not be loaded for a lookup");
            return false;
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
