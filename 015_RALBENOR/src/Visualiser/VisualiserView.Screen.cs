/*
 * Provides the screen-facing side of the visualiser control. It maps fixtures, truss blocks, the
 * ghost block and scene points to view coordinates through the camera of the last drawn frame. It
 * also turns screen points back into rays for carrying and dropping tiles. Most queries read the
 * view model's drawn scene and camera, and return null or an empty result when either is missing
 * or an index is out of range. Projected points come out through ScalePoint, and incoming screen
 * points go in through UnscalePoint. The file also registers the control's bindable properties,
 * the lock-badge drawing resources, a few number helpers and the small record types used for
 * drawing.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Data.Services;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.ObveZa;
using RALBENOR.Utils;
using RALBENOR.Visualiser.Pipeline;
using Vector = Avalonia.Vector;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserView : Control, ICustomHitTest, IVisualiserScreen, IDragSurface, IRendererDrawn, IMeasuresSteadiness
{
  private static readonly IBrush CarryOutlineBrush = new SolidColorBrush(Color.FromArgb(242, 245, 158, 11), 1d);
  private static readonly IBrush WhiteBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255), 1d);

  public static readonly StyledProperty<ContextMenu?> FixtureMenuProperty =
    AvaloniaProperty.Register<VisualiserView, ContextMenu?>(nameof(FixtureMenu), defaultBindingMode: BindingMode.OneWay);

  public static readonly StyledProperty<Control?> CoveringRailProperty =
    AvaloniaProperty.Register<VisualiserView, Control?>(nameof(CoveringRail), defaultBindingMode: BindingMode.OneWay);

  public static readonly StyledProperty<Control?> CoveringControlsProperty =
    AvaloniaProperty.Register<VisualiserView, Control?>(nameof(CoveringControls), defaultBindingMode: BindingMode.OneWay);

  public static readonly DirectProperty<VisualiserView, VisualiserViewModel?> ViewModelProperty =
    AvaloniaProperty.RegisterDirect<VisualiserView, VisualiserViewModel?>(nameof(ViewModel), view => view.ViewModel, defaultBindingMode: BindingMode.OneWay);

  //A padlock: the shackle, the body, and the keyhole.
  private static readonly Geometry LockGeometry = Geometry.Parse("M4,7 L4,5 A3,3 0 0 1 10,5 L10,7 M2.5,7 L11.5,7 L11.5,12.5 L2.5,12.5 Z M7,9.2 L7,10.6");
  /// <summary>
  /// An alpha of 217 out of 255 makes the badge background and foreground about 85% opaque, while
  /// the accent at 242 is about 95% opaque.
  /// </summary>
  private static readonly IBrush LockBackgroundBrush = new SolidColorBrush(Color.FromArgb(217, 31, 33, 35), 1d);
  private static readonly IBrush LockAccentBrush = new SolidColorBrush(Color.FromArgb(242, 14, 165, 223), 1d);
  private static readonly IBrush LockForegroundBrush = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255), 1d);
  private static readonly Vector LockIconSize = new Vector(14d, 14d);

  //The cosine of a twentieth of a degree.
  private static readonly float NearlyParallelCosine = MathF.Cos(0.0008726647f);

  #region IVisualiserScreen

  /// <summary>The height at which the fixture at <paramref name="index"/> hangs, or <see langword="null"/> when there is no such fixture or mount.</summary>
  internal float? ScreenFloor(int index)
  {
    var scene = _viewModel?.Drawn?.Scene;
    // Casting to uint folds the negative check into the upper-bound check: an index of -1 becomes
    // uint.MaxValue, which is never below the length.
    if (scene is null || (uint)index >= (uint)scene.Fixtures.Length)
    {
      return null;
    }
    var fixture = scene.Fixtures[index];
    var rig = fixture.Rig;
    // For a standing rig, the height is the hang point's Y less the model's top height.
    if (rig.Standing)
    {
      return rig.HangPoint.Y - rig.Model.TopHeight;
    }

    // When the fixture has a screen position, RigHangHeight gives the height. Otherwise the Y of
    // the mount found by FindMountedRig is used, and null is returned if there is no mount.
    var hit = _viewModel!.FixtureScreenPosition(index);
    if (hit.HasValue)
    {
      return VisualiserViewModel.RigHangHeight(scene.Fixtures[index]);
    }

    var mounted = FindMountedRig(index);
    if (!mounted.HasValue)
    {
      return null;
    }
    var (mount, _, _) = mounted.Value;
    return mount.Point.Y;
  }

  internal Point? ScreenSurface(int index, double lengthOrWidth, double depth)
  {
    var positions = _viewModel?.Drawn;
    var scene = positions?.Scene;
    var camera = positions?.Camera;
    if (scene is null || camera is null || (uint)index >= (uint)scene.Set.Truss.Length)
    {
      return null;
    }
    var block = scene.Set.Truss[index];
    // lengthOrWidth is a fraction along the block, from Start at 0 to End at 1; Lerp extrapolates
    // beyond that range.
    var point = Vector3.Lerp(block.Start, block.End, (float)lengthOrWidth);
    var outward = point;
    // The sideways direction depends on the view ray through the projected point. The second pass
    // recomputes that ray from the first offset point, which refines where the depth offset lands.
    for (var pass = 0; pass < 2; pass++)
    {
      if (!StageGeometry.TryProject(camera, ViewSize, outward, out var projected))
      {
        return null;
      }
      var (_, direction) = StageGeometry.ScreenRay(camera, ViewSize, projected);
      var across = Vector3.Cross(block.Axis, direction);
      // Written as a negated comparison so that a NaN length also returns null, as does a block
      // axis almost parallel to the view ray.
      if (!(across.LengthSquared() > 1e-12f))
      {
        return null;
      }
      across = Vector3.Normalize(across);
      // Of the two perpendicular directions, the one whose Y is not positive is always chosen, so
      // the offset side stays fixed.
      if (across.Y > 0)
      {
        across = -across;
      }

      outward = point + (across * (float)depth);
    }

    return !StageGeometry.TryProject(camera, ViewSize, outward, out var screen) ? null : ScalePoint(screen);
  }

  /// <summary>
  /// Rotates unit Z about the Y axis; for example, 90 degrees gives roughly (1, 0, 0).
  /// </summary>
  private static Vector3 AlignFacing(float degrees) => Vector3.TransformNormal(Vector3.UnitZ, Matrix4x4.CreateRotationY(degrees * MathF.PI / 180f));

  Task<UiSteadiness> IMeasuresSteadiness.MeasureSteadinessAsync(bool includeFixtures)
  {
    var host = _stageHost;
    // Throws instead of returning, because a measurement is meaningless without a host and a drawn
    // scene and camera.
    if (host is null || _viewModel?.Drawn is not { Scene: { } scene, Camera: { } camera })
    {
      throw new UiAutomationException("The visualiser has drawn no frame yet: show it, then read how steadily it draws.");
    }

    var size = host.ImageSize;
    if (size.Width <= 0 || size.Height <= 0)
    {
      throw new UiAutomationException("The visualiser's image has no size yet.");
    }

    // The with-expression builds a scene whose fixtures and cells are fresh arrays, so the
    // measurement renders its own scene instance.
    var work = scene with { Fixtures = ImmutableArray.CreateRange(scene.Fixtures), Cells = ImmutableArray.CreateRange(scene.Cells) };
    return MeasureSteadinessAsync(host.Render, work, camera, size.Width, size.Height, includeFixtures);
  }

  /// <summary>Encodes tightly packed RGBA pixels as a PNG.</summary>
  private static byte[] EncodePng(byte[] rgba, int width, int height)
  {
    using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96d, 96d), PixelFormat.Rgba8888, AlphaFormat.Opaque);
    using (var buffer = bitmap.Lock())
    {
      // Copies one row at a time because the bitmap's RowBytes stride can exceed width × 4, while
      // the source rows are packed back to back; a width of 3 gives 12 source bytes per row.
      for (var row = 0; row < height; row++)
      {
        Marshal.Copy(rgba, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
      }
    }

    // The locked buffer is disposed by this point, before the bitmap is saved.
    using var stream = new MemoryStream();
    bitmap.Save(stream);
    return stream.ToArray();
  }

  /// <summary>Carries a tile of the given kind to a point of the visualiser, or ends the carry when the point lies outside it.</summary>
  internal void TapAt(BlockKind kind, Point screen)
  {
    var viewModel = _viewModel;
    if (viewModel?.ShownCamera is not { } camera)
    {
      return;
    }

    // Bounds.Size at the origin gives the control's own coordinate space; a point outside it ends
    // the carry instead of moving the tile.
    var surface = new Rect(Bounds.Size);
    if (!surface.Contains(screen))
    {
      viewModel.EndTileCarry();
      return;
    }

    var (origin, direction) = StageGeometry.ScreenRay(camera, ViewSize, UnscalePoint(screen));
    viewModel.CarryTile(kind, origin, direction);
  }

  /// <summary>Ends the tile carry.</summary>
  internal void Finish() => _viewModel?.EndTileCarry();

  /// <summary>Carries a tile of the given kind to a point of the visualiser, then drops it there.</summary>
  internal void DropTile(BlockKind kind, Point screen)
  {
    if (_viewModel is not { } viewModel)
    {
      return;
    }

    // TapAt runs first so the tile sits at the point, or the carry is ended when the point is
    // outside. The drop is then started without being awaited.
    TapAt(kind, screen);
    viewModel.DropCarriedTileAsync().FireAndForget();
  }

  /// <summary>The kind and drawn form of the set's ghost block, or <see langword="null"/> when there is none.</summary>
  internal (StageHitKind Kind, DrawnBlock Block)? DrawnGhostBlock()
  {
    if (_viewModel?.Drawn is not { Scene.Set.Ghost: { } ghost })
    {
      return null;
    }

    return (ghost.Kind, DrawnGhost(ghost));
  }

  /// <summary>The screen rectangle the set's ghost block covers, or an empty one when there is none.</summary>
  internal Rect GhostScreenRect()
  {
    // Requires both a ghost and a camera; otherwise the default, empty rectangle is returned.
    if (_viewModel?.Drawn is not { Scene.Set: { Ghost: { } ghost } set, Camera: { } camera })
    {
      return default;
    }

    return ScreenRect(GhostOutline(set, ghost), camera);
  }

  /// <summary>Where a point of the scene lands on the screen, or <see langword="null"/> when it does not.</summary>
  internal Point? ScreenPoint(Vector3 point)
  {
    if (_viewModel?.Drawn is not { Camera: { } camera } || !StageGeometry.TryProject(camera, ViewSize, point, out var screen))
    {
      return null;
    }

    return ScalePoint(screen);
  }

  #endregion

  private Rect DrawHostBounds() => new Rect(_drawHost.Bounds.Size);

  private double DisplayScale() => _renderScale;

  private void NotifyScreenChanged() => _viewModel?.ScreenChanged();

  /// <summary>Fills the next pooled block handle and names it for automation.</summary>
  private void PlaceHandle(StageHitKind kind, BlockKind block, int index, Guid id, string automationId, ref HandleCursor cursor)
  {
    // cursor.Next is read and then advanced, so successive calls fill successive pooled handles;
    // the pool must hold enough handles for every call.
    var handle = _blockHandles[cursor.Next++];
    handle.Kind = kind;
    handle.Index = index;
    AutomationProperties.SetAutomationId(handle, automationId);
    // The name falls back to empty when there is no view model.
    AutomationProperties.SetName(handle, _viewModel?.BlockEditor.NameOf(block, id) ?? string.Empty);
    ShowHandle(handle);
  }

  internal static float FiniteOrZero(float value)
  {
    // NaN and both infinities become 0.
    if (!float.IsFinite(value))
    {
      return 0f;
    }

    return value;
  }

  /// <summary>A linear channel value as an 8-bit sRGB one.</summary>
  internal static byte ToSrgbByte(float linear)
  {
    // Applies the sRGB transfer curve. At or below 0.0031308 the value is scaled by 12.92, so
    // 0.002 gives 0.02584 × 255 ≈ 6.6, which rounds to 7. Above that, the curve is 1.055 ×
    // x^(1/2.4) − 0.055, so 1 gives 255.
    var clamped = Math.Clamp(linear, 0f, 1f);
    return (byte)Math.Round((double)((clamped <= 0.0031308f ? 12.92f * clamped : 1.055f * MathF.Pow(clamped, 0.41666666f) - 0.055f) * 255f));
  }

  internal readonly record struct DrawnBlock(float LengthOrWidth, float Depth, float Height, float RotationDegrees, Vector3 Centre);

  internal readonly record struct DrawnMount(StageHitKind? Kind, int Index, float? Offset, bool Standing, float AlignmentDegrees);

  internal readonly record struct DrawnSkirt(bool Front, bool Back, bool Left, bool Right, bool ReachesTheFloor, bool BlackAndPleated);

  private sealed class DrawHost : Control
  {
    public StageViewHost? Host { get; set; }

    /// <summary>
    /// Forwards rendering to the stage host and draws nothing while Host is unset.
    /// </summary>
    public override void Render(DrawingContext context) => Host?.Draw(context);
  }
}
