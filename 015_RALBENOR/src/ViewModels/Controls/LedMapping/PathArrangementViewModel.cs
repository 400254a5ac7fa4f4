/*
 * Arranges the currently selected LED pixels along a line, circle or grid path and writes the
 * resulting positions straight back into the shared pixel store. Arrange builds a path around the
 * selection's centroid, copies its parameters into the bound properties, then distributes the
 * pixels. Each bound property's subscription rebuilds the path through ApplyPath, which refits
 * grids before moving pixels, and then raises PixelsRearranged. Drags go through TransformPath,
 * which works from a snapshot taken at the drag's first call, so CompleteDrag must run at the end
 * of each drag to clear that snapshot.
 */
using Avalonia;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.DependencyInjection;
using RALBENOR.Localization;
using RALBENOR.Utils.LedMapping.PathEngine;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls.LedMapping;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class PathArrangementViewModel : RalbenorBaseViewModel, IPointArrangerControlViewModel, IPathDragHandler
{
    /// <summary>
    /// Shared by every instance; ApplyPositions uses the line evaluator for Line paths and the
    /// circle evaluator for any other non-grid path.
    /// </summary>
    private static readonly LinePathEvaluator _lineEvaluator = new();
    private static readonly CirclePathEvaluator _circleEvaluator = new();

    /// <summary>
    /// Raised after handlers and commands have moved pixels; UpdateControlPoint, UpdateCenter,
    /// TransformPath and Arrange do not raise it.
    /// </summary>
    public event Action? PixelsRearranged;

    /// <summary>
    /// Set by Arrange and read by ApplyPositions; the i-th index receives the i-th distributed
    /// position, so the order of this array is the order along the path.
    /// </summary>
    private int[] _selectedPixelIndices = [];
    public System.Collections.Generic.IReadOnlyList<GridWiringOptionViewModel> WiringOptions { get; }

    [Reactive] public partial ArrangementPath? Path { get; set; }
    public PathType CurrentPathType { get; private set; }

    [Reactive] public partial int Rotation { get; set; }
    /// <summary>
    /// Percent values map to path fractions by dividing by 100, so 25 means a radius of 0.25;
    /// Arrange overwrites these defaults from the created path.
    /// </summary>
    [Reactive] public partial uint RadiusPercent { get; set; } = 25u;
    [Reactive] public partial uint LineSpacing { get; set; } = 100u;

    [Reactive] public partial uint ColumnCount { get; set; }
    [Reactive] public partial uint RowCount { get; set; }
    [Reactive] public partial uint ColumnSpacing { get; set; }
    [Reactive] public partial uint RowSpacing { get; set; }
    [Reactive] public partial GridWiring Wiring { get; set; } = GridWiring.Default;

    /// <summary>
    /// Bounds and steps exposed for the editing controls; nothing in this class clamps the
    /// properties to them.
    /// </summary>
    public int RotateMin { get; } = -360;
    public int RotateMax { get; } = 360;
    public int RotateStep { get; } = 1;

    public uint RadiusMin { get; } = 1;
    public uint RadiusMax { get; } = 50;
    public uint RadiusStep { get; } = 1;
    
    public uint LineSpacingMin { get; } = 1;
    public uint LineSpacingMax { get; } = 200;
    public uint LineSpacingStep { get; } = 1;
    
    public uint ColumnRowCountMin { get; } = 1;
    public uint ColumnRowCountMax { get; } = 999;
    public uint ColumnRowStep { get; } = 1;
    
    public uint ColumnRowSpacingMin { get; } = 1;
    public uint ColumnRowSpacingMax { get; } = 100;
    public uint ColumnRowSpacingStep { get; } = 1;

    public bool IsLine => CurrentPathType == PathType.Line;
    public bool IsCircle => CurrentPathType == PathType.Circle;
    public bool IsGrid => CurrentPathType == PathType.Grid;

    public PathArrangementViewModel(ViewModelServices services, PathType pathType) : base(services)
    {
        CurrentPathType = pathType;
       
        // Each option gets SelectWiring as its callback, so choosing an option sets Wiring and
        // fires the Wiring subscription.
        WiringOptions = [.. GridWiring.All.Select((wiring, index) =>
            new GridWiringOptionViewModel(
                wiring,
                index,
                SelectWiring,
                FindLocalizedStringOrReturnTheKey))];

        // Marks the option matching the default Wiring, because the Skip(1) subscription below
        // never fires for the initial value.
        SelectWiring();        

        MoveLeftCommand = BuildReactiveCommand(MoveLeft, LedPositionsEditable);
        MoveRightCommand = BuildReactiveCommand(MoveRight, LedPositionsEditable);
        MoveUpCommand = BuildReactiveCommand(MoveUp, LedPositionsEditable);
        MoveDownCommand = BuildReactiveCommand(MoveDown, LedPositionsEditable);
        FlipXCommand = BuildReactiveCommand(FlipXAxisLocally, LedPositionsEditable);
        FlipYCommand = BuildReactiveCommand(FlipYAxisLocally, LedPositionsEditable);

        // WhenAnyValue emits the current value on subscribe; Skip(1) drops it so only real changes
        // rebuild the path.
        this.WhenAnyValue(o => o.Rotation)
            .Skip(1)
            .Subscribe(_ => OnRotationChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.RadiusPercent)
            .Skip(1)
            .Subscribe(_ => OnRadiusPercentChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.LineSpacing)
            .Skip(1)
            .Subscribe(_ => OnLineSpacingChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.ColumnCount)
            .Skip(1)
            .Subscribe(_ => OnGridProportionsChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.RowCount)
            .Skip(1)
            .Subscribe(_ => OnGridProportionsChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.ColumnSpacing)
            .Skip(1)
            .Subscribe(_ => OnGridProportionsChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.RowSpacing)
            .Skip(1)
            .Subscribe(_ => OnGridProportionsChanged())
            .DisposeWith(Disposables);

        this.WhenAnyValue(o => o.Wiring)
            .Skip(1)
            .Subscribe(_ => OnWiringChanged())
            .DisposeWith(Disposables);
    }

    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand MoveLeftCommand { get; }
    public ICommand MoveRightCommand { get; }
    public ICommand FlipXCommand { get; }
    public ICommand FlipYCommand { get; }

    public void Arrange(double canvasWidth, double canvasHeight, int[] selectedPixelIndices)
    {
        _selectedPixelIndices = selectedPixelIndices;
        var pixels = Services.LedPixelStore.Pixels;

        // With an empty selection the centre stays at the middle of the normalized canvas.
        var (centerX, centerY) = (0.5, 0.5);
        if (selectedPixelIndices.Length > 0)
        {
            var sumX = 0.0;
            var sumY = 0.0;
            foreach (var pixelIndex in selectedPixelIndices)
            {
                if (pixelIndex >= 0 && pixelIndex < pixels.Length)
                {
                    sumX += pixels[pixelIndex].X;
                    sumY += pixels[pixelIndex].Y;
                }
            }
            // Example: pixels at (0.2, 0.4) and (0.6, 0.8) give a centre of (0.4, 0.6). The sums
            // skip out-of-range indices but the divisor is the full selection length.
            centerX = sumX / selectedPixelIndices.Length;
            centerY = sumY / selectedPixelIndices.Length;
        }
        
        var pixelsCount = selectedPixelIndices.Length;
        var newPath = CurrentPathType switch
        {
            PathType.Line => ArrangementPathFactory.CreateLine(pixelsCount, centerX, centerY, canvasWidth),
            PathType.Circle => ArrangementPathFactory.CreateCircle(pixelsCount, centerX, centerY, canvasWidth, canvasHeight),
            PathType.Grid => ArrangementPathFactory.CreateGrid(GridWiringsForSelectedPixels(pixels, selectedPixelIndices)),
            _ => throw new NotImplementedException()
        };

        // Path is assigned before the sync so that handlers fired by SyncControlsFromPath work on
        // the new path.
        Path = FitIfGrid(newPath);

        // Setting a property to a different value fires its subscription, which reapplies the path
        // and raises PixelsRearranged before ApplyPositions runs again here.
        SyncControlsFromPath();
        ApplyPositions();
    }

    /// <summary>
    /// Returns the FixtureId of each selected pixel in selection order, with Guid.Empty for indices
    /// outside the pixel array.
    /// </summary>
    private static System.Guid[] GridWiringsForSelectedPixels(LedPixelData[] pixels, int[] selectedPixelIndices)
    {
        var pixelWirings = new System.Guid[selectedPixelIndices.Length];
        for (var i = 0; i < pixelWirings.Length; i++)
        {
            var pixelIndex = selectedPixelIndices[i];
            pixelWirings[i] = pixelIndex >= 0 && pixelIndex < pixels.Length
                ? pixels[pixelIndex].FixtureId
                : System.Guid.Empty;
        }
        return pixelWirings;
    }

    /// <summary>
    /// Computes path-local positions for every selected pixel, maps each to canvas space through
    /// the path and writes it into the pixel store.
    /// </summary>
    private void ApplyPositions()
    {
        var localPath = Path;
        if (localPath is null || _selectedPixelIndices.Length == 0) return;

        var pixels = Services.LedPixelStore.Pixels;
        var count = _selectedPixelIndices.Length;
        // Grids are laid out cell by cell; lines and circles get evenly spaced points from the
        // matching evaluator.
        var positions = localPath.Type == PathType.Grid
            ? GridPathLayout.Distribute(localPath, count)
            : PathDistributor.DistributeEven(localPath,
                localPath.Type == PathType.Line
                    ? _lineEvaluator
                    : _circleEvaluator,
                count);

        // Stops at the shorter of the selection and the position list, and skips indices outside
        // the pixel array.
        for (var i = 0; i < count && i < positions.Length; i++)
        {
            var pixelIndex = _selectedPixelIndices[i];
            if (pixelIndex >= 0 && pixelIndex < pixels.Length)
            {
                var (canvasX, canvasY) = localPath.ToCanvas(new Point(positions[i].X, positions[i].Y));

                // Canvas coordinates are normalized, so results outside the canvas are pinned to
                // its edge; e.g. 1.07 becomes 1.
                pixels[pixelIndex].X = (float)Math.Clamp(canvasX, 0, 1);
                pixels[pixelIndex].Y = (float)Math.Clamp(canvasY, 0, 1);
            }
        }
    }

    /// <summary>
    /// Converts path fractions to the percent-style controls; the uint cast truncates, so a spacing
    /// of 0.355 shows as 35, and rotation is truncated to a whole degree.
    /// </summary>
    private void SyncControlsFromPath()
    {
        var localPath = Path;
        if (localPath is null) return;

        Rotation = (int)localPath.Transform.Rotation;

        switch (localPath.Type)
        {
            case PathType.Line:
                LineSpacing = (uint)(localPath.LineSpacing * 100);
                break;
            case PathType.Circle:
                RadiusPercent = (uint)(localPath.Radius * 100);
                break;
            case PathType.Grid:
                ColumnCount = localPath.ColumnCount;
                RowCount = localPath.RowCount;
                ColumnSpacing = (uint)(localPath.ColumnSpacing * 100);
                RowSpacing = (uint)(localPath.RowSpacing * 100);
                Wiring = localPath.Wiring;
                break;
        }
    }

    /// <summary>
    /// Moves one control point and recentres the transform on the mean of all control points; e.g.
    /// points (0.2, 0.5) and (0.8, 0.5) with the second moved to (0.6, 0.7) give centre (0.4, 0.6).
    /// Out-of-range indices are ignored.
    /// </summary>
    public void UpdateControlPoint(int index, double newX, double newY)
    {
        var localPath = Path;
        if (localPath is null || index < 0 || index >= localPath.ControlPoints.Count) return;

        var newControlPoints = localPath.ControlPoints.SetItem(index, localPath.ControlPoints[index] with { X = newX, Y = newY });

        var newCenterX = newControlPoints.Average(cp => cp.X);
        var newCenterY = newControlPoints.Average(cp => cp.Y);

        ApplyPath(localPath with
        {
            ControlPoints = newControlPoints,
            Transform = localPath.Transform with { CenterX = newCenterX, CenterY = newCenterY },
        });
    }

    public void UpdateCenter(double newCenterX, double newCenterY)
    {
        var localPath = Path;
        if (localPath is null) return;

        var deltaX = newCenterX - localPath.Transform.CenterX;
        var deltaY = newCenterY - localPath.Transform.CenterY;

        // Line control points are stored in canvas coordinates, so they shift by the same delta as
        // the centre; other path types are positioned by the centre alone.
        if (localPath.Type == PathType.Line)
        {
            var controlPoints = localPath.ControlPoints
                .Select(cp => cp with { X = cp.X + deltaX, Y = cp.Y + deltaY })
                .ToImmutableList();

            ApplyPath(localPath with
            {
                ControlPoints = controlPoints,
                Transform = localPath.Transform with { CenterX = newCenterX, CenterY = newCenterY },
            });
        }
        else
        {
            ApplyPath(localPath with
            {
                Transform = localPath.Transform with
                {
                    CenterX = newCenterX,
                    CenterY = newCenterY,
                },
            });
        }
    }

    /// <summary>
    /// The matrix is cumulative since the drag began, so it is applied to the snapshot rather than
    /// the current Path; applying it to the already moved path would compound each step.
    /// </summary>
    public void TransformPath(Matrix sinceDragStart)
    {
        _pathAtDragStart ??= Path;
        var path = _pathAtDragStart;
        if (path is null) return;

        // Only the centre's displacement is used as translation; the rest of the matrix goes into
        // CanvasTransform with its translation removed.
        var oldCenter = new Point(path.Transform.CenterX, path.Transform.CenterY);
        var transformedCenter = sinceDragStart.Transform(oldCenter);
        var deltaX = transformedCenter.X - oldCenter.X;
        var deltaY = transformedCenter.Y - oldCenter.Y;

        var controlPoints = path.ControlPoints
            .Select(cp => cp with { X = cp.X + deltaX, Y = cp.Y + deltaY })
            .ToImmutableList();

        // Assigns Path directly, without grid refitting or ApplyPositions, so pixel positions in
        // the store are not updated by this method.
        Path = path with
        {
            ControlPoints = controlPoints,
            Transform = path.Transform with { CenterX = transformedCenter.X, CenterY = transformedCenter.Y },
            CanvasTransform = path.CanvasTransform * PositionFreeMatrix(sinceDragStart),
        };
    }

    /// <summary>
    /// Must run after each drag; otherwise the next drag would start from the stale snapshot.
    /// </summary>
    public void CompleteDrag() => _pathAtDragStart = null;
    private ArrangementPath? _pathAtDragStart;

    /// <summary>
    /// Strips the translation component of a transform matrix, keeping only
    /// the linear part (scale, rotation, shear). Used for CanvasTransform,
    /// which is positioned by Transform.CenterX/CenterY instead.
    /// </summary>
    private static Matrix PositionFreeMatrix(Matrix m) =>
        new Matrix(m.M11, m.M12, m.M21, m.M22, 0, 0);

    /// <summary>
    /// Grid paths are refitted to the canvas after every parameter change; other types pass through
    /// unchanged.
    /// </summary>
    private static ArrangementPath FitIfGrid(ArrangementPath path) =>
        path.Type == PathType.Grid ? GridPathLayout.FitToCanvas(path) : path;

    private void ApplyPath(ArrangementPath newPath) => SetPath(FitIfGrid(newPath));

    /// <summary>
    /// Skips grid refitting; used by the wiring change and the flips, which keep the current grid
    /// fit.
    /// </summary>
    private void SetPath(ArrangementPath newPath)
    {
        Path = newPath;
        ApplyPositions();
    }
    /// <summary>
    /// One move command shifts the path by 1% of the normalized canvas.
    /// </summary>
    private static double CommandStep => 0.01;

    private void OnRotationChanged()
    {
        var localPath = Path;
        if (localPath is null) return;

        // The integer slider value becomes the transform's rotation unchanged.
        ApplyPath(localPath with
        {
            Transform = localPath.Transform with { Rotation = Rotation },
        });
        PixelsRearranged?.Invoke();
    }

    private void OnRadiusPercentChanged()
    {
        var localPath = Path;
        if (localPath is null) return;

        // Example: a slider value of 40 sets the radius to 0.40.
        ApplyPath(localPath with { Radius = RadiusPercent / 100.0 });
        PixelsRearranged?.Invoke();
    }

    private void OnLineSpacingChanged()
    {
        var localPath = Path;
        if (localPath is null) return;

        ApplyPath(localPath with { LineSpacing = LineSpacing / 100.0 });
        PixelsRearranged?.Invoke();
    }

    /// <summary>
    /// Shared by all four grid controls; non-grid paths ignore them. Each value is read from the
    /// current properties, so all four are applied together.
    /// </summary>
    private void OnGridProportionsChanged()
    {
        var localPath = Path;
        if (localPath is null || localPath.Type != PathType.Grid) return;

        ApplyPath(localPath with
        {
            ColumnCount = ColumnCount,
            RowCount = RowCount,
            ColumnSpacing = ColumnSpacing / 100.0,
            RowSpacing = RowSpacing / 100.0,
        });
        PixelsRearranged?.Invoke();
    }

    private void OnWiringChanged()
    {
        // Updates the option highlights first, even when no path exists yet.
        SelectWiring();

        var localPath = Path;
        if (localPath is null || localPath.Type != PathType.Grid) return;

        SetPath(localPath with { Wiring = Wiring });
        PixelsRearranged?.Invoke();
    }
    private void SelectWiring(GridWiring selected) => Wiring = selected;

    /// <summary>
    /// Keeps exactly the options equal to the current Wiring marked as selected.
    /// </summary>
    private void SelectWiring()
    {
        foreach (var option in WiringOptions)
        {
            option.IsSelected = option.Wiring == Wiring;
        }
    }

    private void MoveLeft() => MoveHorizontal(-1);
    private void MoveRight() => MoveHorizontal(1);
    /// <summary>
    /// Negative Y moves up, matching a canvas whose Y grows downward.
    /// </summary>
    private void MoveUp() => MoveVertical(-1);
    private void MoveDown() => MoveVertical(1);

    private void MoveHorizontal(int direction)
    {
        var localPath = Path;
        if (localPath is null) return;

        // Example: MoveRight gives a delta of +0.01 and MoveLeft one of -0.01.
        var deltaX = direction * CommandStep;

        // Lines also shift their canvas-space control points so the line moves with its centre.
        if (localPath.Type == PathType.Line)
        {
            var controlPoints = localPath.ControlPoints
                .Select(cp => cp with { X = cp.X + deltaX })
                .ToImmutableList();
            ApplyPath(localPath with
            {
                ControlPoints = controlPoints,
                Transform = localPath.Transform with { CenterX = localPath.Transform.CenterX + deltaX },
            });
        }
        else
        {
            ApplyPath(localPath with
            {
                Transform = localPath.Transform with { CenterX = localPath.Transform.CenterX + deltaX },
            });
        }

        PixelsRearranged?.Invoke();
    }

    private void MoveVertical(int direction)
    {
        var localPath = Path;
        if (localPath is null) return;

        var deltaY = direction * CommandStep;

        if (localPath.Type == PathType.Line)
        {
            var controlPoints = localPath.ControlPoints
                .Select(cp => cp with { Y = cp.Y + deltaY })
                .ToImmutableList();
            ApplyPath(localPath with
            {
                ControlPoints = controlPoints,
                Transform = localPath.Transform with { CenterY = localPath.Transform.CenterY + deltaY },
            });
        }
        else
        {
            ApplyPath(localPath with
            {
                Transform = localPath.Transform with { CenterY = localPath.Transform.CenterY + deltaY },
            });
        }

        PixelsRearranged?.Invoke();
    }

    private void FlipXAxisLocally()
    {
        var localPath = Path;
        if (localPath is null) return;

        // Mirrors each line control point about the centre: with centre 0.5, X = 0.3 becomes 0.7.
        // The centre itself is unchanged.
        if (localPath.Type == PathType.Line)
        {
            var centerX = localPath.Transform.CenterX;
            var controlPoints = localPath.ControlPoints
                .Select(cp => cp with { X = 2 * centerX - cp.X })
                .ToImmutableList();
            SetPath(localPath with { ControlPoints = controlPoints });
        }
        else
        {
            // Other path types flip by negating X in CanvasTransform, which is applied around the
            // path's own centre.
            SetPath(localPath with { CanvasTransform = localPath.CanvasTransform * Matrix.CreateScale(-1, 1) });
        }

        PixelsRearranged?.Invoke();
    }

    private void FlipYAxisLocally()
    {
        var localPath = Path;
        if (localPath is null) return;

        if (localPath.Type == PathType.Line)
        {
            // Same mirroring on Y: with centre 0.4, Y = 0.1 becomes 0.7.
            var centerY = localPath.Transform.CenterY;
            var controlPoints = localPath.ControlPoints
                .Select(cp => cp with { Y = 2 * centerY - cp.Y })
                .ToImmutableList();
            SetPath(localPath with { ControlPoints = controlPoints });
        }
        else
        {
            // Negates Y in CanvasTransform for circle and grid paths.
            SetPath(localPath with { CanvasTransform = localPath.CanvasTransform * Matrix.CreateScale(1, -1) });
        }

        PixelsRearranged?.Invoke();
    }
}
