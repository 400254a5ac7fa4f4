using RALBENOR.Data;

namespace RALBENOR.Avalonia.Utils.OpenGL;

/// <summary>
/// Represents the parameters for a gradient effect, including the direction and the widths of the left and right gradient areas.
/// </summary>
/// <remarks>The <see cref="GradientParameters"/> record is used to define the properties of a gradient effect.
/// The <see cref="direction"/> property specifies the direction of the gradient, while <see cref="leftGradientWidth"/> 
/// and <see cref="rightGradientWidth"/> determine the width of the gradient on the respective sides.  This record is
/// immutable and provides a convenient way to encapsulate gradient configuration.</remarks>
/// <param name="direction">gradient direction, uses projections if not X or Y</param>
/// <param name="leftGradientWidth">gradient effect at first led, this is the width where the effect will decrease to 0</param>
/// <param name="rightGradientWidth">ends gradient at last led, this is the width where the effect will decrease to 0</param>
public record GradientParameters(Direction direction, float leftGradientWidth, float rightGradientWidth);
