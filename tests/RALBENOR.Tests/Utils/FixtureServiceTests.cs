using System.Reflection;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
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
}
