using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>Mouse-wheel behaviour for a 3D visualiser canvas.</summary>
public enum VisualiserScrollAction
{
    /// <summary>Mouse wheel zooms in / out.</summary>
    Zoom = 0,

    /// <summary>Mouse wheel pans the camera.</summary>
    Pan = 1,

    /// <summary>Mouse wheel turns the camera.</summary>
    Turn = 2,
}
