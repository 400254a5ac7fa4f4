/*
 * Holds user, license, hardware and page details for error reports and pushes them into the Sentry
 * scope after each change. Each setter writes its fields under _lock and then calls UpdateScope
 * outside it. UpdateScope copies the fields under the same lock and configures the scope from
 * those copies. The constructor seeds values from app settings and the install channel, then
 * applies the scope once.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data;
using Sentry;

namespace RALBENOR.Services;

public sealed class SentryContextManager : ISentryContextManager
{
    private readonly string _instanceId;
    private readonly object _lock = new();
    private string? _userEmail;
    private string? _username;
    private string? _hardwareId;
    private string? _macModel;
    private readonly string _platform;
    private readonly string _appVersion;
    private readonly string _environment;
    private LicenseTier _tier;
    private bool _isPerpetual;
    private string? _currentPage;
    private readonly IAppSettings _appSettings;

    public SentryContextManager(IAppSettings appSettings, ITimingProvider timingProvider)
    {
        _appSettings = appSettings;
        _instanceId = appSettings.ApplicationInstanceId;
        // An empty license email is stored as null, so the user id falls back to the instance id.
        _userEmail = !string.IsNullOrEmpty(appSettings.LicenseEmail) ? appSettings.LicenseEmail : null;
        _platform = timingProvider.IsWindowsPlatform() ? "Windows" : "MacOS";
        _appVersion = appSettings.ApplicationVersionNumber;
        // Development and Preview have their own names; any other install channel is reported as
        // production.
        _environment = UpdateService.GetInstallChannel() switch
        {
            RalbenorStage.Development => "development",
            RalbenorStage.Preview => "preview",
            _ => "production",
        };
        // The last known tier is loaded so reports carry it before SetLicense runs; _isPerpetual
        // starts false until then.
        _tier = appSettings.LastKnownLicenseTier;
        UpdateScope();
    }

    public void SetLicense(LicenseTier tier, bool isPerpetual)
    {
        lock (_lock)
        {
            _tier = tier;
            _isPerpetual = isPerpetual;
            // The tier is written back to settings so the next construction starts from it.
            _appSettings.LastKnownLicenseTier = tier;
        }
        UpdateScope();
    }

    public void SetUser(string? email, string? username)
    {
        lock (_lock)
        {
            // Null or empty arguments keep the previous value, so this method cannot clear the
            // email or username.
            if (!string.IsNullOrEmpty(email)) _userEmail = email;
            if (!string.IsNullOrEmpty(username)) _username = username;
        }
        UpdateScope();
    }

    public void SetHardwareId(string? hardwareId)
    {
        lock (_lock) { _hardwareId = hardwareId; }
        UpdateScope();
    }

    public void SetMacModel(string? macModel)
    {
        lock (_lock) { _macModel = macModel; }
        UpdateScope();
    }

    public void SetPage(string? pageName)
    {
        lock (_lock) { _currentPage = pageName; }
        UpdateScope();
    }

    private void UpdateScope()
    {
        string? tierSnapshot;
        bool perpSnapshot;
        string? emailSnapshot;
        string? usernameSnapshot;
        string? hwSnapshot;
        string? macSnapshot;
        string? pageSnapshot;
        string instanceIdSnapshot;

        lock (_lock)
        {
            tierSnapshot = _tier.ToString();
            perpSnapshot = _isPerpetual;
            emailSnapshot = _userEmail;
            usernameSnapshot = _username;
            hwSnapshot = _hardwareId;
            macSnapshot = _macModel;
            pageSnapshot = _currentPage;
            // The Sentry user id is the email when one is known, otherwise the instance id. The
            // instance id is also always sent as an extra.
            instanceIdSnapshot = !string.IsNullOrEmpty(emailSnapshot) ? emailSnapshot : _instanceId;
        }

        // Any exception from ConfigureScope is swallowed, so the setters and the constructor never
        // throw because of telemetry.
        try
        {
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Id = instanceIdSnapshot,
                    Email = emailSnapshot,
                    Username = usernameSnapshot,
                    IpAddress = "{{auto}}",
                };

                scope.SetTag("release", _appVersion);
                scope.Environment = _environment;
                scope.SetTag("os", _platform);
                scope.SetTag("ralbenor.version", _appVersion);
                // The tier is the lowercased enum name, and perpetual becomes "true" or "false".
                scope.SetTag("license.tier", tierSnapshot.ToLowerInvariant());
                scope.SetTag("license.perpetual", perpSnapshot.ToString().ToLowerInvariant());
                // The optional tags are set only when their values are non-empty.
                if (!string.IsNullOrEmpty(hwSnapshot)) scope.SetTag("hardware.id", hwSnapshot);
                if (!string.IsNullOrEmpty(macSnapshot)) scope.SetTag("hw.model", macSnapshot);
                if (!string.IsNullOrEmpty(pageSnapshot)) scope.SetTag("ralbenor.page", pageSnapshot);
                scope.SetExtra("instance_id", _instanceId);
            });
        }
        catch { /* SentrySdk may be disabled */ }
    }
}
