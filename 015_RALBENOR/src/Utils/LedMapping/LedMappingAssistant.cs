using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.LedMapping;

/// <summary>
/// LED-mapping helpers of a show: relative positions on the canvas (0 to 1), the canvases of the
/// LED mapping page, and free DMX space for new strips. Flat DMX addresses are 1-based and fold
/// into universes of 512 channels.
/// </summary>
public sealed class LedMappingAssistant : ILedMappingAssistant
{
    private const uint ChannelsPerUniverse = 512;
    // The step of one arrow-key move of the arrangers (MoveArranger.MoveStep).
    private const double MoveStep = .01;

    private readonly ViewModelServices services;
    private readonly IDataFabric dataFabric;

    public LedMappingAssistant(ViewModelServices services, IDataFabric dataFabric)
    {
        this.services = services ?? throw new ArgumentNullException(nameof(services));
        this.dataFabric = dataFabric ?? throw new ArgumentNullException(nameof(dataFabric));
    }

    /// <summary>
    /// The selected mappings if they form one contiguous run; two or more runs, or no selection,
    /// give nothing.
    /// </summary>
    public IEnumerable<DmxAddressMappingViewModel> GetSelectedMappingsWithoutWindow(IEnumerable<DmxAddressMappingViewModel> mappings)
    {
        var selected = new List<DmxAddressMappingViewModel>();
        bool runEnded = false;
        foreach (DmxAddressMappingViewModel mapping in mappings)
        {
            if (mapping.IsSelected)
            {
                if (runEnded)
                    return [];
                selected.Add(mapping);
            }
            else
            {
                runEnded = selected.Count > 0;
            }
        }
        return selected;
    }

    public FixtureLedMappingState? FindState(FixturePresenter fixture, IEnumerable<FixtureLedMappingState> states) =>
        states.FirstOrDefault(s => s.FixtureInstanceId == fixture.FixtureId);

    /// <summary>Relative canvas positions stay between 0 and 1.</summary>
    public double NormalizePosition(double position) => Math.Clamp(position, 0.0, 1.0);

    /// <summary>An 8-bit colour value on the 16-bit scale (255 gives 65535).</summary>
    public double ColorTo16Bit(byte color) => color * 257.0;

    /// <summary>One move step towards the left or top (true) or the right or bottom (false).</summary>
    public double GetNewPosition(bool leftOrTop, double oldPosition) =>
        NormalizePosition(leftOrTop ? oldPosition - MoveStep : oldPosition + MoveStep);

    public void SaveCurrentSceneParametersToContentState() =>
        services.MainWindowViewModel.LedMappingPageViewModel.SaveCurrentSceneParametersToCanvas();

    public Task RestoreLedMappingStateAsync(IEnumerable<CanvasState> canvasStates) =>
        services.MainWindowViewModel.LedMappingPageViewModel.LoadCanvasesFromStateAsync(canvasStates);

    /// <summary>The first address with <paramref name="minChannels"/> free channels inside one universe; 0 when none.</summary>
    public uint FindFirstAvailableDmxAddress(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3) =>
        FindFirstAvailableGap(fixtures, minChannels).StartAddress;

    /// <summary>The first run of free channels inside one universe that holds <paramref name="minChannels"/>.</summary>
    public DmxAddressGap FindFirstAvailableGap(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3) =>
        FirstGap(fixtures, minChannels, acrossUniverses: false);

    /// <summary>Like <see cref="FindFirstAvailableGap"/>, but a free run may continue into the next universes.</summary>
    public DmxAddressGap FindFirstAvailableGapWithAggregation(IEnumerable<FixturePresenter> fixtures, uint minChannels = 3) =>
        FirstGap(fixtures, minChannels, acrossUniverses: true);

    private static DmxAddressGap FirstGap(IEnumerable<FixturePresenter> fixtures, uint minChannels, bool acrossUniverses)
    {
        List<(uint Start, uint End)> used = [.. fixtures
            .Select(f => f.DmxAddress)
            .Where(a => a is { Start: > 0 })
            .Select(a => ((uint)a!.Start, (uint)Math.Max(a.Start, a.End)))
            .OrderBy(r => r.Item1)];

        uint candidate = 1;
        uint last = uint.MaxValue;
        foreach ((uint start, uint end) in used.Append((last, last)))
        {
            while (candidate < start)
            {
                uint limit = acrossUniverses ? start - 1 : Math.Min(start - 1, UniverseEnd(candidate));
                uint free = limit - candidate + 1;
                if (free >= minChannels)
                    return new DmxAddressGap(candidate, free);
                // A run closed by the next fixture goes on after that fixture; one closed by the universe's end, in the next universe.
                if (acrossUniverses || limit == start - 1)
                    break;
                candidate = UniverseEnd(candidate) + 1;
            }
            if (end >= candidate)
                candidate = end + 1;
        }
        return new DmxAddressGap(0, 0);
    }

    private static uint UniverseEnd(uint address) => ((address - 1) / ChannelsPerUniverse + 1) * ChannelsPerUniverse;
}
