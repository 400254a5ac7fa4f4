using Avalonia;

namespace RALBENOR.Data.Models.State.LedMapping
{
    /// <summary>
    /// Shape-specific drag behavior for LED effect paths.
    /// </summary>
    public interface IPathDragHandler
    {
        /// <summary>
        /// index selects the shape's control point; coordinates are canvas-space.
        /// </summary>
        void UpdateControlPoint(int index, double newX, double newY);
        void UpdateCenter(double newCenterX, double newCenterY);

        /// <summary>
        /// Applies an affine transformation to all path geometry.
        /// Used for instantaneous full-path transformation from root drag.
        /// </summary>
        void TransformPath(Matrix sinceDragStart);

        /// <summary>
        /// Completes and finalizes a drag operation (e.g., normalizes angles).
        /// </summary>
        void CompleteDrag();
    }
}
