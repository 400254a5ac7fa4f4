using System.ComponentModel.DataAnnotations;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

using JetBrains.Annotations;

namespace RALBENOR.Mutations.Show;

/// <summary>One automation switch carried over to the show, re-applied through its public toggle.</summary>
[PublicAPI]
public sealed record CarriedAutomationSwitch([Required] AttributeKind Kind, bool Enabled) : IPerformanceShowMutation
{
    /// <inheritdoc cref="IPerformanceShowMutation.Description"/>
    public string Description => "Carry automation switch";

    /// <inheritdoc cref="IPerformanceShowMutation.Touches"/>
    public IEnumerable<AttributeKey> Touches => [new(Guid.Empty, Kind)];

    /// <inheritdoc cref="IMutation{T}.Apply"/>
    public ShowState Apply(ShowState state) => Kind switch
    {
        AttributeKind.AutomationOscillators => state.WithOscillatorEnabled(Enabled),
        AttributeKind.AutomationAudio       => state.WithAudioEnabled(Enabled),
        AttributeKind.AutomationMidi        => state.WithMidiEnabled(Enabled),
        AttributeKind.AutomationVst         => state.WithVstEnabled(Enabled),
        _                                   => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Not an Automation switch."),
    };
}
