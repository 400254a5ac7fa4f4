using System.Reflection;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using Microsoft.Data.Sqlite;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>The program's fixture service over the fixture library database in a settings-chosen folder.</summary>
[Collection(CpuHeavyCollection.Name)]
public sealed class FixtureServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-fxsvc-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Settings that name the test folder as the fixture database folder; logging goes nowhere.</summary>
    public class Settings : DispatchProxy
    {
        public static string Folder = "";
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == "get_FixturesDatabaseFolder") return Folder;
            var type = method.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    [Fact]
    public void FindsAFixtureModeWithItsChannels_AndAnswersNullForAnUnknownFixture()
    {
        Assert.True(GenericFixtureDatabase.EnsureCreated(Path.Combine(_dir, AppConstraints.RalbenorDatabaseFile)));
        Settings.Folder = _dir;
        var service = new FixtureService(DispatchProxy.Create<IRalbenorLogger, Settings>(), DispatchProxy.Create<IAppSettings, Settings>());

        Guid par;
        using (var context = new FixtureContextLite(_dir, Path.Combine(_dir, AppConstraints.RalbenorDatabaseFile)))
            par = context.Fixtures.Single(f => f.Name!.ToLower().Contains("rgb led")).GuidId;

        var (fixture, mode, _) = service.GetFixtureAndDmxModeByGuidAndModeName(par, "3 CHANNEL");
        Assert.Equal(par, fixture.GuidId);
        Assert.Equal(new[] { "Red", "Green", "Blue" }, mode.Channels.OrderBy(c => c.AttribId).Select(c => c.Name));

        Assert.Null(service.GetFixtureAndDmxModeByGuidAndModeName(Guid.NewGuid(), "3 Channel"));
    }

    private static IRalbenorLogger Logger => DispatchProxy.Create<IRalbenorLogger, Settings>();

    [Fact]
    public async Task FirstStart_SeedsTheUserCopyOfAShippedDatabaseInWalMode()
    {
        string shipped = Path.Combine(_dir, "shipped", AppConstraints.RalbenorDatabaseFile);
        Assert.True(GenericFixtureDatabase.EnsureCreated(shipped));
        // While a connection holds it open, a database in WAL mode keeps its pages in "-wal".
        using var open = new SqliteConnection("Data Source=" + shipped);
        open.Open();
        Assert.True(new FileInfo(shipped + "-wal").Length > 0);

        Settings.Folder = Path.Combine(_dir, "user");
        FixtureDatabaseSeeder.EnsureSeeded(shipped, Path.Combine(Settings.Folder, AppConstraints.RalbenorDatabaseFile), Logger);

        var library = new FixtureService(Logger, DispatchProxy.Create<IAppSettings, Settings>()).BrowserCache;
        Assert.Equal("Generic", Assert.Single(await library.GetManufacturerNodesAsync()).Name);
    }

    [Fact]
    public async Task BrokenUserCopy_IsRestoredFromTheShippedDatabase_WithANotification_TheShippedFileItselfIsNot()
    {
        string shipped = Path.Combine(_dir, "shipped", AppConstraints.RalbenorDatabaseFile);
        Assert.True(GenericFixtureDatabase.EnsureCreated(shipped));
        File.WriteAllText(Path.Combine(_dir, AppConstraints.RalbenorDatabaseFile), "broken");
        var notifications = new NotificationService();
        var seen = new List<AppNotification>();
        using IDisposable _ = notifications.Notifications.Subscribe(seen.Add);
        var settings = DispatchProxy.Create<IAppSettings, Settings>();
        var recovery = new FixtureDatabaseRecoveryService(settings,
            new DevicesDatabaseProvider(new InternetProvider(), new FilesystemProvider(), settings),
            new DevicesDatabaseUpdater(() => false), notifications, Logger, shipped);

        Settings.Folder = _dir;
        var library = new FixtureService(Logger, settings, recovery).BrowserCache;
        Assert.Empty(await library.GetManufacturerNodesAsync());
        Assert.Equal(NotificationLevel.Warning, Assert.Single(seen).Level);
        Assert.Equal("Generic", Assert.Single(await library.GetManufacturerNodesAsync()).Name);

        // The shipped file has nothing to be restored from.
        SqliteConnection.ClearAllPools();
        File.WriteAllText(shipped, "broken");
        Settings.Folder = Path.GetDirectoryName(shipped)!;
        Assert.Empty(await new FixtureService(Logger, settings, recovery).BrowserCache.GetManufacturerNodesAsync());
        Assert.Equal(NotificationLevel.Error, seen.Last().Level);
    }
}
