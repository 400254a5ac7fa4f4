using System.Drawing;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools;

/// <summary>
/// Receives the low and high colors both as Color values and as normalized RGB triples.
/// </summary>
public interface IColorClient
{
    void ColorsUpdated(Color lowColor, Color hiColor, (double red, double green, double blue) lowNormalized,
        (double red, double green, double blue) hiNormalized);
}
