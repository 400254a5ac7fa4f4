/*
 * Holds an immutable snapshot of one DMX slider's settings (its value mappings, name and type),
 * with value-based equality, hashing, printing and copying, and converts to and from the mutable
 * DmxSliderSettings model. ConvertToState copies the model's mappings into an immutable list and
 * ConvertToModel copies them back into a new List, so later edits on either side do not leak into
 * the other. Equality and hashing both use the same four parts: the exact runtime type, Mappings,
 * Name and Type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public sealed class DmxSliderSettingsState : IEquatable<DmxSliderSettingsState>
{
    private System.Type EqualityContract => typeof(DmxSliderSettingsState);

    public ImmutableListWithValueSemantics<DmxValueMapping> Mappings { get; init; } = new();
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;

    public DmxSliderSettingsState()
    {
    }

    /// <summary>
    /// Throws when the model is null; the immutable copy of the mappings keeps this state from
    /// changing when the model's list is edited later.
    /// </summary>
    public static DmxSliderSettingsState ConvertToState(DmxSliderSettings dmxSliderSettings)
    {
        Guard.IsNotNull(dmxSliderSettings);

        var mappings = dmxSliderSettings.Mappings.ToImmutableList().WithValueSemantics();

        return new DmxSliderSettingsState { Mappings = mappings, Name = dmxSliderSettings.Name, Type = dmxSliderSettings.Type };
    }

    public static DmxSliderSettings ConvertToModel(DmxSliderSettingsState dmxSliderSettings)
    {
        Guard.IsNotNull(dmxSliderSettings);

        // ToList builds a new mutable list, so the caller can change the returned model's mappings
        // without touching this state.
        var mappings = dmxSliderSettings.Mappings.ToList();

        return new DmxSliderSettings { Mappings = mappings, Name = dmxSliderSettings.Name, Type = dmxSliderSettings.Type };
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(DmxSliderSettingsState));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(" ");
        }

        builder.Append("}");
        return builder.ToString();
    }

    /// <summary>
    /// Output looks like "DmxSliderSettingsState { Name = A, Type = B, Mappings = ... }", where
    /// Mappings is printed through its own ToString.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if printing
        // nests too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append((object?)Name);

        builder.Append(", ");

        builder.Append(nameof(Type));
        builder.Append(" = ");
        builder.Append((object?)Type);

        builder.Append(", ");

        builder.Append(nameof(Mappings));
        builder.Append(" = ");
        builder.Append((object?)Mappings);
        return true;
    }

    public static bool operator !=(DmxSliderSettingsState? left, DmxSliderSettingsState? right) => !(left == right);

    /// <summary>
    /// Both null gives true; with only left null, right.Equals(null) gives false; otherwise
    /// left.Equals decides.
    /// </summary>
    public static bool operator ==(DmxSliderSettingsState? left, DmxSliderSettingsState? right) => left?.Equals(right) ?? right?.Equals(left) ?? true;

    /// <summary>
    /// Must stay in step with Equals: a member added to one needs adding to the other, or equal
    /// objects could hash differently.
    /// </summary>
    public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<ImmutableListWithValueSemantics<DmxValueMapping>>.Default.GetHashCode(Mappings)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Type);

    public override bool Equals(object? obj) => Equals(obj as DmxSliderSettingsState);

    public bool Equals(DmxSliderSettingsState? other) => ReferenceEquals(this, other) || (other is not null && (EqualityContract == other.EqualityContract && EqualityComparer<ImmutableListWithValueSemantics<DmxValueMapping>>.Default.Equals(Mappings, other.Mappings) && EqualityComparer<string>.Default.Equals(Name, other.Name)) && EqualityComparer<string>.Default.Equals(Type, other.Type));

    public DmxSliderSettingsState Clone() => new DmxSliderSettingsState(this);

    /// <summary>
    /// Mappings is shared by reference, not copied; this is safe only because the list is
    /// immutable.
    /// </summary>
    private DmxSliderSettingsState(DmxSliderSettingsState original)
    {
        Mappings = original.Mappings;
        Name = original.Name;
        Type = original.Type;
    }
}
