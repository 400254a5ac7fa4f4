/*
 * Wraps a localized FixturesViewMode value as a selectable list item without adding members.
 */
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Models;
using RALBENOR.Models.Enums;

namespace RALBENOR.Models;

public sealed class FixturesViewModeViewModel : SelectableItem<LocalizedValue<FixturesViewMode>>
{
    public FixturesViewModeViewModel(LocalizedValue<FixturesViewMode> item) : base(item)
    {
    }
}
