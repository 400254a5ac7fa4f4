using System;
using System.Collections.Generic;
using System.Numerics;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Sources.Rhi;

namespace RALBENOR.Rendering.Core.Transitions;

/// <summary>
/// Decodes the transitioning effect's parameter bytes into its typed knob values by mapping the
/// byte 0-255 across each knob's own declared [min..max] range, then assigning via
/// <see cref="SceneKnob.Value"/>.
/// </summary>
public static class ParameterApplier
{
    /// <summary>
    /// The object whose knobs <paramref name="canvas"/> applies writes against:
    /// <see cref="RhiSceneContentSource"/>'s inner <see cref="RhiSceneContentSource.Scene"/> when
    /// that is the content type, otherwise <see cref="CanvasRenderState.GenericParameterTarget"/>.
    /// </summary>
    public static object? ResolveKnobTarget(CanvasRenderState canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Only a scene source redirects to its inner Scene; every other source uses the canvas's
        // generic target, which may be null.
        return canvas.Source is RhiSceneContentSource rhiSource
            ? rhiSource.Scene
            : canvas.GenericParameterTarget;
    }

    /// <summary>
    /// Applies <paramref name="targetBytes"/> (keyed by <see cref="SceneKnob.Name"/>) across every
    /// <see cref="SceneKnob"/> reflected off the canvas's resolved knob target that has a matching
    /// entry. A knob absent from <paramref name="targetBytes"/>, or one whose byte→value conversion
    /// or <see cref="SceneKnob.Value"/> assignment throws, is silently skipped, so one
    /// un-applicable field never aborts the rest.
    /// </summary>
    public static void ApplyParameters(CanvasRenderState canvas, IReadOnlyDictionary<string, byte> targetBytes)
    {
        var target = ResolveKnobTarget(canvas);
        foreach (var knob in SceneKnobReflector.Enumerate(target))
        {
            // A missing name is not an error; that knob keeps its current value.
            if (!targetBytes.TryGetValue(knob.Name, out var b))
            {
                continue;
            }

            try
            {
                knob.Value = ByteToKnobValue(knob, b);
            }
            catch
            {
                // Conversion or setter failure must not abort the remaining fields.
            }
        }
    }

    /// <summary>
    /// Maps a stored 0-255 parameter byte into a knob's working-domain value by scaling it over
    /// <paramref name="knob"/>'s own declared [Min..Max] range and converting the result to the
    /// knob's declared type: integral types are rounded to nearest (byte clamped to 0-255), a bool
    /// is true when the scaled value is at least 0.5. A Vector2/Vector3/Vector4 knob is decoded on
    /// its X component only and the remaining components are carried over from the knob's current
    /// value. Any other type returns the knob's current value unchanged.
    /// </summary>
    public static object? ByteToKnobValue(SceneKnob knob, byte b)
    {
        // Worked example: b = 128, Min = 0, Max = 10 gives c ≈ 0.502 and scaled ≈ 5.02. b = 0
        // always yields Min and b = 255 yields Max, even when Max is below Min.
        var c = b / 255.0;
        var scaled = knob.Min + (c * (knob.Max - knob.Min));
        var t = knob.PropertyType;
        if (t == typeof(float))
        {
            return (float)scaled;
        }

        if (t == typeof(double))
        {
            return scaled;
        }

        if (t == typeof(int))
        {
            // Math.Round rounds half to even by default, so an exact .5 goes to the even
            // neighbour.
            return (int)Math.Round(scaled);
        }

        if (t == typeof(short))
        {
            return (short)Math.Round(scaled);
        }

        if (t == typeof(long))
        {
            return (long)Math.Round(scaled);
        }

        if (t == typeof(byte))
        {
            return (byte)Math.Clamp((int)Math.Round(scaled), 0, 255);
        }

        if (t == typeof(bool))
        {
            // With Min = 0 and Max = 1, b = 127 (0.498) gives false and b = 128 (0.502) gives
            // true.
            return scaled >= 0.5;
        }

        if (t == typeof(Vector2))
        {
            // A current value that is null or not a Vector2 contributes zero for Y.
            var v = knob.Value as Vector2? ?? default;
            return new Vector2((float)scaled, v.Y);
        }

        if (t == typeof(Vector3))
        {
            var v = knob.Value as Vector3? ?? default;
            return new Vector3((float)scaled, v.Y, v.Z);
        }

        if (t == typeof(Vector4))
        {
            var v = knob.Value as Vector4? ?? default;
            return new Vector4((float)scaled, v.Y, v.Z, v.W);
        }

        // Unsupported types return the current value, so assigning the result changes nothing.
        return knob.Value;
    }
}
