/*
 * Lets the user aim the selected moving fixtures at a point in the visualiser, and keeps rigged
 * fixtures attached to the truss pieces and decks they hang from. AimAtPoint is a ReactiveUI
 * object. It rechecks whether aiming is possible whenever the selection or the language changes,
 * and brings the visualiser on screen when aiming starts. It then seeds an aim point from the
 * selection, and on each MoveTo hands every aim target to Dolly inside one fader batch. AimFor
 * finds a fixture's pan and tilt faders and turns a solved pose into fader fractions and a fader
 * range into degrees. BlockCarry returns new placements for fixtures whose truss piece or deck
 * changed, and floor placements for fixtures on a block being removed.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Numerics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Visualiser;

//AimAtPoint.cs   Sets pan / tilt so the selected fixtures point at a spot.

public sealed partial class AimAtPoint : ReactiveObject, IDisposable
{
    /// <summary>
    /// The aim service is only created on first use through Ball; End checks IsValueCreated so that
    /// stopping never forces its creation.
    /// </summary>
    private readonly Lazy<IVisualiserAim> aim;
    private readonly IFixturePresenterCache presenters;
    private readonly ILocalizationViewModel localization;
    private readonly VisualiserOnScreen onScreen;
    private readonly IFaderSelector panFaders;
    private readonly IFaderSelector tiltFaders;
    private string toolTip = string.Empty;
    private bool canAim;
    /// <summary>
    /// Changed only through MarkAiming, so that IsAiming, CanSwitch and Point are always raised
    /// together.
    /// </summary>
    private bool isAiming;

    public AimAtPoint(Lazy<IVisualiserAim> visualiser, IFixturePresenterCache presenters, ILocalizationViewModel localization,
        VisualiserOnScreen onScreen)
    {
        this.onScreen = onScreen;
        aim = visualiser;
        this.presenters = presenters;
        this.localization = localization;
        panFaders = AimFor.PanFaders;
        tiltFaders = AimFor.TiltFaders;

        // Both subscriptions made here are removed in Dispose; the event source keeps a reference
        // to this object until then.
        this.presenters.SelectionChanged += Selection;
        // A localization that does not implement INotifyPropertyChanged is not watched, so the
        // tooltip keeps the language it had at construction.
        if (this.localization is INotifyPropertyChanged changed)
        {
            changed.PropertyChanged += LanguageChanged;
        }

        // Runs once here so that CanAim and ToolTip already match a selection that existed before
        // this object.
        Recompute();
    }

    //CanAim is whether the selection has a pan or tilt at all.
    public bool CanAim
    {
        get => canAim;
        private set
        {
            this.RaiseAndSetIfChanged(ref canAim, value);
            // CanSwitch depends on canAim, so it is raised on every set, even when the value did
            // not change.
            this.RaisePropertyChanged(nameof(CanSwitch));
        }
    }

    //CanSwitch stays true while aiming, so there is always a way back.
    public bool CanSwitch => canAim || isAiming;
    /// <summary>
    /// Setting the property never writes the flag directly; Start and End decide whether aiming
    /// really changes.
    /// </summary>
    public bool IsAiming { get => isAiming; set { if (value) { Start(); } else { End(); } } }
    public string ToolTip { get => toolTip; private set => this.RaiseAndSetIfChanged(ref toolTip, value); }

    //Point is the aimed point, or null when nothing is being aimed.
    public Vector3? Point => isAiming ? Ball.AimBall : null;

    private IVisualiserAim Ball => aim.Value;

    //Start marks the tool as aiming before the visualiser is brought on
    //screen.
    public void Start()
    {
        // A refused or repeated start re-raises IsAiming, so a bound toggle that flipped itself
        // snaps back to the real state.
        if (isAiming || !CanAim)
        {
            this.RaisePropertyChanged(nameof(IsAiming));
            return;
        }
        // The flag is set before the visualiser is shown, so a second Start returns early and an
        // End during showing is noticed below.
        MarkAiming(on: true);
        Utils.Utils.FireAndForget(AimAsync());
    }

    private async Task AimAsync()
    {
        // If the visualiser cannot be shown, aiming is ended and nothing is seeded.
        if (await onScreen.ShowAsync() == false)
        {
            End();
            return;
        }

        // End may have run while the visualiser was being shown; in that case no aim point is
        // created.
        if (!isAiming)
        {
            return;
        }

        // An existing aim point is kept, and only a missing one is seeded from the selected
        // fixtures.
        if (Ball.AimBall is null)
        {
            Ball.AimBall = Ball.StartingPoint(((ISelectionView)presenters).SelectedFixtureIds);
            this.RaisePropertyChanged(nameof(Point));
        }
    }

    public void End()
    {
        if (!isAiming)
        {
            return;
        }
        if (aim.IsValueCreated)
        {
            Ball.AimBall = null;
        }
        MarkAiming(on: false);
    }

    //MoveTo moves the aim point, kept above the floor, and aims every
    //selected fixture at it.
    public void MoveTo(Vector3 point)
    {
        // Moves that arrive before AimAsync has seeded the point are dropped.
        if (!isAiming || Ball.AimBall is null)
        {
            return;
        }

        // Keeps the point above the floor: for example, (1, -0.5, 2) becomes (1, 0, 2).
        point.Y = MathF.Max(point.Y, 0);

        Ball.AimBall = point;
        this.RaisePropertyChanged(nameof(Point));
        // Targets are asked for after the new point is stored, so they are computed for this move.
        IReadOnlyList<AimTarget> targets = Ball.AimTargetsOf(((ISelectionView)presenters).SelectedFixtureIds);
        if (targets.Count == 0)
        {
            return;
        }

        using IDisposable _ = FaderBatchUpdateContext.Begin();
        // Every fader write for every target happens inside the batch context opened above, which
        // is disposed when the method returns.
        foreach (AimTarget target in targets)
        {
            Dolly(target, point);
        }
    }

    //WriteFraction sets a slider's value from a fraction of its full scale,
    //rounded and clamped to its range.
    private static void WriteFraction(IFaderUserValueHandler? handler, double? fraction)
    {
        if (handler is null || fraction is not { } value)
        {
            return;
        }
        // A null fraction leaves the fader unchanged. For example, fraction 0.5 with FullScale
        // 65535 gives 32767.5, which Math.Round takes to the even 32768, and this is then clamped
        // to Minimum and Maximum.
        handler.UserValue = Math.Clamp(Math.Round(value * handler.FullScale), handler.Minimum, handler.Maximum);
    }

    //Selection changed: recheck, and stop aiming when nothing is selected.
    private void Selection(FixtureSelectionChangedEventArgs args)
    {
        Recompute();
        // Aiming stops only when the selection is empty. A selection that holds no mover keeps
        // aiming, and CanSwitch stays true so it can be turned off.
        if (isAiming && ((ISelectionView)presenters).SelectedFixtureIds.Count == 0)
        {
            End();
        }
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs args) => Recompute();

    private void Recompute()
    {
        // True if at least one selected fixture has a pan or tilt fader; an empty selection gives
        // false.
        CanAim = ((ISelectionView)presenters).SelectedFixtureIds.Any(HasMover);
        // When no translation exists for a key, the key itself is shown.
        ToolTip = localization.FindLocalizedStringOrReturnTheKey(CanAim ? "AimAtPointToolTip" : "AimAtPointNeedsMover");
    }

    private void MarkAiming(bool on)
    {
        // Nothing is compared first, so all three properties are raised even when the flag already
        // had this value.
        isAiming = on;
        this.RaisePropertyChanged(nameof(IsAiming));
        this.RaisePropertyChanged(nameof(CanSwitch));
        this.RaisePropertyChanged(nameof(Point));
    }

    public void Dispose()
    {
        presenters.SelectionChanged -= Selection;
        if (localization is INotifyPropertyChanged changed)
        {
            changed.PropertyChanged -= LanguageChanged;
        }
    }

    /// <summary>
    /// A fixture id with no presenter in the cache counts as having no mover.
    /// </summary>
    private bool HasMover(Guid fixtureId) =>
        presenters.Presenters.TryGetValue(fixtureId, out RALBENOR.ViewModels.Show.FixturePresenter? presenter)
            && (panFaders.Select(presenter.Faders).Any() || tiltFaders.Select(presenter.Faders).Any());
}

//AimFor.cs   Which faders aim a fixture, and the fader fractions for a pose.

public static class AimFor
{
    /// <summary>
    /// One selector factory is shared by both static selectors.
    /// </summary>
    private static readonly FaderSelectorFabric selectors = new(new RALBENOR.Data.FaderClassificators.FaderClassificatorFabric());

    public static IFaderSelector PanFaders { get; } = selectors.GetFaderByChannelTypeSelector(RALBENOR.Data.Fixtures.ChannelType.Pan);
    public static IFaderSelector TiltFaders { get; } = selectors.GetFaderByChannelTypeSelector(RALBENOR.Data.Fixtures.ChannelType.Tilt);

    public static (double? Pan, double? Tilt) Fractions(MovingHeadRig rig, Vector3 point, AxisReach pan, AxisReach tilt, float panSpanDegrees, float tiltSpanDegrees, PanTilt start)
    {
        // With neither axis present, the solver is skipped and both fractions are null.
        if (!pan.Present && !tilt.Present)
        {
            return (null, null);
        }

        // Both axes are solved from the start pose, but an absent axis gets a null fraction, so
        // WriteFraction leaves its fader alone.
        PanTilt pose = AimSolver.Solve(rig, point, pan, tilt, start);
        double? panFraction = pan.Present ? PanTiltScale.ToFraction(pose.PanDegrees, panSpanDegrees) : null;
        double? tiltFraction = tilt.Present ? PanTiltScale.ToFraction(pose.TiltDegrees, tiltSpanDegrees) : null;
        return (panFraction, tiltFraction);
    }

    public static IFaderUserValueHandler? HandlerOf(RALBENOR.ViewModels.Show.FixturePresenter presenter, IFaderSelector selector)
    {
        // A new factory builds handlers for all the faders; they are then narrowed to the faders
        // the selector picks, and only the first one left is returned.
        Utils.Faders.FaderUserValueHandlerFabric fabric = new();
        List<IFaderUserValueHandler> handlers = fabric.Create(presenter.Faders).ToList();
        fabric.LeaveFaderHandlersOnlyForSelectedFaders(handlers, selector.Select(presenter.Faders));
        return handlers.Count > 0 ? handlers[0] : null;
    }

    public static AxisReach ReachOf(IFaderUserValueHandler? handler, bool hasChannel, float spanDegrees)
    {
        // A zero span or a full scale of zero or less gives an absent reach, which also avoids
        // dividing by FullScale below.
        if (handler is null || !hasChannel || spanDegrees == 0 || handler.FullScale <= 0)
        {
            return new AxisReach(0, 0, false);
        }
        // The fader limits become fractions of full scale and then degrees. For example, Minimum 0
        // and Maximum 65535 with FullScale 65535 give fractions 0 and 1; Min and Max then order
        // the two ends whichever one comes out lower.
        float start = PanTiltScale.ToDegrees((float)(handler.Minimum / handler.FullScale), spanDegrees);
        float end = PanTiltScale.ToDegrees((float)(handler.Maximum / handler.FullScale), spanDegrees);
        return new AxisReach(MathF.Min(start, end), MathF.Max(start, end), true);
    }
}

//BlockCarry.cs   Moves rigged fixtures with a placeable block: the fixtures
//                mounted on a truss piece or a deck follow it, and drop to
//                the floor when it is removed.

public static class BlockCarry
{
    //Tolerance for reading a fixture as sitting on a deck's top or edge.
    private const float edgeTolerance = 0.002f;

    /// <summary>
    /// Returns only the placements mounted on this piece, not the whole layout.
    /// </summary>
    public static ImmutableArray<FixturePlacement> ForTruss(VisualiserLayout layout, TrussPiece before, TrussPiece after)
    {
        ArgumentNullException.ThrowIfNull(layout);

        TrussBlock oldBlock = new(before.Start, before.End);
        TrussBlock newBlock = new(after.Start, after.End);
        // The change in heading is added to the rotation of each carried fixture.
        float turn = newBlock.HeadingDegrees - oldBlock.HeadingDegrees;
        // Cap turns a length that is not finite into 0.
        float newLength = Cap(newBlock.Length);

        ImmutableArray<FixturePlacement>.Builder carried = ImmutableArray.CreateBuilder<FixturePlacement>();
        foreach (FixturePlacement placement in layout.Placements)
        {
            if (placement.Mount is not FixtureMount.OnTruss mount || mount.TrussId != before.Id)
            {
                continue;
            }

            // A fixture past the end of a shortened piece is moved to its end. For example, offset
            // 3.5 on a piece shortened to 3 becomes 3 and is stored in the mount; otherwise the
            // mount object is kept as it was.
            float offset = Math.Clamp(Cap(mount.Offset), 0, newLength);
            carried.Add(placement with
            {
                Position = newBlock.PointAt(offset),
                RotationDegrees = PlanAngle.Wrap(placement.RotationDegrees + turn),
                Mount = offset != mount.Offset ? mount with { Offset = offset } : mount,
            });
        }
        return carried.ToImmutable();
    }

    public static ImmutableArray<FixturePlacement> ForDeck(VisualiserLayout layout, StageDeck before, StageDeck after)
    {
        ArgumentNullException.ThrowIfNull(layout);

        float turn = Cap(after.RotationDegrees) - Cap(before.RotationDegrees);
        // Both decks are measured with their lip, so their drawn sizes and heights can be
        // compared.
        DeckBlock placed = new(after.Centre, after.Size, after.RotationDegrees, after.Height, withLip: true);
        Vector2 drawn = placed.DrawnSize;
        float drawnHeight = placed.DrawnHeight;
        DeckBlock oldDeck = new(before.Centre, before.Size, before.RotationDegrees, before.Height, withLip: true);

        ImmutableArray<FixturePlacement>.Builder carried = ImmutableArray.CreateBuilder<FixturePlacement>();
        foreach (FixturePlacement placement in layout.Placements)
        {
            if (placement.Mount is not FixtureMount.OnDeck mount || mount.DeckId != before.Id)
            {
                continue;
            }

            // The fixture's plan position (X, Z) is taken relative to the old centre and rotated
            // into the old deck's own frame.
            Vector2 local = ToLocal(new Vector2(placement.Position.X, placement.Position.Z) - before.Centre, before.RotationDegrees);
            Vector2 half = oldDeck.DrawnSize / 2;

            //A fixture on top is kept inside the new top; one below it that
            //hangs at an edge keeps its distance outside that edge.
            bool onTop = placement.Position.Y >= oldDeck.DrawnHeight - edgeTolerance;
            // Example for an edge fixture below the top: old half width 1, new drawn width 3, and
            // local X -1.2 is at the edge, so it becomes -(1.5 + 1.2 - 1) = -1.7, keeping its 0.2
            // outside. An inner X of 0.5 stays at 0.5.
            local = onTop
                ? Vector2.Clamp(local, -drawn / 2, drawn / 2)
                : new Vector2(
                    Math.Abs(local.X) >= half.X - edgeTolerance ? MathF.Sign(local.X) * (drawn.X / 2 + Math.Abs(local.X) - half.X) : MathF.Min(Math.Abs(local.X), drawn.X / 2) * MathF.Sign(local.X),
                    Math.Abs(local.Y) >= half.Y - edgeTolerance ? MathF.Sign(local.Y) * (drawn.Y / 2 + Math.Abs(local.Y) - half.Y) : MathF.Min(Math.Abs(local.Y), drawn.Y / 2) * MathF.Sign(local.Y));

            // The local point is rotated by the new angle and placed around the new centre.
            Vector2 world = after.Centre + ToWorld(local, after.RotationDegrees);
            // The height moves by the change in deck top, so a fixture at 1.0 on a top at 1.0 goes
            // to 1.4 when the new top is at 1.4.
            carried.Add(placement with
            {
                Position = new Vector3(world.X, placement.Position.Y - oldDeck.DrawnHeight + drawnHeight, world.Y),
                RotationDegrees = turn == 0 ? placement.RotationDegrees : PlanAngle.Wrap(placement.RotationDegrees + turn),
            });
        }
        return carried.ToImmutable();
    }

    //Dropped drops what sits on a block that is being removed. The floor is
    //where it was, so a light is not left floating; the mount goes too,
    //because a placement on a block that no longer exists is not a rig.
    public static ImmutableArray<FixturePlacement> Dropped(VisualiserLayout layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Null when the id is not a truss piece; in that case truss fixtures keep their stored
        // plan position below.
        TrussPiece? piece = layout.TrussPieceOf(blockId);
        TrussBlock? truss = piece is null ? null : new TrussBlock(piece.Start, piece.End);
        ImmutableArray<FixturePlacement>.Builder dropped = ImmutableArray.CreateBuilder<FixturePlacement>();
        foreach (FixturePlacement placement in layout.Placements)
        {
            // Truss fixtures fall at the point along the piece at their offset; deck fixtures fall
            // straight down from where they are.
            Vector3? at = placement.Mount switch
            {
                FixtureMount.OnTruss mount when mount.TrussId == blockId => truss?.PointAt(mount.Offset) ?? placement.Position,
                FixtureMount.OnDeck mount when mount.DeckId == blockId => placement.Position,
                _ => null,
            };
            if (at is { } point)
            {
                // The result lies on the floor with Y set to 0, and the mount is replaced with
                // Floor.
                dropped.Add(placement with { Position = point with { Y = 0 }, Mount = FixtureMount.Floor });
            }
        }
        return dropped.ToImmutable();
    }

    /// <summary>
    /// ToLocal and ToWorld rotate by the same angle in opposite directions, so ToWorld(ToLocal(v,
    /// a), a) returns v.
    /// </summary>
    private static Vector2 ToLocal(Vector2 offset, float degrees)
    {
        (float sin, float cos) = MathF.SinCos(Cap(degrees) * (MathF.PI / 180));
        return new Vector2(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos);
    }

    private static Vector2 ToWorld(Vector2 local, float degrees)
    {
        (float sin, float cos) = MathF.SinCos(Cap(degrees) * (MathF.PI / 180));
        return new Vector2(local.X * cos + local.Y * sin, -local.X * sin + local.Y * cos);
    }

    /// <summary>
    /// NaN and infinite values become 0, so a bad angle or length cannot spread NaN into the
    /// placements.
    /// </summary>
    private static float Cap(float value) => float.IsFinite(value) ? value : 0;
}
