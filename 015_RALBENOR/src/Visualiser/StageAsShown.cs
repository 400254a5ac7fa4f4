using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// What the stage's truss is here and now, as the view last built it, rather than what was last saved.
/// </summary>
public sealed class StageAsShown
{
    /// <summary>
    /// Volatile so that a reader on another thread sees the list the last capture or reset stored,
    /// never a stale one; it is swapped whole and never changed in place.
    /// </summary>
    private volatile IReadOnlyList<TrussPiece> _truss = Array.Empty<TrussPiece>();

    /// <summary><paramref name="saved"/> with its truss as it was last rebuilt. The rest is the saved layout's,
    /// and not this class's.</summary>
    public VisualiserLayout Of(VisualiserLayout saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // Only the truss is replaced; a layout saved before any capture, or after a reset, gets an
        // empty truss.
        return saved.WithRigTruss(_truss);
    }

    /// <summary>Keeps the truss pieces the view last built.</summary>
    internal void Capture(RigTruss rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        // Keeps the rig's own list rather than a copy, so the rig must not change it after it is
        // captured.
        _truss = rig.Pieces;
    }

    /// <summary>Drops the captured truss.</summary>
    internal void Reset() => _truss = Array.Empty<TrussPiece>();
}
