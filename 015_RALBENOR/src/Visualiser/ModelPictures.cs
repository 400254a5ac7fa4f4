using Avalonia.Media.Imaging;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gpu;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Data.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RALBENOR.Visualiser;

/// <summary>
/// Lit portrait pictures of the fixture models, drawn once by the stage's real renderer and
/// handed out as bitmaps for the Model tiles.
/// </summary>
public sealed class ModelPictures
{
    public const int Width = 192, Height = 132;

    public const bool LensLit = true;

    /// <summary>No beam: the pictures show the hardware, not the light.</summary>
    public const bool BeamDrawn = false;

    private const float Yaw = 0f;
    private const float HungPitch = -12f;
    private const float StandingPitch = 12f;
    private const float FieldOfView = 30f;

    /// <summary>The share of the tile the model's screen box is brought to fill.</summary>
    private const float Fill = .86f;

    /// <summary>
    /// The longest side of a model's screen box, in normalised device units, that the framing aims for.
    /// </summary>
    private const float Requested = 2 * Fill;

    private const int Passes = 4;
    private readonly Dictionary<PictureKey, Bitmap> bitmaps = new();
    private readonly IMultiCanvasRenderService render;
    private readonly FixtureModelLibrary models;
    private readonly ILogger logger;
    private Task? drawing;

    public ModelPictures(
        IMultiCanvasRenderService render,
        FixtureModelLibrary models,
        ILogger<ModelPictures> logger)
    {
        this.render = render ?? throw new ArgumentNullException(nameof(render));
        this.models = models ?? throw new ArgumentNullException(nameof(models));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Raised once the pictures are in hand.</summary>
    public event Action? Ready;

    /// <summary>
    /// The kind a tile's picture shows for a model choice, and whether it is drawn standing.
    /// </summary>
    public static (FixtureKind? Kind, bool Standing) PicturedAs(
        FixtureModelChoice choice, FixtureKind? autoKind)
    {
        var kind = choice == FixtureModelChoice.Automatic
            ? autoKind
            : choice == FixtureModelChoice.CMH575 ? FixtureKind.CmhSpin575
            : FixtureModelLibrary.KindOf(choice);
        return (kind,
            choice == FixtureModelChoice.CMH575
            || (kind is { } k && FixtureKindClassifier.IsMovingHead(k)));
    }

    /// <summary>A tile's pixels, or null while they have not been drawn.</summary>
    public Bitmap? PictureOf(FixtureModelChoice choice, FixtureKind? autoKind)
    {
        var (kind, standing) = PicturedAs(choice, autoKind);
        // The key's pose comes from the choice being the 575, not from the standing flag above,
        // since only the 575 was drawn under a standing key; a moving head otherwise looks up its
        // hung-keyed picture.
        return kind is { } k && bitmaps.TryGetValue(new PictureKey(k, Standing: choice == FixtureModelChoice.CMH575), out var picture)
            ? picture : null;
    }

    /// <summary>Starts the drawing once; later calls get the same task.</summary>
    public Task EnsureAsync() => drawing ??= DrawAsync();

    private async Task DrawAsync()
    {
        // One per kind, and a second for the 575, which comes in either pose.
        var drawn = new List<(PictureKey Key, FixtureModel Model)>();
        // Every kind gets a hung picture; only the 575 adds a standing one, taken from its
        // standing model.
        foreach (var kind in Enum.GetValues<FixtureKind>())
        {
            var fitted = models.ModelsFor(kind);
            drawn.Add((new PictureKey(kind, false), fitted.Hung));
            if (kind == FixtureKind.CmhSpin575)
                drawn.Add((new PictureKey(kind, true), fitted.Standing));
        }
        var buffers = new List<(PictureKey Key, byte[] Pixels)>(drawn.Count);

        try
        {
            // Resuming on the captured context keeps the bitmap writes and the Ready event on the
            // caller's thread.
            await render.InitializeAsync().ConfigureAwait(true);
            await render.QueueRenderThreadAsync(() => DrawOnRenderThread(drawn, buffers)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure leaves the map empty, so PictureOf keeps answering null.
            logger.LogInformation(ex,
                "The visualiser's model pictures could not be drawn; the Model tiles keep their line drawings.");
            return;
        }

        foreach (var (key, pixels) in buffers)
            bitmaps[key] = ToBitmap(pixels);
        if (buffers.Count > 0) Ready?.Invoke();
    }

    private void DrawOnRenderThread(
        List<(PictureKey Key, FixtureModel Model)> drawn,
        List<(PictureKey Key, byte[] Pixels)> buffers)
    {
        var rhi = render.RhiEngine.Rhi;
        // Without 3D pipeline support nothing is drawn, the buffers stay empty and Ready is never
        // raised.
        if (!rhi.Supports3DPipelineState) return;
        using var half = new StageRenderer(rhi, Passes);
        foreach (var (key, model) in drawn)
        {
            // A moving head is drawn standing even under a hung key; only the 575 also gets a
            // separate standing-keyed picture.
            var standing = key.Standing || FixtureKindClassifier.IsMovingHead(key.Kind);
            var fixture = Posed(model, standing, BracketTiltOf(key.Kind));
            var scene = new StageScene(ImmutableArray.Create(fixture), Look, Set);
            var frame = half.Render(scene, Framed(fixture), Width, Height);
            var pixels = new byte[Width * Height * 4];
            rhi.ReadbackTexture2D(frame, pixels);
            buffers.Add((key, pixels));
        }
    }

    /// <summary>A model posed as its rig would hang or stand it.</summary>
    private static StageFixture Posed(FixtureModel model, bool standing, float bracketTilt)
    {
        var rig = new MovingHeadRig(
            standing ? new Vector3(0, model.TopHeight, 0) : new Vector3(0, 2, 0),
            model, yaw: 0, standing, bracketTilt);
        var state = new MovingHeadState(0, 0, new Vector3(1, .85f, .62f), .35f, BeamLook.Plain(10f));
        return new StageFixture(rig, state, rig.Pose(state));
    }

    /// <summary>
    /// The tilt, in degrees, at which a kind's bracket is drawn; zero for the kinds without one.
    /// </summary>
    public static float BracketTiltOf(FixtureKind kind) =>
        kind is FixtureKind.CmhSpin350 or FixtureKind.CmhSpin250 or FixtureKind.LedMhSpin300
             or FixtureKind.MiniMhDoublet or FixtureKind.CmhSpin480D ? around : 0f;
    private const float around = 90;

    /// <summary>How much the read-back colour is lifted before the tile shows it.</summary>
    private const float Brighten = 1.9f;

    /// <summary>A camera framing the unit so that its screen box fills the tile; the fit is
    /// refined over a few passes, moving the target and the distance.</summary>
    private static OrbitCamera Framed(StageFixture fixture)
    {
        var heading = (fixture.Pose.Yoke.Translation + fixture.Pose.Head.Translation) / 2f;
        var camera = new OrbitCamera(heading, Yaw, fixture.Rig.Standing ? StandingPitch : HungPitch,
            2, FieldOfView, false, false);
        const float fitWidthRatio = 160f / 110f;
        // Each pass re-measures the box after recentring and rescaling, since perspective makes
        // one step inexact.
        for (int pass = 0; pass < 4; pass++)
        {
            var box = Box(fixture, camera, fitWidthRatio);
            if (box is not (var min, var max)) break;
            var scale = MathF.Max(max.X - min.X, max.Y - min.Y);
            // A zero, negative, NaN or infinite box gives no usable scale, so the last good camera
            // is kept.
            if (!(scale > 0) || !float.IsFinite(scale)) break;
            var centre = (min + max) / 2;
            var halfView = camera.ViewHeight / 2;
            // The framing box is measured on a wider-than-tile aspect, so the sideways shift must
            // use the same ratio to land the centre where the box put it.
            heading += camera.Right * (centre.X * halfView * fitWidthRatio)
                + camera.Up * (centre.Y * halfView);
            // Distance scales with the box: a box of 0.86 units at distance 2 against the 1.72
            // requested halves the distance to 1, doubling the model on screen.
            camera = camera with { Target = heading, Distance = camera.Distance * scale / Requested };
        }
        return camera;
    }

    /// <summary>The screen box the model's parts fill, in normalised device units.</summary>
    private static (Vector2 Min, Vector2 Max)? Box(StageFixture fixture, OrbitCamera camera, float aspect)
    {
        var worldToScreen = camera.View * camera.Projection(aspect);
        var min = new Vector2(float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity);
        foreach (var part in fixture.Rig.Model.DrawBatches)
        {
            var pose = (part.Joint == FixtureJoint.Head ? fixture.Pose.Head : fixture.Pose.Yoke) * worldToScreen;
            foreach (var point in part.Mesh.Positions)
            {
                var screen = Vector4.Transform(new Vector4(point, 1), pose);
                // A point at or behind the camera has no meaningful projection, so the whole box
                // is given up and framing stops with the camera it has.
                if (screen.W <= 0) return null;
                var x = new Vector2(screen.X / screen.W, screen.Y / screen.W);
                min = Vector2.Min(min, x);
                max = Vector2.Max(max, x);
            }
        }

        // With no parts or no points the box stays inverted (min above max), which reads as no
        // box.
        return min.X <= max.X ? (min, max) : null;
    }

    private static Bitmap ToBitmap(byte[] buffer)
    {
        // Colour is brightened but never past alpha, keeping the premultiplied pixel valid; a
        // channel already above alpha is left alone and alpha is raised to it instead.
        for (var px = 0; px + 3 < buffer.Length; px += 4)
        {
            for (var channel = 0; channel < 3; channel++)
                if (buffer[px + channel] <= buffer[px + 3])
                    buffer[px + channel] = (byte)Math.Min(buffer[px + 3], buffer[px + channel] * Brighten);
            var ceiling = Math.Max(buffer[px], Math.Max(buffer[px + 1], buffer[px + 2]));
            if (ceiling > buffer[px + 3]) buffer[px + 3] = ceiling;
        }

        var bitmap = new WriteableBitmap(new global::Avalonia.PixelSize(Width, Height), new global::Avalonia.Vector(96, 96),
            global::Avalonia.Platform.PixelFormat.Rgba8888, global::Avalonia.Platform.AlphaFormat.Premul);
        using var locked = bitmap.Lock();
        // Rows are copied one at a time because the locked surface's row stride can be wider than
        // the packed Width * 4 read-back rows.
        for (var row = 0; row < Height; row++)
            Marshal.Copy(buffer, row * Width * 4, locked.Address + row * locked.RowBytes, Width * 4);
        return bitmap;
    }

    private static readonly StageLook Look;
    private static readonly StageSet Set = new(ImmutableArray<TrussBlock>.Empty, ImmutableArray<StageMount>.Empty, 0);

    static ModelPictures()
    {
        var neutral = StageLook.Visualiser with
        {
            // A plain floor, so the pictures read as the hardware and not the room:
            // no haze, no reflection.
            HazeDensity = 0, FloorReflectance = 0,
            HeadColour = StageLook.Linear(115, 119, 122),
            YokeColour = StageLook.Linear(154, 156, 158),
            HandleColour = StageLook.Linear(154, 156, 158),
            ShadeStep = .4f,
        };
        Look = neutral;
    }

    /// <summary>One picture per model kind and pose.</summary>
    private readonly record struct PictureKey(FixtureKind Kind, bool Standing);
}
