using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Output.DmxInput;
using RALBENOR.Utils;

namespace RALBENOR.Services;

/// <summary>
/// Startup-time wiring for the RemoteControl automation feature.
///
/// Both steps read the RemoteControl preferences synchronously, so all
/// RemoteControl wiring lives in one place.
/// </summary>
public sealed class RemoteControlStartupInitializer(
    IAppSettings settings,
    IDmxInputService dmx,
    Data.Services.IGlobalAutomationService automation)
{
    /// <summary>
    /// Each early return leaves DMX input without the listening interface: disabled, no address, or
    /// an address that does not parse. A missing or unparsable mask falls back to IPAddress.Any
    /// instead of aborting.
    /// </summary>
    public void Initialize()
    {
        var rc = settings.Preferences.RemoteControl;
        if (!rc.DmxEnabled) return;
        if (rc.DmxNetworkAddress is not { } addr) return;
        if (!System.Net.IPAddress.TryParse(addr, out var ip)) return;
        var mask = rc.DmxNetworkMask is { } maskStr && System.Net.IPAddress.TryParse(maskStr, out var m)
            ? m
            : System.Net.IPAddress.Any;

        ClaudeDebugLog.Write($"[RemoteCtrlInit] Enabled; adding listening iface {ip}/{mask}");
        // 6454 is passed as the listening port for the interface.
        dmx.AddListeningInterface(ip, mask, 6454);
    }

    /// <summary>
    /// Runs on every target, whether enabled or not, so disabling the feature or clearing a channel
    /// also removes previously pushed DMX mappings.
    /// </summary>
    public void RestoreMappings()
    {
        var rc = settings.Preferences.RemoteControl;
        var applied = 0;
        foreach (var def in RemoteControlMappingFactory.Targets)
        {
            var channel = RemoteControlMappingFactory.ChannelFor(rc, def.Name);
            // A mapping is applied only when DMX is enabled and the target has a channel. All
            // knobs share the single configured universe.
            if (rc.DmxEnabled && channel is { } ch)
            {
                automation.SetMapping(RemoteControlMappingFactory.Build(def.Name, def.Kind, rc.DmxUniverse, ch));
                applied++;
            }
            else
            {
                // Drop stale DMX mappings whose target lost its slot (toggle
                // off or cleared channel). Preserves user-defined LFO/Audio
                // mappings on the same name — only removes our DMX variants.
                var existing = automation.FindMappingByTargetName(def.Name);
                // Only mappings whose source is DMX are removed. A mapping of another source type
                // on the same name is kept.
                if (existing is { SourceType: AutomationSourceType.Dmx })
                    automation.RemoveMappingByName(def.Name);
            }
        }
        ClaudeDebugLog.Write($"[RemoteCtrlInit] RestoreMappings from Preferences: enabled={rc.DmxEnabled} universe={rc.DmxUniverse} applied={applied}/{RemoteControlMappingFactory.Targets.Count}");
    }
}
