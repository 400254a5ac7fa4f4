/*
 * Exposes the remote-control preferences labels and the remote-control action names as static
 * properties, each looking up a fixed key in this assembly's CommonStrings resources. Every read
 * queries the resource manager again, so the text follows the UI culture current at that moment.
 */
using System.Resources;

namespace RALBENOR.Localization;

internal static class RemoteControlStrings
{
    private static readonly ResourceManager _resourceManager = new ResourceManager("RALBENOR.Properties.CommonStrings", typeof(RemoteControlStrings).Assembly);

    /// <summary>
    /// A key missing from the resources comes back as the key itself, so a label shows e.g.
    /// "Preferences_RemoteControl_Title" rather than null.
    /// </summary>
    private static string GetString(string key) => _resourceManager.GetString(key) ?? key;

    public static string Title => GetString("Preferences_RemoteControl_Title");
    public static string Description => GetString("Preferences_RemoteControl_Description");
    public static string EnableDmx => GetString("Preferences_RemoteControl_EnableDmx");
    public static string NetworkInterface => GetString("Preferences_RemoteControl_NetworkInterface");
    public static string Universe => GetString("Preferences_RemoteControl_Universe");
    public static string HelpText => GetString("Preferences_RemoteControl_HelpText");

    public static string Action_ProgramSelect => GetString("RemoteControl_Action_ProgramSelect");
    public static string Action_BankSelect => GetString("RemoteControl_Action_BankSelect");
    public static string Action_MasterLevel => GetString("RemoteControl_Action_MasterLevel");
    public static string Action_MasterSpeed => GetString("RemoteControl_Action_MasterSpeed");
}
