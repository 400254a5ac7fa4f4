using CommunityToolkit.Diagnostics;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Selects the <see cref="IFaderViewModel"/>s and assigns to each one the correct
/// DMX value calculator.
/// </summary>
public sealed class FaderDmxValueCalculatorAssigner : IFaderDmxValueCalculatorAssigner
{
    private readonly IFaderSelectorFabric selectorFabric;
    private readonly IFaderSelector masterControlledSelector;
    private readonly IFaderSelector dimmersSelector;

    /// <summary>
    /// Initializes a new instance of the <see cref="FaderDmxValueCalculatorAssigner"/> class.
    /// </summary>
    public FaderDmxValueCalculatorAssigner(IFaderSelectorFabric selectorFabric)
    {
        Guard.IsNotNull(selectorFabric);

        this.selectorFabric = selectorFabric;
        // Both selectors are fetched once here and reused for every Assign call.
        dimmersSelector = this.SelectorFabric.GetDimmerIntensitySelector();
        masterControlledSelector = this.SelectorFabric.GetMasterControllerFadersSelector();
    }

    /// <summary>
    /// Gets the <see cref="IFaderSelectorFabric"/> used to assign transformers.
    /// </summary>
    private IFaderSelectorFabric SelectorFabric =>
        this.selectorFabric;

    /// <summary>
    /// The <see cref="IFaderSelector"/> that selects master-controlled <see cref="IFaderViewModel"/>s.
    /// </summary>
    public IFaderSelector MasterControlledSelector =>
        this.masterControlledSelector;

    /// <summary>
    /// The <see cref="IFaderSelector"/> that selects dimmer <see cref="IFaderViewModel"/>s.
    /// </summary>
    public IFaderSelector DimmersSelector =>
        this.dimmersSelector;

    /// <summary>
    /// Assigns an appropriate DMX calculator to each mastered <see cref="IFaderViewModel"/>.
    /// </summary>
    /// <param name="faders">A list of masters to assign their calculators to.</param>
    public void Assign(IEnumerable<IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);

        List<IFaderViewModel> mastered = MasterControlledSelector.Select(faders).ToList();

        // With no mastered faders there is nothing to assign, so existing calculators are left
        // untouched.
        if (mastered.Count == 0)
        {
            return;
        }

        // Dimmers are picked only from the mastered subset, not from every fader.
        List<IFaderViewModel> dimmers = DimmersSelector.Select(mastered).ToList();

        foreach (IFaderViewModel dimmer in dimmers)
        {
            DmxChannelConfigViewModel? settings = dimmer.Settings;
            if (settings is null)
            {
                continue;
            }

            // A dimmer with several mappings is scaled only inside its "DIMMER" mapping, whose
            // match ignores case; if there is no such mapping, its calculator is left as it was.
            if (settings.Mappings.Count != 1)
            {
                DmxValueMappingViewModel? dimmerMaximum = settings.Mappings.FirstOrDefault(static m => m.Value.ToUpperInvariant() == "DIMMER");

                if (dimmerMaximum is not null)
                {
                    // DIMMER mapping present: scale only within that mapping's range.
                    AssignCompoundDimmerTransformer(dimmer);

                    // The bounds come from the mapping's Maximum and Minimum cast to byte, so
                    // values above 255 wrap.
                    dimmer.UpperBound = (byte)dimmerMaximum.Maximum;
                    dimmer.LowerBound = (byte)dimmerMaximum.Minimum;
                }
            }
            else
            {
                // Single mapping — just coarse fader.
                AssignCoarseFoaderTransformer(dimmer);

                // The list is copied with ToList so mastered can be changed inside the loop. Fine
                // dimmers are found by exact name, case-sensitive.
                foreach (IFaderViewModel? fineFader in mastered.Where(static f => f.Settings?.Name == "FINE DIMMER").ToList())
                {
                    if (fineFader is not null)
                    {
                        mastered.Remove(fineFader);
                        AssignFineFaderTransform(fineFader);
                    }
                }
            }
        }

        // Only when no dimmers were found do the remaining mastered faders
        // get coarse or fine calculators.
        if (dimmers.Any())
        {
            return;
        }

        foreach (IFaderViewModel lola in mastered)
        {
            ChannelType effectiveType = lola.Settings?.ChannelType ?? ChannelType.Unknown;

            if (effectiveType.IsRgbComponent())
            {
                // RGB components always get a coarse calculator.
                AssignCoarseFoaderTransformer(lola);
                continue;
            }

            bool isFineChannel =
                lola.Settings?.Metadata?.Is16BitFine == true
                || lola.Settings?.Name?.Contains("FINE") == true;

            if (isFineChannel)
            {
                AssignFineFaderTransform(lola);
            }
            else
            {
                AssignCoarseFoaderTransformer(lola);
            }
        }
    }

    /// <summary>
    /// Sets <see cref="IFaderViewModel.DmxValueCalculator"/> to a
    /// <see cref="CompoundDimmerDmxValueCalculator"/> for the given fader.
    /// </summary>
    /// <param name="fader">The <see cref="IFaderViewModel"/> to receive a transformer.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="fader"/> is <see langword="null"/>.
    /// </exception>
    private static void AssignCompoundDimmerTransformer(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        fader.DmxValueCalculator = new CompoundDimmerDmxValueCalculator(fader);
    }

    /// <summary>
    /// Sets <see cref="IFaderViewModel.DmxValueCalculator"/> to a
    /// <see cref="CoarseFaderDmxValueCalculator"/> for the given fader.
    /// </summary>
    /// <param name="fader">The <see cref="IFaderViewModel"/> to receive a transformer.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="fader"/> is <see langword="null"/>.
    /// </exception>
    private static void AssignCoarseFoaderTransformer(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        fader.DmxValueCalculator = new CoarseFaderDmxValueCalculator(fader);
    }

    /// <summary>
    /// Sets <see cref="IFaderViewModel.DmxValueCalculator"/> to a
    /// <see cref="FineFaderDmxValueCalculator"/> for the given fader.
    /// </summary>
    /// <param name="fader">The <see cref="IFaderViewModel"/> to receive a transformer.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="fader"/> is <see langword="null"/>.
    /// </exception>
    private static void AssignFineFaderTransform(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        fader.DmxValueCalculator = new FineFaderDmxValueCalculator(fader);
    }
}
