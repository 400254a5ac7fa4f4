/*
 * Turns the live state of a VisualiserView into plain text, one item per line: viewpoint, stage,
 * carried copy, shift label, aim ball, then every head and every block handle. Describe builds the
 * whole text, calling DescribeHead and DescribeBlock for each item, and those two assemble their
 * lines from small helpers. Each helper returns a fragment, or a fallback phrase or empty string
 * when the view reports nothing. Metre figures go through the invariant culture so decimal points
 * don't follow the machine's locale. Screen positions are translated from view coordinates to the
 * visual root before printing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.VisualTree;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// Reads a visualiser view back as text, so a test can check what the view is showing
/// without working out its own maths.
/// </summary>
internal static class VisualiserViewDescriber
{
    /// <summary>
    /// The whole view read back to automation: viewpoint, stage, carried copy, aim ball, every head and every block handle.
    /// </summary>
    public static string Describe(VisualiserView view)
    {
        var description = new StringBuilder();
        // ViewpointState gives a nullable pair; when it is null the whole view section is left out
        // rather than printed with a placeholder.
        if (view.ViewpointState() is (var viewpoint, var flat))
            description.Append(CultureInfo.InvariantCulture, $"view: {viewpoint.ToString().ToLowerInvariant()}, {(flat ? "flat" : "perspective")}; ");
        description.Append(CultureInfo.InvariantCulture, $"front-on: {(view.LooksFrontOn() ? "yes" : "no")}; ");
        // Every later section starts with its own "; " or newline, so the stage text needs no
        // separator before it.
        description.Append(
            view.StageScreenRect() is { } stageRect
                ? "stage drawn at " + DescribeRect(view, stageRect)
                : "no stage drawn");
        // The floor point is printed only as x and z, to two decimals, e.g. 1.234 becomes "1.23".
        description.Append(
            view.FloorAtViewCentre() is (var floorX, var floorZ)
                ? string.Create(CultureInfo.InvariantCulture, $"; floor at view centre x={floorX:0.00}, z={floorZ:0.00} m")
                : "; no floor at view centre");
        // GridFloorShown is three-valued: true and false each add a phrase, while null adds
        // nothing, so the grid is mentioned only when the view reports it either way.
        description.Append(view.GridFloorShown() is true ? "; grid shown" : view.GridFloorShown() is false ? "; no grid" : string.Empty);
        // The carried copy passes CarriedRect, so DescribeSnaps reports its drawn place or "not in
        // view" from that rect alone.
        if (view.CarriedSnaps() is (var kind, var snaps))
        {
            description.Append(
                $"\ncarried copy: {kind.ToString().ToLowerInvariant()}; {DescribeSnaps(kind, snaps, view.CarriedRect(), view)}");
        }

        if (view.ShiftLabel() is { } shiftLabel)
            description.Append("\nshift label: ").Append(shiftLabel);

        // The target is printed in metres. The ball counts as drawn only if it has a screen point,
        // the view has a visual root and the point translates; if any of the three fails, "not
        // drawn in the view" is printed.
        if (view.AimTarget is { } target)
        {
            description.Append(string.Create(CultureInfo.InvariantCulture,
                $"\naim ball: x={target.X:0.00}, y={target.Y:0.00}, z={target.Z:0.00} m; "));
            description.Append(view.AimTargetScreenPoint is { } ball
                && view.GetVisualRoot() is Visual root
                && view.TranslatePoint(ball, root) is { } ballOnScreen
                    ? string.Create(CultureInfo.InvariantCulture, $"drawn at ({ballOnScreen.X:0.#}, {ballOnScreen.Y:0.#})")
                    : "not drawn in the view");
        }

        // Each line is keyed by the automation name of the head control, so a test can find a head
        // by the same name it uses to reach the control.
        for (var i = 0; i < view.Heads.Count; i++)
            description.Append('\n').Append(AutomationProperties.GetName(view.Heads[i])).Append(": ").Append(DescribeHead(view, i));
        // Handles carry their own kind and index, which DescribeBlock uses to query the view for
        // the block behind them.
        foreach (var handle in view.BlockHandles)
            description.Append('\n').Append(AutomationProperties.GetName(handle)).Append(": ").Append(DescribeBlock(view, handle.Kind, handle.Index));
        return description.ToString();
    }

    /// <summary>
    /// The block a handle on the stage is a proxy for, read back to automation for the same reason.
    /// </summary>
    public static string DescribeBlock(VisualiserView view, StageHitKind kind, int index)
    {
        // With no snaps the block is only "not drawn"; the selected and tinted flags are read only
        // once snaps exist.
        if (view.BlockSnaps(kind, index) is not { } snaps) return "not drawn";
        // Only decks have a look to report, so other kinds get an empty suffix.
        var look = kind == StageHitKind.Deck && view.BlockLook(index) is { } deck ? "; " + DescribeDeckLook(deck) : "";
        return string.Create(CultureInfo.InvariantCulture,
            $"{kind.ToString().ToLowerInvariant()}{(view.BlockIsSelected(kind, index) ? ", selected" : "")}{(view.BlockIsHighlighted(kind, index) ? ", tinted" : "")}; {DescribeSnaps(kind, snaps, view.BlockScreenRect(kind, index), view)}{look}");
    }

    private static string DescribeSnaps(StageHitKind kind, VisualiserView.RectSnaps snaps, Rect drawnRect, VisualiserView view)
    {
        // Trusses give length and height, decks give length by width and height, and any other
        // kind gives only length by width.
        var size = kind switch
        {
            StageHitKind.Truss => string.Create(CultureInfo.InvariantCulture, $"length {snaps.AnchorLength:0.00} m, height {snaps.AnchorHeight:0.00} m"),
            StageHitKind.Deck => string.Create(CultureInfo.InvariantCulture, $"{snaps.AnchorLength:0.00} x {snaps.AnchorWidth:0.00} m, height {snaps.AnchorHeight:0.00} m"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{snaps.AnchorLength:0.00} x {snaps.AnchorWidth:0.00} m")
        };
        // A rect with zero or negative width or height is reported as "not in view", whatever its
        // position.
        var drawn = drawnRect.Width > 0 && drawnRect.Height > 0 ? "drawn at " + DescribeRect(view, drawnRect) : "not in view";
        return string.Create(CultureInfo.InvariantCulture,
            $"{size}; rotation {snaps.AnchorRotationDegrees:0.#}°; centre x={snaps.AnchorCentreImageMetres.X:0.00}, y={snaps.AnchorCentreImageMetres.Y:0.00}, z={snaps.AnchorCentreImageMetres.Z:0.00} m; {drawn}");
    }

    /// <summary>
    /// Which way a head is lying and how it is tilted in its bracket, read back for the same reason.
    /// </summary>
    private static string DescribeFacing(VisualiserView view, int index) =>
        view.HeadFacingDegrees(index) is not { } facing
            ? "facing not drawn"
            : string.Create(CultureInfo.InvariantCulture, $"faces {facing:0.#}°")
              + (view.HeadIsInBracket(index) && view.HeadTilt(index) is { } tilt
                  ? string.Create(CultureInfo.InvariantCulture, $", tilted {tilt:0.#}° in its bracket")
                  : "");

    private static string DescribeMount(VisualiserView view, int index)
    {
        // No mount state gives an empty string, so DescribeHead appends nothing for this part.
        if (view.HeadMountState(index) is not (var place, var support, var handle)) return "";
        // A missing handle leaves the name empty, giving text such as "truss ''".
        var handleName = handle is { } h ? AutomationProperties.GetName(h) : "";
        // Any support kind other than truss or deck is reported as the floor.
        var surface = support switch
        {
            BlockMountKind.Truss => $"truss '{handleName}'",
            BlockMountKind.Deck => $"deck '{handleName}'",
            _ => "the floor"
        };
        return string.Create(CultureInfo.InvariantCulture, $"; lands at x={place.X:0.00}, y={place.Y:0.00}, z={place.Z:0.00} m on {surface}");
    }

    /// <summary>
    /// A missing base height gives "base not drawn"; otherwise two decimals, e.g. "base at 0.50 m".
    /// </summary>
    private static string DescribeBase(VisualiserView view, int index) =>
        view.HeadBaseHeight(index) is not { } base_ ? "base not drawn" : string.Create(CultureInfo.InvariantCulture, $"base at {base_:0.00} m");

    /// <summary>
    /// Exactly one clamp reads "1 clamp"; every other count takes the plural, e.g. "2 clamps".
    /// </summary>
    private static string DescribeRig(VisualiserView view, int index) =>
        view.HeadRig(index) is not { } rig
            ? "not rigged"
            : $"{(view.HeadStands(index) ? "stands on" : "hangs from")} {rig.ClampCount} clamp{(rig.ClampCount == 1 ? "" : "s")}{(rig.ClampedToBrackets ? " on brackets" : "")}, on the side {(rig.FacesHead ? "it faces" : "away from where it faces")}, {(rig.LyingAlongTruss ? "along" : "across")} the truss";

    /// <summary>
    /// The skirts a deck carries, so a test can read the skirted faces off rather than clicking on pixels to see.
    /// </summary>
    private static string DescribeDeckLook(VisualiserView.DeckLook look)
    {
        // Only faces whose flag is set are kept, in the fixed order front, back, left, right;
        // front and right alone give "skirted front, right".
        var faces = new[] { (look.SkirtFront, "front"), (look.SkirtBack, "back"), (look.SkirtLeft, "left"), (look.SkirtRight, "right") }
            .Where(face => face.Item1)
            .Select(face => face.Item2)
            .ToArray();
        // The floor and pleat flags are reported only when at least one face is skirted.
        return faces.Length > 0
            ? $"skirted {string.Join(", ", faces)}; skirts {(look.SkirtsReachTheFloor ? "reach" : "don't reach")} the floor; skirts {(look.SkirtBlackAndPleated ? "black and pleated" : "not black and pleated")}"
            : "no skirt";
    }

    /// <summary>
    /// Everything one head is showing and how it is plugged in, in words a test can read back.
    /// </summary>
    public static string DescribeHead(VisualiserView view, int index)
    {
        var kindText = view.HeadKind(index) is { } kind ? kind.ToString() : "unknown";
        var body = view.HeadBodyRect(index) is { } bodyRect ? "head at " + DescribeRect(view, bodyRect) : "head not drawn";
        // The beam length is in pixels; the distance in this phrase is fixed text, not read from
        // the view.
        var beam = view.HeadBeamLength(index) is { } beamLength
            ? string.Create(CultureInfo.InvariantCulture, $"beam {beamLength:0.0} px wide {0.25f:0.##} m from the lens")
            : "no beam";
        // A missing output or zero brightness gives "no light"; otherwise colour is six hex digits
        // and brightness is scaled by 100, e.g. 0.5 prints "50 %".
        var light = view.HeadOutput(index) is { } output && VisualiserView.BeamColor(output) is (var colour, var brightness) && brightness > 0
            ? string.Create(CultureInfo.InvariantCulture, $"light #{colour.R:X2}{colour.G:X2}{colour.B:X2} at {brightness * 100:0} %")
            : "no light";
        // The clamp text is null when the head has no clamp, the clamp has no kind, or no handle
        // matches; the placement text then falls back to a default surface.
        var clamp = view.HeadClamp(index) is { } c && c.Kind is { } clampKind && view.BlockHandle(clampKind, c.BlockIndex) is { } ch
            ? $"{AutomationProperties.GetName(ch)}" + (c.AlongMetres is { } along ? string.Create(CultureInfo.InvariantCulture, $", {along:0.00} m along") : "")
            : null;
        // Placement is chosen in order: tape first, then a free aim point, then the standing or
        // hanging placement, else "not placed".
        var placement = view.HeadTape(index) is (var tapeAt, var bracketMount, var stripDirection)
            ? string.Create(CultureInfo.InvariantCulture,
                $"tape stuck at x={tapeAt.X:0.00}, y={tapeAt.Y:0.00}, z={tapeAt.Z:0.00} m to {DescribeTapeBracket(view, bracketMount)}, its LEDs facing {DescribeTapeFacing(stripDirection)}")
            : view.HeadAim(index) is { } aimPoint
            ? string.Create(CultureInfo.InvariantCulture, $"floats at x={aimPoint.X:0.00}, y={aimPoint.Y:0.00}, z={aimPoint.Z:0.00} m on nothing")
            : view.HeadPlacement(index) is (var facingX, var lineZ, var mounted)
            ? string.Create(CultureInfo.InvariantCulture,
                $"{(mounted ? "stands" : view.HeadStands(index) ? "stands on top" : "hangs")} at x={facingX:0.00}, z={lineZ:0.00} m {(mounted ? "on " + (clamp ?? "the floor") : view.HeadStands(index) ? "of " + (clamp ?? "the truss") : "from " + (clamp ?? "the truss"))}")
            : "not placed";
        // Tape length, mount and LED parts carry their own leading "; " or are empty, so heads
        // without tape leave no stray separators.
        return $"{kindText} model{(view.HeadIsSelected(index) ? ", selected" : view.HeadIsHighlighted(index) ? ", in the step set" : "")}; {placement}; {body}; {beam}; {light}; {DescribeLook(view, index)}; {DescribeFacing(view, index)}; {DescribeBase(view, index)}; {DescribeRig(view, index)}{DescribeTapeLength(view, index)}{DescribeMount(view, index)}{DescribeTapeLeds(view, index)}";
    }

    /// <summary>
    /// Arm order matters: the catch-all non-null arm must follow the specific kinds. A null mount
    /// or an unfound handle gives the Mapping page phrase, and a null automation name falls back to
    /// "a truss" or "a deck".
    /// </summary>
    private static string DescribeTapeBracket(VisualiserView view, BlockMount? mount) =>
        mount switch
        {
            { Kind: BlockMountKind.Floor } => "the floor",
            { Kind: BlockMountKind.Truss, Index: var ti } => view.BlockHandle(StageHitKind.Truss, ti) is { } th ? AutomationProperties.GetName(th) ?? "a truss" : "where the Mapping page has it",
            { Kind: BlockMountKind.Deck, Index: var di } => view.BlockHandle(StageHitKind.Deck, di) is { } dh ? AutomationProperties.GetName(dh) ?? "a deck" : "where the Mapping page has it",
            { } => "nothing",
            _ => "where the Mapping page has it",
        };

    /// <summary>
    /// Axes are tested in the order Y, Z, X against ±0.9, and the first to pass wins: (0, 0.95, 0)
    /// is "up", while (0.7, 0, 0.7) passes none and is printed as a vector.
    /// </summary>
    private static string DescribeTapeFacing(Vector3 direction)
    {
        if (direction.Y > 0.9f) return "up";
        if (direction.Y < -0.9f) return "down";
        if (direction.Z > 0.9f) return "the audience";
        if (direction.Z < -0.9f) return "the back";
        if (direction.X > 0.9f) return "right";
        if (direction.X < -0.9f) return "left";
        return string.Create(CultureInfo.InvariantCulture, $"({direction.X:0.00}, {direction.Y:0.00}, {direction.Z:0.00})");
    }

    /// <summary>
    /// Heads with no strip length add nothing.
    /// </summary>
    private static string DescribeTapeLength(VisualiserView view, int index) =>
        view.HeadStripLength(index) is not { } length
            ? ""
            : string.Create(CultureInfo.InvariantCulture, $"; length {length:0.00} m");

    private static string DescribeTapeLeds(VisualiserView view, int index)
    {
        // Fewer than two plot LEDs adds nothing at all, spacing included.
        if (view.HeadPlotLeds(index) is not { Count: > 1 } plotLeds) return "";
        var spacing = "";
        // Spacing is the straight distance from first to last image LED divided by the gaps, e.g.
        // 11 LEDs spanning 1 m give "0.100 m apart".
        if (view.HeadImageLeds(index) is { Count: > 1 } imageLeds)
        {
            var first = imageLeds[0];
            var last = imageLeds[imageLeds.Count - 1];
            spacing = string.Create(CultureInfo.InvariantCulture,
                $"; LEDs {Vector3.Distance(first, last) / (imageLeds.Count - 1):0.000} m apart, from x={first.X:0.00}, y={first.Y:0.00}, z={first.Z:0.00} to x={last.X:0.00}, y={last.Y:0.00}, z={last.Z:0.00} m");
        }

        return $"; {plotLeds.Count} LEDs: {string.Join(", ", plotLeds.Select(DescribeLedPoint))}{spacing}";
    }

    private static string DescribeLedPoint(Vector3 output)
    {
        // Each LED output is converted with the same colour rule as the head's light, so the two
        // read alike.
        var (colour, brightness) = VisualiserView.BeamColor(output);
        return brightness > 0
            ? string.Create(CultureInfo.InvariantCulture, $"#{colour.R:X2}{colour.G:X2}{colour.B:X2} at {brightness * 100:0} %")
            : "off";
    }

    private static string DescribeLook(VisualiserView view, int index)
    {
        if (view.HeadBeamLook(index) is not { } look) return "no beam look";
        // A facet count of zero or less is treated as a single beam.
        var pieces = Math.Max(look.PrismFacets, 1);
        var prism = pieces <= 1
            ? "1 beam"
            : string.Create(CultureInfo.InvariantCulture, $"{pieces} beams (prism at {look.PrismRotationDegrees:0.#}°)");
        var split = "no split";
        if (view.HeadPrismColor(index) is { } splitOutput)
        {
            // Only the split colour is printed; the brightness from BeamColor is ignored here.
            var splitColour = VisualiserView.BeamColor(splitOutput).Item1;
            split = $"split #{splitColour.R:X2}{splitColour.G:X2}{splitColour.B:X2}";
        }

        // The full angle doubles the half angle, e.g. 12.5 gives "25°"; "no gobo" is always
        // appended.
        return string.Create(CultureInfo.InvariantCulture,
            $"look {2f * look.HalfAngleDegrees:0.#}° full angle, light to {VisualiserView.LightToDegrees(look):0.#}°, brightness {look.Brightness:0.##}, edge softness {look.EdgeSoftness:0.##}, centre falloff {VisualiserView.CentreFalloffDegrees(look.Character):0.#} ({look.Character.ToString().ToLowerInvariant()}), {prism}, {split}, no gobo");
    }

    private static string DescribeRect(VisualiserView view, Rect rect)
    {
        // Only the top-left corner is translated to the visual root; width and height are printed
        // in view units unchanged, and a detached view or failed translation reads "(off screen)".
        if (view.GetVisualRoot() is not Visual root)
            return "(off screen)";

        if (view.TranslatePoint(rect.TopLeft, root) is not { } screenTopLeft)
            return "(off screen)";

        return string.Create(CultureInfo.InvariantCulture, $"({screenTopLeft.X:0.#}, {screenTopLeft.Y:0.#}) {rect.Width:0.#} x {rect.Height:0.#}");
    }
}
