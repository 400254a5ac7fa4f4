/*
 * A control that can switch to compact form and report the space that saves.
 */
namespace RALBENOR.Avalonia.Views.Controls;

public interface ICompactable
{
    bool IsCompact { get; set; }

    double CompactSaving { get; }
}
