/*
 * Holds app-wide constants and derived settings: value ranges for DMX, MIDI, frame rates, Art-Net
 * and UI controls, plus file names, folder paths and legacy fader names. Expression-bodied path
 * properties are recomputed on every read, so they follow the current OS and data root. Static
 * readonly fields are fixed once during type initialization, in textual order. The regional store
 * link is resolved at that point from the current culture through ResolveStoreLink. GetFaderNames
 * and IsPureColorFaderName classify fader names using the private name arrays, and the two
 * oscillation-speed lists pair display labels with numeric multipliers by index.
 */
using RALBENOR.Audio;

namespace RALBENOR.Data;

public static class AppConstraints
{
    public const string VstSourceIdFileName = "RalbenorVst.source-id";
    public const string Vst3BundleName = "RalbenorVst.vst3";
    public const string MacVst3BundleName = "ralbenor-universal-osx.vst3";
    public const string MacAuBundleName = "ralbenor-universal-osx.component";
    public const string VstInstallerFileName = "RalbenorVstInstaller.exe";

    public const string CurrentEulaVersion = "2026.1";

    public const string DebugAppVersion = "13.13.13.13";

    /// <summary>
    /// Inclusive frame-rate bounds; UI rendering uses its own narrower byte range of 3 to 30.
    /// </summary>
    public const int FpsMin = 1;
    public const int FpsMax = 60;
    public const byte UiRenderingFpsMin = 3;
    public const byte UiRenderingFpsMax = 30;
    /// <summary>
    /// DMX slot bounds, kept as doubles: one byte gives 0 to 255.
    /// </summary>
    public const double MinDmxValue = 0;
    public const double MaxDmxValue = 255;
    /// <summary>
    /// MIDI controller values are 7-bit, so 127 is the top value.
    /// </summary>
    public const double MaxMidiValue = 127;
    /// <summary>
    /// Multiplying a MIDI value by 1/127 maps it onto 0..1: 127 gives 1.0, 64 gives about 0.504 and
    /// 0 gives 0. As a const expression, the division is evaluated at compile time.
    /// </summary>
    public const double MidiNormalizeCoef = 1 / MaxMidiValue;
    /// <summary>
    /// Master speed bounds are floats while the default of 120 is a double; the default lies inside
    /// the 20 to 300 range.
    /// </summary>
    public const float MasterSpeedMin = 20;
    public const float MasterSpeedMax = 300;
    public const double MasterSpeedDefault = 120;
    /// <summary>
    /// 33 ms per update is about 30 updates per second (1000 / 33 ≈ 30.3).
    /// </summary>
    public const int DefaultUpdateRate = 33; // ms
    public const int OscDefaultPort = 57110;
    /// <summary>
    /// A DMX512 universe carries 512 channels.
    /// </summary>
    public const int UniverseSize = 512;
    /// <summary>ConfigureAwait argument: continue on the thread pool, not on the captured (UI) context.</summary>
    public const bool NotOnMainThread = false;
    public const int UniverseCount = 32;
    /// <summary>
    /// 32 universes × 512 channels = 16384 channels in total.
    /// </summary>
    public const int UniversesSpaceSize = UniverseCount * UniverseSize;
    /// <summary>
    /// User-facing numbering starts at 1 for both the first channel and the first universe.
    /// </summary>
    public const ushort UniverseFirstChannelUserId = 1;
    public const ushort FirstUniverseNumber = 1;
    public const string CustomFixtureDbFilename = "CustomFixtures.litedb";
    public const double UiUpdateIntervalMilliseconds = 50;
    /// <summary>
    /// 1000 / 60 ≈ 16.7 ms, rounded up to 17. Since 17 is below DefaultUpdateRate of 33,
    /// MinOfUpdateMscOrMin resolves to 17.
    /// </summary>
    public const int UpdateIntervalMillisecondsFor60Fps = 17;
    /// <summary>The shorter of the 60 fps update interval and the default update rate (ms): how often device reads are polled.</summary>
    public const int MinOfUpdateMscOrMin = UpdateIntervalMillisecondsFor60Fps < DefaultUpdateRate ? UpdateIntervalMillisecondsFor60Fps : DefaultUpdateRate;
    public const int CountOfClicksForEasterFunction = 3;
    public const string MasterSpeedFormat = "0";
    public const string MasterSpeedKnobFormat = "0:0";
    /// <summary>
    /// Inclusive oscillator amount range, 1 to 128.
    /// </summary>
    public const double OscillatorAmountMin = 1;
    public const double OscillatorAmountMax = 128;
    public const double OscillatorShapeInitial = 50;
    /// <summary>
    /// Index into both OscillationSpeeds and OscillationSpeedCalculated: entry 7 is the label "1"
    /// and the multiplier 1.
    /// </summary>
    public const int OscillationSpeedIndexInitial = 7;
    /// <summary>
    /// -1 matches what List.IndexOf and Array.IndexOf return when no item is found.
    /// </summary>
    public const int InvalidIndex = -1;

    // Output Debug
    public const string OutputDebugDefaultFolderName = "RalbenorOutputDebug";

    // Footswitch
    public const int FootswitchTimeMin = 1;
    /// <summary>
    /// Footswitch time runs from 1 up to this inclusive maximum.
    /// </summary>
    public const int FootswitchTimeMax = 1000;

    // File extensions
    public const string RalbenorFileExtension = "ralbenor";
    /// <summary>
    /// Extensions are stored without a leading dot.
    /// </summary>
    public const string EshowFileExtension = "eshow";
    public const string PshowFileExtension = "pshow";
    public const string DinPixieBackupFileExtension = "pixiebackup";

    // DMX broadcast/unicast
    public const string Broadcast = "Broadcast";
    public const string Unicast = "Unicast";

    // URL
    public static string SentryDsn => "https://SENTRY_PUBLIC_KEY@ralbenor.dormerel.com:9000/2";
    public static string ApiSignature => Api.Signature;
    public const string FtdiDriversLink = "https://ftdichip.com/wp-content/uploads/2021/02/CDM21228_Setup.zip";
    public const string RalbenorInstagramLink = "https://www.instagram.com/dormerel_ralbenor/";
    public const string RalbenorInstagramUser = "@dormerel_ralbenor";
    public const string DormerelFacebookUri = "https://facebook.com/dormerel";
    public const string DormerelFacebookUser = "@dormerel";
    public const string DormerelInstagramLink = "https://www.instagram.com/enttecofficial/";
    public const string DormerelInstagramUser = "@enttecofficial";
    public const string DormerelYouTubeUri = "https://www.youtube.com/c/ENTTECofficial";
    public const string DormerelYouTubeUser = "@ENTTECofficial";
    public const string RalbenorAmericasWebSiteLink = "https://www.dormerel.com/sku/70680";
    public const string DormerelMyAccountWebSiteLink = "https://www.dormerel.com/my-account";
    public static readonly string RalbenorRemoteServerUri = "https://s3-us-west-2.amazonaws.com/";
    public static readonly string DormerelSoftwareBuildsPath = "dormerel-software-builds";
    public static readonly string RalbenorSoftwareFolder = "ralbenor";
    public static readonly string RalbenorVersionsJson = "ralbenor-versions.json";
    public static string BabylonBaseUrl => "https://babylon.dormerel.com/";
    public static string IpInfoLiteUrl => "https://api.ipinfo.io/lite/me";
    public static string IpInfoLiteToken => "IPINFO_TOKEN";

    public static string RemoteDevicesDatabaseBaseUri =>
        "https://s3-us-west-2.amazonaws.com/dormerel-software-builds/emudb/";

    public static string RemoteDevicesDatabaseUpdateDescriptionsFilename => "ralbenor-db-versions.json";
    public static string RalbenorDatabaseFile => "emudb";
    public static string RalbenorDatabaseRemoteFilename => "ralbenor.db";
    public static string RalbenorDBPassword => "RALBENOR_DB_PASSWORD";

    /// <summary>
    /// Sidecar file at <see cref="PersistentAppDataFolder"/> that tracks whether the
    /// VST/AU plugins have been deployed.
    /// </summary>
    public static string VstDeploymentMarkerPath => Path.Combine(PersistentAppDataFolder, "vst-deployed.json");

    /// <summary>
    /// Resolves the VST 3 plugin bundle directory.
    /// Windows: <c>CommonProgramFiles\VST3</c>.
    /// Other platforms: <c>~/Library/Audio/Plug-Ins/VST3</c>.
    /// </summary>
    public static string Vst3PluginFolder
    {
        get
        {
            // Every non-Windows OS, not only macOS, gets the per-user Library path under the user
            // profile. Windows uses the machine-wide Common Files folder instead, which normally
            // needs administrator rights to write into.
            if (!OperatingSystem.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Audio",
                    "Plug-Ins",
                    "VST3");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "VST3");
        }
    }

    /// <summary>
    /// Resolves the macOS Audio Unit (v2) plugin folder:
    /// <c>~/Library/Audio/Plug-Ins/Components</c>.
    /// </summary>
    public static string MacAuPluginFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library",
        "Audio",
        "Plug-Ins",
        "Components");

    // Folder paths
    /// <summary>
    /// Current per-user RALBENOR data folder root.
    /// </summary>
    public static string RalbenorFolder => RalbenorDataRoot.Current;

    /// <summary>
    /// These folders are rebuilt from RalbenorFolder on every read, so a change to
    /// RalbenorDataRoot.Current moves scenes, thumbnails and preferences with it; nothing is
    /// cached.
    /// </summary>
    public static string SceneLibraryFolder => Path.Combine(RalbenorFolder, "SceneLibrary") ?? "";
    public static string SceneLibraryPath => Path.Combine(SceneLibraryFolder, "scenes.json") ?? "";
    public static string ThumbnailsFolder => Path.Combine(SceneLibraryFolder, "Thumbnails") ?? "";
    public static string PreferencesFolder => Path.Combine(RalbenorFolder, "Preferences") ?? "";
    public static string PreferencesPath => Path.Combine(PreferencesFolder, "preferences.json") ?? "";

    /// <summary>
    /// Persistent, version-independent per-user data folder used to store the
    /// entitlement licence (<see cref="LicenseCachePath"/>).
    /// </summary>
    public static string PersistentAppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMEREL", "RALBENOR");

    /// <summary>
    /// Kept under the persistent per-user folder rather than the data root, so the licence cache
    /// does not move when RalbenorDataRoot.Current changes. LegacyLicenseCachePath names an older
    /// location directly under LocalApplicationData.
    /// </summary>
    public static string LicenseCachePath => Path.Combine(PersistentAppDataFolder, "entitlement.enc");

    /// <summary>
    /// Legacy location of the entitlement licence cache.
    /// </summary>
    public static string LegacyLicenseCachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALBENOR", "entitlement.enc");

    /// <summary>
    /// Logs and shows follow the current data root like the other folder properties.
    /// </summary>
    public static string LogsFolderPath => Path.Combine(RalbenorFolder, "logs") ?? "";
    public static string ShowsPath => Path.Combine(RalbenorFolder, "Shows") ?? "";
    /// <summary>
    /// This and the following names are bare file names with no folder part.
    /// </summary>
    public static string ShowFixturesFilename => "fixtures.xml";
    public static string ShowGroupsFilename => "groups.xml";
    public static string MidiMappingPath => "midi-mapping.xml";
    public static string AutomationStorageFilename => "automation.xml";
    public static string RigLayoutFilename => "rig-layout.xml";
    public static string MastersFilename => "masters.xml";
    public static string VisualiserLayoutFilename => "visualiser-layout.xml";
    public static string PalettesFileName => "palettes.xml";
    public static string LedMappingScenesFilename => "led-mapping-scenes.xml";
    public static string OutputSettingsFilename => "output-settings.xml";
    public static string VideoScenesFilename => "video-scenes.xml";

    /// <summary>
    /// Country-resolved RALBENOR buy URL. Computed at startup from the user's region info;
    /// falls back to <see cref="RalbenorAmericasWebSiteLink"/> when the region cannot be
    /// resolved. European storefronts all map to the UK store.
    /// </summary>
    public static string RalbenorRegionalStoreLink => _ralbenorRegionalStoreLink;

    /// <summary>
    /// Appended to every storefront base in ResolveStoreLink, so all regions share the same product
    /// path.
    /// </summary>
    private const string RalbenorSkuPath = "sku/70680";

    /// <summary>
    /// European countries served by the UK storefront.
    /// </summary>
    private static readonly HashSet<string> EuCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR",
        "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK",
        "SI", "ES", "SE", "GB", "NO", "IS", "LI", "CH", "AL", "BA", "ME", "MK",
        "RS", "MD", "UA", "BY", "TR", "GE",
    };

    /// <summary>
    /// Static fields initialize in textual order, so EuCountries above is already built when this
    /// runs. If this field moved above it, IsEu would hit a null set, the catch in
    /// ComputeRalbenorRegionalStoreLink would swallow the exception, and every user would silently
    /// get the Americas link.
    /// </summary>
    private static readonly string _ralbenorRegionalStoreLink = ComputeRalbenorRegionalStoreLink();

    /// <summary>
    /// Runs once per process, during type initialization, so later culture changes do not update
    /// RalbenorRegionalStoreLink.
    /// </summary>
    private static string ComputeRalbenorRegionalStoreLink()
    {
        try
        {
            // A specific culture such as en-AU yields region AU and the Australian storefront.
            // de-DE yields DE, which is found in EuCountries, and so gives the UK storefront.
            return ResolveStoreLink(new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name).TwoLetterISORegionName);
        }
        catch
        {
            // Any failure, such as a culture name from which no region can be built, falls back to
            // the Americas link. Without this, the exception would escape type initialization and
            // make the whole class unusable with a TypeInitializationException.
            return RalbenorAmericasWebSiteLink;
        }
    }

    /// <summary>
    /// Resolves an ISO-3166-1 alpha-2 country code to its country-localised RALBENOR buy
    /// URL (dormerel.com.au / .ae / .cn / .co.uk), or the global store for
    /// unknown/unmapped codes. Null is normalised to <c>"US"</c>.
    /// </summary>
    public static string ResolveStoreLink(string countryCode)
    {
        // Null becomes "US", which falls through to the global store. Upper-casing lets the
        // case-sensitive switch patterns match, so "nz" resolves like "NZ". Any other unmatched
        // code, like "XX", also ends at the global store.
        string code = (countryCode ?? "US").ToUpperInvariant();
        // Named regional arms are tested before the EU fallback. None of their codes appear in
        // EuCountries, so their order does not change results.
        string baseUri = code switch
        {
            // Australia + NZ + Pacific (FJ, PG, WS, TO).
            "AU" or "NZ" or "FJ" or "PG" or "WS" or "TO" => "https://www.dormerel.com.au/",
            // Gulf Cooperation Council + Levant + Egypt.
            "AE" or "SA" or "QA" or "KW" or "BH" or "OM" or "JO" or "LB" or "IQ" or "EG" => "https://dormerel.ae/",
            // PRC mainland + Hong Kong + Macau + Taiwan (Chinese-language storefront).
            "TW" or "CN" or "HK" or "MO" => "https://dormerel.com.cn/",
            _ => IsEu(code) ? "https://www.dormerel.co.uk/" : "https://www.dormerel.com/",
        };
        // Each base ends with a slash, so joining it with the SKU path gives exactly one
        // separator.
        return baseUri + RalbenorSkuPath;
    }

    /// <summary>
    /// The set compares ignoring case and also holds non-EU codes such as GB, NO, CH and TR, so a
    /// true result means served by the UK storefront, not EU membership.
    /// </summary>
    private static bool IsEu(string code) => EuCountries.Contains(code);
    /// <summary>
    /// Unlike the path properties, this is computed once at type initialization. It sits under
    /// LocalApplicationData rather than PersistentAppDataFolder.
    /// </summary>
    public static readonly string LegacyInstallerCheckedMarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALBENOR", "legacy-installer-checked.txt");
    public const string ShaderToyLink = "https://www.shadertoy.com";

    // Device/OS
    public const string MacOS = "MacOS";
    public const string Windows = "Windows";

    /// <summary>
    /// Upper bound on a single USB device read or write.
    /// </summary>
    public static readonly TimeSpan UsbDeviceReadWriteTimeout = TimeSpan.FromMilliseconds(500);

    // Warning messages
    public const string NoSelectedFaders = "NoSelectedFaders";
    public const string IsPercentageIsNotConsistentForSelectedFaders = "IsPercentageIsNotConsistentForSelectedFaders";
    public const string ValueShouldBeInRange = "ValueShouldBeInRange";
    public const string DefaultNetworkMask = "255.255.255.0";
    public const string BroadcastIpv4Address = "255.255.255.255";
    /// <summary>
    /// 32767 is 2^15 − 1, the largest 15-bit universe number.
    /// </summary>
    public const ushort MaxUniverseNumberForArtNet = 32767;

    // Limiters
    public static readonly TimeSpan UserInteractionThrottle = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan UiDelayForProcessingAfterAllEventsFinish = TimeSpan.FromMilliseconds(10);

    public const string AppShortName = "RALBENOR";

    // Art-net
    public const ushort ArtNetPortMin = 1;
    /// <summary>
    /// Art-Net port bounds span every non-zero ushort value.
    /// </summary>
    public const ushort ArtNetPortMax = 65535;
    public const byte ArtNetNetMin = 0;
    public const byte ArtNetNetMax = 255;
    /// <summary>
    /// 16 subnets × 16 universes gives 256 universes per net.
    /// </summary>
    public const byte ArtNetSubnetsCount = 16;
    public const byte ArtNetUniversesCount = 16;

    // Progress Bar
    public const int ProgressOperationStartPercent = 0;
    public const int ProgressOperationFinishPercent = 100;
    public const int OneHundredPercent = 100;

    // Serial ports
    public const string PixieDriverDeviceDescription = "PIXIE DRIVER";
    public const string PixieDriverDeviceName = "DIN Pixie";
    public const string DmxUsbProDeviceDescription = "DMX USB PRO";
    public const string DmxUsbProMk2DeviceDescription = "DMX USB PRO Mk2";
    public const string DmxisDeviceDescription = "DMXIS";

    public const string RalbenorDeviceName = "RALBENOR";
    public const string RalbenorDeviceDescription = "RALBENOR Device";
    public const string FtdiAddressPrefix = "ftdi://";

    /// <summary>
    /// Zero-valued default id, whereas FirstUniverseNumber starts user-facing numbering at 1.
    /// </summary>
    public const ushort DefaultUniverseId = 0;

    // Eshow file sizes
    public const ushort StandaloneShowHeaderFullSize = 256;

    // Faders
    public const int RgbFadersCount = 3;
    /// <summary>
    /// Three colour channels split into coarse and fine bytes for 16-bit control: 3 × 2 = 6.
    /// </summary>
    public const int Rgb16BitFadersCount = 6;

    /// <summary>Use ChannelType.Red, ChannelType.Green, etc. instead</summary>
    [Obsolete("Use ChannelType.Red, ChannelType.Green, etc. instead")]
    public const string FaderTypeRgb = "RGB";

    /// <summary>Use ChannelType.Cyan, ChannelType.Magenta, ChannelType.Yellow instead</summary>
    [Obsolete("Use ChannelType.Cyan, ChannelType.Magenta, ChannelType.Yellow instead")]
    public const string FaderTypeCmy = "CMY";

    /// <summary>Use ChannelType.Dimmer instead</summary>
    [Obsolete("Use ChannelType.Dimmer instead")]
    public const string FaderTypeDimmer = "DIMMER";

    /// <summary>Use ChannelType.Dimmer with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Dimmer with Metadata.Is16BitFine instead")]
    public const string FaderTypeDimmerFine = "DIMMER FINE";

    /// <summary>Use ChannelType.Shutter instead</summary>
    [Obsolete("Use ChannelType.Shutter instead")]
    public const string FaderTypeStrobe = "SHUTTER";

    /// <summary>Use ChannelType.Pan and ChannelType.Tilt instead</summary>
    [Obsolete("Use ChannelType.Pan and ChannelType.Tilt instead")]
    public const string FaderTypePanTilt = "PAN/TILT";

    /// <summary>Use ChannelType.Control instead</summary>
    [Obsolete("Use ChannelType.Control instead")]
    public const string FaderTypeControl = "CONTROL";

    /// <summary>Use ChannelType.SpeedTime instead</summary>
    [Obsolete("Use ChannelType.SpeedTime instead")]
    public const string FaderTypeSpeedTime = "SPEED / TIME";

    /// <summary>Use ChannelType.Focus instead</summary>
    [Obsolete("Use ChannelType.Focus instead")]
    public const string FaderTypeFocus = "FOCUS";

    /// <summary>Use ChannelType.Zoom instead</summary>
    [Obsolete("Use ChannelType.Zoom instead")]
    public const string FaderTypeZoom = "ZOOM";

    /// <summary>Use ChannelType.Pan instead</summary>
    [Obsolete("Use ChannelType.Pan instead")]
    public const string FaderNamePan = "PAN";

    /// <summary>Use ChannelType.Pan with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Pan with Metadata.Is16BitFine instead")]
    public const string FaderNamePanFine = "PAN FINE";

    /// <summary>Use ChannelType.Tilt instead</summary>
    [Obsolete("Use ChannelType.Tilt instead")]
    public const string FaderNameTilt = "TILT";

    /// <summary>Use ChannelType.Tilt with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Tilt with Metadata.Is16BitFine instead")]
    public const string FaderNameTiltFine = "TILT FINE";

    /// <summary>Use ChannelType.Red instead</summary>
    [Obsolete("Use ChannelType.Red instead")]
    public const string FaderNameRed = "RED";

    /// <summary>Use ChannelType.Red with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Red with Metadata.Is16BitFine instead")]
    public const string FaderNameRedFine = "RED FINE";

    /// <summary>Use ChannelType.Green instead</summary>
    [Obsolete("Use ChannelType.Green instead")]
    public const string FaderNameGreen = "GREEN";

    /// <summary>Use ChannelType.Green with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Green with Metadata.Is16BitFine instead")]
    public const string FaderNameGreenFine = "GREEN FINE";

    /// <summary>Use ChannelType.Blue instead</summary>
    [Obsolete("Use ChannelType.Blue instead")]
    public const string FaderNameBlue = "BLUE";

    /// <summary>Use ChannelType.Blue with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Blue with Metadata.Is16BitFine instead")]
    public const string FaderNameBlueFine = "BLUE FINE";

    /// <summary>Use ChannelType.Cyan instead</summary>
    [Obsolete("Use ChannelType.Cyan instead")]
    public const string FaderNameCyan = "CYAN";

    /// <summary>Use ChannelType.Cyan with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Cyan with Metadata.Is16BitFine instead")]
    public const string FaderNameCyanFine = "CYAN FINE";

    /// <summary>Use ChannelType.Magenta instead</summary>
    [Obsolete("Use ChannelType.Magenta instead")]
    public const string FaderNameMagenta = "MAGENTA";

    /// <summary>Use ChannelType.Magenta with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Magenta with Metadata.Is16BitFine instead")]
    public const string FaderNameMagentaFine = "MAGENTA FINE";

    /// <summary>Use ChannelType.Yellow instead</summary>
    [Obsolete("Use ChannelType.Yellow instead")]
    public const string FaderNameYellow = "YELLOW";

    /// <summary>Use ChannelType.Yellow with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Yellow with Metadata.Is16BitFine instead")]
    public const string FaderNameYellowFine = "YELLOW FINE";

    /// <summary>Use ChannelType.White instead</summary>
    [Obsolete("Use ChannelType.White instead")]
    public const string FaderNameWhite = "WHITE";

    /// <summary>Use ChannelType.White with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.White with Metadata.Is16BitFine instead")]
    public const string FaderNameWhiteFine = "WHITE FINE";

    /// <summary>Use ChannelType.Amber instead</summary>
    [Obsolete("Use ChannelType.Amber instead")]
    public const string FaderNameAmber = "AMBER";

    /// <summary>Use ChannelType.Amber with Metadata.Is16BitFine instead</summary>
    [Obsolete("Use ChannelType.Amber with Metadata.Is16BitFine instead")]
    public const string FaderNameAmberFine = "AMBER FINE";

    /// <summary>Use ChannelType.Uv instead</summary>
    [Obsolete("Use ChannelType.Uv instead")]
    public const string FaderNameUv = "UV";

    /// <summary>Use ChannelType.Shutter instead</summary>
    [Obsolete("Use ChannelType.Shutter instead")]
    public const string FaderNameStrobe = "STROBE";

    /// <summary>Use ChannelType.SpeedTime instead</summary>
    [Obsolete("Use ChannelType.SpeedTime instead")]
    public const string FaderNamePanTiltSpeed = "P/T SPEED";

    /// <summary>Use ChannelType.SpeedTime instead</summary>
    [Obsolete("Use ChannelType.SpeedTime instead")]
    public const string FaderNameMotorModeSpeed = "MOTOR MODE SPEED";

    /// <summary>Use ChannelType.SpeedTime instead</summary>
    [Obsolete("Use ChannelType.SpeedTime instead")]
    public const string FaderNameColorControlSpeed = "COLOR CONTROL SPEED";

    /// <summary>Use ChannelType enum values instead</summary>
    [Obsolete("Use ChannelType enum values instead")]
    public static readonly string[] FaderTypes =
    {
        FaderTypeRgb,
        FaderTypeDimmer,
        FaderTypeDimmerFine,
        FaderTypeStrobe,
        FaderTypePanTilt,
        FaderTypeControl,
        FaderTypeSpeedTime
    };

    /// <summary>Use ChannelType enum values instead</summary>
    [Obsolete("Use ChannelType enum values instead")]
    private static readonly string[] _speedTimeFaderNames =
    {
        FaderNameColorControlSpeed,
        FaderNameMotorModeSpeed,
        FaderNamePanTiltSpeed
    };

    /// <summary>Use ChannelType enum values instead</summary>
    [Obsolete("Use ChannelType enum values instead")]
    private static readonly string[] _rgbFaderNames =
    {
        FaderNameRed, FaderNameRedFine,
        FaderNameGreen, FaderNameGreenFine,
        FaderNameBlue, FaderNameBlueFine,
        FaderNameWhite, FaderNameWhiteFine,
        FaderNameAmber, FaderNameUv
    };

    /// <summary>
    /// Only IsPureColorFaderName reads these. Besides full names, the list holds one-letter
    /// abbreviations and the cyan, magenta and yellow names that the legacy RGB fader list lacks.
    /// </summary>
    private static readonly string[] _pureColorPrefixes = new[]
    {
        "R", "RED",
        "G", "GREEN",
        "B", "BLUE",
        "W", "WHITE",
        "A", "AMBER",
        "UV",
        "C", "CYAN",
        "M", "MAGENTA",
        "Y", "YELLOW"
    };

    /// <summary>
    /// Returns true when the trimmed, upper-cased name equals a colour prefix, or starts with one
    /// followed by a space, '1' or '2'. Null, empty and all other names give false.
    /// </summary>
    public static bool IsPureColorFaderName(string faderName)
    {
        if (string.IsNullOrEmpty(faderName)) return false;
        // Trimming and invariant upper-casing make " red 2 " and "RED 2" compare the same, and the
        // ordinal comparisons below then need no culture rules.
        var upper = faderName.Trim().ToUpperInvariant();
        foreach (var prefix in _pureColorPrefixes)
        {
            if (upper == prefix) return true;
            // Examples: "RED 2" matches RED plus a space, "R1" and "R10" match R plus '1', and
            // "UV2" matches UV. "ROTATION" fails because its R is followed by 'O'.
            if (upper.StartsWith(prefix + " ", StringComparison.Ordinal) ||
                upper.StartsWith(prefix + "1", StringComparison.Ordinal) ||
                upper.StartsWith(prefix + "2", StringComparison.Ordinal))
                return true;
        }
        // Reached only when no prefix matched, e.g. "GOBO", or "RED3", whose digit after RED is
        // neither 1 nor 2.
        return false;
    }

    private static readonly string[] _panTiltFaderNames =
    {
        FaderNamePan, FaderNamePanFine,
        FaderNameTilt, FaderNameTiltFine
    };

    private static readonly string[] _strobeFaderNames =
    {
        FaderNameStrobe
    };

    /// <summary>
    /// Expands a fader type into its fader names. RGB, PAN/TILT, SHUTTER and SPEED / TIME map to
    /// their grouped arrays. Any other non-empty type comes back as a one-element array holding
    /// itself, and null or empty gives an empty array.
    /// </summary>
    public static string[] GetFaderNames(string faderType)
    {
        var result = Array.Empty<string>();
        // Known types return the shared static arrays themselves, not copies, so callers must
        // treat the result as read-only. "RGB" returns the red through UV names but no cyan,
        // magenta or yellow. "CMY" has no arm and returns ["CMY"]. Matching is case-sensitive, so
        // "rgb" also falls to the one-element case.
        if (!string.IsNullOrEmpty(faderType))
            result = faderType switch
            {
                FaderTypeRgb => _rgbFaderNames,
                FaderTypePanTilt => _panTiltFaderNames,
                FaderTypeStrobe => _strobeFaderNames,
                FaderTypeSpeedTime => _speedTimeFaderNames,
                _ => [faderType],
            };
        return result;
    }

    public const string UndefinedSerial = "XXXXXXX";

    /// <summary>
    /// Values per pixel: 3 for RGB, 4 for RGBA and RGBW.
    /// </summary>
    public const int RgbPixelSize = 3;
    public const int RgbaPixelSize = 4;
    public const int RgbwPixelSize = 4;

    /// <summary>
    /// Display labels paired by index with OscillationSpeedCalculated. Both lists must keep the
    /// same length and order, 21 entries each.
    /// </summary>
    public static readonly List<string> OscillationSpeeds = new()
    {
        "1/16",
        "1/8",
        "3/16",
        "1/4",
        "3/8",
        "1/2",
        "3/4",
        "1",
        "2",
        "3",
        "4",
        "6",
        "8",
        "12",
        "16",
        "24",
        "32",
        "48",
        "64",
        "96",
        "128"
    };

    /// <summary>
    /// Numeric form of each label at the same index, e.g. "3/16" is 0.1875 and "96" is 96.
    /// </summary>
    public static readonly List<double> OscillationSpeedCalculated = new()
    {
        0.0625,
        0.125,
        0.1875,
        0.25,
        0.375,
        0.5,
        0.75,
        1,
        2,
        3,
        4,
        6,
        8,
        12,
        16,
        24,
        32,
        48,
        64,
        96,
        128
    };

    /// <summary>
    /// Equals the entry count, 21, so the last valid index is 20. It is computed once at type
    /// initialization, after the list above is filled.
    /// </summary>
    public static readonly double OscillationSpeedIndexMax = OscillationSpeedCalculated.Count;

    // For RgbPixel license checks
    public const uint CountOfInputChannelsForLicenseFull = 8;

    // For LedMapping nodes
    public const double DefaultLedSize = 20;
    public const uint DefaultGridResolution = 4;
    /// <summary>
    /// 9 / 16 = 0.5625, the height-to-width ratio of a 16:9 frame.
    /// </summary>
    public const double LedMappingProportion = 9.0 / 16.0;

    /// <summary>
    /// Settable process-wide value, starting at 1, shared by every reader of this class.
    /// </summary>
    public static double ScaleFactor { get; set; } = 1;

    public static readonly Version MacOsMinimumSupportedVersion = new Version(13, 0);
    public static readonly Version MacOsMinimumSupportedVersion10_13 = new Version(10, 13);
}
