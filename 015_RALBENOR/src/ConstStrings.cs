/*
 * Holds compile-time text and character constants in one static partial class, so other partial
 * declarations can add members under the same class name. Because every field is a public const,
 * its value is embedded in each caller when it compiles, so a changed value reaches another
 * assembly only after that assembly is rebuilt.
 */
namespace RALBENOR;

public static partial class ConstStrings
{
    public const string IsSelectedLedMappedFixturesMapped = "IsSelectedLedMappedFixturesMapped";
    /// <summary>
    /// The value has the dotted namespace-folder-file shape used as a ResourceManager base name.
    /// </summary>
    public const string CommonStringsResourceName = "RALBENOR.Properties.CommonStrings";
    /// <summary>
    /// Composite format with one placeholder: string.Format(DmxAddressFormat, 17) gives "DMX: 17".
    /// </summary>
    public const string DmxAddressFormat = "DMX: {0}";
    public const string Mapping = "Mapping";
    public const string PhysicalKey = "PhysicalKey";
    public const string Modifiers = "Modifiers";
    public const string IsPercentageIsNotConsistentForSelectedFaders = "IsPercentageIsNotConsistentForSelectedFaders";
    public const string NoSelectedFaders = "NoSelectedFaders";
    public const string DeviceListItemViewModel = "DeviceListItemViewModel";
    public const string MacAddressTextBlock = "MacAddressTextBlock";
    /// <summary>
    /// Unlike the plain-word constants, these two values use a dotted reverse-domain form.
    /// </summary>
    public const string UniverseDescriptions = "com.dormerel.ralbenor.universe-descriptions";
    public const string LedDragFixtureIds = "com.dormerel.ralbenor.led-drag-fixture-ids";
    public const string ClientOSVersion = "ClientOSVersion";
    public const string ArtNetUnicastShort = "ANU";
    public const string ArtNetBroadcastShort = "ANB";
    public const string Cvc4 = "CVC4";
    public const string Ccc4 = "CCC4";
    public const string Femu = "femu";
    public const string Macro = "MACRO";
    public const string Shaders = "shaders";
    public const string Json = "json";
    /// <summary>
    /// Typed char, unlike every other member, so it fits char parameters such as
    /// string.Split(char).
    /// </summary>
    public const char Space = ' ';
    public const string ThreeDots = "...";
    /// <summary>
    /// Two characters long, so splitting on it needs a string-separator overload.
    /// </summary>
    public const string NodePathSeparator = "->";
    public const string Node = "Node";
    public const string PreferencesTitle = "Preferences";
    public const string Minimum = "Minimum";
    public const string Medium = "Medium";
    public const string Maximum = "Maximum";
    public const string Bar = "Bar";
    public const string Bank = "Bank";
    public const string PropertyChanged = "PropertyChanged";

    public const string AttributeSuffix = "Attribute";

    public const string CantGetTheParameters = "CantGetTheParamters";

    /// <summary>
    /// nameof yields the field's own name at compile time, so renaming the field also changes its
    /// value.
    /// </summary>
    public const string AttributeManager = nameof(AttributeManager);

    /// <summary>
    /// Each value is AttributeManager, then a channel, then a level matching Minimum, Medium or
    /// Maximum above, e.g. AttributeManager + "Red" + Minimum equals AttributeManagerRedMinimum.
    /// </summary>
    public const string AttributeManagerRedMinimum = "AttributeManagerRedMinimum";
    public const string AttributeManagerRedMedium = "AttributeManagerRedMedium";
    public const string AttributeManagerRedMaximum = "AttributeManagerRedMaximum";

    public const string AttributeManagerGreenMinimum = "AttributeManagerGreenMinimum";
    public const string AttributeManagerGreenMedium = "AttributeManagerGreenMedium";
    public const string AttributeManagerGreenMaximum = "AttributeManagerGreenMaximum";

    public const string AttributeManagerBlueMinimum = "AttributeManagerBlueMinimum";
    public const string AttributeManagerBlueMedium = "AttributeManagerBlueMedium";
    public const string AttributeManagerBlueMaximum = "AttributeManagerBlueMaximum";

    public const string AttributeManagerWhiteMinimum = "AttributeManagerWhiteMinimum";
    public const string AttributeManagerWhiteMedium = "AttributeManagerWhiteMedium";
    public const string AttributeManagerWhiteMaximum = "AttributeManagerWhiteMaximum";

    public const string AttributeManagerPanMinimum = "AttributeManagerPanMinimum";
    public const string AttributeManagerPanMedium = "AttributeManagerPanMedium";
    public const string AttributeManagerPanMaximum = "AttributeManagerPanMaximum";

    public const string AttributeManagerTiltMinimum = "AttributeManagerTiltMinimum";
    public const string AttributeManagerTiltMedium = "AttributeManagerTiltMedium";
    public const string AttributeManagerTiltMaximum = "AttributeManagerTiltMaximum";

    // Interface languages
    public const string English = "English";
    /// <summary>
    /// Each value gives the native name followed by the English name in parentheses; the source
    /// file must keep these non-ASCII characters intact.
    /// </summary>
    public const string Chinese = "中文 (Chinese)";
    public const string French = "Français (French)";
    public const string German = "Deutsch (German)";
    public const string Japanese = "日本語 (Japanese)";
    public const string Indonesian = "Indonesia (Indonesian)";
    public const string Russian = "Русский (Russian)";
    public const string Spanish = "Español (Spanish)";
}
