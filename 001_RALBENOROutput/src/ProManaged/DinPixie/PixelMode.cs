namespace RALBENOR.Output.ProManaged.DinPixie;

/// <summary>How many colour channels one pixel takes: RGB (3) or RGBW (4).</summary>
public enum PixelMode
{
    Rgb,
    Rgbw,
    RGB = Rgb,
    RGBW = Rgbw,
}
