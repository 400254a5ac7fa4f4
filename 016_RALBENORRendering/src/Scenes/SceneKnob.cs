using System;
using System.Reflection;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// One tunable parameter on a scene. Wraps a <see cref="PropertyInfo"/> bound to a specific
/// scene instance, plus the metadata declared via <see cref="SceneKnobAttribute"/> (or
/// inferred from the property type when the attribute is absent).
/// </summary>
public sealed class SceneKnob
{
    public string Name { get; }
    public Type PropertyType { get; }
    public object Target { get; }
    public PropertyInfo Property { get; }
    public double Min { get; }
    public double Max { get; }
    public string? DisplayName { get; }
    public string? Group { get; }
    public bool SnapOnMorph { get; }

    /// <summary>
    /// Read or write the property value. Setter coerces incoming values via a
    /// <see cref="IConvertible"/> conversion so a caller can write a value without
    /// knowing the underlying property type. Values that can't be coerced are ignored.
    /// </summary>
    public object? Value
    {
        get => Property.GetValue(Target);
        set
        {
            if (!TryCoerce(value, out var coerced))
                return;
            Property.SetValue(Target, coerced);
        }
    }

    private bool TryCoerce(object? value, out object? coerced)
    {
        if (value is null)
        {
            coerced = null;
            // A null value is accepted only when the property can hold null: a Nullable<T> or any
            // reference type. A plain value-type property rejects it, so the write is skipped.
            return Nullable.GetUnderlyingType(PropertyType) is not null || !PropertyType.IsValueType;
        }

        // Already the right type, or assignable: pass through.
        if (PropertyType.IsInstanceOfType(value))
        {
            coerced = value;
            return true;
        }

        // Convert to the underlying type (unwrapping Nullable<T>) when possible.
        var underlying = Nullable.GetUnderlyingType(PropertyType) ?? PropertyType;
        // Both checks are needed because ChangeType converts only between IConvertible types. A
        // value such as the double 42.7 becomes the byte 43 through Convert rounding.
        if (value is IConvertible && (typeof(IConvertible).IsAssignableFrom(underlying) || underlying.IsPrimitive))
        {
            try
            {
                // Out-of-range or unparsable input throws here, for example 300 into a byte or
                // "abc" into an int, and the setter then leaves the property unchanged.
                coerced = Convert.ChangeType(value, underlying);
                return true;
            }
            catch
            {
                // Fall through - the requested coercion can't be done.
            }
        }

        coerced = null;
        return false;
    }
    internal SceneKnob(object target, PropertyInfo property, SceneKnobAttribute? attribute)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Property = property ?? throw new ArgumentNullException(nameof(property));

        Name = property.Name;
        PropertyType = property.PropertyType;

        if (attribute is not null)
        {
            // NaN is the attribute's "not set" marker, so only the bound that was left unset falls
            // back to the type default. The other bound still comes from the attribute.
            Min = double.IsNaN(attribute.Min) ? DefaultMin(PropertyType) : attribute.Min;
            Max = double.IsNaN(attribute.Max) ? DefaultMax(PropertyType) : attribute.Max;
            DisplayName = attribute.DisplayName;
            Group = attribute.Group;
            SnapOnMorph = attribute.SnapOnMorph;
        }
        else
        {
            Min = DefaultMin(PropertyType);
            Max = DefaultMax(PropertyType);
            DisplayName = null;
            Group = null;
            SnapOnMorph = false;
        }
    }

    private static double DefaultMin(Type t)
    {
        if (t == typeof(bool)) return 0;
        // Every type returns 0 as its minimum, so signed types get no negative default range.
        if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(long)) return 0;
        if (t == typeof(float) || t == typeof(double)) return 0;
        return 0;
    }

    private static double DefaultMax(Type t)
    {
        if (t == typeof(bool)) return 1;
        if (t == typeof(byte)) return 255;
        if (t == typeof(short)) return 32767;
        // A long maximum stored as a double rounds up to 2^63. Some integer values near the top of
        // the range therefore cannot be represented exactly.
        if (t == typeof(int)) return 2147483647;
        if (t == typeof(long)) return long.MaxValue;
        if (t == typeof(float) || t == typeof(double)) return 1;
        // Types that are not listed, such as enums, decimal and nullables, get the range 0..1.
        return 1;
    }
}
