/*
 * Holds the footswitch timing windows in milliseconds and a one-byte action code for each of
 * switches A and B under single click, double click and click-and-hold.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public sealed record FootswitchSettings
{
    public ushort DoubleClickWindowMs { get; init; }
    public ushort ClickAndHoldThresholdMs { get; init; }
    public byte SwitchASingleClickAction { get; init; }
    public byte SwitchADoubleClickAction { get; init; }
    public byte SwitchAClickAndHoldAction { get; init; }
    public byte SwitchBSingleClickAction { get; init; }
    public byte SwitchBDoubleClickAction { get; init; }
    public byte SwitchBClickAndHoldAction { get; init; }
}
