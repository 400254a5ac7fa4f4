using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Services;

/// <summary>
/// Builds the <see cref="AutomationMapping"/> instances that expose the four
/// always-on RemoteControl knobs (ProgramSelect, BankSelect, MasterLevel, MasterSpeed)
/// to the global DMX-input automation engine.
///
/// These mappings have no Canvas/Layer/Content owner — they target the
/// suite-level Show + Master state.
/// </summary>
public static class RemoteControlMappingFactory
{
    /// <summary>
    /// Logical knob name → AutomationMapping host. The <see cref="AutomationMapping.TargetName"/>
    /// is the stable lookup key for each knob.
    /// </summary>
    public sealed record TargetDefinition(string Name, AutomatableKind Kind);

    /// <summary>
    /// Order is the iteration order used by RestoreMappings. Every name here must also have an arm
    /// in ChannelFor, or the target never gets a channel and is only ever pruned.
    /// </summary>
    public static IReadOnlyList<TargetDefinition> Targets { get; } = new[]
    {
        new TargetDefinition("ProgramSelect", AutomatableKind.Knob),
        new TargetDefinition("BankSelect", AutomatableKind.Knob),
        new TargetDefinition("MasterLevel", AutomatableKind.Knob),
        new TargetDefinition("MasterSpeed", AutomatableKind.Knob),
    };

    /// <summary>
    /// Constructs one mapping bound to the given (Universe, Channel). The
    /// <paramref name="kind"/> is forced from the target definition's
    /// AutomatableKind so the engine knows which setter / property type to
    /// push the value through.
    /// </summary>
    public static AutomationMapping Build(string targetName, AutomatableKind kind, ushort universe, ushort channel) => new()
    {
        TargetId = GuidHelper.FromString(targetName),
        TargetKind = kind,
        TargetName = targetName,
        TargetPath = "RemoteControl",
        SourceType = AutomationSourceType.Dmx,
        Dmx = new DmxMappingData(universe, channel, null),
    };

    /// <summary>
    /// Looks up the persisted channel for the given target name. Returns null
    /// when no preference slot is configured for the target.
    /// </summary>
    public static ushort? ChannelFor(RemoteControlPreferences rc, string targetName) => targetName switch
    {
        "ProgramSelect" => rc.ProgramSelectChannel,
        "BankSelect" => rc.BankSelectChannel,
        "MasterLevel" => rc.MasterLevelChannel,
        "MasterSpeed" => rc.MasterSpeedChannel,
        _ => null,
    };
}
