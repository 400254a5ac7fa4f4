using RALBENOR.Data.ColorScience;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Services;

/// <summary>
/// Bridges the physics-based color engine to the UI, supporting heterogeneous fixture mixes.
/// </summary>
public sealed class ColorEngineService : IDisposable
{
    /// <summary>
    /// Mixers are keyed by channel layout and survive RefreshFixtures; only ClearCache empties
    /// them.
    /// </summary>
    private readonly Dictionary<ColorSignature, SmartColorMixer> _mixerCache;
    private readonly Dictionary<ColorSignature, List<FixturePresenter>> _signatureToFixtures;

    public ColorEngineService()
    {
        this._mixerCache = new Dictionary<ColorSignature, SmartColorMixer>();
        this._signatureToFixtures = new Dictionary<ColorSignature, List<FixturePresenter>>();
    }

    private IFaderColorAttributeViewModel? _colorFaders;

    private ColorMixMode _currentMode;

    public ColorMixMode CurrentMode
    {
        get => this._currentMode;
        set => this._currentMode = value;
    }

    /// <summary>
    /// Scans the loaded fixtures and builds mixers based on unique channel combinations.
    /// </summary>
    public void RefreshFixtures(IEnumerable<FixturePresenter> fixtures, IFaderColorAttributeViewModel colorFaders)
    {
        this._colorFaders = colorFaders;
        // Groups are rebuilt from scratch on each refresh, while the mixer cache is kept and
        // reused.
        this._signatureToFixtures.Clear();

        foreach (FixturePresenter fixture in fixtures)
        {
            ColorSignature? signature = CreateSignature(fixture);
            // At least three distinct colour channels are needed to mix a colour; CreateSignature
            // already returns null below that.
            if (signature is null || signature.Channels.Count < 3)
            {
                continue;
            }

            // Group fixtures that share an identical channel layout (e.g. FX2 and 2 FX Bars)
            if (!this._signatureToFixtures.TryGetValue(signature, out List<FixturePresenter>? list))
            {
                list = [];
                this._signatureToFixtures[signature] = list;
            }

            list.Add(fixture);

            // Pre-warm the mapping cache with LED physics data
            if (!this._mixerCache.ContainsKey(signature))
            {
                // Channel types with no LED primary are skipped, so a signature of three channels
                // can still yield too few primaries and get no mixer.
                List<LedPrimary> primaries = signature.Channels.Select(LedPrimary.FromChannelType).OfType<LedPrimary>().ToList();

                // Signatures without a mixer stay grouped but are skipped when a colour is set.
                if (primaries.Count >= 3)
                {
                    this._mixerCache[signature] = new SmartColorMixer(primaries);
                }
            }
        }
    }

    /// <summary>
    /// Applies a target color range to all loaded fixtures using the current mix mode.
    /// </summary>
    public void SetTargetColorRange(double lowR, double lowG, double lowB, double hiR, double hiG, double hiB)
    {
        if (this._colorFaders is null)
        {
            return;
        }

        // Every signature writes the same shared colour faders, so with several signatures the one
        // enumerated last sets the final values.
        foreach ((ColorSignature signature, List<FixturePresenter> fixtures) in this._signatureToFixtures)
        {
            // A signature whose layout gave fewer than three LED primaries has no mixer and leaves
            // the faders untouched.
            if (!this._mixerCache.TryGetValue(signature, out SmartColorMixer? mixer))
            {
                continue;
            }

            IReadOnlyDictionary<ChannelType, double> lowMix = mixer.CalculateMix(lowR, lowG, lowB, this._currentMode);
            IReadOnlyDictionary<ChannelType, double> highMix = mixer.CalculateMix(hiR, hiG, hiB, this._currentMode);

            // Apply mixed values to the shared color faders.
            this.ApplyMixToFaders(lowMix, highMix);
        }
    }

    private void ApplyMixToFaders(IReadOnlyDictionary<ChannelType, double> lowMix, IReadOnlyDictionary<ChannelType, double> highMix)
    {
        // Only types present in the low mix are written; a type only in the high mix is ignored.
        foreach ((ChannelType type, double lowValue) in lowMix)
        {
            IFaderRangeAttributeViewModel? colorFader = this._colorFaders?.GetFaderForType(type);

            // Write directly to the physical fader range, scaled within the fader's bounds
            if (colorFader is not null && colorFader.IsAvailable)
            {
                double faderSpan = colorFader.PercentMax - colorFader.PercentMin;
                // Mix values are fractions of the fader span. For example, with PercentMin 10,
                // PercentMax 90 and a value of 0.5, the result is 50.
                double newLow = colorFader.PercentMin + (lowValue * faderSpan);

                // If the mix explicitly defines a high value use it, otherwise hold the channel at its low value
                double newHigh = highMix.TryGetValue(type, out double highValue)
                        ? colorFader.PercentMin + (highValue * faderSpan)
                        : newLow;

                colorFader.SetPercentRange(newLow, newHigh);
            }
        }
    }

    private static ColorSignature? CreateSignature(FixturePresenter fixture)
    {
        // Fine channels are left out and duplicates removed, so a coarse and fine pair counts as
        // one channel.
        List<ChannelType> channels = fixture.Faders
                                            .Select(f => f.Settings?.ChannelType ?? ChannelType.Unknown)
                                            .Where(t => t.IsColorChannel() && !t.IsFineVariant())
                                            .Distinct()
                                            .ToList();

        if (channels.Count < 3)
        {
            return null;
        }

        return new ColorSignature(channels);
    }

    /// <summary>
    /// Returns a copy, so callers may hold it across a refresh.
    /// </summary>
    public IReadOnlyCollection<ColorSignature> DetectedSignatures => this._signatureToFixtures.Keys.ToList();

    /// <summary>
    /// True only when exactly one layout is loaded; zero layouts gives false.
    /// </summary>
    public bool HasUniformSignature => this._signatureToFixtures.Count == 1;

    public void ClearCache()
    {
        this._mixerCache.Clear();
        this._signatureToFixtures.Clear();
    }

    private bool _disposed;

    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        this.ClearCache();
        this._disposed = true;
    }
}
