/*
 * Lays child controls out left to right in rows that wrap at AvailableWidth. In ByFillingSpace the
 * children keep collection order, and gaps left at row ends are refilled by later children that
 * fit. In ByWeight the children are sorted by the Weight of their content. MeasureOverride and
 * ArrangeOverride repeat the same cursor and row rules, and measure also records each child's
 * constraint in a cache that is pruned as children leave. The reported size is never smaller than
 * AvailableWidth by AvailableHeight, and keyboard navigation moves between children by index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using RALBENOR.Data.Fixtures;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace RALBENOR.Avalonia.Views;

public class FlexiblePanel : Canvas, INavigableContainer
{
    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<FlexiblePanel, double>(nameof(Gap));

    public double Gap
    {
        get { return GetValue(GapProperty); }
        set { SetValue(GapProperty, value); }
    }

    static FlexiblePanel()
    {
        // Only these three properties start a new measure pass when changed; AvailableHeight is
        // read during layout but is not in this list.
        AffectsMeasure<FlexiblePanel>(GapProperty, AvailableWidthProperty, OrderProperty);
    }

    // índice: control filho -> tamanho requisitado
    private readonly ConcurrentDictionary<Control, Size> _measuredChilds =
        new ConcurrentDictionary<Control, Size>();
    /// <summary>
    /// Set while CleanCachedMeasuredChilds runs, so a nested call returns at once instead of
    /// walking the cache again.
    /// </summary>
    private bool _isCleaningCachedMeasuredChilds = false;

    private Size _lastMeasuredSize;
    private Size _lastMeasuredSizeResult;

    /// <summary>
    /// Row wrap width for both layout passes and the minimum reported width; the layout slot passed
    /// in by the parent changes neither.
    /// </summary>
    public static readonly StyledProperty<double> AvailableWidthProperty =
        AvaloniaProperty.Register<FlexiblePanel, double>(
            nameof(AvailableWidth), 100d);

    public static readonly StyledProperty<double> AvailableHeightProperty =
        AvaloniaProperty.Register<FlexiblePanel, double>(
            nameof(AvailableHeight), 100d);

    public double AvailableWidth
    {
        get { return GetValue(AvailableWidthProperty); }
        set { SetValue(AvailableWidthProperty, value); }
    }

    public double AvailableHeight
    {
        get { return GetValue(AvailableHeightProperty); }
        set { SetValue(AvailableHeightProperty, value); }
    }

    /// <summary>
    /// Defaults to ByFillingSpace; any other value matches neither branch, so no child is measured
    /// or placed.
    /// </summary>
    public static readonly StyledProperty<FlexiblePanelOrder> OrderProperty =
        AvaloniaProperty.Register<FlexiblePanel, FlexiblePanelOrder>(
            nameof(Order), FlexiblePanelOrder.ByFillingSpace);

    public FlexiblePanelOrder Order
    {
        get { return GetValue(OrderProperty); }
        set { SetValue(OrderProperty, value); }
    }

    /// <summary>
    /// Removes cache entries for controls no longer in Children. Stale keys are gathered in one
    /// loop and removed with TryRemove in a second.
    /// </summary>
    private void CleanCachedMeasuredChilds()
    {
        if (_isCleaningCachedMeasuredChilds)
        {
            return;
        }

        try
        {
            _isCleaningCachedMeasuredChilds = true;

            List<Control> childs = new List<Control>();
            foreach (var measuredChild in _measuredChilds)
            {
                if (!Children.Contains(measuredChild.Key))
                {
                    childs.Add(measuredChild.Key);
                }
            }

            foreach (Control child in childs)
            {
                Size removedChild;
                _measuredChilds.TryRemove(child, out removedChild);
            }
        }
        finally
        {
            _isCleaningCachedMeasuredChilds = false;
        }
    }

    private Size _lastAvailableSizeFromProperties;

    private void StartCleanCachedMeasuredChilds()
    {
        // Prunes only when the cache holds more than ten entries beyond the current child count;
        // e.g. with 5 children, cleaning starts at 16 cached entries.
        if (_measuredChilds.Count > Children.Count + 10)
        {
            CleanCachedMeasuredChilds();
        }
    }

    protected override Size MeasureOverride(Size availableSz)
    {
        // The parent's availableSz is only stored; wrapping and the minimum result come from the
        // AvailableWidth and AvailableHeight properties.
        Size availableSize = new Size(AvailableWidth, AvailableHeight);
        var order = Order;
        return MeasureChildren(availableSz, availableSize, order, Children);
    }

    /// <summary>
    /// Walks the children with the cursor nextPosition, which advances by each child's truncated
    /// width and wraps to a new row when the width left is too small. finalWidth and finalHeight
    /// track the right and bottom extents.
    /// </summary>
    private Size MeasureChildren(Size availableSz, Size availableSize, FlexiblePanelOrder order, IEnumerable<Control> children)
    {
        Size result;

        Position nextPosition = new Position();
        List<Area> lostSpaces = new List<Area>();
        float finalWidth = 0;
        float finalHeight = 0;
        bool firstChild = true;
        double maxWidth = double.PositiveInfinity;
        double maxHeight = double.PositiveInfinity;
        // Children are measured with infinite space, so each reports its natural size for the row
        // logic to place.
        Size sizeToMeasure = new Size(maxWidth, maxHeight);

        if (order == FlexiblePanelOrder.ByWeight)
        {
            // Sorting casts every child to ContentControl, so any other child type throws
            // InvalidCastException here; ArrangeOverride sorts by the same key, so both passes see
            // one order.
            foreach (Control child in children.OrderBy(x => (((ContentControl)x).Content as IWeight)?.Weight))
            {
                // The child is measured only when it is first added to the cache; on later passes
                // the update delegate just stores the constraint, so the earlier DesiredSize is
                // reused.
                _measuredChilds.AddOrUpdate(child, (key) =>
                {
                    child.Measure(sizeToMeasure);
                    return sizeToMeasure;
                }, (k, v) =>
                {
                    return sizeToMeasure;
                });

                Size childDesiredSize = child.DesiredSize;
                // The first child always opens the first row, even if wider than AvailableWidth.
                // After that a child fits only when the space left is strictly greater than its
                // width, so an exact fit wraps: with width 100 and X at 60, a 40-wide child goes
                // to a new row.
                if ((availableSize.Width - nextPosition.X) > childDesiredSize.Width || firstChild)
                {
                    // Widths are truncated to int, so a 60.7-wide child advances the cursor by 60.
                    nextPosition.X += (int)childDesiredSize.Width;
                    finalWidth = Math.Max(finalWidth, nextPosition.X);
                    finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                }
                else
                {
                    nextPosition.X = 0;
                    // The new row starts below the tallest tile placed so far.
                    nextPosition.Y = (int)finalHeight;
                    nextPosition.X += (int)childDesiredSize.Width;
                    finalWidth = Math.Max(finalWidth, nextPosition.X);
                    finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                }

                if (firstChild)
                {
                    firstChild = false;
                }
            }
        }
        else if (order == FlexiblePanelOrder.ByFillingSpace)
        {
            foreach (Control child in children)
            {
                // Remeasures only a new child or one cached under a different constraint; the
                // constraint here is always infinite, so a cached child keeps its earlier
                // DesiredSize.
                if (!_measuredChilds.ContainsKey(child)
                    || _measuredChilds[child] != sizeToMeasure)
                {
                    child.Measure(sizeToMeasure);
                    _measuredChilds[child] = sizeToMeasure;
                }

                Size childDesiredSize = child.DesiredSize;
                Area childArea = new Area()
                {
                    Size = new Size(childDesiredSize.Width, childDesiredSize.Height)
                };
                // Lost spaces are matched by size only, and the first one in list order wins;
                // remainders go to the front, so the most recently split gap is tried first.
                if (lostSpaces.Any(x => x.Contains(childArea)))
                {
                    Area lostSpace = lostSpaces.First(x => x.Contains(childArea));
                    // Same arithmetic as Area.Minus: the gap keeps its row and height, starts
                    // after the child and narrows by the child's width. A child placed in a gap
                    // moves neither the cursor nor the extents.
                    Area restNeedOrGap = new Area()
                    {
                        Position = new Position(lostSpace.Position.X + (int)childDesiredSize.Width, lostSpace.Position.Y),
                        Size = new Size(lostSpace.Size.Width - childDesiredSize.Width, lostSpace.Size.Height)
                    };
                    Area rest = restNeedOrGap;
                    lostSpaces.Remove(lostSpace);
                    // Empty is true only when both sides are zero, so a remainder of zero width
                    // that still has height stays in the list.
                    if (!rest.Empty())
                    {
                        lostSpaces.Insert(0, rest);
                    }
                }
                else
                {
                    double availableSpace = availableSize.Width - nextPosition.X;
                    if (availableSpace > childDesiredSize.Width || firstChild)
                    {
                        nextPosition.X += (int)childDesiredSize.Width;
                        finalWidth = Math.Max(finalWidth, nextPosition.X);
                        finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                    }
                    else
                    {
                        // The unused end of the row becomes a lost space with the height of the
                        // child that did not fit. With width 100, A 60x40 sits at (0,0); B 50x30
                        // sees 40 left, so gap (60,0) 40x30 is recorded and B starts a new row at
                        // Y = max(40, 0+30) = 40, for a total height of 70.
                        Area lostSpace = new Area()
                        {
                            Position = new Position(nextPosition.X, nextPosition.Y),
                            Size = new Size(availableSpace, childDesiredSize.Height)
                        };
                        lostSpaces.Add(lostSpace);
                        nextPosition.X = 0;
                        nextPosition.Y = (int)Math.Max(finalHeight, nextPosition.Y + childDesiredSize.Height);
                        nextPosition.X += (int)childDesiredSize.Width;
                        finalWidth = Math.Max(finalWidth, nextPosition.X);
                        finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                    }
                }
                if (firstChild)
                {
                    firstChild = false;
                }
            }
        }

        StartCleanCachedMeasuredChilds();

        // The result is never smaller than the property size; e.g. content 70 tall with
        // AvailableHeight 100 still reports 100.
        double vwidth = Math.Max(finalWidth, availableSize.Width);
        double vheight = Math.Max(finalHeight, availableSize.Height);
        result = new Size(vwidth, vheight);

        _lastMeasuredSizeResult = result;
        _lastMeasuredSize = availableSz;
        _lastAvailableSizeFromProperties = availableSize;

        return result;
    }

    /// <summary>
    /// Repeats the measure walk using each child's DesiredSize from the last measure, placing it at
    /// the cursor or in a lost space; finalSz is not read, and wrapping uses AvailableWidth.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSz)
    {
        Position nextPosition = new Position();
        List<Area> lostSpaces = new List<Area>();
        float finalWidth = 0;
        float finalHeight = 0;
        Size finalSize = new Size(AvailableWidth, AvailableHeight);
        bool firstChild = true;

        if (Order == FlexiblePanelOrder.ByWeight)
        {
            foreach (Control child in Children.OrderBy(x => (((ContentControl)x).Content as IWeight)?.Weight))
            {
                Size childDesiredSize = child.DesiredSize;
                if ((finalSize.Width - nextPosition.X) > childDesiredSize.Width || firstChild)
                {
                    Rect rcChild = new Rect(nextPosition.X, nextPosition.Y, childDesiredSize.Width, childDesiredSize.Height);
                    ArrangeChild(child, rcChild, finalSize);
                    nextPosition.X += (int)childDesiredSize.Width;
                    finalWidth = Math.Max(finalWidth, nextPosition.X);
                    finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                }
                else
                {
                    nextPosition.X = 0;
                    // In ByWeight a new row starts at the lowest bottom edge so far;
                    // ByFillingSpace also weighs the current row's Y plus the child's height.
                    nextPosition.Y = (int)finalHeight;
                    Rect rcChild = new Rect(nextPosition.X, nextPosition.Y, childDesiredSize.Width, childDesiredSize.Height);
                    ArrangeChild(child, rcChild, finalSize);
                    nextPosition.X += (int)childDesiredSize.Width;
                    finalWidth = Math.Max(finalWidth, nextPosition.X);
                    finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                }
                if (firstChild)
                {
                    firstChild = false;
                }
            }
        }
        else if (Order == FlexiblePanelOrder.ByFillingSpace)
        {
            foreach (Control child in Children)
            {
                Size childDesiredSize = child.DesiredSize;
                Area childArea = new Area()
                {
                    Size = new Size(childDesiredSize.Width, childDesiredSize.Height)
                };
                if (lostSpaces.Any(x => x.Contains(childArea)))
                {
                    Area lostSpace = lostSpaces.First(x => x.Contains(childArea));
                    // The remainder replaces the gap in the list, but the child is placed at the
                    // gap's own top-left corner, not the remainder's.
                    Area rest = lostSpace.Minus(childArea);
                    lostSpaces.Remove(lostSpace);
                    if (!rest.Empty())
                    {
                        lostSpaces.Insert(0, rest);
                    }
                    Rect rcChild = new Rect(lostSpace.Position.X, lostSpace.Position.Y, childDesiredSize.Width, childDesiredSize.Height);
                    ArrangeChild(child, rcChild, finalSize);
                }
                else
                {
                    double availableSpace = finalSize.Width - nextPosition.X;
                    if (availableSpace > childDesiredSize.Width || firstChild)
                    {
                        Rect rcChild = new Rect(nextPosition.X, nextPosition.Y, childDesiredSize.Width, childDesiredSize.Height);
                        ArrangeChild(child, rcChild, finalSize);
                        nextPosition.X += (int)childDesiredSize.Width;
                        finalWidth = Math.Max(finalWidth, nextPosition.X);
                        finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                    }
                    else
                    {
                        Area lostSpace = new Area()
                        {
                            Position = new Position(nextPosition.X, nextPosition.Y),
                            Size = new Size(availableSpace, childDesiredSize.Height)
                        };
                        lostSpaces.Add(lostSpace);
                        nextPosition.X = 0;
                        nextPosition.Y = (int)Math.Max(finalHeight, nextPosition.Y + childDesiredSize.Height);
                        Rect rcChild = new Rect(nextPosition.X, nextPosition.Y, childDesiredSize.Width, childDesiredSize.Height);
                        ArrangeChild(child, rcChild, finalSize);
                        nextPosition.X += (int)childDesiredSize.Width;
                        finalWidth = Math.Max(finalWidth, nextPosition.X);
                        finalHeight = Math.Max(finalHeight, nextPosition.Y + (int)childDesiredSize.Height);
                    }
                }
                if (firstChild)
                {
                    firstChild = false;
                }
            }
        }

        double vwidth = Math.Max(finalWidth, finalSize.Width);
        double vheight = Math.Max(finalHeight, finalSize.Height);
        return new Size(vwidth, vheight);
    }

    /// <summary>
    /// Placement hook that derived types can override; the base puts the child exactly at rect and
    /// ignores panelSize.
    /// </summary>
    internal virtual void ArrangeChild(Control child, Rect rect, Size panelSize)
    {
        child.Arrange(rect);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Maps a direction to a neighbouring child by index. A from that is not a Control returns
    /// null, and a Control outside Children gives index -1, so Next from it lands on the first
    /// child. Any index outside Children, such as Next from the last child, returns null.
    /// </summary>
    IInputElement INavigableContainer.GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        Control child = from as Control;
        if (child == null)
        {
            return null;
        }

        // Fixed to true, so Left and Right step through indices while Up and Down always yield -1
        // and therefore null.
        bool horizontal = true;
        int fromIndex = Children.IndexOf(child);
        switch (direction)
        {
            case NavigationDirection.First:
                fromIndex = 0;
                break;
            case NavigationDirection.Last:
                fromIndex = Children.Count - 1;
                break;
            case NavigationDirection.Next:
                fromIndex = fromIndex + 1;
                break;
            case NavigationDirection.Previous:
                fromIndex = fromIndex - 1;
                break;
            case NavigationDirection.Left:
                fromIndex = horizontal ? fromIndex - 1 : -1;
                break;
            case NavigationDirection.Right:
                fromIndex = horizontal ? fromIndex + 1 : -1;
                break;
            case NavigationDirection.Up:
                fromIndex = horizontal ? -1 : fromIndex - 1;
                break;
            case NavigationDirection.Down:
                fromIndex = horizontal ? -1 : fromIndex + 1;
                break;
            default:
                break;
        }
        if (fromIndex >= 0 && fromIndex < Children.Count)
        {
            return Children[fromIndex];
        }
        return null;
    }
}
