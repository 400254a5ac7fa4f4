using System.Drawing;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools;

/// <summary>
/// Holds a low and a high color, set directly or from HSL. NotifyClients sends them to the
/// IColorClient instances that were registered.
/// </summary>
public interface IColorManager
{   
    Color LowCurrentColor { get; set; }

    Color HiCurrentColor { get; set; }

    void AddClient(params IColorClient[] clients);
                
    void SetLowColorFromHsl(double hue, double saturation, double lightness);
                
    void SetHiColorFromHsl(double hue, double saturation, double lightness);

    void NotifyClients();
}
