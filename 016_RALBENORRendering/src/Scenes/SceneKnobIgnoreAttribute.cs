using System;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Hides a public scene property from knob enumeration even though it would otherwise
/// be picked up by <c>BindingFlags.Public | Instance</c> reflection. Use for state
/// exposed publicly for diagnostics which should not appear as a user-editable control.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SceneKnobIgnoreAttribute : Attribute { }
