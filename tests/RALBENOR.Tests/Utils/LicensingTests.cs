using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using BabylonLicenseStub;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Licensing;
using RALBENOR.Merge.Security;
using RALBENOR.Services;
using RALBENOR.Utils.Licensing;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>The entitlement cache and the tier-limit derivation the licence checks rest on.</summary>
[Collection(CpuHeavyCollection.Name)]
public class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-licence-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Machine(string id) : IHardwareIdProvider
    {
        public string GetHardwareId() => id;
    }

    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static CachedEntitlement Entry(string hwId, int graceDays = 14, DateTimeOffset? expiry = null, DateTimeOffset? serverTime = null) => new()
    {
        Entitlement = new LicenseEntitlement { Tier = "Pro", OfflineGraceDays = graceDays, EntitlementExpiry = expiry },
        HardwareId = hwId,
        ServerTimestamp = serverTime ?? Now.AddDays(-1),
        LocalTimestamp = Now.AddDays(-1),
    };

    private EntitlementCache Cache(string hwId, DateTimeOffset now) =>
        new(new Machine(hwId), new FixedClock(now), Path.Combine(_dir, "entitlement.enc"));

    [Fact]
    public void EntitlementCache_SavesEncrypted_LoadsOnTheSameMachine_AndClears()
    {
        var cache = Cache("machine-a", Now);
        cache.Save(Entry("machine-a"));

        Assert.DoesNotContain("Pro", File.ReadAllText(Path.Combine(_dir, "entitlement.enc")));
        Assert.Equal("Pro", cache.Load()!.Entitlement.Tier);

        cache.Clear();
        Assert.Null(cache.Load());
    }

    [Fact]
    public void EntitlementCache_RefusesOtherMachine_ClockRollback_GraceOverrun_AndExpiry()
    {
        Cache("machine-a", Now).Save(Entry("machine-a"));
        Assert.Null(Cache("machine-b", Now).Load());
        Assert.Null(Cache("machine-a", Now.AddDays(-2)).Load());
        Assert.Null(Cache("machine-a", Now.AddDays(20)).Load());

        Cache("machine-a", Now).Save(Entry("machine-a", graceDays: 365, serverTime: Now.AddDays(-91)));
        Assert.Null(Cache("machine-a", Now).Load());

        Cache("machine-a", Now).Save(Entry("machine-a", expiry: Now.AddHours(-1)));
        Assert.Null(Cache("machine-a", Now).Load());
    }

    [Fact]
    public void DeriveLimit_OpensOnlyTheBlobOfItsOwnSeedCalibrationAndRestriction()
    {
        byte[] seed = [1, 2, 3, 4], calibration = [9, 8, 7];
        var blob = DeriveLimit.EncryptBlob(seed, calibration, RestrictionId.MaxUniverses, 4);

        Assert.Equal(4, DeriveLimit.Compute(seed, calibration, RestrictionId.MaxUniverses, blob));
        Assert.Equal(-1, DeriveLimit.Compute(seed, calibration, RestrictionId.MaxVstDevices, blob));
        Assert.Equal(-1, DeriveLimit.Compute([1, 2, 3, 5], calibration, RestrictionId.MaxUniverses, blob));
        blob[^1] ^= 0xFF;
        Assert.Equal(-1, DeriveLimit.Compute(seed, calibration, RestrictionId.MaxUniverses, blob));
        Assert.Equal(-1, DeriveLimit.Compute(seed, calibration, RestrictionId.MaxUniverses, new byte[31]));
    }

    private sealed class NoLicence : ILicenseService
    {
        private readonly BehaviorSubject<LicenseTier> _tier = new(LicenseTier.Free);
        public IObservable<LicenseTier> Tier => _tier;
        public IObservable<LicenseEntitlement> CurrentEntitlement => new BehaviorSubject<LicenseEntitlement>(null!);
        public LicenseTier CurrentTier => _tier.Value;
        public IObservable<bool> AppUpdateEntitled => new BehaviorSubject<bool>(true);
        public bool CurrentAppUpdateEntitled => true;
        public IObservable<bool> FixtureLibraryEntitled => new BehaviorSubject<bool>(false);
        public bool CurrentFixtureLibraryEntitled => false;
        public Task ValidateAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<(bool success, string errorMessage)> ActivateVoucherAsync(string voucherCode, string email, CancellationToken ct = default) => Task.FromResult((false, ""));
        public Task<bool> DeactivateAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> IsServerReachableAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<(bool valid, string reason)> CheckLicenseAsync(CancellationToken ct = default) => Task.FromResult((false, ""));
    }

    [Fact]
    public void LicenseGate_WithoutLicence_GivesTheFreeMinimum_AndTheStoreLatchesOnlyAFailedCheck()
    {
        var seeds = new SeedStore();
        var poison = new PoisonStore(new FixedClock(Now));
        using var gate = new LicenseGate(new NoLicence(), seeds, poison);

        Assert.Equal((LicenseTier.Free, (ushort)1, 16u, 1u), (gate.CurrentTier, gate.MaxUniverses, gate.MaxVstChannels, gate.InputChannelsForSelection));
        Assert.False(gate.CanUseMidi || gate.CanEditCustomFixtures || gate.CanSwitchVstBanksAndPrograms || gate.ShowPelladexBanner);
        Assert.True(poison.IsClean);
        Assert.All(Enum.GetValues<PoisonTarget>(), t => Assert.Equal(0d, poison.Read(t)));

        // A blob sealed for this seed opens; the tree holds none, so each limit falls back to the minimum.
        byte[] seed = seeds.Reconstruct(SeedType.Primary);
        var blob = DeriveLimit.EncryptBlob(seed, SecurityConstants.BuildCalibration, RestrictionId.MaxUniverses, 4);
        Assert.Equal(4, DeriveLimit.Compute(seeds.Reconstruct(), SecurityConstants.BuildCalibration, RestrictionId.MaxUniverses, blob));
        Assert.Empty(SecurityConstants.GetBlobForSeed(seed, RestrictionId.MaxUniverses, LicenseTier.Free));

        poison.Poison(PoisonSource.CrossTargetFlood);
        Assert.False(poison.IsClean);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static BabylonClient Client(string baseUrl) =>
        new(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), baseUrl);

    private static readonly LicenseValidateRequest Request = new()
    {
        HardwareId = "machine-a", VoucherCode = "VOUCHER", Email = "user@example.org", AppVersion = "1.0.0", AppChannel = "stable",
    };

    [Fact]
    public async Task LicenceServer_StandIn_RefusesValidationAndDeactivation_ButIsReachable()
    {
        using var server = new LicenseStubServer(FreePort());
        server.Start();
        var client = Client(server.BaseUrl);

        var result = await client.ValidateAsync(Request);

        var fail = Assert.IsType<BabylonResult.Fail>(result);
        Assert.Equal("license_not_found", fail.Error.Error);
        Assert.False(await client.DeactivateAsync("machine-a", "VOUCHER", "user@example.org"));
        Assert.True(await client.IsReachableAsync());
        Assert.Contains(server.Received, r => r.Path == "/api/ralbenor/v2/validate" && r.Body.Contains("\"hardware_id\":\"machine-a\""));
    }

    [Fact]
    public async Task LicenceServer_NotListening_IsUnreachable()
    {
        var client = Client($"http://127.0.0.1:{FreePort()}/");

        Assert.IsType<BabylonResult.Unreachable>(await client.ValidateAsync(Request));
        Assert.False(await client.IsReachableAsync());
    }
}
