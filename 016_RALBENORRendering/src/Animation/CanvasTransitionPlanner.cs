using System;
using System.Collections.Generic;
using System.Numerics;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Core.Transitions;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// Builds a <see cref="TransitionPlan"/> for the three pieces of whole-Canvas animation work the
/// preset/alpha-fade system needs: a crossfade between two canvases, a single-canvas alpha fade,
/// and a parameter-knob morph. Every operation only mutates plain C# properties; knobs are
/// discovered through <see cref="SceneKnobReflector"/>.
/// </summary>
/// <remarks>
/// <para><b>Cancellation convention.</b> Recomposing in the middle of an ongoing transition
/// simply calls <see cref="TransitionRunner.Install"/> with a new plan: the previous plan's
/// <see cref="TransitionPlan.OnComplete"/> (if any) runs immediately, and the previous plan is
/// no longer ticked.</para>
/// </remarks>
public static class CanvasTransitionPlanner
{
    /// <summary>
    /// Builds a crossfade between two canvases: <paramref name="fadingOut"/>'s alpha tweens
    /// toward 0 while <paramref name="fadingIn"/>'s alpha tweens toward 1.
    /// <paramref name="onCompleteDestroyOldCanvas"/>, if supplied, becomes the plan's completion
    /// callback.
    /// </summary>
    public static TransitionPlan ForCrossfade(
        CanvasRenderState fadingOut,
        CanvasRenderState fadingIn,
        double durationSec,
        Action? onCompleteDestroyOldCanvas = null)
    {
        ArgumentNullException.ThrowIfNull(fadingOut);
        ArgumentNullException.ThrowIfNull(fadingIn);

        // Start values are captured now, when the plan is built, not at the first tick. Both
        // tweens use the default EaseInOutCubic and share one duration, so they stay in step.
        var outTween = TweenStep.Create(fadingOut.Alpha, 0.0, durationSec, v => fadingOut.Alpha = v);
        var inTween = TweenStep.Create(fadingIn.Alpha, 1.0, durationSec, v => fadingIn.Alpha = v);
        // The callback runs when both tweens finish, or earlier if the runner replaces this plan.
        return new TransitionPlan([outTween, inTween]) { OnComplete = onCompleteDestroyOldCanvas };
    }

    /// <summary>
    /// Tweens <paramref name="canvas"/>'s alpha toward <paramref name="to"/> over
    /// <paramref name="durationSec"/>. When <paramref name="from"/> is supplied, sets the
    /// canvas's alpha to that value first — used when fading in from 0 — otherwise the tween
    /// starts from the canvas's current alpha.
    /// </summary>
    public static TransitionPlan ForAlphaFade(
        CanvasRenderState canvas,
        double to,
        double durationSec,
        Action? onComplete = null,
        double? from = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Writing from before the start is captured makes the canvas and the tween agree before
        // the first tick.
        if (from is { } f)
        {
            canvas.Alpha = f;
        }

        var tween = TweenStep.Create(from ?? canvas.Alpha, to, durationSec, v => canvas.Alpha = v);
        return new TransitionPlan([tween]) { OnComplete = onComplete };
    }

    /// <summary>
    /// Morphs a canvas's knobs toward a preset's target bytes. Only canvases whose source is a
    /// <see cref="RhiSceneContentSource"/> are morphed; any other canvas yields an empty plan. A
    /// non-snap knob with a matching byte builds its own <see cref="TweenStep"/>, tweening its
    /// native type linearly from its current value to the byte-decoded target. A knob with
    /// <see cref="SceneKnob.SnapOnMorph"/> set is instead assigned the byte-decoded target
    /// directly and synchronously, with no tween and no <see cref="TransitionPlan"/> entry. Knobs
    /// without a matching byte, or whose target equals their current value, are skipped.
    /// </summary>
    public static TransitionPlan ForKnobMorph(
        CanvasRenderState canvas,
        IReadOnlyDictionary<string, byte> targetBytes,
        double durationSec)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(targetBytes);

        var steps = new List<ITweenTickable>();
        // Other canvases get an empty plan, which is already complete and runs its OnComplete on
        // the runner's first tick.
        if (canvas.Source is not RhiSceneContentSource sceneSource)
        {
            return new TransitionPlan(steps);
        }

        var target = sceneSource.Scene;
        var snapApplied = 0;
        var skippedNoDelta = 0;
        foreach (var knob in SceneKnobReflector.Enumerate(target))
        {
            if (!targetBytes.TryGetValue(knob.Name, out var b))
            {
                // Knobs absent from targetBytes are logged under the same no-delta count.
                skippedNoDelta++;
                continue;
            }

            // Snap knobs change immediately, while the plan is being built, even if the plan is
            // never installed or ticked.
            if (knob.SnapOnMorph)
            {
                var snapValue = ParameterApplier.ByteToKnobValue(knob, b);
                if (snapValue is not null)
                {
                    SetKnobValueQuietly(knob, snapValue);
                }

                // Counted even when the value was null or the setter failed quietly.
                snapApplied++;
                continue;
            }

            if (TryCreateByteTween(knob, b, durationSec) is { } t)
            {
                steps.Add(t);
            }
            else
            {
                skippedNoDelta++;
            }
        }

        ClaudeDebugLog.Write(
            $"CanvasTransitionPlanner.ForKnobMorph.result scene={sceneSource.Scene?.GetType().Name} durationSec={durationSec} " +
            $"stepCount={steps.Count} snapApplied={snapApplied} skippedNoDelta={skippedNoDelta}");
        return new TransitionPlan(steps);
    }

    private static TweenStep? TryCreateByteTween(SceneKnob knob, byte b, double durationSec)
    {
        var current = knob.Value;
        var targetValue = ParameterApplier.ByteToKnobValue(knob, b);
        // ByteToKnobValue returns the knob's declared type, so this compares like boxed types. An
        // unchanged knob adds no step.
        if (Equals(current, targetValue))
        {
            return null;
        }

        // A null current or target value has no sane endpoint for a numeric lerp; skip rather
        // than guess.
        if (current is null || targetValue is null)
        {
            return null;
        }

        // Precondition: knob.Value must be boxed as exactly PropertyType, otherwise the unboxing
        // casts below throw InvalidCastException out of ForKnobMorph.
        var t = knob.PropertyType;
        // Morphs always tween linearly on the knob's native numeric type.
        Func<double, double> easing = Easing.Linear;

        if (t == typeof(double))
        {
            return TweenStep.Create((double)current, (double)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(float))
        {
            return TweenStep.Create((float)current, (float)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(int))
        {
            return TweenStep.Create((int)current, (int)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(byte))
        {
            return TweenStep.Create((byte)current, (byte)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(Vector2))
        {
            return TweenStep.Create((Vector2)current, (Vector2)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(Vector3))
        {
            return TweenStep.Create((Vector3)current, (Vector3)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        if (t == typeof(Vector4))
        {
            return TweenStep.Create((Vector4)current, (Vector4)targetValue, durationSec, v => SetKnobValueQuietly(knob, v), easing);
        }

        // Types without a branch here, such as short, long and bool, get no tween and stay
        // unchanged unless the knob snaps.
        return null;
    }

    /// <summary>
    /// Assigns <paramref name="value"/> to <paramref name="knob"/>, swallowing any conversion or
    /// setter failure so one un-constructible setpoint can never abort a transition's whole
    /// <see cref="TransitionPlan.Tick(double)"/> call or the rest of the tween set.
    /// </summary>
    private static void SetKnobValueQuietly(SceneKnob knob, object? value)
    {
        try
        {
            // Runs on every tick of a step, so a setter that keeps failing fails quietly on each
            // frame.
            knob.Value = value;
        }
        catch
        {
            // Conversion or setter failure must not abort the remaining fields.
        }
    }
}
