using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Horizontal bar whose <see cref="BarSlot.Fill"/> child takes the width the
/// rigid Start/End children don't claim, so the bar spans its host at any width.
///
/// When the rigid children can no longer all fit, compactable descendants
/// collapse into icon-only form in their compacting order. See
/// <see cref="CompactingPlan"/>.
/// </summary>
public sealed class CompactingBar : Panel
{
  public static readonly AttachedProperty<BarSlot> SlotProperty =
    AvaloniaProperty.RegisterAttached<CompactingBar, Control, BarSlot>("Slot", BarSlot.Start);
    
  /// <summary>
  /// Compacting order, independent of <see cref="SlotProperty"/>: lower values
  /// collapse first. Only controls with a value above zero take part.
  /// </summary>
  public static readonly AttachedProperty<int> CompactOrderProperty =
    AvaloniaProperty.RegisterAttached<CompactingBar, Control, int>("CompactOrder");

  static CompactingBar()
  {
    // In expanded form the children may be wider than the bar's available width.
    ClipToBoundsProperty.OverrideDefaultValue<CompactingBar>(true);

    // A child's slot changes how the bar measures and arranges it.
    AffectsParentMeasure<CompactingBar>(SlotProperty);
  }

  public static BarSlot GetSlot(Control control) => control.GetValue(SlotProperty);
  public static void SetSlot(Control control, BarSlot value) => control.SetValue(SlotProperty, value);
  
  public static int GetCompactOrder(Control control) => control.GetValue(CompactOrderProperty);
  public static void SetCompactOrder(Control control, int value) => control.SetValue(CompactOrderProperty, value);

  /// <summary>
  /// Measures the Start/End children first so the plan sees their widths in their current states.
  /// Then it settles compaction, and only after that gives the Fill child what is left.
  /// </summary>
  protected override Size MeasureOverride(Size availableSize)
  {
    var endWidth = MeasureEnds(availableSize.Height);

    // Only once the width is actually bounded, and only for controls that
    // opted in by giving themselves a CompactOrder.
    if (!double.IsInfinity(availableSize.Width))
    {
      // Searches all visual descendants, not just direct children, so compactable controls nested
      // inside a slot also take part.
      var aware = this.GetVisualDescendants().OfType<Control>()
        .Where(c => c is ICompactable && GetCompactOrder(c) > 0)
        .ToList();

      foreach (var c in aware)
      {
        // A hidden item goes back to expanded form, so it reappears at full width and is then
        // judged again like the rest.
        if (!c.IsEffectivelyVisible)
          ((ICompactable)c).IsCompact = false;
      }

      // The index tags each item with its visual-tree order. Items with equal CompactOrder
      // collapse in that order.
      var items = aware.Where(c => c.IsEffectivelyVisible)
        .Select((c, i) => (c, i))
        .OrderBy(x => GetCompactOrder(x.c)).ThenBy(x => x.i)
        .Select(x => (ICompactable)x.c)
        .ToList();

      var compact = CompactingPlan.Choose(availableSize.Width, endWidth,
        items.Select(i => new CompactingPlan.Item(i.CompactSaving, i.IsCompact)).ToList());

      // Only actual flips are written back, so an unchanged decision doesn't touch IsCompact.
      bool changed = false;
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].IsCompact != compact[i])
        {
          items[i].IsCompact = compact[i];
          changed = true;
        }
      }

      // Re-measure whenever a decision changed, so the end widths reflect the
      // new compact states.
      if (changed)
        endWidth = MeasureEnds(availableSize.Height);
    }

    // Fill children are left out here because they have not been measured yet for this pass. An
    // empty bar gets height 0.
    var height = Children.Where(c => GetSlot(c) != BarSlot.Fill)
      .Select(c => c.DesiredSize.Height).DefaultIfEmpty().Max();
    var fill = 0d;
    foreach (var c in Children.Where(c => GetSlot(c) == BarSlot.Fill))
    {
      // The Fill child gets whatever the ends leave, clamped at 0 when the ends alone overflow the
      // bar.
      double fillWidth = double.IsInfinity(availableSize.Width)
        ? double.PositiveInfinity
        : System.Math.Max(0, availableSize.Width - endWidth);
      c.Measure(new Size(fillWidth, availableSize.Height));
      fill = System.Math.Max(fill, c.DesiredSize.Width);
      height = System.Math.Max(height, c.DesiredSize.Height);
    }

    return new Size(
      // Unbounded width means the bar sizes to its content.
      double.IsInfinity(availableSize.Width) ? endWidth + fill : System.Math.Min(availableSize.Width, endWidth + fill),
      height);
  }

  protected override Size ArrangeOverride(Size finalSize)
  {
    double left = 0;
    // Start children stack from the left edge in child order.
    foreach (var c in Children.Where(c => GetSlot(c) == BarSlot.Start))
    {
      c.Arrange(new Rect(left, 0, c.DesiredSize.Width, finalSize.Height));
      left += c.DesiredSize.Width;
    }
    double right = finalSize.Width;
    // End children are walked in reverse, so the last End child sits at the right edge and child
    // order still reads left to right.
    foreach (var c in Children.Where(c => GetSlot(c) == BarSlot.End).Reverse())
    {
      right -= c.DesiredSize.Width;
      c.Arrange(new Rect(right, 0, c.DesiredSize.Width, finalSize.Height));
    }
    // Fill spans the gap between the two groups. If the groups overlap, it gets zero width.
    var fillWidth = System.Math.Max(0, right - left);
    foreach (var c in Children.Where(c => GetSlot(c) == BarSlot.Fill))
      c.Arrange(new Rect(left, 0, fillWidth, finalSize.Height));
    return finalSize;
  }

  private double MeasureEnds(double height)
  {
    var end = 0d;
    foreach (var c in Children.Where(c => GetSlot(c) != BarSlot.Fill))
    {
      c.Measure(new Size(double.PositiveInfinity, height));
      end += c.DesiredSize.Width;
    }
    return end;
  }
}

/// <summary>
/// The compact/expanded decision, with the measuring taken out of it.
/// </summary>
/// <remarks>
/// The full width is the measured width plus the savings of the items that are
/// currently compact. Items are then collapsed one at a time, in compacting
/// order, until the remaining width fits. While an item that is already compact
/// (or one ahead of it) is considered, an extra <see cref="Hysteresis"/> margin
/// is required, so items don't flip back and forth at the boundary.
/// </remarks>
public static class CompactingPlan
{
  /// <summary>
  /// Margin, in device-independent pixels, that must be free before an item at
  /// or ahead of the last currently compact one is allowed to expand again.
  /// </summary>
  public const double Hysteresis = 4;

  /// <param name="available">Width the whole bar has.</param>
  /// <param name="width">
  /// The measured width of the Start/End children in their current states.
  /// </param>
  /// <param name="items">In compacting order — first to collapse first.</param>
  /// <returns>Each item's decision, in that same order: <c>true</c> = compact.</returns>
  public static bool[] Choose(double available, double width, IReadOnlyList<Item> items)
  {
    // Adds back the savings of already compact items, giving the width with every item expanded.
    // Example: measured 90 with item 0 (saving 20) compact gives 110.
    var sum = width + items.Where(i => i.IsCompact).Sum(i => i.Saving);

    // Holds one past the index of the last compact item. It is 0 when none is compact.
    var anyCompact = 0;
    for (int i = 0; i < items.Count; i++)
      if (items[i].IsCompact) anyCompact = i + 1;

    var count = 0;
    for (; count < items.Count; count++)
    {
      // Example: available 100, savings [20, 15], item 0 compact, sum 110. At count 0 the margin
      // is 4, 110 > 96, so sum becomes 90. At count 1 the margin is 0, 90 ≤ 100, so the loop
      // stops. Result: [true, false].
      var margin = count < anyCompact ? Hysteresis : 0;
      if (sum <= available - margin) break;
      sum -= items[count].Saving;
    }

    // Always a prefix of the compacting order: the first count items are compact and the rest are
    // expanded.
    return items.Select((_, i) => i < count).ToArray();
  }

  /// <param name="Saving">Width this child gives back in icon-only form.</param>
  /// <param name="IsCompact">its current state — compaction holds state across the pass</param>
  public readonly record struct Item(double Saving, bool IsCompact);
}
