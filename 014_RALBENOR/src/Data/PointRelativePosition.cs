/*
 * Mutable pair of horizontal and vertical doubles; readonly getters let readonly instances be read
 * without copies.
 */
namespace RALBENOR.Data;

public struct PointRelativePosition
{
    private double _horizontal;
    private double _vertical;

    public double Horizontal { readonly get => _horizontal; set => _horizontal = value; }
    public double Vertical { readonly get => _vertical; set => _vertical = value; }
}
