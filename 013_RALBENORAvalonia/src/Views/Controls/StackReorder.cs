using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// visual pieces of the drag-reorder glide in <see cref="VerticalStackPanel"/>.
/// slot math runs on layout (pre-transform) bounds; the gliding itself is
/// render-transform only, so it never perturbs the measurements in flight.
/// </summary>
public static class StackReorder {
    /// <summary>length of the release glide and the resync transitions.</summary>
    public const double AnimationDurationMs = 150;

    /// <summary>
    /// slot owning the pointer height: nearest layout-bounds center. stops the
    /// target flickering while the pointer sits on a boundary.
    /// </summary>
    public static int NearestIndex(IReadOnlyList<Rect> bounds, double pointerY, int fallback) {
        if (bounds.Count == 0) { return fallback; }
        var best = fallback;
        var bestDist = double.MaxValue;
        for (var i = 0; i < bounds.Count; i++) {
            var dist = Math.Abs(pointerY - bounds[i].Center.Y);
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        return best;
    }

    /// <summary>
    /// shift per container (index-aligned to <paramref name="bounds"/>) for
    /// child <paramref name="sourceIndex"/> as if dropped at
    /// <paramref name="targetIndex"/>: every other child glides so its occupied
    /// range matches the simulated layout, sizes included, so variable heights
    /// shift their neighbors by ±(height + gap). the dragged slot itself stays at zero.
    /// </summary>
    public static double[] Shifts(IReadOnlyList<Rect> bounds, int sourceIndex, int targetIndex) {
        var count = bounds.Count;
        var shifts = new double[count];
        if (count == 0) { return shifts; }

        // the source keeps its slot in the simulated layout: the other heights in
        // order, the source spliced at `targetIndex`.
        var order = new List<int>(count);
        for (var i = 0; i < count; i++) { if (i != sourceIndex) { order.Add(i); } }
        // Clamping lets a target past the end append the source, and a negative one put it first.
        var slot = Math.Clamp(targetIndex, 0, order.Count);
        order.Insert(slot, sourceIndex);

        // recover the panel gap from the layout so the simulated layout matches it.
        var gap = count >= 2 ? bounds[1].Y - (bounds[0].Y + bounds[0].Height) : 0;
        var y = bounds[0].Y;
        for (var i = 0; i < order.Count; i++) {
            var at = order[i];
            // Each child's shift is its simulated top minus its layout top. E.g. heights 40 and
            // 20, gap 8, source 0 dropped at 1: child 1 moves from 48 to 0, shift -48.
            if (at != sourceIndex) { shifts[at] = y - bounds[at].Y; }
            // The source's height still advances y, so children after the drop slot leave room for
            // it.
            y += bounds[at].Height + gap;
        }

        return shifts;
    }

    /// <summary>
    /// the dragged child's own shift when dropped at slot
    /// <paramref name="targetIndex"/>.
    /// </summary>
    public static double SourceShift(IReadOnlyList<Rect> bounds, int sourceIndex, int targetIndex) {
        var count = bounds.Count;
        if (count == 0 || sourceIndex < 0 || sourceIndex >= count) { return 0; }
        var gap = count >= 2 ? bounds[1].Y - (bounds[0].Y + bounds[0].Height) : 0;
        // Unlike Shifts, the slot is capped at count - 1, the last position the source can occupy.
        var slot = Math.Clamp(targetIndex, 0, count - 1);
        var y = bounds[0].Y;
        // Walks the non-source children that sit above the drop slot, summing their heights plus
        // gaps; the source itself is skipped so its own height never counts.
        for (int i = 0, occupied = 0; i < count && occupied < slot; i++) {
            if (i == sourceIndex) { continue; }
            y += bounds[i].Height + gap;
            occupied++;
        }
        return y - bounds[sourceIndex].Y;
    }

    /// <summary>
    /// glides each child to its shift. the dragged child is excluded.
    /// </summary>
    public static void Apply(IReadOnlyList<Control> children, IReadOnlyList<double> shifts, int sourceIndex) {
        for (var i = 0; i < children.Count && i < shifts.Count; i++) {
            if (i == sourceIndex) { continue; }
            SetShift(children[i], shifts[i]);
        }
    }

    /// <summary>
    /// sets the child's vertical shift; magnitudes under half a pixel clear the
    /// transform so an at-rest child stays untouched.
    /// </summary>
    public static void SetShift(Control control, double dy) {
        // Below half a pixel the transform is dropped to null rather than set to a zero translate.
        control.RenderTransform = Math.Abs(dy) < 0.5
            ? null
            : TransformOperations.Parse(FormattableString.Invariant($"translate(0px, {dy}px)"));
    }

    /// <summary>
    /// installs a glide transition on every child but the dragged one and records
    /// each on <paramref name="into"/> for <see cref="RemoveTransitions"/>.
    /// </summary>
    public static void AddTransitions(IEnumerable<Control> children, Control exclude, bool animate,
        List<(Control Control, TransformOperationsTransition Transition)> into) {
        // Without animation nothing is installed or recorded, and shifts then apply instantly.
        if (!animate) { return; }
        foreach (var child in children) {
            if (ReferenceEquals(child, exclude)) { continue; }
            var transition = new TransformOperationsTransition {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(AnimationDurationMs),
                Easing = new QuadraticEaseOut(),
            };
            // Creates the transitions list only when the child has none, so existing transitions
            // stay.
            child.Transitions ??= [];
            child.Transitions.Add(transition);
            // Records each pair so RemoveTransitions removes exactly these instances and nothing
            // else.
            into.Add((child, transition));
        }
    }

    /// <summary>
    /// removes the transitions added by <see cref="AddTransitions"/> and clears
    /// each child's render transform, so the children read the committed layout
    /// again without gliding there.
    /// </summary>
    public static void RemoveTransitions(List<(Control Control, TransformOperationsTransition Transition)> transitions) {
        foreach (var (control, transition) in transitions) {
            // The transition is removed before the transform is cleared, so the reset snaps
            // instead of gliding back.
            control.Transitions?.Remove(transition);
            control.RenderTransform = null;
        }
        transitions.Clear();
    }
}
