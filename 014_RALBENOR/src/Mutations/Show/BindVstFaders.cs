/*
 * Binds show faders to VST ids by folding the list of fader-to-VST pairs into a ShowState. Only
 * narrows the list by each pair's key (fader Id with VstBinding), so a split keeps each fader with
 * its VST id. Apply skips a non-zero binding while a live VST source is blocking that fader.
 */
using System.ComponentModel.DataAnnotations;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

using JetBrains.Annotations;

namespace RALBENOR.Mutations.Show;

/// <summary>Binds show faders to VST keys, by fader Id.</summary>
[PublicAPI]
public sealed record BindVstFaders([Required] IReadOnlyList<(Guid FaderId, ushort VstId)> Mappings) : IDivisiblePerformanceShowMutation
{
    /// <inheritdoc cref="IPerformanceShowMutation.Description"/>
    public string Description => $"Bind {Mappings.Count} fader(s) to VST";

    /// <inheritdoc cref="IPerformanceShowMutation.Touches"/>
    public IEnumerable<AttributeKey> Touches => Mappings.Select(mapping => new AttributeKey(mapping.FaderId, AttributeKind.VstBinding));
    #region Performance Divishards
    
    /// <inheritdoc cref="IPerformanceShowMutation.Only"/>
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps)
        => DivisibleShowMutations.For(this, Mappings, m => new AttributeKey(m.FaderId, AttributeKind.VstBinding), keeps, v => this with
        {
            Mappings = v,
        });
    #endregion

    /// <inheritdoc cref="IMutation{T}.Apply"/>
    public ShowState Apply(ShowState state)
    {
        // Each mapping starts from the previous result, so a later pair for the same fader
        // overrides an earlier one: [(A,5),(A,0)] leaves A at 0.
        var next = state;

        foreach (var (faderId, vstId) in Mappings)
        {
            if (vstId != 0  // `0` unmaps, so it is allowed through, only a live VST value blocks
                && SingleAutomationSource.BlockingSource(next, faderId, LiveAutomationKind.Vst).HasValue)
            {
                // A blocked pair is dropped without error, and the fader keeps its previous VstId.
                continue;
            }

            next = next.WithFaderUpdate(faderId, f => f with
            {
                VstId = vstId,
            });
        }

        // With empty Mappings, the input state comes back unchanged.
        return next;
    }
}
