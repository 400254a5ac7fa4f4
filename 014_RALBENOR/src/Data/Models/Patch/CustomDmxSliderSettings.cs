/*
 * Holds a custom DMX slider's name, type and value mappings as init-only settings with value
 * equality. Equals and GetHashCode both use the same four members, so equal instances hash alike.
 * Clone copies the three properties into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.Patch;

public sealed class CustomDmxSliderSettings : IEquatable<CustomDmxSliderSettings>
{
    public DmxValueMapping[] Mappings { get; init; }
    public string Name { get; init; }
    public string Type { get; init; }

    /// <summary>
    /// Used by Equals and mixed into the hash; in this sealed class it is always the same type.
    /// </summary>
    private System.Type EqualityContract => typeof(CustomDmxSliderSettings);

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(CustomDmxSliderSettings));
        builder.Append(" { ");
        // AppendFields always returns true, so the output is like "CustomDmxSliderSettings { Type
        // = t, Mappings = …, Name = n }".
        if (AppendFields(builder))
        {
            builder.Append(" ");
        }
        builder.Append("}");

        return builder.ToString();
    }

    private bool AppendFields(StringBuilder stringBuilder)
    {
        stringBuilder.Append($"{nameof(Type)} = {Type}");
        // Interpolating an array prints its type name, not its elements.
        stringBuilder.Append($", {nameof(Mappings)} = {Mappings}");
        stringBuilder.Append($", {nameof(Name)} = {Name}");
        return true;
    }

    public static bool operator !=(CustomDmxSliderSettings left, CustomDmxSliderSettings right) => !(left == right);

    public static bool operator ==(CustomDmxSliderSettings left, CustomDmxSliderSettings right)
    {
        // Covers both sides being null, which gives true; a null left with a non-null right gives
        // false.
        if (ReferenceEquals(left, right)) return true;
        if (left is null) return false;

        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // The array adds its reference hash, matching the reference comparison in Equals.
        return (((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295
            + EqualityComparer<DmxValueMapping[]>.Default.GetHashCode(Mappings)) * -1521134295
            + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295
            + EqualityComparer<string>.Default.GetHashCode(Type));
    }

    public override bool Equals(object obj) => Equals(obj as CustomDmxSliderSettings);

    /// <summary>
    /// Mappings compare by array reference, so two instances with equal contents in separate arrays
    /// are unequal.
    /// </summary>
    public bool Equals(CustomDmxSliderSettings other)
        => other != null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<DmxValueMapping[]>.Default.Equals(Mappings, other.Mappings)
        && EqualityComparer<string>.Default.Equals(Name, other.Name)
        && EqualityComparer<string>.Default.Equals(Type, other.Type);

    public CustomDmxSliderSettings Clone() => new(this);

    /// <summary>
    /// The clone shares the original's mappings array rather than copying it.
    /// </summary>
    private CustomDmxSliderSettings(CustomDmxSliderSettings original)
    {
        Mappings = original.Mappings;
        Type = original.Type;
        Name = original.Name;
    }

    public CustomDmxSliderSettings()
    {
        // New instances start with empty values rather than nulls.
        Mappings = Array.Empty<DmxValueMapping>();
        Name = string.Empty;
        Type = string.Empty;
    }
}
