using System.Runtime.CompilerServices;
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Colour of a pixel, given as the channels of a colour model.
/// </summary>
/// <param name="Model">Colour model of the pixel colour</param>
/// <param name="Red">Channel intended for colouring red light</param>
/// <param name="Green">Channel intended for colouring green light</param>
/// <param name="Blue">Channel intended for colouring blue light</param>
/// <param name="White">Channel intended for colouring white light</param>
public readonly record struct PixelColour(
    ColorModel Model,
    PixelChannel Red,
    PixelChannel Green,
    PixelChannel Blue,
    PixelChannel White);
