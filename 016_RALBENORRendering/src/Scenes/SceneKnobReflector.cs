using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Enumerates the <see cref="SceneKnob"/>s a scene instance exposes.
///
/// Discovery rule: public readable+writable, non-indexed instance properties with public
/// accessors that are neither excluded by name nor marked with
/// <see cref="SceneKnobIgnoreAttribute"/>. Attribute metadata is merged onto the result
/// if present.
/// </summary>
public static class SceneKnobReflector
{
    /// <summary>
    /// The comparison is ordinal, so only the exact casing is excluded. A property named "name"
    /// would still become a knob.
    /// </summary>
    private static readonly HashSet<string> ExcludedPropertyNames = new(StringComparer.Ordinal)
    {
        // Engine-managed scene identity and state; not user-editable parameters.
        "Name", "IsInitialized",
    };

    /// <summary>
    /// Enumerate every editable knob declared on <paramref name="target"/>'s concrete
    /// type. Inherits the runtime instance through <see cref="SceneKnob.Target"/>, so
    /// reading or writing the knob's value goes directly to the scene's live property.
    /// </summary>
    public static IReadOnlyList<SceneKnob> Enumerate(object target)
    {
        if (target is null) throw new ArgumentNullException(nameof(target));

        // Public instance reflection also returns inherited properties, so base-class properties
        // can become knobs too, subject to IsCandidate.
        var properties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var knobs = new List<SceneKnob>(properties.Length);
        foreach (var prop in properties)
        {
            if (!IsCandidate(prop)) continue;
            var attr = prop.GetCustomAttribute<SceneKnobAttribute>();
            knobs.Add(new SceneKnob(target, prop, attr));
        }
        return knobs;
    }

    private static bool IsCandidate(PropertyInfo prop)
    {
        // A read-only property such as IsInitialized, which has a private setter, fails here even
        // before the name exclusion is checked.
        if (!prop.CanRead || !prop.CanWrite) return false;
        if (ExcludedPropertyNames.Contains(prop.Name)) return false;
        if (prop.GetCustomAttribute<SceneKnobIgnoreAttribute>() is not null) return false;
        // Indexers would need arguments that SceneKnob.Value cannot supply.
        if (prop.GetIndexParameters().Length > 0) return false;

        // Skip properties declared on System.Object.
        var declarer = prop.DeclaringType;
        if (declarer is null) return false;
        if (declarer == typeof(object)) return false;

        // Only publicly visible accessors count.
        var getter = prop.GetMethod;
        var setter = prop.SetMethod;
        if (getter is null || setter is null) return false;
        // CanWrite is also true for a non-public setter, so the public-accessor check is what
        // keeps private-set properties out.
        if (!getter.IsPublic || !setter.IsPublic) return false;

        return true;
    }

    /// <summary>
    /// Enumerate a single knob by property name. Returns <see langword="null"/> if the
    /// scene doesn't declare a qualifying property of that name.
    /// </summary>
    public static SceneKnob? Find(object target, string propertyName)
    {
        if (target is null) throw new ArgumentNullException(nameof(target));
        if (propertyName is null) throw new ArgumentNullException(nameof(propertyName));

        // A type with properties that differ only in return type, for example one hidden with new,
        // makes GetProperty throw AmbiguousMatchException instead of returning null.
        var prop = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        // The same filter as Enumerate is applied, so Find never returns a knob that Enumerate
        // would leave out.
        if (prop is null || !IsCandidate(prop)) return null;

        var attr = prop.GetCustomAttribute<SceneKnobAttribute>();
        return new SceneKnob(target, prop, attr);
    }
}
