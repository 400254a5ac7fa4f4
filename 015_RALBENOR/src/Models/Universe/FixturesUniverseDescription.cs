/*
 * Grid item for one universe on the patch view, holding its DMX address mappings and a HasFixtures
 * flag. HasFixtures is computed on demand, so the constructor subscribes to each mapping and
 * raises a change notification when a mapping's MappedFixtureId changes.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.Models.Universe;

public sealed class FixturesUniverseDescription : SelectableItem, IUniverseGridItem
{
    private readonly int _universeNumber;
    private readonly string _universeName;
    private readonly IReadOnlyList<DmxAddressMappingViewModel> _mappings;

    public FixturesUniverseDescription(
        int universeNumber,
        string universeName,
        IEnumerable<DmxAddressMappingViewModel> mappings)
    {
        Guard.IsNotNull(mappings);

        _universeNumber = universeNumber;
        _universeName = universeName;
        // An existing read-only list is reused, and any other sequence is copied once so it is not
        // enumerated repeatedly.
        _mappings = mappings as IReadOnlyList<DmxAddressMappingViewModel> ?? mappings.ToList();

        foreach (var mapping in _mappings)
        {
            mapping.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DmxAddressMappingViewModel.MappedFixtureId))
                {
                    this.RaisePropertyChanged(nameof(HasFixtures));
                }
            };
        }
    }

    public int UniverseNumber => _universeNumber;
    public string UniverseName => _universeName;
    /// <summary>
    /// int.MaxValue is used as the universe number for the combined "All" entry.
    /// </summary>
    public string ShortName => UniverseNumber == int.MaxValue ? "All" : UniverseNumber.ToString();
    public string AutomationId => AutomationIds.PatchUniverse(UniverseNumber);

    public IReadOnlyList<DmxAddressMappingViewModel> Mappings => _mappings;

    /// <summary>
    /// This is true as soon as any mapping has a fixture, and false for an empty list.
    /// </summary>
    public bool HasFixtures => _mappings.Any(m => m.MappedFixture != null);

    /// <summary>
    /// Explicit implementation that forwards to the selection state kept by SelectableItem.
    /// </summary>
    bool IUniverseGridItem.IsSelected => base.IsSelected;
}
