using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>Analytic pan and tilt solving for a moving head to point at a target.</summary>
/// <remarks>
/// Pan and tilt on a 3D CAD head rotate about two axes that are not fixed in space. Tilt turns about the head's own
/// pivot axis, which is tipped by the pan angle. Pan is then the angle that this tipped axis makes with the head's
/// forward direction.
/// </remarks>
public static class AimSolver
{
    // Nearest a target may sit to the pivot and still give a direction to aim along.
    private const float MinReach = 0.001f;

    // Converts an angle in degrees to one in radians and back.
    private const float R = MathF.PI / 180f;
    private const float D = 180f / MathF.PI;

    /// <summary>The point the head's beam passes through when there is no rotation at all.</summary>
    public static Vector3 Pivot(MovingHeadRig rig)
    {
        return Vector3.Transform(new Vector3(0f, -rig.YokeDrop, 0f), rig.Frame);
    }

    /// <summary>Finds pan and tilt that point the beam at a target.</summary>
    /// <param name="rig">Fixture construction data.</param>
    /// <param name="target">Point to aim at, in world space.</param>
    /// <param name="pan">Pan reach. A head without one keeps its current pan.</param>
    /// <param name="tilt">Tilt reach. A head without one keeps its current tilt.</param>
    /// <param name="current">Position used to keep the solution closest to the previous one.</param>
    /// <remarks>
    /// Tilt turns about the head's own pivot axis, which is tipped by pan. Writing u for the direction from
    /// that point to the target, in the head's frame, and n for its unit axis in that same frame, a rotation to
    /// tilt t points the beam at the axis while tan(t) = n x u / (-n . u). The beam is left pointing along
    /// n rotate(-t) u, and writing v for u turned n radians from -Y about the head's -Z axis, pan p turns it from
    /// -Y to v rotate(pan about -Z). Screen and body positions agree wherever n points along u, so writing
    /// s = v . (n x u) and c = -(v . n), neither written as a cross product so one that is tiny in other arithmetic
    /// comes out as zero, n rotate(t) u = v rotate(p) when p = atan2(s, c) - t and the beam misses by atan2(|s|, c).
    ///
    /// Pan is tried at the angles where that miss is smallest. A head with no pan on one side of its rig is limited
    /// to the arc it has and is stopped where it meets the end rather than turning the other way, and a limited head
    /// always recovers its natural angle, although what counts as natural turns part way round a cable wrap as the
    /// head moves so the residual settles rather than changing the choice outright. Tilt is then whichever of the
    /// angles that put the beam there is closest to where it already is, since tan t increases by pi every half
    /// turn and several places the beam where it must go.
    /// </remarks>
    public static PanTilt Solve(MovingHeadRig rig, Vector3 target, AxisReach pan, AxisReach tilt, PanTilt current)
    {
        // The pivot is rebuilt from the frame on every call, so a rig moved since the last solve
        // aims from where it is now.
        Vector3 offset = target - Pivot(rig);
        // The negated comparison also catches a NaN offset, and a frame that cannot be inverted
        // has no head space to aim in; either way the head stays at its current pose.
        if (!(offset.LengthSquared() > MinReach * MinReach) || !Matrix4x4.Invert(rig.Frame, out Matrix4x4 toHead))
        {
            return current;
        }

        Vector3 direction = Vector3.Normalize(offset);

        // Into the head. Rotations taken about Z do not move the yoke, so its position plays no part.
        Vector3 local = Vector3.Normalize(Vector3.TransformNormal(direction, toHead));

        (float panLow, float panHigh) = Reach(pan, current.PanDegrees);
        (float tiltLow, float tiltHigh) = Reach(tilt, current.TiltDegrees);

        // Natural pan in degrees, taken from the target's X and Z in head space. atan2 keeps it
        // within -180 to 180 before any revolutions are added.
        float unshifted = MathF.Atan2(local.X, local.Z) * D;

        // A limited head goes to its end a little short of the natural angle turned up as a whole number of
        // revolutions rather than to its own end. The neighbouring angle is the natural angle down by one revolution
        // and lies every bit as inside the head's reach, so the two as they stand do not say which one the head
        // should prefer. The head sits where it is now when it gets there, which is the whole reason a bounded head
        // rotates rather than turning the other way round the rig, and what a bigger turn would give in beam
        // position would be paid for in wrap position under every coincidence of finishing cue and interpolation,
        // repeat and repeat again. Where the natural angle already leaves the head short of its end there is no
        // choice of revolution to make and it is used, and a pan that points along itself is treated the same, with
        // the current angle contributing the same whole number of revolutions as the natural angle would.
        var panFrom = new List<float> { Math.Clamp(current.PanDegrees, panLow, panHigh) };
        // Both the natural angle and the same angle a turn further are expanded, so a range ending
        // near ±180 still sees candidates on each side of the seam.
        Extend(panFrom, unshifted, panLow, panHigh);
        Extend(panFrom, unshifted + 360f, panLow, panHigh);

        var panOptions = new List<(PanTilt Pose, float Residual)>();
        var tiltOptions = new List<float>();

        // The current pan, clamped into reach, is always among the candidates, so when nothing
        // better exists the head stays put.
        foreach (float pan2 in panFrom)
        {
            // Writing n for the axis in the head's frame, this gives tilt to t = atan2(s, c) != pan where
            // s = v . (n x u) and c = -(v . n), but directly, so tiny differences between the two factors do not
            // round away.
            float shifted = MathF.Atan2(MathF.Sin(pan2 * R) * local.X + MathF.Cos(pan2 * R) * local.Z, -local.Y) * D;

            tiltOptions.Clear();
            // Tilt candidates are measured from the bracket's own tilt, so a head whose bracket is
            // set at an angle gets its tilt offset by that amount.
            Extend(tiltOptions, shifted - rig.BracketTiltDegrees, tiltLow, tiltHigh);
            foreach (float tilt2 in tiltOptions)
            {
                var pose = new PanTilt(pan2, tilt2);
                // Every candidate is checked against the real pose model instead of trusted from
                // the formula, so clamped candidates that no longer reach the target show up with
                // a large residual.
                panOptions.Add((pose, ResidualDegrees(rig, pose, direction)));
            }
        }

        // The smallest miss any of these leaves.
        float closest = 360f;
        // Starts at 360, above any residual, which atan2 keeps within 0 to 180; an empty list
        // leaves closest at 360 and the current pose is returned.
        foreach ((PanTilt Pose, float Residual) in panOptions)
        {
            closest = MathF.Min(closest, Residual);
        }

        // Which of the exact answers to take between comes down to how far the head has to move. Insisting on the
        // very nearest of a tilt that increases by pi every half turn sends the head back round the wrap every time
        // it flips to an answer half a turn away, so any answer within a ten-thousandth of a degree of the best one
        // counts and the one needing the least movement wins.
        PanTilt solution = current;
        float solutionMoved = 360f;
        foreach ((PanTilt pose, float residual) in panOptions)
        {
            // Keeps candidates within EquivalenceDegrees of the best miss. Example: best 0.00003°,
            // a candidate at 0.00012° still qualifies.
            if (residual > closest + EquivalenceDegrees)
            {
                continue;
            }

            // Movement is the larger of the two axis changes, since both axes turn together and
            // the slower one sets the time. Example: pan 10°, tilt 3° gives 10.
            float moved = MathF.Max(MathF.Abs(pose.PanDegrees - current.PanDegrees), MathF.Abs(pose.TiltDegrees - current.TiltDegrees));
            // Strict less-than keeps the first of equal candidates, so the clamped current pan,
            // listed first, wins ties.
            if (moved < solutionMoved)
            {
                solutionMoved = moved;
                solution = pose;
            }
        }

        return solution;
    }

    // A reach a degree between this and the closest answer counts as reaching the target at all. Well under a
    // millimetre at the depths a stage stands off at, and well above the single precision cosines and tangents the
    // residual is folded down by, which would otherwise flip it from side of it arbitrarily.
    const float EquivalenceDegrees = 1e-4f;

    // The reach an axis actually gives a head to turn through. A pan span stops wherever the cable wrap does, however
    // many revolutions that is, which the degrees given for it give no sign of.
    private static (float Low, float High) Reach(AxisReach axis, float fallback)
    {
        if (!axis.Present)
        {
            // An absent axis has a zero-width range at its current angle, so Extend can only add
            // that one angle.
            return (fallback, fallback);
        }

        // Ends given in either order are sorted, so a reversed min and max still give a valid
        // range.
        return (MathF.Min(axis.MinDegrees, axis.MaxDegrees), MathF.Max(axis.MinDegrees, axis.MaxDegrees));
    }

    // Adds each angle that turns by a whole number of revolutions and reaches the range, so a head with no limit of
    // its own gets every chance to settle on an angle that avoids a singularity and a bounded one to one that keeps
    // to its own end.
    private static void Extend(List<float> options, float angle, float low, float high)
    {
        // A NaN or infinite angle would make the revolution count below meaningless, so it adds
        // nothing.
        if (!float.IsFinite(angle))
        {
            return;
        }

        // The count is widened by one step at each end and then clamped, so the range's endpoints
        // are always included. Example: angle 10, range -200 to 200 gives steps -1 to 1, so -200,
        // 10 and 200.
        int first = (int)MathF.Floor((low - angle) / 360f);
        int last = (int)MathF.Ceiling((high - angle) / 360f);
        for (int step = first; step <= last; step++)
        {
            options.Add(Math.Clamp(angle + 360f * step, low, high));
        }
    }

    /// <summary>How far the beam sits from the target, in degrees turned about the fixture, at a pose.</summary>
    private static float ResidualDegrees(MovingHeadRig rig, PanTilt pose, Vector3 direction)
    {
        Vector3 beam = rig.Pose(new MovingHeadState(pose.PanDegrees, pose.TiltDegrees, Vector3.Zero, 0f, default)).BeamDirection;
        // Using atan2 of the cross and dot products keeps the angle accurate near 0 and 180, where
        // acos of a dot product loses precision.
        return MathF.Atan2(Vector3.Cross(beam, direction).Length(), Vector3.Dot(beam, direction)) * D;
    }
}
