using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// Hands out the fixture models, with the shipped 3D model used wherever one can be had and a
/// placeholder standing for any kind that has not been modelled.
/// </summary>
public sealed class FixtureModelLibrary
{
    /// <summary>Resource name of the spot model.</summary>
    public const string SpotResource = "RALBENOR.ObveZa.spot.glb";

    /// <summary>Resource name of the wash model.</summary>
    public const string WashResource = "RALBENOR.ObveZa.wash.glb";

    /// <summary>Resource name of the PAR model.</summary>
    public const string ParResource = "RALBENOR.ObveZa.par.glb";

    /// <summary>Resource name of the fresnel model.</summary>
    public const string FresnelResource = "RALBENOR.ObveZa.fresnel.glb";

    /// <summary>Resource name of the flood model.</summary>
    public const string FloodResource = "RALBENOR.ObveZa.flood.glb";

    /// <summary>Resource name of the blinder model.</summary>
    public const string BlinderResource = "RALBENOR.ObveZa.blinder.glb";

    /// <summary>Resource name of the profile model.</summary>
    public const string ProfileResource = "RALBENOR.ObveZa.profile.glb";

    /// <summary>Resource name of the bar model.</summary>
    public const string BarResource = "RALBENOR.ObveZa.bar.glb";

    /// <summary>Resource name of the strip-fixture model.</summary>
    public const string StripResource = "RALBENOR.ObveZa.strip.glb";

    /// <summary>Resource name of the beam model.</summary>
    public const string BeamResource = "RALBENOR.ObveZa.beam.glb";

    /// <summary>Resource name of the hanging tube model.</summary>
    public const string TubeResource = "RALBENOR.ObveZa.tube.glb";

    /// <summary>Resource name of the standing tube model.</summary>
    public const string TubeStandingResource = "RALBENOR.ObveZa.tube_standing.glb";

    /// <summary>Resource name of the floor part.</summary>
    public const string FloorResource = "RALBENOR.ObveZa.floor.glb";

    /// <summary>Resource name of the hanging hazer model.</summary>
    public const string HazerResource = "RALBENOR.ObveZa.hazer.glb";

    /// <summary>Resource name of the standing hazer model.</summary>
    public const string HazerStandingResource = "RALBENOR.ObveZa.hazer_standing.glb";

    /// <summary>Resource name of the truss part.</summary>
    public const string TrussResource = "RALBENOR.ObveZa.truss.glb";

    /// <summary>Resource name of the deck part.</summary>
    public const string DeckResource = "RALBENOR.ObveZa.deck.glb";

    private readonly Func<string, Stream?> _openAsset;
    private readonly IRalbenorLogger? _logger;
    private BlockModels? _blocks;
    /// <summary>
    /// Guards _models, _sets and _blocks, each of which is filled lazily from any caller.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Hung model per kind, including fallbacks, so each asset is read at most once.
    /// </summary>
    private readonly Dictionary<FixtureKind, FixtureModel> _models = new();
    /// <summary>
    /// Hung and standing pair per kind; Hung is always the same instance that _models holds for
    /// that kind.
    /// </summary>
    private readonly Dictionary<FixtureKind, RigModels> _sets = new();

    /// <summary>One model per kind, built from its bytes once and handed out from then on.</summary>
    /// <param name="openAsset">
    /// Opens an embedded asset by resource name, or returns null when this build does not carry it. Read
    /// lazily: the library opens nothing until a model is asked for.
    /// </param>
    /// <param name="logger">Receives a plain line when an asset cannot be read.</param>
    public FixtureModelLibrary(Func<string, Stream?> openAsset, IRalbenorLogger? logger = null)
    {
        _openAsset = openAsset;
        _logger = logger;
    }

    /// <summary>Opens a model embedded in this assembly, or null when this build does not carry it.</summary>
    public static Stream? OpenEmbedded(string resource)
        => typeof(FixtureModelLibrary).Assembly.GetManifestResourceStream(resource);

    /// <summary>Whether this build carries the named model, without opening it.</summary>
    public static bool Carries(string resource) => typeof(FixtureModelLibrary).Assembly.GetManifestResourceInfo(resource) != null;

    /// <summary>The model a fixture of this kind stands for — the placeholder where no 3D model exists yet.</summary>
    public FixtureModel For(FixtureKind kind)
    {
        lock (_lock)
        {
            // Every outcome is cached, including a fallback, so an asset that is missing or
            // unreadable is tried and logged only once per kind.
            if (!_models.TryGetValue(kind, out var model))
                _models[kind] = model = LoadBuiltIn(kind);
            return model;
        }
    }

    /// <summary>The models a kind's fixture renders as, hung and standing. A kind without a standing
    /// model, or whose standing model cannot be read, stands as it hangs.</summary>
    public RigModels ModelsFor(FixtureKind kind)
    {
        lock (_lock)
        {
            if (!_sets.TryGetValue(kind, out var set))
            {
                // For takes the same lock again; this is allowed because a C# lock is re-entrant
                // on the owning thread.
                var hung = For(kind);
                // When the standing model is missing or unreadable, the hung model is reused, so
                // both poses share one instance.
                var standing = StandingResourceOf(kind) is { } standingResource
                    ? TryLoad(standingResource, GltfFixtureModel.Load) ?? hung
                    : hung;
                _sets[kind] = set = new RigModels(hung, standing);
            }
            return set;
        }
    }

    /// <summary>The models for a kind with the user's model choice applied: a tube choice pins one pose.</summary>
    public RigModels ModelsFor(FixtureKind kind, FixtureModelChoice choice) => choice switch
    {
        FixtureModelChoice.TubeHanging => RigModels.Of(ModelsFor(FixtureKind.Tube).Hung),
        FixtureModelChoice.TubeStanding => RigModels.Of(ModelsFor(FixtureKind.Tube).Standing),
        _ => ModelsFor(kind),
    };

    /// <summary>The models for a kind with the user's model choice and size applied.</summary>
    public RigModels ModelsFor(FixtureKind kind, FixtureModelChoice choice, FixtureModelSize size)
    {
        var models = ModelsFor(kind, choice);
        // Bars, tubes and strips always render at scale 1 whatever size is chosen.
        var scale = HasSize(kind) ? ScaleOf(size) : 1f;
        // At the default size the cached set is returned as it is, and no resized copy is made.
        if (scale != 1f)
            return new RigModels(models.Hung.AtSize(scale), models.Standing.AtSize(scale));
        return models;
    }

    /// <summary>Whether a kind's model can be resized; bars, tubes and strips keep their own length.</summary>
    public static bool HasSize(FixtureKind kind)
        => !(kind is FixtureKind.Bar or FixtureKind.Tube or FixtureKind.Strip);

    /// <summary>The scale a model size stands for.</summary>
    public static float ScaleOf(FixtureModelSize size) => size switch
    {
        FixtureModelSize.Small => 0.75f,
        FixtureModelSize.Large => 1.35f,
        _ => 1f,
    };

    /// <summary>The kind a model choice picks, or null when the choice leaves it to the fixture.</summary>
    public static FixtureKind? KindOf(FixtureModelChoice choice) => choice switch
    {
        FixtureModelChoice.Par => FixtureKind.Par,
        FixtureModelChoice.Fresnel => FixtureKind.Fresnel,
        FixtureModelChoice.Flood => FixtureKind.Flood,
        FixtureModelChoice.Blinder => FixtureKind.Blinder,
        FixtureModelChoice.Profile => FixtureKind.Profile,
        FixtureModelChoice.Bar => FixtureKind.Bar,
        FixtureModelChoice.TubeHanging or FixtureModelChoice.TubeStanding => FixtureKind.Tube,
        FixtureModelChoice.Strip => FixtureKind.Strip,
        FixtureModelChoice.Spot => FixtureKind.Spot,
        FixtureModelChoice.Wash => FixtureKind.Wash,
        FixtureModelChoice.Beam => FixtureKind.Beam,
        FixtureModelChoice.Hazer => FixtureKind.Hazer,
        _ => null,
    };

    /// <summary>Whether the model is the standing pose of a kind whose hung pose differs.</summary>
    public bool IsStandingVariant(FixtureModel model)
    {
        // Standing models are cached by reference as modelled, so a resized or wrapped model is
        // first reduced to the instance the cache holds before it is compared.
        model = model.AsModelled;
        lock (_lock)
        {
            foreach (var (_, set) in _sets)
            {
                // A kind without a distinct standing model has the same instance in both poses,
                // and that case must not count as standing.
                if (ReferenceEquals(set.Standing, model) && !ReferenceEquals(set.Hung, model))
                    return true;
            }
            return false;
        }
    }

    /// <summary>The resource of a kind's standing model, or null when the kind has none.</summary>
    public static string? StandingResourceOf(FixtureKind kind) => kind switch
    {
        FixtureKind.Tube => TubeStandingResource,
        FixtureKind.Hazer => HazerStandingResource,
        _ => null,
    };

    /// <summary>The truss, deck and floor models, loaded on first use.</summary>
    public BlockModels Blocks
    {
        get
        {
            // Loaded once under the lock, so concurrent first callers cannot load the blocks
            // twice.
            lock (_lock)
                return _blocks ??= LoadBlocks();
        }
    }

    /// <summary>The kind a model was handed out for, or null when this library did not hand it out.</summary>
    public FixtureKind? KindOf(FixtureModel model)
    {
        // Compare the unwrapped model, since resized copies from AtSize would never match a cached
        // instance by reference.
        model = model.AsModelled;
        // Any path-following model is reported as a strip, whether or not this library handed it
        // out.
        if (model.FollowsPath)
            return FixtureKind.Strip;
        // The shared placeholder stands for many kinds, so it maps to Unknown instead of whichever
        // kind happened to cache it first.
        if (ReferenceEquals(model, FixtureModel.Placeholder))
            return FixtureKind.Unknown;
        lock (_lock)
        {
            foreach (var (kind, cached) in _models)
            {
                if (ReferenceEquals(cached, model))
                    return kind;
            }
            // Standing models live only in the rig sets, so a model not found among the hung ones
            // may still be a standing pose.
            foreach (var (kind, set) in _sets)
            {
                if (ReferenceEquals(set.Standing, model))
                    return kind;
            }
            return null;
        }
    }

    /// <summary>
    /// Only the spot has a built-in shape to fall back on; every other modelled kind falls back to
    /// the shared placeholder.
    /// </summary>
    private FixtureModel LoadBuiltIn(FixtureKind kind) => kind switch
    {
        FixtureKind.Spot => TryLoad(SpotResource, GltfFixtureModel.Load) ?? FixtureModel.BuiltInSpot,
        FixtureKind.Wash => TryLoad(WashResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Par => TryLoad(ParResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Fresnel => TryLoad(FresnelResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Flood => TryLoad(FloodResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Blinder => TryLoad(BlinderResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Profile => TryLoad(ProfileResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Bar => TryLoad(BarResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Beam => TryLoad(BeamResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Tube => TryLoad(TubeResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Strip => TryLoad(StripResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        FixtureKind.Hazer => TryLoad(HazerResource, GltfFixtureModel.Load) ?? FixtureModel.Placeholder,
        _ => FixtureModel.Placeholder,
    };

    private BlockModels LoadBlocks()
    {
        var truss = TryLoad<TrussModel>(TrussResource, GltfBlockModels.LoadTruss);
        var deck = TryLoad<DeckModel>(DeckResource, GltfBlockModels.LoadDeck);
        var floor = TryLoad<FloorModel>(FloorResource, GltfBlockModels.LoadFloor);
        // If even one block part loads, the built-in shapes fill in for the rest. Only when none
        // load is the shared built-in set returned.
        if (truss != null || deck != null || floor != null)
            return new BlockModels(truss ?? TrussModel.BuiltIn, deck ?? DeckModel.BuiltIn, floor ?? FloorModel.BuiltIn);
        return BlockModels.BuiltIn;
    }

    /// <summary>
    /// Returns null both when the asset is absent and when loading it throws, so a bad model never
    /// stops a fixture from rendering. The log line tells the two cases apart.
    /// </summary>
    private T? TryLoad<T>(string resource, Func<Stream, T> load) where T : class
    {
        try
        {
            // The stream is disposed once load returns, so a loader must read everything it needs
            // before returning.
            using var stream = _openAsset(resource);
            if (stream == null)
            {
                _logger?.LogInfo("This build has no 3D model " + resource + ".");
                return null;
            }
            return load(stream);
        }
        catch (Exception ex)
        {
            _logger?.LogInfo("The 3D model " + resource + " couldn't be read: " + ex.Message);
            return null;
        }
    }
}

/// <summary>The key that names a fixture's type.</summary>
public static class FixtureTypeKey
{
    /// <summary>The key an LED strip fixture keeps.</summary>
    public const string LedStrip = "led-strip";

    /// <summary>The type key of a fixture: the LED strip key, its library id, or its maker and name.</summary>
    public static string Of(FixtureRecord fixture)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        // An LED strip link outranks every other identity, so all strips share one key.
        if (fixture.LedStripId != Guid.Empty)
            return LedStrip;
        // For example, a fixture with no library id, maker "Acme" and name "Spot 1" gets the key
        // "fixture:Acme/Spot 1". A null maker or name adds nothing to the key.
        return fixture.DatabaseId != Guid.Empty
            ? "library:" + fixture.DatabaseId.ToString("D")
            : "fixture:" + fixture.Manufacturer + "/" + fixture.Name;
    }
}
