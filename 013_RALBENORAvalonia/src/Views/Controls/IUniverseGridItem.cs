/*
 * An entry in a universe grid: short label, fixture presence, selection, and automation id.
 */
namespace RALBENOR.Avalonia.Views.Controls;

public interface IUniverseGridItem
{
    string ShortName { get; }

    bool HasFixtures { get; }

    bool IsSelected { get; }

    string AutomationId { get; }
}
