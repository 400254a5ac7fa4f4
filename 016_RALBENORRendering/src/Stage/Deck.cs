using System;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Stage;

//a stage deck as a model, with leg geometry and a skirt
public sealed class DeckModel
{
    public DeckModel(string name, Vector2 moduleSize, float thickness, float legInset,
        ImmutableArray<FixturePart> module, ImmutableArray<FixturePart> leg, ImmutableArray<FixturePart> foot, ImmutableArray<FixturePart> skirt)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The name is checked first so that this message can include it.
        if (moduleSize.X <= 0f || moduleSize.Y <= 0f || thickness <= 0f || legInset < 0f)
            throw new ArgumentOutOfRangeException(nameof(moduleSize), $"Deck {name}: module {moduleSize}, thickness {thickness}, leg inset {legInset} out of range");
        TrussModel.ValidateBatches(name, module, nameof(module));
        TrussModel.ValidateBatches(name, leg, nameof(leg));
        TrussModel.ValidateBatches(name, skirt, nameof(skirt));

        Name = name;
        ModuleSize = moduleSize;
        Thickness = thickness;
        LegInset = legInset;
        ModuleBatches = FixtureMerger.MergeFixtureParts(module);
        LegBatches = FixtureMerger.MergeFixtureParts(leg);
        // The foot is optional and is neither validated nor required. A missing foot yields no
        // batches.
        FootBatches = foot.IsDefaultOrEmpty ? [] : FixtureMerger.MergeFixtureParts(foot);
        SkirtBatches = FixtureMerger.MergeFixtureParts(skirt);

        var skirtBounds = FixtureBounds.Empty;
        foreach (var part in skirt) skirtBounds = skirtBounds.Including(part.Mesh);
        // The mesh is taken to hang below y = 0 and stand out along +z. Its x extent is the width
        // of one panel, and only the part beyond z = 0 counts as proud.
        SkirtPanelWidth = skirtBounds.Max.X - skirtBounds.Min.X;
        SkirtProud = MathF.Max(skirtBounds.Max.Z, 0f);
        SkirtPanelHeight = -skirtBounds.Min.Y;
        // A zero width or height would later be a divisor in Count and in the skirt depth, so it
        // is rejected here.
        if (SkirtPanelWidth <= 0f || SkirtPanelHeight <= 0f)
            throw new ArgumentException("Deck " + name + " has no skirt", nameof(skirt));
    }

    /// <summary>
    /// Lazy builds the meshes only on first access to BuiltIn and builds them once.
    /// </summary>
    static readonly Lazy<DeckModel> s_builtIn = new(() => new DeckModel(
        "Default 4m module",
        new Vector2(2f, 1f),
        thickness: 0.4f,
        legInset: 0.42f,
        ImmutableArray.Create(new FixturePart("deck/surface", StageMeshes.DeckModule())),
        ImmutableArray.Create(new FixturePart("deck/legs", StageMeshes.DeckLeg())),
        [],
        ImmutableArray.Create(new FixturePart("deck/skirt", StageMeshes.SkirtPanel()))));

    //a stock 2m x 1m deck with its legs and skirt
    public static DeckModel BuiltIn => s_builtIn.Value;

    public string Name { get; }

    public Vector2 ModuleSize { get; }   // x and y span of one rectangular module
    public float Thickness { get; }      // height of the module's surface
    public float LegInset { get; }       // distance from module edge to leg centre

    public ImmutableArray<FixturePart> ModuleBatches { get; }
    public ImmutableArray<FixturePart> LegBatches { get; }
    public ImmutableArray<FixturePart> FootBatches { get; } // empty when no foot is given
    public ImmutableArray<FixturePart> SkirtBatches { get; }

    //the skirt panel as the mesh hangs - its width along a side, how far out it stands beyond the deck edge and
    //how far below the surface it comes down
    public float SkirtPanelWidth { get; }
    public float SkirtProud { get; }
    public float SkirtPanelHeight { get; }

    public override string ToString() => Name;
}

//a square floor panel as a model
public sealed class FloorModel
{
    public FloorModel(string name, float panelSize, ImmutableArray<FixturePart> panel)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (panelSize <= 0f || !float.IsFinite(panelSize))
            throw new ArgumentOutOfRangeException(nameof(panelSize), panelSize, "Floor panel size must be positive and finite");
        TrussModel.ValidateBatches(name, panel, nameof(panel));

        Name = name;
        PanelSize = panelSize;
        PanelBatches = FixtureMerger.MergeFixtureParts(panel);

        var bounds = FixtureBounds.Empty;
        foreach (var part in panel) bounds = bounds.Including(part.Mesh);
        // Clamped to zero for a panel whose mesh lies wholly above the surface.
        Thickness = MathF.Max(0f, -bounds.Min.Y);
    }

    static readonly Lazy<FloorModel> s_builtIn = new(() => new FloorModel(
        "Default floor panel",
        1f,
        ImmutableArray.Create(new FixturePart("floor/panel", StageMeshes.FloorPanel()))));

    public static FloorModel BuiltIn => s_builtIn.Value;

    public string Name { get; }
    public float PanelSize { get; }
    public float Thickness { get; }   // how far below the surface the panel reaches
    public ImmutableArray<FixturePart> PanelBatches { get; }

    public override string ToString() => Name;
}

public readonly record struct CellLight(Vector3 Colour, float Intensity);

//the module count along each axis is capped, and the leg and skirt counts are derived from the same grid
public static partial class DeckTiling
{
    public const int MaxModulesPerAxis = 256;
    public const float SameHeightTolerance = 0.005f;

    const float NeutralisedThreshold = 0.02f;
    const float QuarterTurn = MathF.PI / 2f;

    //the modules a deck tiles its span with, along x then along y - the same count the instance methods below index into
    public static (int X, int Y) Modules(DeckBlock deck, DeckModel model)
    {
        var size = deck.DrawnSize;
        return (Count(size.X, model.ModuleSize.X), Count(size.Y, model.ModuleSize.Y));
    }

    //the surface block world matrix for module [index], laid out along x, then y
    public static Matrix4x4 Module(DeckBlock deck, DeckModel model, int index)
    {
        var (nx, ny) = Modules(deck, model);
        var (centre, size) = Cell(deck, nx, ny, index);
        // The y scale stays 1, so the module keeps its thickness while it stretches to fill its
        // cell.
        return Matrix4x4.CreateScale(size.X / model.ModuleSize.X, 1f, size.Y / model.ModuleSize.Y)
             * Matrix4x4.CreateTranslation(centre.X, 0f, centre.Y)
             * deck.Frame;
    }

    //how many legs this draws - four per module, none once the deck is no taller than its own thickness
    public static int LegCount(DeckBlock deck, DeckModel model)
    {
        // Legs only fill the height below the surface. Callers that stay under this count never
        // reach Leg with a zero or negative y scale.
        if (deck.DrawnHeight - model.Thickness <= 0f) return 0;
        var (nx, ny) = Modules(deck, model);
        return 4 * nx * ny;
    }

    public static Matrix4x4 Leg(DeckBlock deck, DeckModel model, int index)
    {
        //scaled to the height below the surface and stood at -thickness
        var leg = Matrix4x4.CreateScale(1f, deck.DrawnHeight - model.Thickness, 1f);
        var c = Segment(deck, model, index);
        c.Y = -model.Thickness;
        return leg * Matrix4x4.CreateTranslation(c) * deck.Frame;
    }

    public static Matrix4x4 Foot(DeckBlock deck, DeckModel model, int index)
    {
        var c = Segment(deck, model, index);
        c.Y = -deck.DrawnHeight;
        return Matrix4x4.CreateTranslation(c) * deck.Frame;
    }

    //the most skirt panels a deck draws - the panels along both sides of each axis
    public static int MaxSkirts(DeckBlock deck, DeckModel model)
    {
        if (!deck.Skirted) return 0;
        var size = deck.DrawnSize;
        // Sides 0 and 2 each carry Count(x) panels and sides 1 and 3 each carry Count(y), so this
        // is the size [into] must have for Skirts. Skirts writes fewer when panels are dropped.
        return 2 * (Count(size.X, model.SkirtPanelWidth) + Count(size.Y, model.SkirtPanelWidth));
    }

    //the skirt around deck [deck] in [decks] - whole panels along each of its four sides, turned to face out of
    //that side and stretched down to the deck's height, dropping those where another deck's skirt is
    public static int Skirts(ReadOnlySpan<DeckBlock> decks, int deck, DeckModel model, Span<Matrix4x4> into)
    {
        var block = decks[deck];
        if (!block.Skirted) return 0;

        var size = block.DrawnSize;
        var frame = block.Frame;
        // Stretches the panel mesh so that its drop equals the deck's drawn height.
        var depth = block.DrawnHeight / model.SkirtPanelHeight;
        var written = 0;
        for (var side = 0; side < 4; side += 1) //the sides along x are 0 and 2, those along z 1 and 3
        {
            var alongX = side % 2 == 0;
            var span = alongX ? size.X : size.Y;
            Vector2 outward = side switch { 0 => Vector2.UnitY, 1 => Vector2.UnitX, 2 => -Vector2.UnitY, _ => -Vector2.UnitX };

            //how far this side lies from the deck's centre
            var along = (alongX ? size.Y : size.X) / 2f;
            var fit = Count(span, model.SkirtPanelWidth);
            // For example, a 5 span with 2-wide panels fits 2 panels of 2.5 each, so the x scale
            // below is 1.25.
            var scale = span / fit; //the width each panel covers

            var canted = Matrix4x4.CreateRotationY(side * QuarterTurn);

            for (var panel = 0; panel < fit; panel++)
            {
                var until = -span / 2f + (panel + 0.5f) * scale;
                var centre = outward * along + (alongX ? new Vector2(until, 0f) : new Vector2(0f, until));

                //tested a little out from the panel along the direction it's facing
                var end = centre + outward * 17.5f;
                // A dropped panel is skipped without writing, so [written] stays packed at the
                // front of [into].
                if (ProjectsPastSkirtAt(decks, deck, Vector3.Transform(new Vector3(end.X, 0f, end.Y), frame))) continue;

                into[written++] = Matrix4x4.CreateScale(scale / model.SkirtPanelWidth, depth, 1f) * canted
                                * Matrix4x4.CreateTranslation(centre.X, 0f, centre.Y) * frame;
            }
        }
        return written;
    }

    //the centre of leg [index] - four per module, one at each corner inset by the model's leg inset
    static Vector3 Segment(DeckBlock deck, DeckModel model, int index)
    {
        var (nx, ny) = Modules(deck, model);
        var (centre, size) = Cell(deck, nx, ny, index / 4);
        // Bit 0 of the corner chooses the -x or +x side and bit 1 chooses the -z or +z side. index
        // / 4 is the module the leg belongs to.
        int corner = index % 4;
        var x = centre.X + ((corner & 1) == 0 ? -1f : 1f) * (size.X / 2f - model.LegInset);
        var z = centre.Y + ((corner & 2) == 0 ? -1f : 1f) * (size.Y / 2f - model.LegInset);
        return new Vector3(x, 0f, z);
    }

    //the centre and span of module [index] - both axes in the frame's local plane space
    static (Vector2 Centre, Vector2 Size) Cell(DeckBlock deck, int nx, int ny, int index)
    {
        var size = deck.DrawnSize;
        var cell = new Vector2(size.X / nx, size.Y / ny);
        // Modules run along x first: index % nx picks the column and index / nx picks the row.
        var centre = new Vector2(-size.X / 2f + (index % nx + 0.5f) * cell.X,
                                 -size.Y / 2f + (index / nx + 0.5f) * cell.Y);
        return (centre, cell);
    }

    //rounded rather than ceiling'd, at least one and at most MaxModulesPerAxis
    static int Count(float span, float tile)
    {
        var count = MathF.Round(span / tile);
        // The cap is checked before the cast to int, so a very large or infinite ratio never
        // reaches the conversion.
        if (count >= MaxModulesPerAxis) return MaxModulesPerAxis;
        return Math.Max(1, (int)count);
    }
}

/// <summary>
/// The depth convention: each frame written with <c>near = 1</c> and cleared to <c>far = 0</c>, tested with a compare function
/// that draws a pixel where the new depth is closer than the buffer's.
/// </summary>
public static class DepthConvention
{
    /// <summary>The depth a point at (or beyond) the near plane is written and read at.</summary>
    public const float      Near   = 1f;
    /// <summary>The depth a point at (or beyond) the far plane is written and read at, and the value the buffer is cleared to.</summary>
    public const float      Far    = 0f;
    /// <summary>
    /// The buffer is cleared to the far value, so untouched texels read as empty.
    /// </summary>
    public const float      Clear  = Far;
    /// <summary>The compare function that pairs with this convention: a pixel is drawn where the new depth is closer than the buffer's.</summary>
    public const CompareFunction Compare = CompareFunction.GreaterEqual;
    /// <summary>How several depth samples are resolved to the nearest one.</summary>
    public const DepthResolveFilter NearestSample = DepthResolveFilter.Max;

    /// <summary>The state a geometry pass uses: test against the buffer and write the result.</summary>
    public static DepthState ReadWrite => new(Test: true, Write: true, Compare);

    /// <summary>The state a pass uses that tests against the buffer but leaves it unchanged.</summary>
    public static DepthState ReadOnly => new(Test: true, Write: false, Compare);

    /// <summary>
    /// `Matrix4x4.CreatePerspectiveFieldOfView` with the depth row re-mapped onto this convention: unchanged in x and y,
    /// depth of 1 at <paramref name="near"/> and of 0 at <paramref name="far"/>.
    /// </summary>
    public static Matrix4x4 Perspective(float verticalFovRadians, float aspect, float near, float far)
    {
        // Only the depth row is replaced, so x, y and w stay as CreatePerspectiveFieldOfView
        // builds them, with w equal to minus the view z. A point at view z = -near gives clip z =
        // near and w = near, so its depth is 1; at z = -far, clip z is 0, so its depth is 0. With
        // near 0.1 and far 100, M33 is about 0.001 and M43 about 0.1.
        Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(verticalFovRadians, aspect, near, far);
        projection.M33 = near / (far - near);
        projection.M43 = far * near / (far - near);
        return projection;
    }

    /// <summary>`Matrix4x4.CreateOrthographic` with the depth row re-mapped to match <see cref="Perspective"/>.</summary>
    public static Matrix4x4 Orthographic(float width, float height, float near, float far)
    {
        Matrix4x4 projection = Matrix4x4.CreateOrthographic(width, height, near, far);
        // There is no perspective divide here (w stays 1). With these two values, view z = -near
        // gives depth 1 and z = -far gives depth 0, matching Perspective.
        projection.M33 = 1 / (far - near);
        projection.M43 = far / (far - near);
        return projection;
    }

    /// <summary>
    /// How far behind the near plane a clip-space point is - negative in front of it, zero at it, positive beyond.
    /// </summary>
    public static float BeyondNear(Vector4 clip) => clip.W - clip.Z;

    /// <summary>Whether a sampled depth is the far plane, that is, whether the texel is empty space rather than geometry.</summary>
    public static bool IsEmpty(float depth) => depth <= DepthConvention.Far;
}

public readonly record struct DrawnSteadiness(int FlickeringPixels, int BeamHolePixels, byte[] Picture = null);
