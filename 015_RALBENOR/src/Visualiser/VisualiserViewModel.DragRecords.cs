/*
 * Holds the state of two kinds of scene drag as private records nested in the view model: Move for
 * the selected fixtures and rigs, and Lift for the selected set blocks. Each record keeps
 * positions captured when the drag starts, alongside arrays and values it works with during the
 * drag. Lift's MoveTo rebuilds every point from its start position and the current target on each
 * call, so repeated calls never build on earlier results.
 */
using System;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel {
    /// <summary>
    /// A drag moving the selected fixtures and rigs through the scene.
    /// </summary>
    private sealed record Move(int[] Indices, int Grabbed, RigPlacement[] StartRigs, Vector3[] StartPoints, float[] Rotations,
                               OrbitCamera Camera, VisualiserViewpoint View, Vector3 GrabPoint, Vector3 PressPoint) {
        public SnapResult[] Landings { get; init; } = Array.Empty<SnapResult>();
        public float[] Tilts { get; init; } = Array.Empty<float>();
        /// <summary>
        /// Others and Blocks have setters, unlike the init-only arrays, so they can be replaced
        /// while the drag is in progress.
        /// </summary>
        public Body[] Others { get; set; } = Array.Empty<Body>();
        public Body[] StillOthers { get; init; } = Array.Empty<Body>();
        public BlockSet? Blocks { get; set; }
        public float[] Turns { get; init; } = Array.Empty<float>();
        public StripLanding[] StripLandings { get; init; } = Array.Empty<StripLanding>();
        public float?[] Lengths { get; init; } = Array.Empty<float?>();
        public float?[] Beams { get; init; } = Array.Empty<float?>();
        public float[] Drops { get; init; } = Array.Empty<float>();
        public Vector3[] DrawnTops { get; init; } = Array.Empty<Vector3>();
        public Vector3[] HeadStarts { get; init; } = Array.Empty<Vector3>();
        /// <summary>
        /// Delta and LastPoint are settable and can change on every pointer update without
        /// rebuilding the record.
        /// </summary>
        public Vector3 Delta { get; set; }
        public Vector3 LastPoint { get; set; }
        public ViewDrag Drag { get; init; }
    }

    /// <summary>
    /// A drag lifting the selected set blocks, each held between its own lowest and highest height.
    /// </summary>
    private sealed partial record Lift(ImmutableArray<BlockSelection> Blocks, VisualiserLayout Layout, Vector3 Origin,
                                       OrbitCamera Camera, VisualiserViewpoint View, float SnapStep, Vector3 GrabPoint) {
        public bool Live { get; init; } = true;
        public Vector3 LastPoint { get; set; }
        public ViewDrag Drag { get; init; }
        public Vector3? Anchor { get; set; }

        /// <summary>
        /// Top is the first lifted point, or Vector3.Zero when nothing is lifted.
        /// </summary>
        public Vector3 Top => Points.Length == 0 ? Vector3.Zero : Points[0];

        /// <summary>
        /// Height is the offset of Top from Anchor, projected onto the view's up direction, and is
        /// null until an anchor is set; for example, with up (0,1,0), Top (1,3,2) and anchor
        /// (0,1,0), it gives 2.
        /// </summary>
        public float? Height => Anchor is { } anchor
                                    ? Vector3.Dot(Top - anchor, ViewDrag.ThirdDirectionUp(View))
                                    : null;

        public Vector3[] StartPoints { get; init; } = Array.Empty<Vector3>();
        public float[] MinHeights { get; init; } = Array.Empty<float>();
        public float[] MaxHeights { get; init; } = Array.Empty<float>();
        public int[] Indices { get; init; } = Array.Empty<int>();
        public StageSet Stage { get; init; }
        public int[] FixtureIndices { get; init; } = Array.Empty<int>();
        public FixtureSpot[] Spots { get; init; } = Array.Empty<FixtureSpot>();
        public int[] RigIndices { get; init; } = Array.Empty<int>();
        public int[] StripIndices { get; init; } = Array.Empty<int>();
        public Vector3[] Points { get; init; } = Array.Empty<Vector3>();

        /// <summary>
        /// StartPoints, MinHeights and MaxHeights must each be at least as long as Points, or
        /// indexing throws; Math.Clamp also throws when a minimum exceeds its maximum.
        /// </summary>
        public void MoveTo(Vector3 target) {
            for (var index = 0; index < Points.Length; index++) {
                var start = StartPoints[index];
                // X and Z are snapped from the start position toward the target, while Y ignores
                // the start height and is clamped to this block's range; for example, a target Y
                // of 5 with range 0 to 3 gives 3.
                Points[index] = new Vector3(Snap(start.X, target.X, SnapStep),
                                            Math.Clamp(target.Y, MinHeights[index], MaxHeights[index]),
                                            Snap(start.Z, target.Z, SnapStep));
            }
        }
    }
}
