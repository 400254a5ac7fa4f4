using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser
{
    /// <summary>
    /// One draggable tile in the Visualiser's universe toolbar. A drag past a small threshold
    /// gives drag-and-drop into the 3D viewport. The <see cref="VisualiserView"/> under the
    /// pointer shows and commits the drop; this class's own pointer handlers track whether
    /// the pointer has moved past the threshold yet and route the drag to that view.
    /// Deliberately does NOT use Avalonia's <c>DragDrop.DoDragDrop</c> API.
    /// </summary>
    public sealed class VisualiserBuildTile : ContentControl
    {
        /// <summary>Which block this tile places/drags.</summary>
        public static readonly StyledProperty<BlockKind> KindProperty =
            AvaloniaProperty.Register<VisualiserBuildTile, BlockKind>(nameof(Kind), BlockKind.Truss);

        /// <summary>The block kind this tile places/drags. Set by the parent view's items template.</summary>
        public BlockKind Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// Reuses the ContentControl theme instead of needing its own style.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ContentControl);

        // ── Drag tracking: owned here, but the actual preview/commit logic lives on
        // VisualiserView since it needs the 3D viewport. ───────────────────────────

        private const double DragStartSlop = 4d;

        private IPointer? _dragPointer;
        private Point _pressPoint;
        private bool _dragStarted;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // A second pointer pressing during an active drag is ignored; only the first pointer
            // owns the drag until release or capture loss.
            if (_dragPointer is not null) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return;

            _dragPointer = e.Pointer;
            // Positions are kept in top-level coordinates so the press point stays comparable
            // while the pointer moves over other controls.
            _pressPoint = e.GetPosition(topLevel);
            _dragStarted = false;
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_dragPointer is null || !ReferenceEquals(e.Pointer, _dragPointer)) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return;

            var pos = e.GetPosition(topLevel);

            if (!_dragStarted)
            {
                var dx = pos.X - _pressPoint.X;
                var dy = pos.Y - _pressPoint.Y;
                // Euclidean distance over 4 px: a move of (3, 3) is about 4.24 and starts the
                // drag, (2, 3) is about 3.6 and does not.
                if (Math.Sqrt(dx * dx + dy * dy) > DragStartSlop)
                {
                    _dragStarted = true;
                    PseudoClasses.Set(":dragging", true);
                }
            }

            // Once started, a disabled tile stops updating the view but keeps capture, so the last
            // preview stays until release or capture loss.
            if (_dragStarted && IsEffectivelyEnabled)
                StartOrUpdateDrag(topLevel, e.GetPosition(topLevel));
            e.Handled = true;
        }

        /// <summary>Route the drag to the view under the pointer, cancelling it on the previous view when that changes.</summary>
        private void StartOrUpdateDrag(TopLevel topLevel, Point topLevelPoint)
        {
            var (target, targetLocal) = ViewAt(topLevel, topLevelPoint);
            // Moving between views cancels the old preview before the new view first sees an
            // update.
            if (target != _dragTarget)
            {
                _dragTarget?.BuildTileDropCancelled();
                _dragTarget = target;
            }
            target?.UpdateBuildTileDrag(Kind, targetLocal);
        }

        /// <summary>The view under the given top-level point, and that point in the view's coordinates.</summary>
        private static (VisualiserView? target, Point local) ViewAt(TopLevel topLevel, Point topLevelPoint)
        {
            if (topLevel.InputHitTest(topLevelPoint) is Visual hit
                && hit.FindAncestorOfType<VisualiserView>(true) is { } view
                && topLevel.TranslatePoint(topLevelPoint, view) is { } local)
                return (view, local);
            return (null, default);
        }

        private VisualiserView? _dragTarget;

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_dragPointer is null || !ReferenceEquals(e.Pointer, _dragPointer)) return;
            if (e.InitialPressMouseButton != MouseButton.Left) return;

            bool wasDrag = _dragStarted;
            // Snapshot the live target before clearing state; CancelLocalDrag and the capture
            // release below must not leave _dragTarget pointing at a view that has already been
            // resolved.
            var liveTarget = _dragTarget;
            _dragTarget = null;
            CancelLocalDrag();
            // Releasing capture here may raise OnPointerCaptureLost; _dragPointer is already null
            // by then, so that handler does nothing and the target is not cancelled twice.
            e.Pointer.Capture(null);
            e.Handled = true;

            // Resolve the target at the release point; the view that was showing the drag
            // is cancelled if the drop lands elsewhere.
            VisualiserView? target;
            Point targetLocal;
            // A click without movement past the slop commits nothing.
            if (wasDrag && TopLevel.GetTopLevel(this) is { } topLevel && IsEffectivelyEnabled)
                (target, targetLocal) = ViewAt(topLevel, e.GetPosition(topLevel));
            else
                (target, targetLocal) = (null, default);

            // Same view at press-end as during the drag: it gets Commit alone, no Cancel first. A
            // different view (or none) gets Cancel, and the new one gets only Commit, never an
            // Update.
            if (!ReferenceEquals(target, liveTarget))
                liveTarget?.BuildTileDropCancelled();
            target?.CommitBuildTileDrag(Kind, targetLocal);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            // Covers capture taken away mid-drag (window deactivation, another capture): the
            // preview must be withdrawn because no release will arrive.
            if (ReferenceEquals(e.Pointer, _dragPointer))
            {
                _dragTarget?.BuildTileDropCancelled();
                _dragTarget = null;
                CancelLocalDrag();
            }
        }

        private void CancelLocalDrag()
        {
            _dragPointer = null;
            _dragStarted = false;
            PseudoClasses.Set(":dragging", false);
        }
    }
}
