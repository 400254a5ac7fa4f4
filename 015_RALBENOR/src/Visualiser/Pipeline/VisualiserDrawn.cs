using System;
using System.Runtime.InteropServices;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser.Pipeline;

/// <summary>
/// One frame handed from the render thread to the UI thread: the <see cref="Scene"/>, the orbit <see cref="Camera"/>,
/// the backdrop <see cref="Viewpoint"/>, the merge frame and a monotonic <see cref="Version"/>.
/// <see cref="VisualiserFrameSource"/> rotates three of these through its handoff. (<see cref="Deconstruct"/>
/// exposes the scene and camera for existing callers.)
/// </summary>
public sealed class VisualiserDrawn
{
	private VisualiserInputs? _inputs;

	/// <summary>
	/// Every stage fixture - rigs, then their ghosts - in one array, ordered as the scene holds them.
	/// </summary>
	internal StageFixture[] Fixtures = [];

	/// <summary>Every LED cell's light.</summary>
	internal CellLight[] Cells = [];

	/// <summary>The latest per-rig state - indexed like <c>VisualiserInputs.Selected</c>.</summary>
	internal MovingHeadState[] States = [];

	/// <summary>
	/// Set by <see cref="VisualiserFrameSource"/>'s render thread.
	/// </summary>
	/// <param name="inputs">Inputs the frame is built from.</param>
	/// <param name="cellCount">Length of the cell buffer.</param>
	/// <remarks>
	/// Nothing is rebuilt when the inputs are the same instance as before.
	/// </remarks>
	internal void Update(VisualiserInputs inputs, int cellCount)
	{
		// The same inputs instance means the scene, camera and array sizes still fit, so only the
		// array contents are refilled by the caller.
		if (ReferenceEquals(inputs, _inputs))
		{
			return;
		}
		_inputs = inputs;
		// Arrays are reallocated only on a length change; the scene below wraps them without
		// copying, so later in-place refills show through it.
		if (Fixtures.Length != inputs.Rigs.Length) Fixtures = new StageFixture[inputs.Rigs.Length];
		if (States.Length != inputs.Selected.Length) States = new MovingHeadState[inputs.Selected.Length];
		if (Cells.Length != cellCount) Cells = new CellLight[cellCount];

		// The scene is rebuilt whenever the inputs change, even if no array was reallocated,
		// because look, set and gobos come from the new inputs.
		Scene = new StageScene(ImmutableCollectionsMarshal.AsImmutableArray(Fixtures), inputs.Look, inputs.Set)
		{
			Gobos = inputs.Gobos,
			Cells = ImmutableCollectionsMarshal.AsImmutableArray(Cells),
		};
		Camera = inputs.Camera;
		Viewpoint = inputs.Viewpoint;
		InputsVersion = inputs.Version;
	}

	/// <summary>
	/// The scene of this frame. Its arrays are shared with this instance and refilled in place.
	/// </summary>
	public StageScene Scene { get; private set; } = default!;

	/// <summary>
	/// Used to orbit the camera.
	/// </summary>
	public OrbitCamera Camera { get; private set; } = default!;

	/// <summary>
	/// Which visualiser backdrop to draw.
	/// </summary>
	public VisualiserViewpoint Viewpoint { get; private set; }

	/// <summary>
	/// The merge frame carried by the sent frame this snapshot was drawn from.
	/// </summary>
	public int MergeFrame { get; internal set; }

	///<summary>The <see cref="VisualiserInputs.Version"/> this frame was built from, so the UI hook can fire once per inputs rebuild rather than per sent frame</summary>
	public long InputsVersion { get; private set; }

	/// <summary>
	/// Increments each time a frame is published.
	/// </summary>
	public long Version { get; internal set; }

	/// <summary>
	/// The latest sent state of a moving head, for the UI's properties viewmodel rows.
	/// </summary>
	public MovingHeadState SentState(int index) => (uint)index < (uint)States.Length ? States[index] : default;

	/// <summary>
	/// Copies both refs into out params for others to read.
	/// </summary>
	public void Deconstruct(out StageScene scene, out OrbitCamera camera)
	{
		scene = Scene;
		camera = Camera;
	}
}
