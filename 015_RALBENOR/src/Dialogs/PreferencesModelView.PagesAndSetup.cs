/*
 * Builds the preferences dialog's sidebar pages and wires the reactive pipelines that keep page
 * selection, sidebar search, device-database state, footswitch visibility, the MIDI lock and the
 * account display in step with their sources. GeneratePages fills SidebarPages and stores
 * AccountPage. UpdateCurrentSubscriptionTierState later rewrites that page's description key, and
 * it skips the step while AccountPage is null. License text is rebuilt from the cached entitlement
 * each time the entitlement or the localization strings change. Every subscription is added to
 * Disposables, so each lives exactly as long as that composite.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Licensing;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.Midi;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel
{
	/// <summary>
	/// Pages are added with TabIndex 0 to 10 in order. FilterSidebarPages and
	/// HandleFootswitchEnabled find the merge and footswitch pages by TabIndex 3 and 4, so
	/// renumbering pages breaks those lookups.
	/// </summary>
	private void GeneratePages()
    {
        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 0,
            Icon = "fa-solid fa-display",
            NameKey = "SettingsPageOutput",
            DescriptionKey = "SettingsPageOutputDescription",
            SearchKeywords = ["output", "devices", "fps", "artnet", "scan", "refresh"]
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 1,
            Icon = "fa-solid fa-music",
            NameKey = "SettingsPageAudio",
            DescriptionKey = "SettingsPageAudioDescription",
            SearchKeywords = ["audio", "eq", "frequency", "input", "logarithmic"]
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 2,
            Icon = "fa-solid fa-sliders",
            NameKey = "SettingsPageMidi",
            DescriptionKey = "SettingsPageMidiDescription",
            SearchKeywords = ["midi", "sync", "clock", "tempo", "bank", "program"],
            ContentMaxWidth = 450
        });

        // The merge page starts hidden, and FilterSidebarPages forces it hidden on every pass,
        // whatever the search text.
        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 3,
            Icon = "fa-solid fa-arrows-turn-to-dots",
            NameKey = "SettingsMerge",
            DescriptionKey = "SettingsPageMergeDescription",
            SearchKeywords = ["merge", "priority", "contributor", "blend", "htp", "ltp"],
            ContentMaxWidth = 500,
            IsVisible = false
        });

        // The footswitch page's starting visibility copies FootswitchEnabled as it stands now.
        // HandleFootswitchEnabled and FilterSidebarPages keep it current afterwards.
        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 4,
            Icon = "fa-solid fa-shoe-prints",
            NameKey = "SettingsPageFootswitch",
            DescriptionKey = "SettingsPageFootswitchDescription",
            SearchKeywords = ["footswitch", "pedal", "click", "hold"],
            IsVisible = FootswitchEnabled
        });

        // The account page is kept in a local so the same instance can be added to the list and
        // stored in AccountPage. IsBottomSection makes FilterSidebarPages leave its visibility
        // untouched.
        var accountPage = new SettingsPageItem
        {
            TabIndex = 5,
            Icon = "fa-solid fa-user",
            NameKey = "SettingsAccount",
            DescriptionKey = "SettingsPageAccountDescription",
            SearchKeywords = ["account", "license", "activation", "hardware", "deactivate", "voucher"],
            ContentMaxWidth = 500,
            IsBottomSection = true
        };
        SidebarPages.Add(accountPage);
        AccountPage = accountPage;

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 6,
            Icon = "fa-solid fa-lightbulb",
            NameKey = "SettingsPageFixtures",
            DescriptionKey = "SettingsPageFixturesDescription",
            SearchKeywords = ["fixtures", "database", "version", "download"],
            ContentMaxWidth = 450
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 7,
            Icon = "fa-solid fa-network-wired",
            NameKey = "SettingsRemote",
            DescriptionKey = "SettingsPageRemoteDescription",
            SearchKeywords = ["dmx", "remote", "osc", "http", "remote control", "external"]
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 8,
            Icon = "fa-solid fa-download",
            NameKey = "SettingsPageUpdates",
            DescriptionKey = "SettingsPageUpdatesDescription",
            SearchKeywords = ["updates", "version", "download", "changelog"]
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 9,
            Icon = "fa-solid fa-gear",
            NameKey = "SettingsPageAdvanced",
            DescriptionKey = "SettingsPageAdvancedDescription",
            SearchKeywords = ["advanced", "settings", "language", "background", "artnet", "midi provider", "esp"]
        });

        SidebarPages.Add(new SettingsPageItem
        {
            TabIndex = 10,
            Icon = "fa-solid fa-circle-info",
            NameKey = "SettingsPageAbout",
            DescriptionKey = "SettingsPageAboutDescription",
            SearchKeywords = ["about", "version", "website", "social"],
            ShowHeader = false
    	});

        // Localizes once now. WhenAnyValue emits the current value as soon as it is subscribed,
        // and the Skip(1) below drops that first emission so pages are not localized twice.
        LocalizeSettingsPages();

        // Re-localize whenever the UI language changes
        this.WhenAnyValue(o => o.LocalizationStrings).Skip(1).Subscribe(_ => LocalizeSettingsPages()).AddToCompositeDisposable(Disposables);

		// The list holds the pages just added, so index 0 exists here.
		SelectedPage = SidebarPages[0];
    }

    /// <summary>
    /// Resolves display keys on all known settings pages using the current localization.
    /// </summary>
    private void LocalizeSettingsPages()
    {
        foreach (var page in SidebarPages)
        {
            // Each page resolves its own keys through the lookup passed in. Pages therefore show
            // whatever that lookup returns for keys it cannot resolve.
            page.Localize(FindLocalizedStringOrReturnTheKey);
        }
    }

    private void SelectAccountPage()
    {
        // AccountPage is null until GeneratePages has run, so calling this earlier clears the
        // selection.
        SelectedPage = AccountPage;
    }

    public ReactiveCommand<Unit, Unit> SelectAccountPageCommand { get; private set; }

    // ── License banner ───────────────────────────────────────────────
    public ReactiveCommand<Unit, Unit> DismissLicenseBannerCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> ToggleChangeDetailsCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> CheckLicenseCommand { get; private set; }

    /// <summary>
    /// Each source has two pipelines, and each pipeline passes through its own guard predicate
    /// before its handler. WhenAnyValue emits immediately, so every handler whose guard passes runs
    /// once at setup with the current values.
    /// </summary>
    private void SetupPageSelection()
    {
        // The page/tab handlers are the guarded pairs of PreferencesModelView.StateAndHandlers. The page-selection
        // notice and the remembered non-account page of another version have no handlers in any
        // piece and are not subscribed.
        this.WhenAnyValue(o => o.SelectedPage)
            .Subscribe(RefreshSelectedPageState)
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.SelectedPage)
            .Where(CanExecuteSelectedSubpageChange)
            .Subscribe(ExecuteSelectedPageAssignment)
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.TabSelectedIndex)
            .Where(CanExecuteSubPageChange)
            .Subscribe(ApplySubPageChange)
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(o => o.TabSelectedIndex)
            .Where(CanExecuteTabSelectionCommand)
            .Subscribe(ApplySelectedTabIndex)
            .AddToCompositeDisposable(Disposables);

        // Throttle applies only the last search text after a 200 ms pause. Typing "midi" quickly
        // therefore filters once, with "midi". ObserveOn moves the result back to the main thread
        // because the throttle emits on the time scheduler and the handler changes bound IsVisible
        // flags.
        this.WhenAnyValue(o => o.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(200), Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(FilterSidebarPages)
            .AddToCompositeDisposable(Disposables);
    }

    private void FilterSidebarPages(string searchText)
    {
        // A null search becomes empty. Lowercasing does not change any result, because both
        // comparisons below ignore case.
        var query = (searchText ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var page in SidebarPages)
        {
            // Bottom-section pages, such as the account page, keep whatever visibility they
            // already have.
            if (page.IsBottomSection)
                continue;

            // The order of checks matters. A disabled footswitch page stays hidden even when it
            // matches, the merge page is always hidden, an empty query shows all other pages, and
            // otherwise the display name or any keyword must contain the query. For example,
            // "midi" shows the MIDI page and also the Advanced page, through its "midi provider"
            // keyword.
            if (page.TabIndex == 4 && !FootswitchEnabled)
                page.IsVisible = false;
            else if (page.TabIndex == 3)
                page.IsVisible = false;
            else if (string.IsNullOrEmpty(query))
                page.IsVisible = true;
            else
                page.IsVisible = page.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || Array.Exists(page.SearchKeywords, k => k.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
    }

    // AddDefaultProgramChanges (AddProgramChange of another version, which no piece holds) is cut;
    // nothing calls it.

    private void SetupProperties()
	{
		// Page selection is wired before the other pipelines in this method.
		SetupPageSelection();
		// SetupPresetRepository (presets of another version) is nowhere; not called.

		this.WhenAnyValue(o => o.LastDownloadedDeviceDatabaseUpdateDescription).Where(d => d is not null).Subscribe(ReplaceDownloadedDatabase).AddToCompositeDisposable(Disposables);
		// CurrentRalbenorDatabaseVersion is read when the descriptions emit. A change to the
		// version alone does not re-run the highlight.
		this.WhenAnyValue(o => o.DeviceDatabaseUpdateDescriptions).Subscribe(u => HighlightCurrentlyUsedDatabase(u, CurrentRalbenorDatabaseVersion)).AddToCompositeDisposable(Disposables);
		// CanCheckDeviceDatabaseUpdate is true only while the app is neither reloading remote
		// versions nor updating. The false initial value is replaced at once, because WhenAnyValue
		// emits on subscribe.
		this.WhenAnyValue(o => o.IsReloadingDevicesDatabaseRemoteVersions, o => o.IsDeviceDatabaseUpdating, (a, b) => a || b)
			.Select(o => !o).ToProperty(this, o => o.CanCheckDeviceDatabaseUpdate, out _canCheckDeviceDatabaseUpdate, initialValue: false);

		// Refresh the MIDI lock whenever the Services.LicenseGate's cached tier flips.
		Services.LicenseGate.TierChanged
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(RefreshMidiLockState)
			.AddToCompositeDisposable(Disposables);

		// Every license property is sourced from the cached entitlement,
		// refreshed again whenever the localization changes.
		_licenseService.CurrentEntitlement
			.CombineLatest(this.WhenAnyValue(o => o.LocalizationStrings), (e, _) => e)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(UpdateCurrentSubscriptionTierState)
			.AddToCompositeDisposable(Disposables);

		// Skip(1) stops the value present at setup from being written back. Only later edits are
		// persisted.
		this.WhenAnyValue(o => o.LicenseEmail)
			.Skip(1)
			.Subscribe(PersistLicenseEmail)
			.AddToCompositeDisposable(Disposables);
		// Works the same way as the email pipeline: only changes after setup reach
		// PersistLicenseKey.
		this.WhenAnyValue(o => o.LicenseId)
			.Skip(1)
			.Subscribe(PersistLicenseKey)
			.AddToCompositeDisposable(Disposables);

		// SetupMidiOutputDevicesOutputTab (MIDI output tab of another version) is nowhere; not called.

		try
		{
			// An exception thrown while subscribing is logged instead of escaping. The footswitch
			// and MIDI inspection wiring below therefore still run.
			this.WhenAnyValue(o => o.OutputDebugFolder).Subscribe(PersistDebugFolder).AddToCompositeDisposable(Disposables);
		}
		catch (Exception ex)
		{
			UiLogger.LogException(ex);
		}
		

        // The footswitch flag comes from OutputService. It is throttled by the user-interaction
        // interval so rapid toggles settle before the sidebar changes, and it is then marshalled
        // to the main thread.
        OutputService.WhenAnyValue(a => a.FootswitchEnabled)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(HandleFootswitchEnabled)
            .AddToCompositeDisposable(Disposables);

		// SetupAboutTab, SetupFixturesTab, SetupDataRecieversTab and WhenLocalizationStringsChanged
		// (tabs of another version) are nowhere; the about, fixtures and remote pages are their own
		// view models here, and the sidebar re-localizes itself in GeneratePages.
		SetupMidiServiceInspection();
    }

    private void HandleFootswitchEnabled(bool enabled)
    {
        // The stored flag is what FilterSidebarPages checks on later search passes.
        FootswitchEnabled = enabled;

        // Update sidebar visibility of the footswitch page only.
        var footswitchPage = SidebarPages.FirstOrDefault(p => p.TabIndex == 4);
        // This sets visibility straight from the flag, regardless of any search text, until the
        // next filter pass.
        if (footswitchPage is not null)
            footswitchPage.IsVisible = enabled;
    }

    /// <summary>
    /// Locks the premium MIDI features on the free tier.
    /// Called whenever the tier flips.
    /// </summary>
    private void RefreshMidiLockState(LicenseTier tier)
    {
        // Only the Free tier locks the premium MIDI features. Every other tier unlocks them.
        IsMidiPremiumLocked = tier == LicenseTier.Free;
    }

    /// <summary>
    /// Repaints every bound license property from the current cached
    /// <see cref="LicenseEntitlement"/>.
    /// </summary>
    private void UpdateCurrentSubscriptionTierState(LicenseEntitlement e)
    {
        // The tier comes from LicenseGate, not from the entitlement. wasFree is captured before
        // CanDeactivateMachine is overwritten so the free-to-paid check further down can see the
        // previous state.
        var tier = Services.LicenseGate.CurrentTier;
        var wasFree = !CanDeactivateMachine;
        CanDeactivateMachine = tier != LicenseTier.Free;

        // A null entitlement leaves IsPerpetual, IsUpfront and the monthly flag all false.
        IsPerpetual = e?.PerpetualEarned ?? false;
        IsUpfront = e?.PaymentPath == "upfront";
        var isActiveMonthly = e?.PaymentPath == "monthly";

        // An upfront payment path takes precedence over the tier. Tiers with no mapped key fall
        // back to the enum name, so Free shows as "Free".
        CurrentLicensePolicyName = IsUpfront
            ? FindLocalizedStringOrReturnTheKey("LicensePolicyTypePerpetual")
            : tier switch
            {
                LicenseTier.Full => FindLocalizedStringOrReturnTheKey("LicensePolicyTypeFull"),
                LicenseTier.Pelladex => FindLocalizedStringOrReturnTheKey("LicensePolicyTypePelladexEdition"),
                _ => tier.ToString()
            };

        if (IsUpfront)
        {
            // When the entitlement has no perpetual version, "current" is inserted into the banner
            // text.
            var v = e?.PerpetualVersion ?? "current";
            LicenseBannerTitle = FindLocalizedStringOrReturnTheKey(
                "SettingsLicenseBannerPerpetualTitle");
            LicenseBannerDescription = string.Format(
                FindLocalizedStringOrReturnTheKey(
                    "SettingsLicenseBannerPerpetualDescription"), v);
            PerpetualVersionText = v;
        }
        else
        {
            LicenseBannerTitle = FindLocalizedStringOrReturnTheKey(
                "SettingsLicenseBannerPremiumTitle");
            LicenseBannerDescription = string.Format(
                FindLocalizedStringOrReturnTheKey(
                    "SettingsLicenseBannerPremiumDescription"), 32);
        }

        // Monthly + perpetualEarned = hybrid. Show bonus narrative with the
        // perpetual version from the entitlement.
        ShowPerpetualBonusCard = isActiveMonthly && IsPerpetual;
        // The bonus card appears only for a monthly payment path that has also earned a perpetual
        // version.
        if (ShowPerpetualBonusCard)
        {
            var v = e?.PerpetualVersion ?? "current";
            PerpetualVersionText = v;
            PerpetualBonusTitle = string.Format(
                FindLocalizedStringOrReturnTheKey("SettingsPerpetualBonusTitle"), v);
            PerpetualBonusDescription = string.Format(
                FindLocalizedStringOrReturnTheKey("SettingsPerpetualBonusDescription"),
                e?.MonthsPaid ?? 12, v);
            if (e?.OrderDate is { } bun)
                LicenseStartedText = bun.ToLocalTime().ToString("d MMMM yyyy");
            if (e?.EntitlementExpiry is { } bsub)
                LicenseEndedText = bsub.ToLocalTime().ToString("d MMMM yyyy");
        }

        // The banner is reopened only when the previous call left CanDeactivateMachine false and
        // this one sets it true. Later updates on a paid tier do not bring back a dismissed
        // banner.
        if (wasFree && CanDeactivateMachine)
        {
            IsLicenseBannerVisible = true;
        }

        // "First name(s) Last name(s)" from entitlement or email
        var first = e?.FirstName?.Trim();
        var last = e?.LastName?.Trim();
        // If only one name part exists, Trim removes the leftover space. For example, a first name
        // of "Ana" with no last name gives "Ana".
        if (!string.IsNullOrEmpty(first) || !string.IsNullOrEmpty(last))
        {
            LicenseDisplayName = $"{first} {last}".Trim();
        }
        else
        {
            var email = LicenseEmail ?? string.Empty;
            if (email.Contains('@'))
            {
                // Takes the text before the first '@', turns dots and underscores into spaces, and
                // title-cases it. For example, "first.last_name@host" becomes "First Last Name".
                var local = email.Substring(0, email.IndexOf('@'));
                LicenseDisplayName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                    local.Replace('.', ' ').Replace('_', ' '));
            }
            else
            {
                // Without an '@', the raw email is shown as is, which may be empty.
                LicenseDisplayName = email;
            }
        }

        // An empty display name gives "?" as the avatar initial.
        LicenseInitial = LicenseDisplayName.Length > 0
            ? LicenseDisplayName.Substring(0, 1).ToUpperInvariant()
            : "?";

        if (AccountPage is not null)
        {
            AccountPage.DescriptionKey = CanDeactivateMachine
                ? "SettingsPageAccountDescriptionActive"
                : "SettingsPageAccountDescription";
        }

        // The start date always comes from OrderDate here. That replaces any value set in the
        // bonus block above, and it is cleared when OrderDate is missing.
        if (e?.OrderDate is { } createdAt)
        {
            LicenseStartedText = createdAt.ToLocalTime().ToString("d MMMM yyyy");
        }
        else
        {
            LicenseStartedText = string.Empty;
        }

        // Column label: perpetual shows "PERPETUAL VERSION UNTIL", otherwise "VALID UNTIL".
        ValidUntilLabel = IsPerpetual
            ? FindLocalizedStringOrReturnTheKey("SettingsUpdatesUntil") // "Perpetual version until"
            : FindLocalizedStringOrReturnTheKey("SettingsValidUntil");

        var autoRenew = e?.AutoRenew ?? false;
        // ResolveNextDate picks the date by a fixed precedence, described on that method.
        var nextDate = ResolveNextDate(e);
        var lastLocalPaymentSnapshot = ResolveLastLocalPayment(e)?.ToLocalTime();

        if (nextDate is { } nextLocal)
        {
            var nextFormatted = nextLocal.ToLocalTime();
            ExpiryText = nextFormatted.ToString("yyyy-MM-dd");

            // With auto-renew on, the renewal label replaces the valid-until label.
            var dateLabel = autoRenew
                ? FindLocalizedStringOrReturnTheKey("SettingsRenews")
                : ValidUntilLabel;

            ValidUntilText = $"{dateLabel} {nextFormatted:d MMM yyyy}";

            // The day count is truncated toward zero and floored at 0. For example, 2.9 days left
            // shows 2, and a past date shows 0.
            var daysRemaining = Math.Max(0, (int)(nextLocal - DateTimeOffset.Now).TotalDays);
            DaysRemainingText = string.Format(
                FindLocalizedStringOrReturnTheKey("SettingsDaysRemaining"),
                daysRemaining);

            // Progress bar from the last payment (or order date) to the next date.
            if (lastLocalPaymentSnapshot is { } lastLocal)
            {
                // The total is at least one day, which avoids dividing by zero. For example, a
                // payment 10 days ago with the next date 20 days ahead gives 10 of 30 days, about
                // 33.3%. The result is clamped to the range 0 to 100.
                var totalDays = Math.Max(1.0, (nextLocal - lastLocal).TotalDays);
                var elapsedDays = (DateTimeOffset.Now - lastLocal).TotalDays;
                LicenseProgressPercentage = Math.Clamp(elapsedDays / totalDays * 100.0, 0.0, 100.0);
            }
            else
            {
                LicenseProgressPercentage = 0.0;
            }
        }
        else
        {
            ExpiryText = string.Empty;
            ValidUntilText = string.Empty;
            DaysRemainingText = string.Empty;
            LicenseProgressPercentage = 0.0;
        }

        // The variant name is used only in the log line below.
        var stateVariant = !CanDeactivateMachine ? "FreeLandingPage"
            : ShowPerpetualBonusCard ? "MonthlyPlusBonus"
            : IsUpfront ? "Perpetual"
            : "Premium";
        ClaudeDebugLog.Write(
            $"  [AccountUI] tier={tier} pp={e?.PaymentPath ?? "(null)"} " +
            $"perpEarned={IsPerpetual} subStatus={e?.SubscriptionStatus ?? "(null)"} " +
            $"expiry={e?.EntitlementExpiry?.ToString("yyyy-MM-dd") ?? "(null)"} " +
            $"canDeactivate={CanDeactivateMachine} isUpfront={IsUpfront} bonus={ShowPerpetualBonusCard} " +
            $"→ variant={stateVariant}");
    }

    /// <summary>
    /// Next payment date, falling back to the entitlement expiry and then to
    /// 30 days after the last monthly payment.
    /// </summary>
    private static DateTimeOffset? ResolveNextDate(LicenseEntitlement e)
    {
        // Precedence is NextPaymentDate first, then EntitlementExpiry, then the last monthly
        // payment plus 30 days. With none of these available, the result is null and the date
        // fields above are cleared.
        if (e is null)
            return null;

        if (e.NextPaymentDate is { } next)
            return next;

        if (e.EntitlementExpiry is { } expiry)
            return expiry;

        if (e.PaymentPath == "monthly" && e.LastPaymentDate is { } last)
            return last.AddDays(30);

        return null;
    }

    /// <summary>
    /// The start of the progress bar is the last payment on the monthly path, otherwise OrderDate.
    /// Either way the result can be null, which sets progress to 0.
    /// </summary>
    private static DateTimeOffset? ResolveLastLocalPayment(LicenseEntitlement e)
    {
        if (e is null)
            return null;

        if (e.PaymentPath == "monthly" && e.LastPaymentDate is { } lastPayment)
            return lastPayment;

        return e.OrderDate;
    }

    public void DismissLicenseBanner() => IsLicenseBannerVisible = false;

    public void ToggleChangeDetails() => IsChangeDetailsExpanded = !IsChangeDetailsExpanded;


    private void SetupMidiServiceInspection()
    {
        // Every MidiService value, including the one present at setup, triggers a fresh
        // InitializeAndObserveMidiEvents.
        this.WhenAnyValue(o => o.MidiService).Subscribe(_ => InitializeAndObserveMidiEvents()).AddToCompositeDisposable(Disposables);
    }

	private void SetupAdvanced()
	{
		// The Art-Net configs are set up before the invalid-config message is resolved. The
		// message is localized once, at the moment this method is called.
		SetupArtNetConfigs();
		MessageArtNetConfigsInvalid = FindLocalizedStringOrReturnTheKey("MessageArtNetConfigsInvalid");
	}
}
