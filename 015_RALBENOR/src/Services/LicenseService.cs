/*
 * Resolves, activates, refreshes and clears the application's license entitlement against the
 * Babylon license server, and publishes the result as observable state. Every accepted entitlement
 * goes through CacheAndApply, which saves it to the entitlement cache, initializes the seed store
 * from an optional encrypted payload, pushes the tier and the derived entitlement flags through
 * behavior subjects, and updates the Sentry scope. Every rejected or offline outcome goes through
 * ApplyFreeTier instead. ValidateAsync is the startup entry point: it tries the cache first, then
 * a legacy migration, then a live validation. Most paths then restart a four-hour timer that
 * revalidates in the background.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Licensing;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using RALBENOR.Utils;
using RALBENOR.Utils.Licensing;

namespace RALBENOR.Services
{
    /// <summary>
    /// Owns the only tier and entitlement subjects, so every write to them goes through
    /// LogTierChange, SyncEntitlements and the entitlement subject calls inside CacheAndApply and
    /// ApplyFreeTier. Dispose stops the refresh timer and disposes the subjects.
    /// </summary>
    public sealed class LicenseService : ILicenseService, IDisposable
    {
        private readonly IBabylonClient _babylon;
        private readonly IEntitlementCache _cache;
        private readonly ISeedStore _seeds;
        private readonly IHardwareIdProvider _hwId;
        private readonly IAppSettings _settings;
        private readonly Data.ITimingProvider _timing;
        private readonly IRalbenorLogger _logger;
        private readonly ISentryContextManager _sentryScopeManager;
        private readonly INotificationService _notifications;
        private readonly ILocalizationViewModel _localization;

        /// <summary>
        /// Starts at Free, so subscribers and CurrentTier read Free until a resolution runs. As a
        /// behavior subject, it hands its latest value to each new subscriber.
        /// </summary>
        private readonly BehaviorSubject<LicenseTier> _tierSubject = new(LicenseTier.Free);
        /// <summary>
        /// This flag and the fixture-library flag start false. Only SyncEntitlements writes them,
        /// deriving both from the tier and the server's update flag.
        /// </summary>
        private readonly BehaviorSubject<bool> _appUpdateEntitledSubject = new(false);
        private readonly BehaviorSubject<bool> _fixtureLibraryEntitledSubject = new(false);
        /// <summary>
        /// Null whenever no entitlement is applied: at construction and after every ApplyFreeTier.
        /// </summary>
        private readonly BehaviorSubject<LicenseEntitlement?> _currentEntitlementSubject = new(null);
        /// <summary>
        /// Used both as the delay before the first background revalidation and as the period
        /// between later ones.
        /// </summary>
        private static readonly TimeSpan _refreshInterval = TimeSpan.FromHours(4);
        /// <summary>
        /// Null until the first ResetRefreshTimer call. Each later call replaces it rather than
        /// adding a second timer.
        /// </summary>
        private Timer? _refreshTimer;
        /// <summary>
        /// Holds the last server message shown, so an unchanged message returned by repeated
        /// validations is notified only once. ApplyFreeTier clears it.
        /// </summary>
        private string? _lastSurfacedMessage;

        public LicenseService(
            IBabylonClient babylon,
            IEntitlementCache cache,
            ISeedStore seeds,
            IHardwareIdProvider hwId,
            IAppSettings settings,
            Data.ITimingProvider timing,
            IRalbenorLogger logger,
            ISentryContextManager sentryScopeManager,
            INotificationService notifications,
            ILocalizationViewModel localization)
        {
            _babylon = babylon;
            _cache = cache;
            _seeds = seeds;
            _hwId = hwId;
            _settings = settings;
            _timing = timing;
            _logger = logger;
            _sentryScopeManager = sentryScopeManager;
            _notifications = notifications;
            _localization = localization;
        }

        // Localized string for a key, or the key itself when no translation exists.
        private string L(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);

        /// <summary>
        /// Each subscriber receives the current value at once, then every later change.
        /// </summary>
        public IObservable<LicenseTier> Tier => _tierSubject;
        public IObservable<bool> AppUpdateEntitled => _appUpdateEntitledSubject;
        public IObservable<bool> FixtureLibraryEntitled => _fixtureLibraryEntitledSubject;
        public IObservable<LicenseEntitlement?> CurrentEntitlement => _currentEntitlementSubject;

        /// <summary>
        /// Synchronous snapshots of the same subjects, for callers that need the value now rather
        /// than a stream.
        /// </summary>
        public LicenseTier CurrentTier => _tierSubject.Value;
        public bool CurrentAppUpdateEntitled => _appUpdateEntitledSubject.Value;
        public bool CurrentFixtureLibraryEntitled => _fixtureLibraryEntitledSubject.Value;

        /// <summary>
        /// Resolves the entitlement at startup:
        ///   • cached entitlement present → apply it from cache (no network)
        ///   • otherwise try to migrate a legacy license blob
        ///   • no voucher → Free tier
        ///   • else ValidateAsync against Babylon
        ///     • Ok          → apply the fresh entitlement
        ///     • Fail        → clear to Free (Babylon rejected the license)
        ///     • Unreachable → clear to Free
        /// </summary>
        public async Task ValidateAsync(CancellationToken ct = default)
        {
            // Read up front but used only if neither the cache nor the migration yields an
            // entitlement.
            var voucher = _settings.LicenseVoucher;

            // These trace lines only write to the debug log and do not affect which path is taken.
            // The voucher is logged only as set or none.
            ClaudeDebugLog.WriteSeparator();
            ClaudeDebugLog.Write("=== LICENSE VALIDATION START ===");
            ClaudeDebugLog.Write($"  Hardware ID: {_hwId.GetHardwareId()}");
            ClaudeDebugLog.Write($"  Voucher: {(string.IsNullOrWhiteSpace(voucher) ? "(none)" : "(set)")}");
            ClaudeDebugLog.Write($"  Email: {_settings.LicenseEmail ?? "(none)"}");
            ClaudeDebugLog.Write($"  App Version: {_settings.ApplicationVersionNumber ?? "13.13.13.13"}");
            ClaudeDebugLog.Write($"  Babylon URL: {AppConstraints.BabylonBaseUrl}");

            // A non-null cache entry ends resolution for this launch without any network call. The
            // next server check is left to the refresh timer started below.
            var cached = _cache.Load();
            if (cached != null)
            {
                ClaudeDebugLog.Write("  Cache: HIT — using cached entitlement");
                LogEntitlementDetails(cached.Entitlement, "  Cached");
                ClaudeDebugLog.Write($"  Cache server timestamp: {cached.ServerTimestamp:O}");
                ClaudeDebugLog.Write($"  Cache local timestamp: {cached.LocalTimestamp:O}");
                ClaudeDebugLog.Write($"  Cache grace days: {cached.Entitlement.OfflineGraceDays}");
                // Reapplying the cached entitlement also rewrites the cache with new timestamps
                // and reinitializes the seeds from its payload, exactly as a live validation
                // would.
                CacheAndApply(cached.Entitlement);
                _logger.LogInfo($"License: using cached tier → {CurrentTier}");
                ClaudeDebugLog.Write($"  Result: {CurrentTier} (from cache)");
                ResetRefreshTimer();
                return;
            }

            ClaudeDebugLog.Write("  Cache: MISS — no valid cached entitlement");

            // No cache: record a diagnostic when a paid tier was known last session,
            // since the license file has most likely been wiped.
            WarnIfCacheVanished();

            // Legacy v1 blob left by a pre-Babylon build: recover its status once.
            // A null result falls through to normal resolution.
            var migrated = await LegacyLicenseMigrator.TryMigrateAsync(
                _settings, _babylon, _cache, _hwId, ct);
            // A migrated entitlement takes the same route as a cached one, including the timer
            // restart, and the voucher check below is skipped.
            if (migrated != null)
            {
                ClaudeDebugLog.Write("  Legacy migration: SUCCESS");
                LogEntitlementDetails(migrated, "  Migrated");
                CacheAndApply(migrated);
                _logger.LogInfo($"License: migrated from legacy blob (tier={CurrentTier})");
                ResetRefreshTimer();
                return;
            }
            ClaudeDebugLog.Write("  Legacy migration: skipped (no legacy blob)");

            // Whitespace counts as no voucher. This branch does not restart the refresh timer; any
            // timer already running returns early on its ticks because it also finds no voucher.
            if (string.IsNullOrWhiteSpace(voucher))
            {
                ApplyFreeTier("no voucher configured");
                _logger.LogInfo("License: no voucher → Free tier");
                ClaudeDebugLog.Write("  Result: Free (no voucher)");
                ClaudeDebugLog.Write("=== LICENSE VALIDATION END ===");
                return;
            }

            ClaudeDebugLog.Write("  Calling Babylon v2 validate...");
            // Rejections and unreachable results are handled inside the call without throwing. So
            // the timer below restarts in those cases too, and a voucher that could not be
            // confirmed is retried four hours later.
            await ValidateWithBabylonAsync(voucher, _settings.LicenseEmail, ct);
            ClaudeDebugLog.Write($"  Result: {CurrentTier} (from Babylon)");
            ClaudeDebugLog.Write("=== LICENSE VALIDATION END ===");
            ResetRefreshTimer();
        }

        /// <summary>
        /// Replaces the stored voucher with a new one. The old voucher is released on the server
        /// first, the new one is validated, and only a paid result is written to settings. On any
        /// rejection the settings still hold the old voucher and email, and RestoreEntitlementAsync
        /// revalidates them. Returns (true, null) on success, or false with a localized message.
        /// </summary>
        public async Task<(bool success, string errorMessage)> ActivateVoucherAsync(
            string voucherCode,
            string email,
            CancellationToken ct = default)
        {
            ClaudeDebugLog.WriteSeparator();
            ClaudeDebugLog.Write("=== VOUCHER ACTIVATION START ===");
            ClaudeDebugLog.Write($"  New voucher: {(string.IsNullOrWhiteSpace(voucherCode) ? "(none)" : "(set)")}");
            ClaudeDebugLog.Write($"  New email: {email}");

            // Captured before anything changes, since these are the exact values a rollback
            // revalidates.
            var oldVoucher = _settings.LicenseVoucher;
            var oldEmail = _settings.LicenseEmail;
            var hadOldVoucher = !string.IsNullOrWhiteSpace(oldVoucher);

            ClaudeDebugLog.Write($"  Old voucher: {(hadOldVoucher ? "(set)" : "(none)")}");

            // A release that throws is only logged, so activation of the new voucher still
            // proceeds.
            if (hadOldVoucher)
            {
                try
                {
                    ClaudeDebugLog.Write("  Deactivating old voucher...");
                    await _babylon.DeactivateAsync(_hwId.GetHardwareId(), oldVoucher!, oldEmail, ct);
                    ClaudeDebugLog.Write("  Old voucher deactivated");
                    _logger.LogInfo("License: deactivated old voucher");
                }
                catch (Exception ex)
                {
                    ClaudeDebugLog.Write($"  Old voucher deactivation failed: {ex.Message}");
                    _logger.LogException(ex);
                }
            }

            // Built from the arguments rather than settings, which are written only after a paid
            // result. An exception from the validate call is not caught in this method.
            var request = BuildValidateRequest(voucherCode, email);
            ClaudeDebugLog.Write($"  Calling Babylon validate (version={request.AppVersion}, channel={request.AppChannel})...");
            var result = await _babylon.ValidateAsync(request, ct);
            ClaudeDebugLog.Write($"  Babylon response: {result.GetType().Name}");

            switch (result)
            {
                case BabylonResult.Ok ok:
                    LogEntitlementDetails(ok.Entitlement, "  Babylon");
                    if (MapTier(ok.Entitlement.Tier) == LicenseTier.Free)
                    {
                        // 200 OK but Babylon resolved the voucher to the Free tier: treat it as
                        // an invalid voucher instead of a "successful" Free activation.
                        ClaudeDebugLog.Write("  Activation resolved to Free tier — rejecting as invalid voucher");
                        _logger.LogInfo("License activation rejected: server accepted request but granted Free tier");

                        // Rollback only revalidates the old voucher. If that does not return Ok,
                        // the in-memory state is left exactly as it was before this call.
                        if (hadOldVoucher)
                        {
                            ClaudeDebugLog.Write("  Rolling back to old voucher...");
                            await RestoreEntitlementAsync(oldVoucher!, oldEmail, ct);
                        }

                        ClaudeDebugLog.Write("=== VOUCHER ACTIVATION END ===");
                        return (false, L("Err_License_NotPremium"));
                    }
                    // Settings are saved before CacheAndApply, so the email it passes to the
                    // Sentry user is already the new one.
                    _settings.LicenseVoucher = voucherCode;
                    _settings.LicenseEmail = email;
                    _settings.Save();
                    CacheAndApply(ok.Entitlement);
                    _logger.LogInfo($"License: activated new voucher → {CurrentTier}");
                    ClaudeDebugLog.Write($"  Activation SUCCESS → {CurrentTier}");
                    ClaudeDebugLog.Write("=== VOUCHER ACTIVATION END ===");
                    ResetRefreshTimer();
                    return (true, null);

                // The user-facing text comes from MapErrorToMessage, which prefers localized text
                // for known error codes.
                case BabylonResult.Fail fail:
                    ClaudeDebugLog.Write($"  Activation FAILED: {fail.Error.Error} — {fail.Error.Message}");
                    _logger.LogInfo($"License activation failed: {fail.Error.Error} — {fail.Error.Message}");
                    if (hadOldVoucher)
                    {
                        ClaudeDebugLog.Write("  Rolling back to old voucher...");
                        await RestoreEntitlementAsync(oldVoucher!, oldEmail, ct);
                    }
                    ClaudeDebugLog.Write("=== VOUCHER ACTIVATION END ===");
                    return (false, MapErrorToMessage(fail.Error));

                // The unreachable reason is logged here, but the returned message is the generic
                // localized one without it.
                case BabylonResult.Unreachable unreach:
                    ClaudeDebugLog.Write($"  Activation UNREACHABLE: {unreach.Reason}");
                    _logger.LogInfo($"License server unreachable: {unreach.Reason}");
                    if (hadOldVoucher)
                    {
                        ClaudeDebugLog.Write("  Rolling back to old voucher...");
                        await RestoreEntitlementAsync(oldVoucher!, oldEmail, ct);
                    }
                    ClaudeDebugLog.Write("=== VOUCHER ACTIVATION END ===");
                    return (false, GetTranslatedUnreachableMessage());

                // Reached only by a result type other than the three handled. Nothing is rolled
                // back here.
                default:
                    ClaudeDebugLog.Write("=== VOUCHER ACTIVATION END ===");
                    return (false, L("Err_License_ActivationError"));
            }
        }

        /// <summary>
        /// Turns a Babylon error into user-facing text using its lower-cased error code. For
        /// example, "RATE_LIMITED" with RetryAfter 120 gives the rate-limited text, a space, and
        /// the try-again-in text filled with FormatRetryDuration(120), which is the plural-minutes
        /// form for 2.
        /// </summary>
        private string MapErrorToMessage(BabylonError error)
        {
            var errorKey = error.Error?.ToLowerInvariant();
            // The pattern requires RetryAfter to be non-null and above zero; null, 0 or a negative
            // value selects the try-again-shortly text. The hint is built for every code, though
            // only two codes use it.
            var retryHint = error.RetryAfter is { } seconds and > 0
                ? string.Format(L("Err_License_TryAgainIn"), FormatRetryDuration(seconds))
                : L("Err_License_TryAgainShortly");

            // A null or unknown code falls to the default arm. That arm shows the server's own
            // message, and uses the generic failure text only when the message is blank.
            var key = errorKey switch
            {
                "invalid_credentials" => L("Err_License_InvalidCredentials"),
                "invalid_request" => L("Err_License_InvalidRequest"),
                "hardware_conflict" => L("Err_License_HardwareConflict"),
                "rate_limited" => L("Err_License_RateLimited") + " " + retryHint,
                "maintenance" => L("Err_License_Maintenance") + " " + retryHint,
                _ => string.IsNullOrWhiteSpace(error.Message) ? L("Err_License_ActivationFailed") : error.Message
            };

            return key;
        }

        /// <summary>
        /// Translated message for the unreachable branch (offline / timeout / DNS).
        /// </summary>
        private string GetTranslatedUnreachableMessage()
        {
            return L("Err_License_Unreachable");
        }

        /// <summary>
        /// Formats a Babylon Retry-After duration in seconds as a localized sentence in
        /// whole hours, minutes or seconds (1 = singular, &gt;1 = plural).
        /// </summary>
        private string FormatRetryDuration(int totalSeconds)
        {
            // Each unit uses integer division, so values round down. For example, 3599 seconds
            // gives 59 minutes, 5400 gives the singular one-hour text, and 7200 gives 2 hours.
            if (totalSeconds >= 3600)
            {
                var hours = totalSeconds / 3600;
                return hours == 1 ? L("Err_License_RetryHour") : string.Format(L("Err_License_RetryHours"), hours);
            }
            if (totalSeconds >= 60)
            {
                var minutes = totalSeconds / 60;
                return minutes == 1 ? L("Err_License_RetryMinute") : string.Format(L("Err_License_RetryMinutes"), minutes);
            }
            // Zero or negative input reaches this line and takes the plural form.
            // MapErrorToMessage never passes such values, because it only formats positive ones.
            return totalSeconds == 1 ? L("Err_License_RetrySecond") : string.Format(L("Err_License_RetrySeconds"), totalSeconds);
        }

        /// <summary>
        /// Releases this machine's activation of the stored voucher and falls back to Free. With no
        /// voucher, it only clears local state and returns true. Otherwise local state is wiped
        /// whenever the server call returns, true or false, and that boolean is returned. If the
        /// call throws, nothing local changes and the result is false.
        /// </summary>
        public async Task<bool> DeactivateAsync(CancellationToken ct = default)
        {
            var voucher = _settings.LicenseVoucher;
            var email = _settings.LicenseEmail;

            if (string.IsNullOrWhiteSpace(voucher))
            {
                _cache.Clear();
                ApplyFreeTier("deactivate (no voucher)");
                _logger.LogInfo("License: deactivated (no voucher) → Free tier");
                return true;
            }

            try
            {
                var success = await _babylon.DeactivateAsync(
                    _hwId.GetHardwareId(), voucher, email, ct);

                _cache.Clear();
                ApplyFreeTier("deactivate");
                // Blanking the voucher makes later refresh ticks return early. It also sends the
                // next ValidateAsync down the no-voucher path unless a legacy migration succeeds.
                _settings.LicenseVoucher = string.Empty;
                _settings.LicenseEmail = string.Empty;
                _settings.Save();
                _logger.LogInfo("License: deactivated → Free tier");
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Startup validation: Ok applies the entitlement, while both a rejection and an
        /// unreachable server drop to Free. A result of any other type leaves the state untouched.
        /// </summary>
        private async Task ValidateWithBabylonAsync(string voucher, string? email, CancellationToken ct)
        {
            var request = BuildValidateRequest(voucher, email);
            var result = await _babylon.ValidateAsync(request, ct);

            switch (result)
            {
                case BabylonResult.Ok ok:
                    CacheAndApply(ok.Entitlement);
                    _logger.LogInfo($"License: Babylon validated → {CurrentTier}");
                    break;

                case BabylonResult.Fail fail:
                    ApplyFreeTier($"Babylon rejected ({fail.Error.Error})");
                    _logger.LogInfo($"License: Babylon rejected → Free ({fail.Error.Error})");
                    break;

                case BabylonResult.Unreachable unreach:
                    ApplyFreeTier($"Babylon unreachable ({unreach.Reason})");
                    _logger.LogInfo($"License: Babylon unreachable → Free ({unreach.Reason})");
                    break;
            }
        }

        /// <summary>
        /// Background revalidation, called by the timer every four hours. Being async void, nothing
        /// awaits it, so the whole body sits in a try/catch that logs failures instead of letting
        /// them escape on the timer thread. Only an Ok result changes anything; rejections and
        /// unreachable results leave the current entitlement in place.
        /// </summary>
        private async void OnRefreshTimerTick(object? state)
        {
            try
            {
                var voucher = _settings.LicenseVoucher;
                var email = _settings.LicenseEmail;
                if (string.IsNullOrWhiteSpace(voucher))
                {
                    return;
                }

                var tierBefore = _tierSubject.Value;
                var request = BuildValidateRequest(voucher, email);
                // CancellationToken.None is used because no caller owns this background call.
                var result = await _babylon.ValidateAsync(request, CancellationToken.None);

                if (result is BabylonResult.Ok ok)
                {
                    var tierAfter = MapTier(ok.Entitlement.Tier);

                    // Compares the enum's underlying values. Any result that maps to a lower tier,
                    // including a paid voucher that now resolves to Free, is skipped without
                    // caching; only equal or higher tiers are applied.
                    if (tierAfter < tierBefore)
                    {
                        _logger.LogInfo($"License: periodic refresh detected downgrade ({tierBefore} → {tierAfter}), deferring");

                        return;
                    }

                    CacheAndApply(ok.Entitlement);
                    _logger.LogInfo($"License: periodic refresh → {CurrentTier}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Revalidates the previous voucher after a failed activation. Any Ok result is applied,
        /// even a Free one. A Fail or Unreachable result, or an exception, leaves the current state
        /// unchanged, and nothing is thrown to the caller.
        /// </summary>
        private async Task RestoreEntitlementAsync(string voucher, string? email, CancellationToken ct)
        {
            try
            {
                var request = BuildValidateRequest(voucher, email);
                var result = await _babylon.ValidateAsync(request, ct);

                if (result is BabylonResult.Ok ok)
                {
                    CacheAndApply(ok.Entitlement);
                    _logger.LogInfo("License: rolled back to old voucher");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        // ───────────── Cache vanished — diagnostic only ─────────────

        /// <summary>
        /// Records a diagnostic when the operator had a paid tier last session yet
        /// there is no cached entitlement now, which means the license file has most
        /// likely been wiped. Notes whether a voucher is still on hand, in which case
        /// the next successful validation can recover the license.
        /// </summary>
        private void WarnIfCacheVanished()
        {
            var lastKnownTier = _settings.LastKnownLicenseTier;
            // None is what a first launch holds: no tier was known, so nothing paid can have vanished.
            if (lastKnownTier is LicenseTier.Free or LicenseTier.None)
            {
                return;
            }

            // Reported as auto-recoverable because the server validation later in ValidateAsync
            // can rebuild the cache only when a voucher is stored.
            var hadVoucher = !string.IsNullOrWhiteSpace(_settings.LicenseVoucher);

            var context = new Dictionary<string, object>
            {
                ["last_known_tier"] = lastKnownTier.ToString(),
                ["had_voucher"] = hadVoucher,
                ["hardware_id"] = _hwId.GetHardwareId()
            };

            _logger.LogDiagnostic(
                "LicenseIntegrity",
                $"Entitlement cache missing despite prior paid tier={lastKnownTier} — likely wiped (auto-recoverable={hadVoucher})",
                context,
                "license-cache-vanished");
        }

        // ───────────────────────── Cache / apply core ─────────────────────────

        private void CacheAndApply(LicenseEntitlement entitlement)
        {
            // Handles every accepted entitlement. The cache is written first, then the seeds are
            // initialized for the new tier. Only after that do the tier subject, the entitlement
            // flags and the entitlement subject notify subscribers, so anything reacting to a tier
            // change finds the seeds already set up for that tier.
            var tier = MapTier(entitlement.Tier);

            // Both timestamps come from the local timing provider, read in two separate calls, so
            // ServerTimestamp is not a time reported by the server.
            var cacheEntry = new CachedEntitlement
            {
                Entitlement = entitlement,
                HardwareId = _hwId.GetHardwareId(),
                ServerTimestamp = _timing.GetNowUtc(),
                LocalTimestamp = _timing.GetNowUtc()
            };

            _cache.Save(cacheEntry);
            ClaudeDebugLog.Write($"  Cache saved (tier={tier}, hwId={cacheEntry.HardwareId})");

            // Stays null when there is no payload or when decoding or decryption throws. In both
            // cases the seed store receives null along with the tier.
            byte[]? decodedJson = null;
            if (entitlement.Payload != null)
            {
                ClaudeDebugLog.Write($"  Seed payload: present ({entitlement.Payload.Length} chars base64)");
                try
                {
                    // A malformed base64 string throws FormatException, which the catch below
                    // handles like any decryption failure.
                    var encrypted = Convert.FromBase64String(entitlement.Payload);
                    ClaudeDebugLog.Write($"  Seed payload decoded: {encrypted.Length} bytes encrypted");
                    decodedJson = DecryptSeedPayload(encrypted);
                    ClaudeDebugLog.Write($"  Seed payload decrypted: {decodedJson.Length} bytes JSON");
                }
                catch (Exception ex)
                {
                    ClaudeDebugLog.Write($"  Seed payload DECRYPT FAILED: {ex.Message}");
                    _logger.LogInfo($"License: seed payload decrypt failed ({ex.Message}), using local derivation");
                }
            }
            else
            {
                ClaudeDebugLog.Write("  Seed payload: null — using local derivation");
            }

            _seeds.Initialize(decodedJson, tier);
            ClaudeDebugLog.Write($"  Seeds initialized (source={(decodedJson != null ? "Babylon" : "local")}, tier={tier})");

            LogTierChange(tier, "Babylon validate / cache load");
            // UpdateEntitled is taken straight from the entitlement; SyncEntitlements combines it
            // with the tier.
            SyncEntitlements(tier, entitlement.UpdateEntitled);
            _currentEntitlementSubject.OnNext(entitlement);

            // The Sentry scope receives the hardware id, the tier with the perpetual flag, and the
            // stored email with the holder's name from ToFullName.
            _sentryScopeManager.SetHardwareId(_hwId.GetHardwareId());
            _sentryScopeManager.SetLicense(tier, entitlement.PerpetualEarned);
            _sentryScopeManager.SetUser(_settings.LicenseEmail, ToFullName(entitlement));

            // Blank messages are never surfaced, and a message equal to the last one shown is
            // skipped. So a refresh that returns the same notice every four hours notifies only
            // once.
            if (!string.IsNullOrWhiteSpace(entitlement.Message) &&
                entitlement.Message != _lastSurfacedMessage)
            {
                ClaudeDebugLog.Write($"  [License] surfacing Babylon message: {entitlement.Message}");
                _lastSurfacedMessage = entitlement.Message;
                _notifications.Notify(new AppNotification("LicenseNotice", entitlement.Message));
            }
        }

        /// <summary>
        /// Writes every entitlement field to the debug log, one line each with the given prefix.
        /// The payload is reported by its length only.
        /// </summary>
        private static void LogEntitlementDetails(LicenseEntitlement e, string prefix)
        {
            ClaudeDebugLog.Write($"{prefix} tier: {e.Tier}");
            ClaudeDebugLog.Write($"{prefix} update_entitled: {e.UpdateEntitled}");
            ClaudeDebugLog.Write($"{prefix} perpetual_earned: {e.PerpetualEarned}");
            ClaudeDebugLog.Write($"{prefix} perpetual_version: {e.PerpetualVersion ?? "(null)"}");
            ClaudeDebugLog.Write($"{prefix} entitlement_expiry: {e.EntitlementExpiry?.ToString("O") ?? "(null)"}");
            ClaudeDebugLog.Write($"{prefix} payment_path: {e.PaymentPath ?? "(null)"}");
            ClaudeDebugLog.Write($"{prefix} months_paid: {e.MonthsPaid}");
            ClaudeDebugLog.Write($"{prefix} offline_grace_days: {e.OfflineGraceDays}");
            ClaudeDebugLog.Write($"{prefix} message: {e.Message ?? "(null)"}");
            ClaudeDebugLog.Write($"{prefix} device_slot: {(e.DeviceSlot?.ToString() ?? "(null — no slot assigned for this hardware id)")}");
            ClaudeDebugLog.Write($"{prefix} device_slots_used: {e.DeviceSlotsUsed}");
            ClaudeDebugLog.Write($"{prefix} device_slots_total: {e.DeviceSlotsTotal}");
            ClaudeDebugLog.Write($"{prefix} payload: {(e.Payload != null ? $"{e.Payload.Length} chars" : "(null)")}");
        }

        /// <summary>
        /// Free-tier counterpart of CacheAndApply. It does not touch the entitlement cache, so
        /// DeactivateAsync clears the cache itself. Resetting _lastSurfacedMessage lets an earlier
        /// notice be shown again after a later upgrade.
        /// </summary>
        private void ApplyFreeTier(string reason = "unspecified")
        {
            LogTierChange(LicenseTier.Free, reason);

            SyncEntitlements(LicenseTier.Free, false);
            _currentEntitlementSubject.OnNext(null);

            _seeds.Initialize(null, LicenseTier.Free);
            // Only the license part of the Sentry scope is reset. The hardware id and user set by
            // an earlier CacheAndApply stay in place.
            _sentryScopeManager.SetLicense(LicenseTier.Free, false);
            _lastSurfacedMessage = null;
        }

        private void SyncEntitlements(LicenseTier tier, bool babylonUpdateEntitled)
        {
            // Free always allows app updates and never the fixture library; a paid tier gets both
            // only when the server flag is true. For example, Free with false gives (true, false),
            // Full with false gives (false, false), and Pelladex with true gives (true, true).
            var isFree = tier == LicenseTier.Free;
            var appUpdates = isFree || babylonUpdateEntitled;
            var fixtureLibrary = !isFree && babylonUpdateEntitled;

            ClaudeDebugLog.Write($"  [License] entitlements tier={tier} babylon_update_entitled={babylonUpdateEntitled} " +
                $"→ appUpdates={appUpdates} fixtureLibrary={fixtureLibrary}");

            _appUpdateEntitledSubject.OnNext(appUpdates);
            _fixtureLibraryEntitledSubject.OnNext(fixtureLibrary);
        }

        private void LogTierChange(LicenseTier newTier, string reason)
        {
            // Pushes to the tier subject only on an actual change, so Tier subscribers see each
            // tier once instead of a repeat on every validation. The flag and entitlement subjects
            // have no such check and emit on every call.
            var oldTier = _tierSubject.Value;
            if (oldTier != newTier)
            {
                ClaudeDebugLog.Write($"  [License] TIER CHANGE {oldTier} → {newTier} (reason={reason})");
                _tierSubject.OnNext(newTier);
            }
            else
            {
                ClaudeDebugLog.Write($"  [License] tier confirmed {newTier} (reason={reason})");
            }
        }

        private void ResetRefreshTimer()
        {
            // Disposing the previous timer first keeps at most one timer alive. The new one fires
            // four hours after this call and every four hours after that, so each call pushes the
            // next refresh back.
            _refreshTimer?.Dispose();
            _refreshTimer = new Timer(OnRefreshTimerTick, null, _refreshInterval, _refreshInterval);
        }

        /// <summary>
        /// Manual revalidation for the UI. Unlike startup, a rejection or unreachable server only
        /// returns a message and leaves the applied tier and entitlement unchanged. The returned
        /// boolean is the server's UpdateEntitled flag rather than whether the tier is paid, and
        /// the refresh timer is not restarted.
        /// </summary>
        public async Task<(bool valid, string reason)> CheckLicenseAsync(CancellationToken ct = default)
        {
            var voucher = _settings.LicenseVoucher;
            var email = _settings.LicenseEmail;

            if (string.IsNullOrWhiteSpace(voucher))
            {
                return (false, L("Err_License_NoVoucher"));
            }

            ClaudeDebugLog.Write("=== CHECK LICENSE (manual) ===");

            try
            {
                var request = BuildValidateRequest(voucher, email);
                var result = await _babylon.ValidateAsync(request, ct);

                switch (result)
                {
                    case BabylonResult.Ok ok:
                        CacheAndApply(ok.Entitlement);
                        _logger.LogInfo($"License: re-validated → {CurrentTier}");
                        return (ok.Entitlement.UpdateEntitled, null);

                    case BabylonResult.Fail fail:
                        return (false, MapErrorToMessage(fail.Error));

                    case BabylonResult.Unreachable unreach:
                        // Unlike ActivateVoucherAsync, this branch appends the unreachable reason
                        // in parentheses to the localized text.
                        return (false, $"{L("Err_License_Unreachable")} ({unreach.Reason})");

                    default:
                        return (false, L("Err_License_CheckFailed"));
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return (false, $"{L("Err_License_CheckFailed")} ({ex.Message})");
            }
        }

        // ───────────────────────── Native adapter ─────────────────────────

        private LicenseValidateRequest BuildValidateRequest(string? voucher, string? email)
        {
            // Each request carries the current hardware id, the given voucher and email, the app
            // version (with a fixed fallback when the setting is null), and a channel name. Dev
            // maps to dev, Preview to preview, and every other stage to stable.
            return new LicenseValidateRequest
            {
                HardwareId = _hwId.GetHardwareId(),
                VoucherCode = voucher,
                Email = email,
                AppVersion = _settings.ApplicationVersionNumber ?? "13.13.13.13",
                AppChannel = UpdateService.GetInstallChannel() switch
                {
                    Data.RalbenorStage.Dev => "dev",
                    Data.RalbenorStage.Preview => "preview",
                    _ => "stable"
                }
            };
        }

        /// <summary>
        /// Maps a Babylon plan-tier string to <see cref="LicenseTier"/>: one of the paid
        /// <c>full</c> / <c>pelladex</c> values, or <c>free</c>. Matching is
        /// case-insensitive and an unrecognised or null value falls back to Free.
        /// </summary>
        private static LicenseTier MapTier(string? tier)
        {
            return tier?.ToLowerInvariant() switch
            {
                "full" => LicenseTier.Full,
                "pelladex" => LicenseTier.Pelladex,
                "free" => LicenseTier.Free,
                _ => LicenseTier.Free
            };
        }

        /// <summary>
        /// Decrypts the entitlement payload with AES-GCM. The 32-byte key is the SHA-256 hash of
        /// the UTF-8 bytes of AppConstraints.ApiSignature followed by the hardware id. A payload
        /// encrypted under another hardware id therefore fails tag authentication here.
        /// </summary>
        private byte[] DecryptSeedPayload(byte[] encrypted)
        {
            var hwId = _hwId.GetHardwareId();
            var key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AppConstraints.ApiSignature + hwId));

            // Expected layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag at the
            // end. For a 60-byte input, the ciphertext is bytes 12 to 43 (32 bytes) and the tag is
            // bytes 44 to 59. Inputs shorter than 28 bytes make these slices throw, and a wrong
            // key or altered bytes make Decrypt throw; CacheAndApply catches both.
            var nonce = encrypted.AsSpan(0, 12);
            var tag = encrypted.AsSpan(encrypted.Length - 16);
            var ciphertext = encrypted.AsSpan(12, encrypted.Length - 12 - 16);

            var plaintext = new byte[ciphertext.Length];
            // The second argument fixes the accepted tag size at 16 bytes, matching the tag slice
            // above.
            using var aesGcm = new AesGcm(key, 16);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

            return plaintext;
        }

        /// <summary>
        /// The holder's "First Last" name joined from the entitlement, or null when the
        /// entitlement is missing or both parts are blank.
        /// </summary>
        private static string? ToFullName(LicenseEntitlement? e)
        {
            if (e is null)
            {
                return null;
            }

            // The parts are joined before trimming. A first name with a null last name yields just
            // the first name. Two null parts give a single space, which trims to empty and returns
            // null.
            var full = (e.FirstName + " " + e.LastName).Trim();
            return full.Length > 0 ? full : null;
        }

        public Task<bool> IsServerReachableAsync(CancellationToken ct = default)
        {
            // Delegates directly to the Babylon client and changes no license state.
            return _babylon.IsReachableAsync(ct);
        }

        public void Dispose()
        {
            // The timer is disposed first so it schedules no further ticks. The subjects are then
            // disposed without sending completion to subscribers.
            _refreshTimer?.Dispose();
            _tierSubject.Dispose();
            _appUpdateEntitledSubject.Dispose();
            _fixtureLibraryEntitledSubject.Dispose();
            _currentEntitlementSubject.Dispose();
        }
    }
}
