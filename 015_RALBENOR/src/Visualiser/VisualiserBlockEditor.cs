using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>Selects and edits the visualiser's blocks — trusses, decks and floors: the
/// selection, the lock, the dimensions, and inserting, deleting, copying and pasting them.</summary>
public sealed class VisualiserBlockEditor : ReactiveObject,
IDisposable
{
    /// <summary>
    /// These indexes are shared by every kind. A kind without a dimension returns null from ValueOf
    /// and from its edit helper.
    /// </summary>
    private const int LengthDimension = 0;
    private const int WidthDimension = 1;
    private const int DepthDimension = 2;
    private const int HeightDimension = 3;
    private const int RotationDimension = 4;

    private const double MinTrussLength = 0.5;
    private const double MaxTrussLength = 30;
    private const float MaxTrussHeight = 12f;
    private const double MinDeckSize = 0.5;
    private const double MaxDeckSize = 20;
    private const double MinDeckHeight = 0.1;
    private const double MaxDeckHeight = 3;
    private const double MinFloorSize = 0.5;
    private const double MaxFloorSize = 50;
    private const float RigHeight = 2.9f;
    private const float NewTrussHalfLength = 2.5f;

    private readonly VisualiserHost host;
    private readonly IModeService mode;
    private readonly IUndoableDispatch undoable;
    private readonly ILocalizationViewModel localization;
    private readonly RALBENOR.Dialogs.IDialogManager dialogs;
    private readonly ITimingProvider timing;
    private readonly CompositeDisposable disposables = new();

    /// <summary>The blocks the selection holds, in the order they were selected.</summary>
    private ImmutableArray<BlockSelection> selection = ImmutableArray<BlockSelection>.Empty;

    /// <summary>The blocks the last copy took, which a paste inserts again.</summary>
    private ImmutableArray<CopiedBlock> copied = ImmutableArray<CopiedBlock>.Empty;

    internal VisualiserBlockEditor(VisualiserHost host, IModeService mode, IUndoableDispatch undoable,
        ILocalizationViewModel localization, RALBENOR.Dialogs.IDialogManager dialogs, ITimingProvider timing)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.undoable = undoable ?? throw new ArgumentNullException(nameof(undoable));
        this.localization = localization ?? throw new ArgumentNullException(nameof(localization));
        this.mode = mode ?? throw new ArgumentNullException(nameof(mode));
        this.dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        this.timing = timing ?? throw new ArgumentNullException(nameof(timing));

        // Each command's gate is read when it executes, not when it is bound, so it follows the
        // current selection.
        EnterTrussLength = new DimensionCommand(this, () => IsTrussSelected, LengthDimension);
        EnterTrussHeight = new DimensionCommand(this, () => IsTrussSelected, HeightDimension);
        EnterDeckWidth = new DimensionCommand(this, () => IsDeckSelected, WidthDimension);
        EnterDeckDepth = new DimensionCommand(this, () => IsDeckSelected, DepthDimension);
        EnterDeckHeight = new DimensionCommand(this, () => IsDeckSelected, HeightDimension);
        EnterFloorWidth = new DimensionCommand(this, () => IsFloorSelected, WidthDimension);
        EnterFloorDepth = new DimensionCommand(this, () => IsFloorSelected, DepthDimension);
        EnterRotation = new DimensionCommand(this, () => HasSelection, RotationDimension);
        EnterSharedHeight = new DimensionCommand(this, () => IsTrussAndDeckSelected, HeightDimension);
        EnterSharedWidth = new DimensionCommand(this, () => IsDeckAndFloorSelected, WidthDimension);
        EnterSharedDepth = new DimensionCommand(this, () => IsDeckAndFloorSelected, DepthDimension);

        var hasSelection = this.WhenAnyValue(e => e.HasSelection);

        ToggleLock = new LockedCommand(this);
        // Delete is gated on CanEdit, so a selection that holds any locked block disables it.
        // DeleteAsync still skips locked blocks itself, for when the lock changes after the gate
        // was read.
        DeleteSelected = ReactiveCommand.CreateFromTask(DeleteAsync, this.WhenAnyValue(e => e.CanEdit));
        disposables.Add(DeleteSelected);
        DeleteKey = DeleteSelected;
        CopyKey = ReactiveCommand.Create(() => { CopySelection(); }, hasSelection);
        disposables.Add(CopyKey);
        // Enabled only while HasCopy holds. CopySelection raises HasCopy when it fills the
        // clipboard.
        PasteKey = ReactiveCommand.CreateFromTask(PasteAsync, this.WhenAnyValue(e => e.HasCopy));
        disposables.Add(PasteKey);
        DuplicateKey = ReactiveCommand.CreateFromTask(DuplicateAsync, hasSelection);
        disposables.Add(DuplicateKey);
    }

    /// <summary>Whether every selected piece carries the lock at once — the menu item's
    /// check mark. False while the selection is empty, so an empty click never reads as locked.</summary>
    public bool IsSelectedLocked
    {
        get
        {
            var layout = host.Layout;
            var any = false;
            foreach (var block in selection)
            {
                // A selected id that no longer resolves neither locks nor unlocks the result.
                if (!Resolves(layout, block)) continue;
                if (!IsLocked(layout, block)) return false;
                any = true;
            }
            // True only if at least one resolving block was seen and all were locked.
            return any;
        }
    }

    /// <summary>Whether the selection can be edited at all — something is selected and none
    /// of it is locked. The settings view disables on this, so a locked pick reads as locked,
    /// not a field that ignores its input.</summary>
    public bool CanEdit => HasSelection && !IsSelectedLocked;

    /// <summary>Whether the block is locked.</summary>
    public bool IsLocked(BlockSelection block) => IsLocked(host.Layout, block);

    /// <summary>Toggle the lock of the selected pieces: all of them are locked unless all
    /// of them already were, in which case all are unlocked.</summary>
    public ICommand ToggleLock { get; }

    /// <summary>Set the lock of every selected piece that does not carry it yet.</summary>
    public void SetLocked(bool locked)
    {
        var layout = host.Layout;
        var edits = ImmutableArray.CreateBuilder<IShowMutation>();
        foreach (var block in selection)
        {
            // Only pieces whose lock differs get a mutation. A lock change carries no placements.
            IShowMutation? edit = block.Kind switch
            {
                BlockKind.Truss when layout.TrussPieceOf(block.Id) is { } piece && piece.Locked != locked =>
                    new ChangeVisualiserTruss(piece with { Locked = locked },
                        ImmutableArray<FixturePlacement>.Empty),
                BlockKind.Deck when layout.DeckOf(block.Id) is { } deck && deck.Locked != locked =>
                    new ChangeVisualiserDeck(deck with { Locked = locked },
                        ImmutableArray<FixturePlacement>.Empty),
                BlockKind.Floor when layout.FloorOf(block.Id) is { } floor && floor.Locked != locked =>
                    new ChangeVisualiserFloor(floor with { Locked = locked }),
                _ => null,
            };
            if (edit != null) edits.Add(edit);
        }

        // When every piece already had the requested lock, nothing is dispatched.
        if (edits.Count > 0)
            RALBENOR.Utils.Utils.FireAndForget(ChangeAsync(edits.ToImmutable()));
    }

    /// <summary>Delete, Copy, Paste and Duplicate, for the Edit menu and its shortcuts.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteKey { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CopyKey { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PasteKey { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DuplicateKey { get; }

    /// <summary>Whether there is anything to paste — a copy is still on the clipboard.</summary>
    public bool HasCopy => !copied.IsEmpty;

    public ILocalizationViewModel Localization => localization;

    public ReactiveCommand<Unit, Unit> DeleteSelected { get; }

    public ImmutableArray<BlockSelection> SelectedBlocks
    {
        get => selection;
        private set
        {
            // The comparison is order-sensitive: the same blocks in a different order count as a
            // change and raise notifications.
            if (value.SequenceEqual(selection)) return;

            var was = selection;
            selection = value;
            this.RaisePropertyChanged();
            // Selected is raised only when the single block changes. Going from two selected
            // blocks to three keeps it null and stays quiet.
            if (Single(was) != Single(value)) this.RaisePropertyChanged(nameof(Selected));
            // Raised once after the selection settled — never per block of a many-select.
            AfterSelectionChanged();
            // Runs after the editor's own notifications, so the host sees the settled selection
            // and values.
            host.OnSelectionChanged();
        }
    }

    /// <summary>The one selected block, or none when the selection is empty or holds
    /// several.</summary>
    public BlockSelection? Selected => Single(selection);

    private static BlockSelection? Single(ImmutableArray<BlockSelection> blocks) =>
        blocks.Length == 1 ? blocks[0] : null;

    public bool IsSelected(BlockSelection block) => selection.Contains(block);

    /// <summary>The name of the one selected block, or the count of a many-select.</summary>
    public string? SelectedName
    {
        get
        {
            var count = selection.Length;
            return count switch
            {
                0 => null,
                1 => NameOf(selection[0].Kind, selection[0].Id),
                _ => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    localization.FindLocalizedStringOrReturnTheKey("Visualiser_PiecesSelected"), count),
            };
        }
    }

    public bool HasSelection => !selection.IsEmpty;

    /// <summary>The selection holds trusses and nothing else.</summary>
    public bool IsTrussSelected => IsSelection(truss: true, deck: false, floor: false);

    public bool IsDeckSelected => IsSelection(truss: false, deck: true, floor: false);

    public bool IsFloorSelected => IsSelection(truss: false, deck: false, floor: true);

    public bool IsTrussAndDeckSelected =>
        Holds(BlockKind.Truss) && Holds(BlockKind.Deck) && !Holds(BlockKind.Floor);

    public bool IsDeckAndFloorSelected =>
        Holds(BlockKind.Deck) && Holds(BlockKind.Floor) && !Holds(BlockKind.Truss);

    /// <summary>Whether the selection holds no truss, so every selected block has a plan size.</summary>
    public bool HasPlanSize => HasSelection && !Holds(BlockKind.Truss);

    /// <summary>Whether the selection holds no floor, so every selected block has a height.</summary>
    public bool HasHeight => HasSelection && !Holds(BlockKind.Floor);

    private bool Holds(BlockKind kind)
    {
        foreach (var block in selection)
            if (block.Kind == kind) return true;
        return false;
    }

    private bool IsSelection(bool truss, bool deck, bool floor) =>
        HasSelection
        && Holds(BlockKind.Truss) == truss
        && Holds(BlockKind.Deck) == deck
        && Holds(BlockKind.Floor) == floor;

    public double Length => Measured(LengthDimension).Value;

    public double Width => Measured(WidthDimension).Value;

    public double Depth => Measured(DepthDimension).Value;

    public double Height => Measured(HeightDimension).Value;

    public double Rotation => Measured(RotationDimension).Value;

    public bool IsLengthMixed => Measured(LengthDimension).Mixed;

    public bool IsWidthMixed => Measured(WidthDimension).Mixed;

    public bool IsDepthMixed => Measured(DepthDimension).Mixed;

    public bool IsHeightMixed => Measured(HeightDimension).Mixed;

    public bool IsRotationMixed => Measured(RotationDimension).Mixed;

    public void SetLength(double metres) => Change(LengthDimension, metres);

    public void SetWidth(double metres) => Change(WidthDimension, metres);

    public void SetDepth(double metres) => Change(DepthDimension, metres);

    public void SetHeight(double metres) => Change(HeightDimension, metres);

    public void SetRotation(double degrees) => Change(RotationDimension, degrees);

    public double TrussHeightMin => Round(host.StageMinZ);

    /// <summary>
    /// The shared height field spans both kinds. Its minimum is the lower of the truss floor and
    /// the deck minimum of 0.1.
    /// </summary>
    public double SharedHeightMin => Math.Min(TrussHeightMin, MinDeckHeight);

    public double TrussLength => IsTrussSelected ? Length : 0;

    public double TrussHeight => IsTrussSelected ? Height : 0;

    public double DeckWidth => IsDeckSelected ? Width : 0;

    public double DeckDepth => IsDeckSelected ? Depth : 0;

    public double DeckHeight => IsDeckSelected ? Height : 0;

    public double FloorWidth => IsFloorSelected ? Width : 0;

    public double FloorDepth => IsFloorSelected ? Depth : 0;

    public double SharedHeight => IsTrussAndDeckSelected ? Height : 0;

    public double SharedWidth => IsDeckAndFloorSelected ? Width : 0;

    public double SharedDepth => IsDeckAndFloorSelected ? Depth : 0;

    /// <summary>
    /// The shared height maximum is the larger bound, 12 metres. Each block is still clamped to its
    /// own kind's bounds when set.
    /// </summary>
    public static double SharedHeightMax => Math.Max(MaxTrussHeight, MaxDeckHeight);

    /// <summary>
    /// The shared size bounds are 0.5 to 50. A deck entered at 50 is clamped to 20.
    /// </summary>
    public static double SharedSizeMin => Math.Min(MinDeckSize, MinFloorSize);

    public static double SharedSizeMax => Math.Max(MaxDeckSize, MaxFloorSize);

    public ICommand EnterTrussLength { get; }

    public ICommand EnterTrussHeight { get; }

    public ICommand EnterDeckWidth { get; }

    public ICommand EnterDeckDepth { get; }

    public ICommand EnterDeckHeight { get; }

    public ICommand EnterFloorWidth { get; }

    public ICommand EnterFloorDepth { get; }

    public ICommand EnterRotation { get; }
    public ICommand EnterSharedHeight { get; }

    public ICommand EnterSharedWidth { get; }

    public ICommand EnterSharedDepth { get; }

    /// <summary>The localized name of a block, numbered by its place in its kind's list,
    /// or null when the block no longer exists.</summary>
    public string? NameOf(BlockKind kind, Guid id)
    {
        var index = Index(host.Layout, kind, id);
        // The number shown is one-based: the block at index 0 is named with 1. The number follows
        // list position, so it can change when an earlier block of the same kind is removed.
        if (index < 0) return null;
        var pattern = kind switch
        {
            BlockKind.Truss => "Visualiser_TrussName",
            BlockKind.Deck => "Visualiser_DeckName",
            _ => "Visualiser_FloorName",
        };
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            localization.FindLocalizedStringOrReturnTheKey(pattern), index + 1);
    }

    /// <summary>A click on the stage: a plain click selects the block alone, any other
    /// gesture toggles it in the selection; a click on no block goes to the host.</summary>
    public void Click(StageHitKind kind, int setIndex, SelectGesture gesture = SelectGesture.Plain)
    {
        var blocks = host.Blocks;
        var clicked = kind switch
        {
            StageHitKind.Truss when (uint)setIndex < (uint)blocks.TrussIds.Length =>
                new BlockSelection(BlockKind.Truss, blocks.TrussIds[setIndex]),
            StageHitKind.Deck when (uint)setIndex < (uint)blocks.DeckIds.Length =>
                new BlockSelection(BlockKind.Deck, blocks.DeckIds[setIndex]),
            StageHitKind.Floor when (uint)setIndex < (uint)blocks.FloorIds.Length =>
                new BlockSelection(BlockKind.Floor, blocks.FloorIds[setIndex]),
            _ => null,
        };
        if (clicked is null)
        {
            host.ClickEmpty();
            return;
        }

        // A plain click replaces the selection. Any other gesture toggles the clicked block,
        // appending it at the end so selection order is kept.
        SelectedBlocks = gesture == SelectGesture.Plain
            ? [clicked]
            : selection.Contains(clicked)
                ? selection.Remove(clicked)
                : selection.Add(clicked);
    }

    /// <summary>Select a block by kind and stable id, only while it still resolves.</summary>
    public void Select(BlockKind kind, Guid id)
    {
        // NameOf doubles as an existence check; an id that no longer resolves leaves the selection
        // untouched.
        if (NameOf(kind, id) is not null)
            SelectedBlocks = [new BlockSelection(kind, id)];
    }

    public void ClearSelection() => SelectedBlocks = ImmutableArray<BlockSelection>.Empty;

    /// <summary>Drop the selected blocks that no longer resolve, and refresh what depends
    /// on the selection.</summary>
    internal void PruneMissing()
    {
        var layout = host.Layout;
        var pruned = selection.RemoveAll(block => !Resolves(layout, block));
        // When nothing was pruned, the blocks' values may still have changed in the layout, so the
        // dependent fields are refreshed without a selection change.
        if (pruned.Length != selection.Length) SelectedBlocks = pruned;
        else AfterSelectionChanged();
    }

    public void Dispose() => disposables.Dispose();

    /// <summary>Insert a new block of the kind at <paramref name="at"/>; nothing happens
    /// when the point is not finite.</summary>
    public Task AddAsync(BlockKind kind, Vector3 at)
    {
        var piece = PieceAt(kind, at);
        return piece is null ? Task.CompletedTask : AddAsync(piece);
    }

    /// <summary>Insert a piece as a new block and select it once the insert committed.</summary>
    public async Task AddAsync(RailPiece piece)
    {
        // A null piece returns before dispatching.
        if (piece is null)
            return;

        // A piece whose payload does not match its Kind matches no branch and inserts nothing.
        if (piece.Kind == BlockKind.Truss && piece.Truss is { } truss)
        {
            await ChangeAsync(new AddVisualiserTruss(truss));
            // The insert is awaited first, so Select finds the new block; selecting earlier would
            // fail its existence check.
            Select(BlockKind.Truss, truss.Id);
        }
        else if (piece.Kind == BlockKind.Deck && piece.Deck is { } deck)
        {
            await ChangeAsync(new AddVisualiserDeck(deck));
            Select(BlockKind.Deck, deck.Id);
        }
        else if (piece.Kind == BlockKind.Floor && piece.Floor is { } floor)
        {
            await ChangeAsync(new AddVisualiserFloor(floor));
            Select(BlockKind.Floor, floor.Id);
        }
    }

    /// <summary>The piece a library tile of this kind drops at <paramref name="at"/>: a
    /// five-metre truss centred there, its height held between the floor and the truss
    /// maximum, or a default deck or floor placed there. <c>null</c> when the point is
    /// not finite.</summary>
    public static RailPiece? PieceAt(BlockKind kind, Vector3 at)
    {
        // A non-finite component anywhere returns null, which AddAsync turns into a completed task
        // without any insert.
        if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z))
            return null;

        var plan = new Vector2(at.X, at.Z);
        switch (kind)
        {
            case BlockKind.Truss:
                // Example: a drop at Y = 15 gives a truss at 12, and one at Y = -1 gives a truss
                // at 0.
                var height = Math.Clamp(at.Y, 0f, MaxTrussHeight);
                // Example: a drop at X = 3 gives ends at X = 0.5 and X = 5.5, a five-metre truss
                // lying along X.
                return new RailPiece(kind, new TrussPiece(Guid.NewGuid(),
                        new Vector3(at.X - NewTrussHalfLength, height, at.Z),
                        new Vector3(at.X + NewTrussHalfLength, height, at.Z), "box290", false),
                    null, null);
            case BlockKind.Deck:
                return new RailPiece(kind, null,
                    new StageDeck(Guid.NewGuid(), plan, new Vector2(2f, 1f), 0f, 0.4f, true, false), null);
            default:
                return new RailPiece(BlockKind.Floor, null, null,
                    new StageFloor(Guid.NewGuid(), plan, new Vector2(10f, 8f), 0f, false));
        }
    }

    /// <summary>Where a library tile released over the view lands: where the pointer ray
    /// meets the screen plane through the rig's middle. A deck or floor sits on the floor;
    /// a truss takes the rig height when the view moves on the floor's plane, else the
    /// point's height, at least <paramref name="trussOnTheFloor"/> and at most the truss
    /// maximum. <c>null</c> when the ray meets no such point.</summary>
    public static Vector3? TileDropPoint(BlockKind kind, Vector3 origin, Vector3 direction,
        VisualiserViewpoint view, float rigMiddleX, float trussOnTheFloor)
    {
        // Only a truss dragged in the front view meets a plane raised to rig height; everything
        // else meets a plane through height 0.
        var standing = kind == BlockKind.Truss && view == VisualiserViewpoint.Front;
        var throughHeight = new Vector3(rigMiddleX, standing ? RigHeight : 0f, 0);
        if (ScreenPlaneDrag.Meet(origin, direction, view, throughHeight) is not { } meet)
            return null;
        if (kind is not BlockKind.Truss)
        {
            // Decks and floors always land on the floor, whatever height the ray met.
            meet.Y = 0f;
            return meet;
        }

        var height = VisualiserViewpoints.MovesOnTheFloorsPlane(view)
            ? RigHeight
            : Math.Min(MathF.Max(meet.Y, trussOnTheFloor), MaxTrussHeight);
        meet.Y = height;
        return meet;
    }

    /// <summary>The toolbar's delete. Locked blocks stay; a live show asks first.</summary>
    private async Task DeleteAsync()
    {
        var deletable = Deletable(host.Layout);
        if (deletable.IsEmpty) return;

        // Every entry resolved when Deletable ran, so NameOf returns a name here.
        var names = deletable.Select(b => NameOf(b.Kind, b.Id)!).ToArray();
        if (!await ConfirmDeleteAsync(names)) return;

        // The layout may have changed while the dialog was open: only what still resolves
        // and is not locked goes.
        var layout = host.Layout;
        // The dialog is awaited, so the layout may differ from the one that built the list; a
        // block removed or locked meanwhile is dropped here rather than sent as a delete.
        deletable = deletable.RemoveAll(b => !Resolves(layout, b) || IsLocked(layout, b));

        if (deletable.IsEmpty) return;

        // The selection is narrowed before the removals are dispatched, so once the deletes commit
        // it never names a block that is gone. Blocks that stayed because they are locked remain
        // selected.
        SelectedBlocks = selection.RemoveAll(deletable.Contains);

        // Each delete carries the placements it drops, so the undo puts them back. Within
        // a kind the highest index goes first, so the indexes still to remove stay true.
        var removals = deletable
            .OrderBy(b => b.Kind)
            .ThenByDescending(b => Index(layout, b.Kind, b.Id))
            .Select(b => (IShowMutation)new RemoveVisualiserBlock(b.Id, BlockCarry.Dropped(layout, b.Id)))
            .ToImmutableArray();
        await ChangeAsync(removals);
    }

    /// <summary>The selected blocks that resolve and are not locked, by kind and index.</summary>
    private ImmutableArray<BlockSelection> Deletable(VisualiserLayout layout) =>
        selection
            .Where(b => Resolves(layout, b) && !IsLocked(layout, b))
            .OrderBy(b => b.Kind)
            .ThenBy(b => Index(layout, b.Kind, b.Id))
            .ToImmutableArray();

    /// <summary>Whether the delete may go ahead: at once while the design is editable,
    /// otherwise only once the user confirms it.</summary>
    private async Task<bool> ConfirmDeleteAsync(IReadOnlyList<string> names)
    {
        // While the structure is editable, delete goes ahead without a dialog. The names are used
        // only for the live-show confirmation.
        if (mode.IsStructureEditable)
            return true;

        var what = names.Count == 1
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                localization.FindLocalizedStringOrReturnTheKey("Visualiser_LiveDeleteBlockConfirmation"), names[0])
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                localization.FindLocalizedStringOrReturnTheKey("Visualiser_LiveDeleteBlocksConfirmation"), string.Join(", ", names));
        return await dialogs.ShowConfirmationAsync(
            localization.FindLocalizedStringOrReturnTheKey("DeleteConfirmation"),
            what, timing, CancellationToken.None, null, true, "Delete");
    }

    /// <summary>
    /// Each call goes through the undoable dispatch as one bundle, so a many-block edit undoes as
    /// one step.
    /// </summary>
    private Task ChangeAsync(IShowMutation mutation) =>
        undoable.DispatchAsync(new VisualiserBlockBundle(mutation));

    private Task ChangeAsync(ImmutableArray<IShowMutation> mutations) =>
        undoable.DispatchAsync(new VisualiserBlockBundle(mutations));

    /// <summary>Put the selection on the clipboard, in its selection order. False when
    /// nothing selected could be copied, which leaves the clipboard as it was.</summary>
    private bool CopySelection()
    {
        var copy = selection
            .Select(b => Copy(b.Kind, b.Id))
            .OfType<CopiedBlock>()
            .ToImmutableArray();

        // An empty result leaves the previous copy and HasCopy untouched.
        if (copy.IsEmpty)
            return false;

        copied = copy;
        // Raised by hand because HasCopy is computed from the field.
        this.RaisePropertyChanged(nameof(HasCopy));
        return true;
    }

    /// <summary>The block with that id as it stands now, or null when it is gone.</summary>
    private CopiedBlock? Copy(BlockKind kind, Guid id)
    {
        var layout = host.Layout;
        return kind switch
        {
            BlockKind.Truss => layout.TrussPieceOf(id) is { } piece ? new CopiedBlock.Truss(piece) : null,
            BlockKind.Deck => layout.DeckOf(id) is { } deck ? new CopiedBlock.Deck(deck) : null,
            _ => layout.FloorOf(id) is { } floor ? new CopiedBlock.Floor(floor) : null,
        };
    }

    /// <summary>Insert the copy as new blocks, stepped on from where the copied blocks
    /// stand, and select what was inserted. The copy stays on the clipboard, so pasting
    /// again steps once more.</summary>
    private async Task PasteAsync()
    {
        if (copied.IsEmpty)
            return;

        ImmutableArray<CopiedBlock> next;
        if (copied.Length == 1)
        {
            var source = copied[0];

            // Step from the one selected block of the copy's kind, else from the copied
            // block where it stands now, else from the copy itself.
            var anchor = selection
                .Where(b => b.Kind == source.Kind)
                .Take(2)
                .ToArray() is [var picked]
                ? Copy(picked.Kind, picked.Id)
                : null;

            // Fallback order: the copied block as it stands now, if it still exists, else the copy
            // as it was taken. A paste after the original was deleted still has somewhere to step
            // from.
            anchor ??= Copy(source.Kind, source.Id) ?? source;

            next = ImmutableArray.Create(BlockRun.Next(source, BlockRun.Of(anchor), Guid.NewGuid()));
        }
        else
        {
            var selected = selection
                .Select(b => Copy(b.Kind, b.Id))
                .OfType<CopiedBlock>()
                .ToImmutableArray();
            // When the selection has the same shape as the copy (same count, same number of
            // trusses and decks), the run steps on from the selection. A repeated paste then
            // continues from the blocks the last paste inserted and selected.
            var current = BlockCopyEquals(selected, copied)
                ? selected
                : copied.Select(b => Copy(b.Kind, b.Id) ?? b).ToImmutableArray();
            // The id factory is passed rather than one id, so each block in the group gets its own
            // new id.
            next = BlockRun.NextGroup(copied, current, host.StageMinZ, Guid.NewGuid);
        }

        var additions = next.Select(AddMutation).ToImmutableArray();

        await ChangeAsync(additions);

        var layout = host.Layout;
        // Selection follows the awaited dispatch, so it names the inserted blocks only once they
        // are in the layout. Any that did not land are left out rather than selected as dangling
        // ids.
        SelectedBlocks = next
            .Select(b => new BlockSelection(b.Kind, b.Id))
            .Where(block => Resolves(layout, block))
            .ToImmutableArray();
    }

    /// <summary>Whether both hold as many blocks, trusses and decks.</summary>
    private static bool BlockCopyEquals(ImmutableArray<CopiedBlock> a, ImmutableArray<CopiedBlock> b)
    {
        if (a.Length != b.Length) return false;
        // With equal lengths and equal truss and deck counts, the floor counts are equal too.
        if (a.Count(c => c.Kind == BlockKind.Truss) != b.Count(c => c.Kind == BlockKind.Truss)) return false;
        return a.Count(c => c.Kind == BlockKind.Deck) == b.Count(c => c.Kind == BlockKind.Deck);
    }

    /// <summary>
    /// Only the three copy kinds exist here. Any other subtype throws rather than being silently
    /// dropped from a paste.
    /// </summary>
    private static IShowMutation AddMutation(CopiedBlock block) => block switch
    {
        CopiedBlock.Truss truss => new AddVisualiserTruss(truss.Piece),
        CopiedBlock.Deck deck => new AddVisualiserDeck(deck.Block),
        CopiedBlock.Floor floor => new AddVisualiserFloor(floor.Block),
        _ => throw new InvalidOperationException($"Unknown block {block}."),
    };

    /// <summary>Duplicate is Copy then Paste, so its gate is Copy's.</summary>
    private async Task DuplicateAsync()
    {
        // A copy that found nothing leaves the old clipboard in place. Returning here keeps
        // Duplicate from pasting that older copy.
        if (!CopySelection())
            return;

        await PasteAsync();
    }

    /// <summary>Set one dimension of every unlocked selected block, each clamped to the
    /// bounds of its own kind.</summary>
    private void Change(int dimension, double value)
    {
        // A NaN or infinite entry is ignored outright, so it never reaches a clamp.
        if (!HasSelection || !double.IsFinite(value))
            return;

        var layout = host.Layout;
        var edits = ImmutableArray.CreateBuilder<IShowMutation>();
        foreach (var block in selection)
        {
            IShowMutation? edit = block.Kind switch
            {
                BlockKind.Truss when layout.TrussPieceOf(block.Id) is { } piece && !piece.Locked
                    && Truss(piece, dimension, value, host.StageMinZ) is { } set && set != piece
                    => new ChangeVisualiserTruss(set, BlockCarry.ForTruss(layout, piece, set)),
                BlockKind.Deck when layout.DeckOf(block.Id) is { } deck && !deck.Locked
                    && Deck(deck, dimension, value) is { } set && set != deck
                    => new ChangeVisualiserDeck(set, BlockCarry.ForDeck(layout, deck, set)),
                BlockKind.Floor when layout.FloorOf(block.Id) is { } floor && !floor.Locked
                    && Floor(floor, dimension, value) is { } set && set != floor
                    => new ChangeVisualiserFloor(set),
                _ => null,
            };
            if (edit != null) edits.Add(edit);
        }

        if (edits.Count == 0)
        {
            // Nothing changed; the fields are refreshed only when they would show
            // something other than the value entered.
            var (held, mixed) = Measured(dimension);
            // When no block changed, the fields are refreshed only if they would not already show
            // the entered number. For example, entering 50 on a deck clamps to 20; the field still
            // shows 50, so it is refreshed back to 20. The small tolerance absorbs double noise.
            if (mixed || Math.Abs(held - value) > 0.000000001)
                AfterSelectionChanged();

            return;
        }

        RALBENOR.Utils.Utils.FireAndForget(ChangeAsync(edits.ToImmutable()));
    }

    /// <summary>What this dimension reads off the selection, and whether the blocks it
    /// names disagree about it.</summary>
    private (double Value, bool Mixed) Measured(int dimension)
    {
        var layout = host.Layout;
        double? first = null;
        var mixed = false;
        foreach (var block in selection)
        {
            var held = ValueOf(layout, block, dimension);
            if (!held.HasValue)
                continue;
            if (first.HasValue)
            {
                // A rotation compares in the field's own degrees.
                if (dimension == RotationDimension
                        ? Degrees((float)first.Value) != Degrees((float)held.Value)
                        : first.Value != held.Value)
                    mixed = true;
            }
            else
                first = held.Value;
        }
        // With nothing that has this dimension, including an empty selection, the value reads 0
        // and not mixed.
        return (first ?? 0, mixed);
    }

    /// <summary>The dimension of one block as its field shows it, or null when the block
    /// is gone or has no such dimension.</summary>
    private static double? ValueOf(VisualiserLayout layout, BlockSelection block, int dimension) => (block.Kind, dimension) switch
    {
        (BlockKind.Truss, LengthDimension) => layout.TrussPieceOf(block.Id) is { } piece
            ? Round(new TrussBlock(piece.Start, piece.End).Length) : null,
        (BlockKind.Truss, HeightDimension) => layout.TrussPieceOf(block.Id) is { } piece
            ? Round(piece.Start.Y) : null,
        (BlockKind.Truss, RotationDimension) => layout.TrussPieceOf(block.Id) is { } piece
            ? Degrees(new TrussBlock(piece.Start, piece.End).HeadingDegrees) : null,
        (BlockKind.Deck, WidthDimension) => layout.DeckOf(block.Id) is { } deck ? Round(deck.Size.X) : null,
        (BlockKind.Deck, DepthDimension) => layout.DeckOf(block.Id) is { } deck ? Round(deck.Size.Y) : null,
        (BlockKind.Deck, HeightDimension) => layout.DeckOf(block.Id) is { } deck ? Round(deck.Height) : null,
        (BlockKind.Deck, RotationDimension) => layout.DeckOf(block.Id) is { } deck ? Degrees(deck.RotationDegrees) : null,
        (BlockKind.Floor, WidthDimension) => layout.FloorOf(block.Id) is { } floor ? Round(floor.Size.X) : null,
        (BlockKind.Floor, DepthDimension) => layout.FloorOf(block.Id) is { } floor ? Round(floor.Size.Y) : null,
        (BlockKind.Floor, RotationDimension) => layout.FloorOf(block.Id) is { } floor ? Degrees(floor.RotationDegrees) : null,
        _ => null,
    };

    /// <summary>The piece with only the one dimension changed, clamped to its bounds; the
    /// piece itself when the value is what it already is, null for a dimension a truss lacks.</summary>
    private static TrussPiece? Truss(TrussPiece piece, int dimension, double value, float minHeight)
    {
        var block = new TrussBlock(piece.Start, piece.End);
        switch (dimension)
        {
            case LengthDimension:
                var length = (float)Math.Clamp(value, MinTrussLength, MaxTrussLength);
                // Length keeps the start and the direction and moves only the end. For example,
                // start (0,0,0), axis (1,0,0) and an entry of 40 clamps to 30, giving end
                // (30,0,0).
                return Same(block.Length, length) ? piece : piece with { End = piece.Start + block.Axis * length };
            case HeightDimension:
                // The floor bound comes from the stage's lowest point (the minHeight argument),
                // not a constant, so the valid range moves with the stage.
                var height = (float)Math.Clamp(value, minHeight, MaxTrussHeight);
                // Both ends are checked, so a truss whose ends sit at different heights is
                // levelled even when its start already shows the entered height.
                if (Same(piece.Start.Y, height) && Same(piece.End.Y, height))
                    return piece;
                return piece with { Start = piece.Start with { Y = height }, End = piece.End with { Y = height } };
            case RotationDimension:
                // The entered heading is wrapped before it is compared, so an entry outside the
                // wrapped range, such as -90, compares and stores as its wrapped equivalent.
                var heading = (float)PlanAngle.Wrap(value);
                if (SameAngle(block.HeadingDegrees, heading))
                    return piece;
                var turned = block.TurnedTo(heading);
                return piece with { Start = turned.Start, End = turned.End };
            default:
                // Returning null for width or depth lets a mixed selection skip trusses under a
                // plan-size entry.
                return null;
        }
    }

    /// <summary>The deck with only the one dimension changed to the bounded value; the deck
    /// itself when the value is what it already is.</summary>
    private static StageDeck? Deck(StageDeck deck, int dimension, double value) => dimension switch
    {
        WidthDimension => Clamped(deck.Size.X, value, MinDeckSize, MaxDeckSize) is { } width
            ? deck with { Size = deck.Size with { X = width } } : deck,
        DepthDimension => Clamped(deck.Size.Y, value, MinDeckSize, MaxDeckSize) is { } depth
            ? deck with { Size = deck.Size with { Y = depth } } : deck,
        HeightDimension => Clamped(deck.Height, value, MinDeckHeight, MaxDeckHeight) is { } height
            ? deck with { Height = height } : deck,
        RotationDimension => Turned(deck.RotationDegrees, value) is { } rotation
            ? deck with { RotationDegrees = rotation } : deck,
        _ => null,
    };

    /// <summary>The floor with only the one dimension changed to the bounded value —
    /// the floor has no height of its own.</summary>
    private static StageFloor? Floor(StageFloor floor, int dimension, double value) => dimension switch
    {
        WidthDimension => Clamped(floor.Size.X, value, MinFloorSize, MaxFloorSize) is { } width
            ? floor with { Size = floor.Size with { X = width } } : floor,
        DepthDimension => Clamped(floor.Size.Y, value, MinFloorSize, MaxFloorSize) is { } depth
            ? floor with { Size = floor.Size with { Y = depth } } : floor,
        RotationDimension => Turned(floor.RotationDegrees, value) is { } rotation
            ? floor with { RotationDegrees = rotation } : floor,
        _ => null,
    };

    /// <summary>The value clamped to the bounds, or null when it shows as the current one.</summary>
    private static float? Clamped(float current, double value, double min, double max)
    {
        // Values are clamped before comparing, so an out-of-range entry equal to the current
        // clamped value does not count as a change.
        var clamped = (float)Math.Clamp(value, min, max);
        return !Same(current, clamped) ? clamped : null;
    }

    /// <summary>The angle wrapped into range, or null when it shows as the current one.</summary>
    private static float? Turned(float current, double value)
    {
        var wrapped = (float)PlanAngle.Wrap(value);
        return !SameAngle(current, wrapped) ? wrapped : null;
    }

    /// <summary>Rounded to the fields' own precision — two reads of the same stored
    /// value can differ by float representation, never by a display digit.</summary>
    private static bool Same(float a, float b) => Math.Round(a, 2) == Math.Round(b, 2);

    private static bool SameAngle(float a, float b) =>
        Math.Round(PlanAngle.Wrap(a), 1) % 360 == Math.Round(PlanAngle.Wrap(b), 1) % 360;

    /// <summary>Rounded to the metre field's own two decimals.</summary>
    private static double Round(float value) => Math.Round(value, 2);

    /// <summary>Wrapped and rounded to the rotation field's one decimal.</summary>
    private static double Degrees(float value) => Math.Round(PlanAngle.Wrap(value), 1) % 360;

    private static int Index(VisualiserLayout layout, BlockKind kind, Guid id) =>
        kind switch { BlockKind.Truss => layout.IndexOfTruss(id), BlockKind.Deck => layout.IndexOfDeck(id), _ => layout.IndexOfFloor(id) };

    /// <summary>Whether the id still names a block of that kind in the live layout.</summary>
    private static bool Resolves(VisualiserLayout layout, BlockSelection block) =>
        Index(layout, block.Kind, block.Id) >= 0;

    /// <summary>Whether the block is locked; a block that no longer resolves reads as unlocked.</summary>
    internal static bool IsLocked(VisualiserLayout layout, BlockSelection block) => block.Kind switch
    {
        BlockKind.Truss => layout.TrussPieceOf(block.Id)?.Locked ?? false,
        BlockKind.Deck => layout.DeckOf(block.Id)?.Locked ?? false,
        _ => layout.FloorOf(block.Id)?.Locked ?? false,
    };

    /// <summary>Raises every property that follows the selection.</summary>
    private void AfterSelectionChanged()
    {
        this.RaisePropertyChanged(nameof(SelectedName));
        this.RaisePropertyChanged(nameof(HasSelection));
        this.RaisePropertyChanged(nameof(IsTrussSelected));
        this.RaisePropertyChanged(nameof(IsDeckSelected));
        this.RaisePropertyChanged(nameof(IsFloorSelected));
        this.RaisePropertyChanged(nameof(IsTrussAndDeckSelected));
        this.RaisePropertyChanged(nameof(IsDeckAndFloorSelected));
        this.RaisePropertyChanged(nameof(HasPlanSize));
        this.RaisePropertyChanged(nameof(HasHeight));

        this.RaisePropertyChanged(nameof(Length));
        this.RaisePropertyChanged(nameof(Width));
        this.RaisePropertyChanged(nameof(Depth));
        this.RaisePropertyChanged(nameof(Height));
        this.RaisePropertyChanged(nameof(Rotation));
        this.RaisePropertyChanged(nameof(IsLengthMixed));
        this.RaisePropertyChanged(nameof(IsWidthMixed));
        this.RaisePropertyChanged(nameof(IsDepthMixed));
        this.RaisePropertyChanged(nameof(IsHeightMixed));
        this.RaisePropertyChanged(nameof(IsRotationMixed));

        this.RaisePropertyChanged(nameof(TrussLength));
        this.RaisePropertyChanged(nameof(TrussHeightMin));
        this.RaisePropertyChanged(nameof(SharedHeightMin));
        this.RaisePropertyChanged(nameof(TrussHeight));
        this.RaisePropertyChanged(nameof(DeckWidth));
        this.RaisePropertyChanged(nameof(DeckDepth));
        this.RaisePropertyChanged(nameof(DeckHeight));
        this.RaisePropertyChanged(nameof(FloorWidth));
        this.RaisePropertyChanged(nameof(FloorDepth));
        this.RaisePropertyChanged(nameof(SharedHeight));
        this.RaisePropertyChanged(nameof(SharedWidth));
        this.RaisePropertyChanged(nameof(SharedDepth));
        this.RaisePropertyChanged(nameof(IsSelectedLocked));
        this.RaisePropertyChanged(nameof(CanEdit));
    }

    /// <summary>Locks the selection unless all of it is locked, else unlocks it.</summary>
    private sealed class LockedCommand : ICommand
    {
        private readonly VisualiserBlockEditor editor;

        public LockedCommand(VisualiserBlockEditor editor)
        {
            this.editor = editor;
        }

        /// <summary>
        /// No change is ever raised: CanExecute is always true and the gate is checked in Execute
        /// instead.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        /// <summary>
        /// Reads the lock state at the moment of the click. A mixed selection becomes fully locked.
        /// </summary>
        public void Execute(object? parameter) => editor.SetLocked(!editor.IsSelectedLocked);
    }

    /// <summary>Sets one dimension to the entered number while its gate holds.</summary>
    private sealed class DimensionCommand : ICommand
    {
        private readonly VisualiserBlockEditor editor;
        private readonly Func<bool> gate;
        private readonly int dimension;

        public DimensionCommand(VisualiserBlockEditor editor, Func<bool> gate, int dimension)
        {
            this.editor = editor;
            this.gate = gate;
            this.dimension = dimension;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            // Only a boxed double runs; any other parameter type, or a closed gate, does nothing.
            if (parameter is double value && gate())
                editor.Change(dimension, value);
        }
    }
}
