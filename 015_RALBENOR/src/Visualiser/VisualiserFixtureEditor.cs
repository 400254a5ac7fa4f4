/*
 * Keeps the Visualiser's fixture panel in step with the current selection, and turns panel edits
 * into changes to the settings or to fixture placements. Refresh copies the host's selection and
 * layout, then works out for each control whether the selection agrees, disagrees (shown as a
 * dash) or has nothing to offer. It raises every change notice at the end, because the private
 * setters raise none. Look, size and inversion choices are written to the settings once per
 * fixture model, followed by a host repaint. Placement edits go through Change or SetShape, which
 * collect new placements and fixtures to drop into one bundle on the undo queue. The editor's own
 * values move only when Refresh runs again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Visualiser;

/// <summary>
/// Drives the Visualiser's floating "fixture" panel. The artist can give the selected fixtures a model and a size, rotate
/// and tilt them, turn them to a facing and change their mount. The panel also covers locking, bar length, beam angle,
/// axis inversion and how a strip faces and is shaped. It owns no selection of its own: the host pushes the selection in
/// through <see cref="Refresh"/>.
///
/// Every placement edit goes through <see cref="PlaceVisualiserFixturesBundle"/> on the shared undo queue.
/// </summary>
public sealed class VisualiserFixtureEditor : ReactiveObject
{
    /// <summary>
    /// The dash that summaries show wherever the selection disagrees.
    /// </summary>
    private const string Mixed = "–";

    /// <summary>
    /// Source of the selection and the layout that every read works from, and the target of
    /// RefreshView after a settings change.
    /// </summary>
    private readonly VisualiserViewModel _host;
    private readonly IUndoableDispatch _undoable;
    private readonly ILocalizationViewModel _localization;
    private readonly IAppSettings _settings;
    /// <summary>
    /// May be null, in which case Repaint returns at once and the tiles keep no pictures.
    /// </summary>
    private readonly ModelPictures? _modelPictures;
    /// <summary>
    /// Fixed at construction with one tile per entry in VisualiserModelTile.Order, so a tile's
    /// index is also the picker's row number.
    /// </summary>
    private readonly IReadOnlyList<VisualiserModelTile> _modelTiles;
    /// <summary>
    /// Backing state for the panel. The property setters are private and raise nothing, so Refresh
    /// assigns all of it first and then raises the notices in one batch.
    /// </summary>
    private FixtureModelChoice? _model;
    private bool _isModelMixed;
    private bool _isLookOpen;
    private readonly ICommand _toggleLook;
    private bool _hasSize;
    private FixtureModelSize? _size;
    private bool _isSizeMixed;
    private bool _isShown;
    private string? _title;
    private bool _hasRotation;
    private double _rotation;
    private bool _isRotationMixed;
    private bool _hasFacing;
    private MoverFacing? _facing;
    private bool _isFacingMixed;
    private bool _hasTilt;
    private double _tilt;
    private bool _isTiltMixed;
    private bool _hasLength;
    private double _length;
    private bool _isLengthMixed;
    /// <summary>
    /// Every command is built once in the constructor and lives as long as the editor.
    /// </summary>
    private readonly ICommand _enterLength;
    private bool _hasBeam;
    private double _beam;
    private bool _isBeamAuto;
    private bool _isBeamMixed;
    private string? _beamAutoText;
    private readonly ICommand _enterBeam;
    private readonly ICommand _enterBeamAuto;
    private bool _isLocked;
    private bool _isLockMixed;
    private readonly ICommand _toggleLock;
    private readonly ICommand _enterRotation;
    private readonly ICommand _enterTilt;
    private bool _hasInvert;
    private bool _isPanInverted;
    private bool _isTiltInverted;
    private readonly ICommand _toggleInvertPan;
    private readonly ICommand _toggleInvertTilt;
    private bool _hasMounting;
    private bool _canChangeMounting;
    private bool _isHung;
    private bool _isStanding;
    private readonly ICommand _hang;
    private readonly ICommand _stand;
    private bool _hasTape;
    /// <summary>
    /// Read only through TapeFacesIndex, which turns them into a row, or into -1 when the strips
    /// disagree or none are selected.
    /// </summary>
    private TapeFacing? _tapeFaces;
    private bool _tapeFacesMixed;
    private double _turn;
    private bool _isTurnMixed;
    private readonly ICommand _enterTurn;
    private readonly ICommand _shapeStraight;
    private readonly ICommand _shapeFromMapping;
    private bool _isShapeStraight;
    private bool _isShapeMapped;

    /// <param name="host">The Visualiser tab; gives the selection and the layout, and repaints the view.</param>
    /// <param name="undoable">The shared queue, so fixture edits undo with everything else the artist does.</param>
    /// <param name="localization">For the title, the model labels and the size names.</param>
    /// <param name="settings">Persists the model, size and inversion chosen for each fixture model.</param>
    /// <param name="modelPictures">The gallery the picture wells draw from; null where there is none.</param>
    internal VisualiserFixtureEditor(VisualiserViewModel host, IUndoableDispatch undoable, ILocalizationViewModel localization, IAppSettings settings, ModelPictures? modelPictures = null)
    {
        // All four services are required; only the picture gallery may be left out.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _undoable = undoable ?? throw new ArgumentNullException(nameof(undoable));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // The Enter commands pass a double parameter to Change under their kind. The toggles read
        // IsPanInverted, IsLocked and the others when they run, not when they are built, so each
        // press flips whatever Refresh last showed.
        _enterRotation = new CommandCommand(this, EditKind.Rotation);
        _enterTilt = new CommandCommand(this, EditKind.Tilt);
        _hang = new ActionCommand(() => SetStanding(false));
        _toggleInvertPan = new ActionCommand(() => SetInverted(VisualiserInvert.Pan, !IsPanInverted));
        _toggleInvertTilt = new ActionCommand(() => SetInverted(VisualiserInvert.Tilt, !IsTiltInverted));
        _stand = new ActionCommand(() => SetStanding(true));
        _enterLength = new CommandCommand(this, EditKind.Length);
        _enterTurn = new CommandCommand(this, EditKind.Turn);
        _shapeStraight = new ActionCommand(() => SetShape(false));
        _shapeFromMapping = new ActionCommand(() => SetShape(true));
        _enterBeam = new CommandCommand(this, EditKind.Beam);
        _enterBeamAuto = new ActionCommand(SetBeamAuto);
        _toggleLock = new ActionCommand(() => SetLocked(!IsLocked));
        _toggleLook = new ActionCommand(() => IsLookOpen = !IsLookOpen);

        // Each label comes from the localization, falling back to the key, and is fixed from then
        // on; LabelOf later reads it back by tile.
        _modelTiles = VisualiserModelTile.Order.Select(choice => new VisualiserModelTile(choice, _localization.FindLocalizedStringOrReturnTheKey(VisualiserModelTile.LabelKeyOf(choice)))).ToArray();
        _modelPictures = modelPictures;

        // The pictures may still be loading, so paint what there is now and again once they are ready.
        if (modelPictures != null) { modelPictures.Ready += Repaint; Repaint(); }
    }

    /// <summary>
    /// Gives each tile its picture from the gallery, and with it the kind and posture that picture shows. A tile without
    /// a picture shows neither.
    /// </summary>
    private void Repaint()
    {
        // Without a gallery the tiles keep whatever they had, which is nothing.
        if (_modelPictures == null) return;

        foreach (var tile in ModelTiles)
        {
            // For most tiles AutoKind is left as it is; Refresh sets it on the None tile only, so
            // that tile pictures the first selected fixture's kind.
            tile.Image = _modelPictures.PictureOf(tile.Choice, tile.AutoKind);
            var (kind, standing) = ModelPictures.PicturedAs(tile.Choice, tile.AutoKind);
            // The kind and posture are only reported when a picture was found. Without one,
            // PicturedKind is null and PicturedStanding is false.
            tile.PicturedKind = tile.Image is not null ? kind : null;
            tile.PicturedStanding = tile.Image is not null & standing;
        }
    }

    /// <summary>The model tiles in their order.</summary>
    public IReadOnlyList<VisualiserModelTile> ModelTiles => _modelTiles;

    /// <summary>The model the selection has been given, or <c>null</c> when nothing is selected.</summary>
    public FixtureModelChoice? Model { get => _model; private set => _model = value; }

    /// <summary>Whether the selection disagrees about the model, which the toggle shows as a dash.</summary>
    public bool IsModelMixed { get => _isModelMixed; private set => _isModelMixed = value; }

    /// <summary>
    /// The row the selection has been set to ( -1 while it disagrees ). Writing a row picks that model for every selected fixture.
    /// </summary>
    public int ModelIndex
    {
        // Gives -1 while the selection disagrees or is empty. Otherwise it gives the tile row of
        // the shared choice, or -1 if no tile holds that choice.
        get => IsModelMixed || Model is not { } model ? -1 : IndexOf(model);
        // The uint cast folds the negative check into the bound check: -1 becomes 4294967295 and
        // fails. Writing the row already shown does nothing, so a control that re-binds never
        // triggers a write.
        set { if (value != ModelIndex && (uint)value < (uint)ModelTiles.Count) SetModel(ModelTiles[value].Choice); }
    }

    /// <summary>Snapshot of the fixtures the last selection pushed.</summary>
    private IReadOnlyList<VisualiserSelectedFixture> _selection = Array.Empty<VisualiserSelectedFixture>();

    /// <summary>Picks a model for every selected fixture.</summary>
    public void SetModel(FixtureModelChoice choice)
    {
        // An empty selection, or an integer cast to the enum with no named member, is ignored.
        if (_selection.Count == 0 || !Enum.IsDefined(choice)) return;

        // The choice is kept per fixture model, so a model selected more than once is written once.
        var changed = false;
        // Ordinal distinct ids: five selected fixtures spread over two models make two settings
        // writes. These writes go to the settings, not the undo queue.
        foreach (var fixture in _selection.Select(f => f.ModelId).Distinct(StringComparer.Ordinal))
        {
            // Compared before the write, so changed records whether any model's stored choice
            // really differed.
            changed |= _settings.VisualiserModelChoiceOf(fixture) != choice;
            _settings.SetVisualiserModelChoice(fixture, choice);
        }

        // A real change asks the host to redraw. Otherwise ModelIndex is raised again, so a
        // control that already moved to the picked row reads the unchanged value back.
        if (changed) _host.RefreshView();
        else this.RaisePropertyChanged(nameof(ModelIndex));
    }

    /// <summary>Whether the model picker is open.</summary>
    public bool IsLookOpen { get => _isLookOpen; set => this.RaiseAndSetIfChanged(ref _isLookOpen, value); }

    /// <summary>Opens or closes the model picker.</summary>
    public ICommand ToggleLook => _toggleLook;

    /// <summary>What the look's label names: the fixture's model and, where it has one, its size.</summary>
    public string LookSummary
    {
        // Appends the size only when some selected fixture carries one. For example, a shared
        // model with sizes that disagree reads as the model label, a middle dot, and the dash.
        get
        {
            var model = ModelSummary;
            if (!HasSize) return model;
            var size = !IsSizeMixed && Size is { } chosen ? _localization.FindLocalizedStringOrReturnTheKey(SizeKeyOf(chosen)) : Mixed;
            return model + " · " + size;
        }
    }

    /// <summary>The name of the model the selection has been given, followed by the detected one where none was chosen.</summary>
    public string ModelSummary
    {
        get
        {
            // The dash also stands in when Model is null. That cannot show while nothing is
            // selected, since the panel is hidden then.
            var model = !IsModelMixed && Model is { } chosen ? LabelOf(chosen) : Mixed;
            // A detected kind is matched to a choice by enum name, so a kind with no same-named
            // choice adds nothing. Only the first selected fixture's kind is used, and only when
            // the shared choice is None.
            if (!IsModelMixed && Model == FixtureModelChoice.None && _selection.Count > 0
                && Enum.TryParse<FixtureModelChoice>(_selection[0].Kind.ToString(), out var detected)
                && detected != FixtureModelChoice.None)
                model += " (" + LabelOf(detected) + ")";
            return model;
        }
    }

    /// <summary>
    /// The choice must have a tile, since a -1 from IndexOf cannot index ModelTiles.
    /// </summary>
    private string LabelOf(FixtureModelChoice choice) => ModelTiles[IndexOf(choice)].Label;

    /// <summary>The localization key of a size's name.</summary>
    private static string SizeKeyOf(FixtureModelSize size) => size switch
    {
        FixtureModelSize.Small => "Visualiser_SizeSmall",
        FixtureModelSize.Large => "Visualiser_SizeLarge",
        _ => "Visualiser_SizeMedium",
    };

    /// <summary>The sizes a fixture can be given, smallest first.</summary>
    public static IReadOnlyList<FixtureModelSize> SizeOrder { get; } = [FixtureModelSize.Small, FixtureModelSize.Medium, FixtureModelSize.Large];

    /// <summary>Whether the selection has a size to give, which only a fixture that carries one has.</summary>
    public bool HasSize { get => _hasSize; private set => _hasSize = value; }

    /// <summary>The size the selection has been given, or none where no selected fixture carries one.</summary>
    public FixtureModelSize? Size { get => _size; private set => _size = value; }

    /// <summary>Whether the selection disagrees about the size, which the picker shows as a dash.</summary>
    public bool IsSizeMixed { get => _isSizeMixed; private set => _isSizeMixed = value; }

    /// <summary>
    /// The row the selection's size has been set to (-1 while it disagrees, or there is none).
    ///
    /// Writing a row gives every selected fixture the size the artist named.
    /// </summary>
    public int SizeIndex
    {
        // Gives -1 while the sizes disagree or no selected fixture carries a size; otherwise the
        // position in SizeOrder.
        get => IsSizeMixed || Size is not { } size ? -1 : IndexIn(SizeOrder, size);
        // Same guard as ModelIndex: the unsigned cast rejects negatives, and rewriting the shown
        // row is skipped.
        set { if (value != SizeIndex && (uint)value < (uint)SizeOrder.Count) SetSize(SizeOrder[value]); }
    }

    /// <summary>Gives every selected fixture the size the artist named.</summary>
    public void SetSize(FixtureModelSize size)
    {
        // An empty selection or an undefined size value does nothing.
        if (_selection.Count == 0 || !Enum.IsDefined(size)) return;

        // Only fixtures that carry a size take one, and each fixture model is written once however often it is selected.
        var changed = false;
        // Fixtures that carry no size are skipped entirely, so a selection without any size
        // carrier writes nothing and only re-raises SizeIndex.
        foreach (var fixture in _selection.Where(f => f.CarriesSize).Select(f => f.ModelId).Distinct(StringComparer.Ordinal))
        {
            // Checked before the write, so changed is true only if some model's stored size was
            // different.
            changed |= _settings.VisualiserModelSizeOf(fixture) != size;
            _settings.SetVisualiserModelSize(fixture, size);
        }

        // Mirrors SetModel: redraw on a change, otherwise re-raise SizeIndex so the picker snaps
        // back to the stored value.
        if (changed) _host.RefreshView();
        else this.RaisePropertyChanged(nameof(SizeIndex));
    }

    /// <summary>
    /// A linear search using the type's default equality; gives -1 when the item is absent.
    /// </summary>
    private static int IndexIn<T>(IReadOnlyList<T> list, T item)
    {
        for (var i = 0; i < list.Count; i++) if (EqualityComparer<T>.Default.Equals(list[i], item)) return i;
        return -1;
    }

    /// <param name="choice">The model to find.</param>
    private int IndexOf(FixtureModelChoice choice)
    {
        // Matches on the tile's Choice; -1 when no tile carries that choice.
        for (var i = 0; i < ModelTiles.Count; i++) if (ModelTiles[i].Choice == choice) return i;
        return -1;
    }

    /// <summary>The localization the panel is shown in.</summary>
    public ILocalizationViewModel Localization => _localization;

    /// <summary>Whether editing is offered at all. Nothing selected means the floating tools stay hidden.</summary>
    public bool IsShown { get => _isShown; private set => _isShown = value; }

    /// <summary>The panel title: the selected fixture's name, or a count when more than one is selected.</summary>
    public string? Title { get => _title; private set => _title = value; }

    /// <summary>Whether the selection offers a free rotation, which a fixture with a facing does not.</summary>
    public bool HasRotation { get => _hasRotation; private set => _hasRotation = value; }

    /// <summary>Yaw the artist has set, 0-360 deg.</summary>
    public double Rotation { get => _rotation; private set => _rotation = value; }

    /// <summary>Whether the selection disagrees about rotation, which the slider shows as a dash.</summary>
    public bool IsRotationMixed { get => _isRotationMixed; private set => _isRotationMixed = value; }

    /// <summary>Whether the selection has a facing to read off, which only a fixture turned against a reference has.</summary>
    public bool HasFacing { get => _hasFacing; private set => _hasFacing = value; }

    /// <summary>The facing the selection is turned to.</summary>
    public MoverFacing? Facing { get => _facing; private set => _facing = value; }

    /// <summary>Whether the selection is not all turned the same way.</summary>
    public bool IsFacingMixed { get => _isFacingMixed; private set => _isFacingMixed = value; }

    /// <summary>
    /// The combo's selection as an index (-1 while it disagrees). Writing a row turns the selection to that facing.
    /// </summary>
    public int FacingIndex
    {
        // Uses the enum's underlying number as the combo row, so rows follow MoverFacing's numeric
        // values.
        get => IsFacingMixed || Facing is not { } facing ? -1 : (int)facing;
        // Enum.IsDefined rejects the -1 a cleared combo writes, and rewriting the current row does
        // nothing.
        set { if (value != FacingIndex && Enum.IsDefined(typeof(MoverFacing), value)) SetFacing((MoverFacing)value); }
    }

    /// <summary>Whether the selection has a tilt to give, only fixtures that can tilt having one.</summary>
    public bool HasTilt { get => _hasTilt; private set => _hasTilt = value; }

    /// <summary>Tilt the artist has set, -180..180 deg.</summary>
    public double Tilt { get => _tilt; private set => _tilt = value; }

    /// <summary>Whether the selection disagrees about tilt, which the slider shows as a dash.</summary>
    public bool IsTiltMixed { get => _isTiltMixed; private set => _isTiltMixed = value; }

    /// <summary>Whether the selection has a length to give, which only a fixture with a span has.</summary>
    public bool HasLength { get => _hasLength; private set => _hasLength = value; }

    /// <summary>The length the artist has set, in metres.</summary>
    public double Length { get => _length; private set => _length = value; }

    /// <summary>Whether the selection disagrees about length, which the field shows as a dash.</summary>
    public bool IsLengthMixed { get => _isLengthMixed; private set => _isLengthMixed = value; }

    /// <summary>Confirms the length field's current value.</summary>
    public ICommand EnterLength => _enterLength;

    /// <summary>Whether the selection has a mover, and so offers axis inversion.</summary>
    public bool HasInvert { get => _hasInvert; private set => _hasInvert = value; }

    /// <summary>Whether the pan axis is driven the wrong way on every selected mover.</summary>
    public bool IsPanInverted { get => _isPanInverted; private set => _isPanInverted = value; }

    /// <summary>Whether the tilt axis is driven the wrong way on every selected mover.</summary>
    public bool IsTiltInverted { get => _isTiltInverted; private set => _isTiltInverted = value; }

    /// <summary>Turns the pan axis around on the selection.</summary>
    public ICommand ToggleInvertPan => _toggleInvertPan;

    /// <summary>Turns the tilt axis around on the selection.</summary>
    public ICommand ToggleInvertTilt => _toggleInvertTilt;

    /// <summary>
    /// Turns an axis around, or back, on every selected mover's model. Takes one axis at a time so the other keeps its setting.
    /// </summary>
    public void SetInverted(VisualiserInvert movement, bool on)
    {
        // Inversion is kept per fixture model in the settings and never enters the placement
        // bundle, so it bypasses the undo queue. When nothing changed, no notice is raised.
        var changed = false;
        // Only movers take part, and each model is written once however many of its fixtures are
        // selected.
        foreach (var fixtureId in _selection.Where(f => f.IsMover).Select(f => f.ModelId).Distinct(StringComparer.Ordinal))
        {
            var chosen = _settings.VisualiserInvertOf(fixtureId);
            // A flags edit. Turning Pan off on a model set to Pan and Tilt leaves Tilt; turning
            // Pan on where it is already set leaves the value unchanged.
            var next = on ? chosen | movement : chosen & ~movement;
            changed |= next != chosen;
            _settings.SetVisualiserInvert(fixtureId, next);
        }
        if (changed) _host.RefreshView();
    }

    /// <summary>Whether the selection has a mounting to give. Strips have none.</summary>
    public bool HasMounting { get => _hasMounting; private set => _hasMounting = value; }

    /// <summary>Whether Hang and Stand may be offered: at least one unlocked fixture can change mounting.</summary>
    public bool CanChangeMounting { get => _canChangeMounting; private set => _canChangeMounting = value; }

    /// <summary>Every selected fixture is already hung.</summary>
    public bool IsHung { get => _isHung; private set => _isHung = value; }

    /// <summary>Every selected fixture is already standing.</summary>
    public bool IsStanding { get => _isStanding; private set => _isStanding = value; }

    /// <summary>Hangs the selection.</summary>
    public ICommand Hang => _hang;

    /// <summary>Stands the selection up.</summary>
    public ICommand Stand => _stand;

    /// <summary>Applies a toggle value: standing or hung.</summary>
    public void SetStanding(bool standing) => Change(EditKind.Mount, standing ? 1 : 0);

    /// <summary>Whether the selection has a beam angle to give.</summary>
    public bool HasBeam { get => _hasBeam; private set => _hasBeam = value; }

    /// <summary>The beam angle, in degrees.</summary>
    public double Beam { get => _beam; private set => _beam = value; }

    /// <summary>Whether the beam is the fixture's own automatic one rather than one the artist set.</summary>
    public bool IsBeamAuto { get => _isBeamAuto; private set => _isBeamAuto = value; }

    /// <summary>Whether the selection disagrees about the beam angle, which the field shows as a dash.</summary>
    public bool IsBeamMixed { get => _isBeamMixed; private set => _isBeamMixed = value; }

    /// <summary>The automatic angle, for the Auto button's text; null unless the whole selection is on the same automatic beam.</summary>
    public string? BeamAutoText { get => _beamAutoText; private set => _beamAutoText = value; }

    /// <summary>Confirms the beam field's current value.</summary>
    public ICommand EnterBeam => _enterBeam;

    /// <summary>Switches every selected fixture's beam back to its automatic one.</summary>
    public ICommand EnterBeamAuto => _enterBeamAuto;

    /// <summary>Whether every selected fixture is locked, which the control shows as one toggled button.</summary>
    public bool IsLocked { get => _isLocked; private set => _isLocked = value; }

    /// <summary>Some of the selection is locked and some is not.</summary>
    public bool IsLockMixed { get => _isLockMixed; private set => _isLockMixed = value; }

    /// <summary>Whether the selection can still be edited: a locked one cannot.</summary>
    public bool CanRig => !IsLocked;

    /// <summary>Puts every selected fixture's lock to the opposite of its current shared state.</summary>
    public ICommand ToggleLock => _toggleLock;

    /// <summary>Applies a lock choice.</summary>
    public void SetLocked(bool locked) => Change(EditKind.Lock, locked ? 1 : 0);

    /// <summary>
    /// Both expect the typed value as a double parameter; CommandCommand ignores any other
    /// parameter.
    /// </summary>
    public ICommand EnterRotation => _enterRotation;
    public ICommand EnterTilt => _enterTilt;

    /// <summary>Sets rotation from a value, so the slider's handler and the command share one implementation.</summary>
    public void SetRotation(double degrees) => Change(EditKind.Rotation, degrees);

    /// <summary>Sets the tilt from a value, so the slider's handler and the command share one implementation.</summary>
    public void SetTilt(double degrees) => Change(EditKind.Tilt, degrees);

    /// <summary>Sets the length from a value, so the field's handler and the command share one implementation.</summary>
    public void SetLength(double metres) => Change(EditKind.Length, metres);

    /// <summary>Sets the beam angle from a value, so the field's handler and the command share one implementation.</summary>
    public void SetBeam(double degrees) => Change(EditKind.Beam, degrees);

    /// <summary>Switches every selected fixture's beam back to its automatic one.</summary>
    public void SetBeamAuto() => Change(EditKind.BeamAuto, 0);

    /// <summary>Turns every selected fixture that has a facing to the one named.</summary>
    public void SetFacing(MoverFacing facing) => Change(EditKind.Facing, 0, facing);

    /// <summary>Whether the selection has a strip, and so offers the tape-facing control.</summary>
    public bool HasTape { get => _hasTape; private set => _hasTape = value; }
    /// <summary>
    /// Values 0 to 3 are passed to Change as a TapeFaces edit and cast back to TapeFacing there.
    /// Writing the row already shown still runs Change, which finds nothing to move and re-raises
    /// TapeFacesIndex.
    /// </summary>
    public int TapeFacesIndex { get => _tapeFaces is { } faces && !_tapeFacesMixed ? (int)faces : -1; set { if (value >= 0 && value <= 3) Change(EditKind.TapeFaces, value); } }

    /// <summary>Whole-strip turn the artist has set.</summary>
    public double Turn { get => _turn; private set => _turn = value; }
    /// <summary>
    /// True when the selected strips' rounded turns differ.
    /// </summary>
    public bool IsTurnMixed { get => _isTurnMixed; private set => _isTurnMixed = value; }
    /// <summary>
    /// Takes a double parameter and sends it to Change as a Turn edit, which only strips take.
    /// </summary>
    public ICommand EnterTurn => _enterTurn;

    /// <summary>Unshaped: the strip runs straight.</summary>
    public ICommand ShapeStraight => _shapeStraight;

    /// <summary>Shaped from the mapping.</summary>
    public ICommand ShapeFromMapping => _shapeFromMapping;
    /// <summary>
    /// Straight is true only when every selected strip is unshaped, mapped only when every one has
    /// a shape, and both are false for a mixed selection or one with no strips.
    /// </summary>
    public bool IsShapeStraight { get => _isShapeStraight; private set => _isShapeStraight = value; }
    public bool IsShapeMapped { get => _isShapeMapped; private set => _isShapeMapped = value; }

    /// <summary>
    /// Turn applies to strips only; it is wrapped and compared at 0.1 deg in Change.
    /// </summary>
    public void SetTurn(double degrees) => Change(EditKind.Turn, degrees);
    /// <summary>
    /// Goes through Change as a number, and FaceTape recomputes rotation and tilt from the facing.
    /// </summary>
    public void SetTapeFaces(TapeFacing faces) => Change(EditKind.TapeFaces, (int)faces);

    /// <summary>
    /// Straightens every selected unlocked strip, or hands it back to the mapping by dropping its own placement.
    /// </summary>
    public void SetShape(bool fromMapping)
    {
        // Runs apart from Change, so it does not drop default placements and raises no notice when
        // nothing changes; an empty selection simply dispatches nothing.
        var layout = _host.Layout;
        var edit = ImmutableArray.CreateBuilder<FixturePlacement>();
        var none = ImmutableArray.CreateBuilder<Guid>();
        foreach (var selected in _selection)
        {
            var placement = PlacementOf(layout, selected);
            // Non-strips and locked strips are left untouched.
            if (!selected.IsStrip || placement.Locked) continue;

            if (fromMapping)
            {
                // Handing a strip back to the mapping means removing its stored placement; a strip
                // with nothing stored is left out.
                if (layout.PlacementOf(selected.FixtureId) is not null) none.Add(selected.FixtureId);
            }
            else
            {
                var straight = placement with { Shape = null };
                // A strip with no stored placement gets the straight one stored even when it
                // equals what PlacementOf produced, because that value came from a default rather
                // than the layout.
                if (straight != placement || layout.PlacementOf(selected.FixtureId) is null) edit.Add(straight);
            }
        }

        // Only dispatched when at least one strip changes, and then as a single bundle for the
        // whole selection.
        if (edit.Count > 0 || none.Count > 0)
            RALBENOR.Utils.Utils.FireAndForget(_undoable.DispatchAsync(new PlaceVisualiserFixturesBundle(edit.ToImmutable(), none.ToImmutable())));
    }

    /// <summary>
    /// Pulls this editor's state from the host's fixture selection and its layout, so the view paints the selection as it
    /// is right now.
    /// </summary>
    internal void Refresh()
    {
        // Stored first, because every edit method and several computed properties read _selection
        // rather than the host.
        _selection = _host.SelectedFixtures;
        var layout = _host.Layout;
        // Hidden with nothing selected, and also while either the DMX canvas or the mapping canvas
        // is active.
        IsShown = _selection.Count > 0 && !_host.DmxCanvasActive && !_host.MappingCanvasActive;

        // Two or more selected formats the count into the localized pattern using the current
        // culture.
        Title = _selection.Count switch
        {
            0 => null,
            1 => _selection[0].Label,
            var n => string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization.FindLocalizedStringOrReturnTheKey("Visualiser_FixturesSelected"), n),
        };

        // The agreement pattern used throughout: the first fixture seeds the value, and any later
        // one that differs sets the mixed flag. For choices A, A and B the result is A, and mixed.
        FixtureModelChoice? model = null; var modelMixed = false;
        foreach (var selected in _selection)
        {
            var chosen = _settings.VisualiserModelChoiceOf(selected.ModelId);
            modelMixed |= model.HasValue && model != chosen;
            // The null-coalescing assignment only seeds once, so the shown value is always the
            // first fixture's.
            model ??= chosen;
        }
        Model = model;
        IsModelMixed = modelMixed;

        // Only fixtures that carry a size have one to say.
        FixtureModelSize? size = null; var sizeMixed = false;
        // Fixtures that carry no size are passed over, so they neither seed the size nor make it
        // mixed.
        foreach (var selected in _selection.Where(f => f.CarriesSize))
        {
            var chosen = _settings.VisualiserModelSizeOf(selected.ModelId);
            sizeMixed |= size.HasValue && size != chosen;
            size ??= chosen;
        }
        // HasSize is false unless at least one selected fixture carries a size.
        HasSize = size.HasValue;
        Size = size;
        IsSizeMixed = sizeMixed;

        // The "none" tile pictures the kind of the first selected fixture.
        ModelTiles[IndexOf(FixtureModelChoice.None)].AutoKind = _selection.Count > 0 ? _selection[0].Kind : null;
        // Runs after the None tile's AutoKind is set, so its picture follows the first selected
        // fixture.
        Repaint();

        // A null value means no selected fixture offers that control.
        double? rotation = null; var rotationMixed = false;
        double? tilt = null; var tiltMixed = false; var hasTilt = false;
        MoverFacing? facing = null; var facingMixed = false;
        double? length = null; var lengthMixed = false;
        (bool Auto, double Degrees)? beam = null; var beamMixed = false;

        foreach (var selected in _selection)
        {
            // The stored placement if there is one, otherwise the default or a plain one, so an
            // untouched fixture still reports values.
            var placement = PlacementOf(layout, selected);
            if (BeamOf(placement, selected) is { } fixtureBeam)
            {
                // Tuple equality compares the Auto flag as well as the degrees, so an automatic 25
                // deg beside a set 25 deg counts as mixed.
                beamMixed |= beam.HasValue && beam.Value != fixtureBeam;
                beam ??= fixtureBeam;
            }

            // LengthOf rounds to centimetres, so float noise below that does not show a dash.
            if (LengthOf(placement, selected) is { } fixtureLength)
            {
                lengthMixed |= length.HasValue && length != fixtureLength;
                length ??= fixtureLength;
            }

            // A fixture turned against a reference shows a facing; every other one shows its raw rotation.
            if (selected.FacingYaw is { } yaw)
            {
                // The facing is read from the placement's rotation against the fixture's reference
                // yaw; that fixture then adds nothing to the rotation value.
                var fixtureFacing = MoverFacings.Of(placement.RotationDegrees, yaw);
                facingMixed |= facing.HasValue && facing != fixtureFacing;
                facing ??= fixtureFacing;
            }
            else
            {
                // Rounded and wrapped through RoundDegrees, so 359.96 and 0.01 both read as 0 and
                // do not count as mixed.
                var fixtureRotation = RoundDegrees(placement.RotationDegrees);
                rotationMixed |= rotation.HasValue && rotation != fixtureRotation;
                rotation ??= fixtureRotation;
            }

            // Only tiltable fixtures count. A selection without any leaves HasTilt false and Tilt
            // at 0.
            if (selected.CanTilt)
            {
                hasTilt = true;
                var fixtureTilt = RoundTilt(placement.TiltDegrees);
                tiltMixed |= tilt.HasValue && tilt != fixtureTilt;
                tilt ??= fixtureTilt;
            }
        }

        // HasRotation is false when every selected fixture has a facing. Absent values read as 0,
        // which the Has flags let the view hide.
        HasRotation = rotation.HasValue;
        Rotation = rotation.GetValueOrDefault();
        IsRotationMixed = rotationMixed;
        HasFacing = facing.HasValue;
        Facing = facing;
        IsFacingMixed = facingMixed;
        HasTilt = hasTilt;
        Tilt = tilt.GetValueOrDefault();
        IsTiltMixed = tiltMixed;

        // Strips have no mount and are left out of every flag here.
        var hung = false; var standing = false; var canChangeMounting = false;
        foreach (var selected in _selection.Where(f => !f.IsStrip))
        {
            var placement = PlacementOf(layout, selected);
            var stands = IsStandingMount(placement.Mount);
            standing |= stands;
            hung |= !stands;
            // Tries the opposite mount. Any unlocked fixture whose mount Remount recognises
            // counts, even if every other fixture is locked.
            canChangeMounting |= !placement.Locked && Remount(placement, selected, !stands) is not null;
        }

        // One entry per selected mover, not per model, which does not change the All checks below.
        var inverts = _selection.Where(f => f.IsMover).Select(f => _settings.VisualiserInvertOf(f.ModelId)).ToArray();
        HasInvert = inverts.Length != 0;
        // True only when every mover's model has the flag; a single uninverted model shows the
        // toggle off.
        IsPanInverted = HasInvert && inverts.All(invert => invert.HasFlag(VisualiserInvert.Pan));
        IsTiltInverted = HasInvert && inverts.All(invert => invert.HasFlag(VisualiserInvert.Tilt));

        // A mixed selection of hung and standing fixtures leaves both IsHung and IsStanding false
        // while HasMounting stays true.
        HasMounting = hung | standing;
        IsHung = hung && !standing;
        IsStanding = standing && !hung;
        CanChangeMounting = canChangeMounting;

        // Three selected with one locked gives IsLocked false and IsLockMixed true; an empty
        // selection gives both false.
        var lockedCount = _selection.Count(f => PlacementOf(layout, f).Locked);
        IsLocked = _selection.Count > 0 && lockedCount == _selection.Count;
        IsLockMixed = lockedCount > 0 && lockedCount < _selection.Count;

        // Length is 0 when no selected fixture has a span, and HasLength then hides it.
        HasLength = length.HasValue;
        Length = length.GetValueOrDefault();
        IsLengthMixed = lengthMixed;

        // Strip-only state, using the same first-seeds, later-differs rule as above.
        TapeFacing? faces = null; var facesMixed = false;
        double? turn = null; var turnMixed = false;
        var straight = false; var mapped = false;
        foreach (var selected in _selection.Where(f => f.IsStrip))
        {
            var placement = PlacementOf(layout, selected);
            var fixtureFaces = TapeFacingOf(placement, selected);
            facesMixed |= faces.HasValue && faces != fixtureFaces;
            faces ??= fixtureFaces;

            var fixtureTurn = RoundDegrees(placement.TurnDegrees);
            turnMixed |= turn.HasValue && turn != fixtureTurn;
            turn ??= fixtureTurn;

            // Both flags become true when strips of each kind are selected, which leaves both Is
            // properties false.
            straight |= placement.Shape is null;
            mapped |= placement.Shape is not null;
        }

        // HasTape is true only when at least one strip is selected.
        HasTape = faces.HasValue;
        _tapeFaces = faces;
        _tapeFacesMixed = facesMixed;
        Turn = turn.GetValueOrDefault();
        IsTurnMixed = turnMixed;
        IsShapeStraight = straight && !mapped;
        IsShapeMapped = mapped && !straight;

        // The strip notices are raised here, ahead of the rest, but after every strip field has
        // been set.
        this.RaisePropertyChanged(nameof(HasTape));
        this.RaisePropertyChanged(nameof(TapeFacesIndex));
        this.RaisePropertyChanged(nameof(Turn));
        this.RaisePropertyChanged(nameof(IsTurnMixed));
        this.RaisePropertyChanged(nameof(IsShapeStraight));
        this.RaisePropertyChanged(nameof(IsShapeMapped));

        // Beam reads as 0 when there is no beam; IsBeamAuto is true only when the seeding
        // fixture's beam is automatic.
        HasBeam = beam.HasValue;
        Beam = beam?.Degrees ?? 0d;
        IsBeamAuto = beam?.Auto == true;
        IsBeamMixed = beamMixed;
        // Shown only for a selection that all shares one automatic beam. The angle uses the
        // invariant format 0.#, so 25.0 prints as 25 and 37.25 as 37.3.
        BeamAutoText = beam is { Auto: true } autoBeam && !beamMixed
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, _localization.FindLocalizedStringOrReturnTheKey("Visualiser_BeamAuto"),
                autoBeam.Degrees.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
            : null;

        // Raised only after every field is assigned, so a binding never reads a half-updated
        // panel. Computed names such as FacingIndex, ModelIndex, LookSummary and CanRig are
        // included because they derive from those fields.
        this.RaisePropertyChanged(nameof(IsShown));
        this.RaisePropertyChanged(nameof(Title));
        this.RaisePropertyChanged(nameof(HasRotation));
        this.RaisePropertyChanged(nameof(Rotation));
        this.RaisePropertyChanged(nameof(IsRotationMixed));
        this.RaisePropertyChanged(nameof(HasFacing));
        this.RaisePropertyChanged(nameof(Facing));
        this.RaisePropertyChanged(nameof(IsFacingMixed));
        this.RaisePropertyChanged(nameof(FacingIndex));
        this.RaisePropertyChanged(nameof(HasTilt));
        this.RaisePropertyChanged(nameof(Tilt));
        this.RaisePropertyChanged(nameof(IsTiltMixed));
        this.RaisePropertyChanged(nameof(HasInvert));
        this.RaisePropertyChanged(nameof(IsPanInverted));
        this.RaisePropertyChanged(nameof(IsTiltInverted));
        this.RaisePropertyChanged(nameof(HasMounting));
        this.RaisePropertyChanged(nameof(IsHung));
        this.RaisePropertyChanged(nameof(IsStanding));
        this.RaisePropertyChanged(nameof(CanChangeMounting));
        this.RaisePropertyChanged(nameof(HasLength));
        this.RaisePropertyChanged(nameof(Length));
        this.RaisePropertyChanged(nameof(IsLengthMixed));
        this.RaisePropertyChanged(nameof(HasBeam));
        this.RaisePropertyChanged(nameof(Beam));
        this.RaisePropertyChanged(nameof(IsBeamAuto));
        this.RaisePropertyChanged(nameof(IsBeamMixed));
        this.RaisePropertyChanged(nameof(BeamAutoText));
        this.RaisePropertyChanged(nameof(Model));
        this.RaisePropertyChanged(nameof(IsModelMixed));
        this.RaisePropertyChanged(nameof(ModelIndex));
        this.RaisePropertyChanged(nameof(HasSize));
        this.RaisePropertyChanged(nameof(Size));
        this.RaisePropertyChanged(nameof(IsSizeMixed));
        this.RaisePropertyChanged(nameof(SizeIndex));
        this.RaisePropertyChanged(nameof(LookSummary));
        this.RaisePropertyChanged(nameof(ModelSummary));
        this.RaisePropertyChanged(nameof(IsLocked));
        this.RaisePropertyChanged(nameof(IsLockMixed));
        // CanRig has no field of its own; it follows IsLocked.
        this.RaisePropertyChanged(nameof(CanRig));
    }

    /// <summary>Whether a mount stands its fixture up; an unknown mount counts as standing.</summary>
    private static bool IsStandingMount(FixtureMount mount) => mount switch
    {
        FixtureMount.OnTruss truss => truss.Standing,
        FixtureMount.OnRig rig => rig.Standing,
        FixtureMount.FreeMount free => free.Standing,
        _ => true,
    };

    /// <summary>
    /// The placement with its mount switched to standing or hung, or <c>null</c> where the fixture has no mounting to
    /// change. A free-mounted fixture moves down by its stand's height when it stands up, and up by it when it is hung.
    /// </summary>
    private static FixturePlacement? Remount(FixturePlacement placement, VisualiserSelectedFixture selected, bool standing)
    {
        // Strips have no mounting, so they never produce a remounted placement.
        if (selected.IsStrip) return null;

        // A stand height that is not finite counts as 0, and a negative one is raised to 0.
        var height = float.IsFinite(selected.StandHeight) ? MathF.Max(selected.StandHeight, 0f) : 0f;
        // Truss and rig mounts only change their Standing flag and keep their position. A free
        // mount already in the wanted posture comes back unchanged, and any other mount type gives
        // null.
        return placement.Mount switch
        {
            FixtureMount.OnTruss truss => placement with { Mount = truss with { Standing = standing } },
            FixtureMount.OnRig => placement with { Mount = new FixtureMount.OnRig(standing) },
            FixtureMount.FreeMount free when free.Standing == standing => placement,
            FixtureMount.FreeMount free => placement with
            {
                Mount = free with { Standing = standing },
                Position = standing
                    ? placement.Position with { Y = MathF.Max(placement.Position.Y - height, 0f) }
                    : placement.Position with { Y = placement.Position.Y + height },
            },
            _ => null,
        };
    }

    /// <summary>Which way a strip's tape faces: up or down when tilted past 45 deg, otherwise to the audience or away from it.</summary>
    private static TapeFacing TapeFacingOf(FixturePlacement placement, VisualiserSelectedFixture selected)
    {
        // The thresholds are strict, so a tilt of exactly 45 deg still faces the audience or away
        // from it.
        if (placement.TiltDegrees > 45f) return TapeFacing.Up;
        if (placement.TiltDegrees < -45f) return TapeFacing.Down;

        // Measured against the truss yaw, or against 0 without a truss. Rotation 200 on a truss at
        // 0 gives 200, which lies between 90 and 270 and so reads as Back.
        var turned = PlanAngle.Wrap(placement.RotationDegrees - selected.TrussYaw.GetValueOrDefault());
        return turned > 90f && turned < 270f ? TapeFacing.Back : TapeFacing.Audience;
    }

    /// <summary>The placement with its tape turned to face the way named.</summary>
    private static FixturePlacement FaceTape(FixturePlacement placement, VisualiserSelectedFixture selected, TapeFacing faces)
    {
        // The base yaw is the truss yaw if there is one. Otherwise it is the current rotation,
        // turned a further 180 when the tape now faces back, so that the base always points the
        // audience way.
        var yaw = selected.TrussYaw ?? (TapeFacingOf(placement, selected) == TapeFacing.Back
            ? PlanAngle.Wrap(placement.RotationDegrees + 180f)
            : PlanAngle.Wrap(placement.RotationDegrees));

        // Up and Down keep the base yaw and tilt by plus or minus 90 deg, Back turns the base yaw
        // a half turn, and Audience or any other value lies flat at the base yaw.
        return faces switch
        {
            TapeFacing.Up => placement with { RotationDegrees = yaw, TiltDegrees = 90f },
            TapeFacing.Down => placement with { RotationDegrees = yaw, TiltDegrees = -90f },
            TapeFacing.Back => placement with { RotationDegrees = PlanAngle.Wrap(yaw + 180f), TiltDegrees = 0f },
            _ => placement with { RotationDegrees = yaw, TiltDegrees = 0f },
        };
    }

    /// <summary>
    /// The single path for every placement edit except the strip shape. It works out each selected
    /// fixture's new placement, skips fixtures the edit does not apply to or would not change, and
    /// sorts the rest into stores and drops before dispatching them as one bundle.
    /// </summary>
    private void Change(EditKind kind, double value, MoverFacing facing = default)
    {
        // NaN or an infinite value, such as one from a cleared field, is ignored, as is an empty
        // selection.
        if (!double.IsFinite(value) || _selection.Count == 0) return;

        var layout = _host.Layout;
        var edit = ImmutableArray.CreateBuilder<FixturePlacement>();
        var none = ImmutableArray.CreateBuilder<Guid>();
        foreach (var selected in _selection)
        {
            // Built from the stored, default or plain placement, so the first edit of an untouched
            // fixture still has a base.
            var placement = PlacementOf(layout, selected);
            FixturePlacement moved;

            if (kind == EditKind.Lock)
            {
                // Any value above 0.5 locks, so SetLocked's 1 and 0 map to locked and unlocked.
                moved = placement with { Locked = value > 0.5 };
                if (moved.Locked == placement.Locked) continue;
            }
            else
            {
                // A locked fixture takes no edit but the one that unlocks it.
                if (placement.Locked) continue;

                switch (kind)
                {
                    // Strips only. Turns within 0.1 deg of the current one after rounding are
                    // dropped as no change.
                    case EditKind.Turn:
                        if (!selected.IsStrip) continue;
                        moved = placement with { TurnDegrees = (float)PlanAngle.Wrap(value) };
                        if (RoundDegrees(placement.TurnDegrees) == RoundDegrees(moved.TurnDegrees)) continue;
                        break;
                    case EditKind.TapeFaces:
                        if (!selected.IsStrip) continue;
                        moved = FaceTape(placement, selected, (TapeFacing)(int)value);
                        // Record equality: a strip already facing that way produces an identical
                        // placement and is skipped.
                        if (moved == placement) continue;
                        break;
                    case EditKind.Mount:
                        // Also skips fixtures whose mount is unknown, and free-mounted ones
                        // already in the asked posture.
                        if (Remount(placement, selected, value > 0.5) is not { } remounted || remounted == placement) continue;
                        moved = remounted;
                        break;
                    case EditKind.Tilt:
                        if (!selected.CanTilt) continue;
                        // Clamped to plus or minus 180, so 200 becomes 180, and compared at 0.1
                        // deg.
                        moved = placement with { TiltDegrees = (float)Math.Clamp(value, -180d, 180d) };
                        if (RoundTilt(placement.TiltDegrees) == RoundTilt(moved.TiltDegrees)) continue;
                        break;
                    case EditKind.Rotation:
                        // Fixtures with a facing ignore raw rotation; they are turned only through
                        // the Facing edit.
                        if (selected.FacingYaw.HasValue) continue;
                        moved = Rotated(placement, selected, (float)PlanAngle.Wrap(value));
                        if (RoundDegrees(placement.RotationDegrees) == RoundDegrees(moved.RotationDegrees)) continue;
                        break;
                    case EditKind.Length:
                        if (selected.SpanMetres is not { } span) continue;
                        // Clamped to 0.1 to 10 m. A length that equals the span at centimetre
                        // precision clears the override: with a span of 2.0, a typed 2.004 stores
                        // null.
                        var metres = Math.Clamp(value, 0.1, 10d);
                        moved = placement with { LengthMetres = RoundMetres(metres) != RoundMetres(span) ? (float?)metres : null };
                        // Compared after LengthOf's rounding, so changes below a centimetre are
                        // dropped.
                        if (LengthOf(placement, selected) == LengthOf(moved, selected)) continue;
                        break;
                    case EditKind.Beam:
                        if (!selected.AutoBeamDegrees.HasValue) continue;
                        // Clamped to 0.5 to 120 and rounded to 0.1: 150 becomes 120, 37.26 becomes
                        // 37.3. Fixtures without an automatic beam are skipped.
                        var degrees = (float)RoundBeam(Math.Clamp(value, 0.5, 120d));
                        if (placement.BeamDegrees == degrees) continue;
                        moved = placement with { BeamDegrees = degrees };
                        break;
                    case EditKind.BeamAuto:
                        // Only a fixture that has a set beam stored goes back to automatic.
                        if (!selected.AutoBeamDegrees.HasValue || !placement.BeamDegrees.HasValue) continue;
                        moved = placement with { BeamDegrees = null };
                        break;
                    // Skipped when the fixture already reads as that facing; otherwise it is
                    // rotated to the facing's rotation for its reference yaw.
                    case EditKind.Facing:
                        if (selected.FacingYaw is not { } yaw) continue;
                        if (MoverFacings.Of(placement.RotationDegrees, yaw) == facing) continue;
                        moved = Rotated(placement, selected, MoverFacings.RotationOf(facing, yaw));
                        break;
                    // Any other kind leaves the fixture untouched.
                    default:
                        continue;
                }
            }

            // A placement that is back to the fixture's default is dropped from the layout rather than stored.
            if (selected.DefaultPlacement is { } fallback && moved == fallback)
            {
                // A default placement with nothing stored needs neither a store nor a drop.
                if (layout.PlacementOf(selected.FixtureId) is not null) none.Add(selected.FixtureId);
            }
            else if (moved.Mount is FixtureMount.OnRig { Standing: false } && moved.Position == selected.Position
                     && moved.RotationDegrees == 0f && moved.TiltDegrees == 0f && !moved.Clamp.HasValue
                     && !moved.LengthMetres.HasValue && !moved.BeamDegrees.HasValue && !moved.Locked
                     && moved.TurnDegrees == 0f && moved.Shape is null && layout.PlacementOf(selected.FixtureId) is not null)
            {
                // Equal to a bare rig placement at the fixture's own position with nothing set, so
                // the stored one is removed. When none is stored, the condition fails and the
                // final branch stores it.
                none.Add(selected.FixtureId);
            }
            else
            {
                // Anything else is stored as a new placement for that fixture.
                edit.Add(moved);
            }
        }

        // For example, a slider dragged to 90 over a locked selection still showing 45 deg:
        // nothing is edited, so Rotation is raised again and the slider returns to 45.
        if (edit.Count == 0 && none.Count == 0)
        {
            // Nothing changed, but the control may show a value the fixtures did not take: repaint it from the editor's own.
            switch (kind)
            {
                case EditKind.Rotation:
                    if (Math.Abs(Rotation - value) > 1e-9) this.RaisePropertyChanged(nameof(Rotation));
                    break;
                case EditKind.Tilt:
                    if (Math.Abs(Tilt - value) > 1e-9) this.RaisePropertyChanged(nameof(Tilt));
                    break;
                case EditKind.Length:
                    if (Math.Abs(Length - value) > 1e-9) this.RaisePropertyChanged(nameof(Length));
                    break;
                case EditKind.Turn:
                    if (Math.Abs(Turn - value) > 1e-9) this.RaisePropertyChanged(nameof(Turn));
                    break;
                case EditKind.TapeFaces:
                    // Raised unconditionally, since the row written may not match the strips'
                    // facing.
                    this.RaisePropertyChanged(nameof(TapeFacesIndex));
                    break;
                case EditKind.Beam:
                    if (Math.Abs(Beam - value) > 1e-9) this.RaisePropertyChanged(nameof(Beam));
                    break;
                case EditKind.Facing:
                    if (FacingIndex != (int)facing) this.RaisePropertyChanged(nameof(FacingIndex));
                    break;
                // Mount has no single value to compare, so both posture flags are re-read.
                case EditKind.Mount:
                    this.RaisePropertyChanged(nameof(IsHung));
                    this.RaisePropertyChanged(nameof(IsStanding));
                    break;
            }
            return;
        }

        // Not awaited: Change returns before the bundle is applied, and the panel keeps its old
        // values until the next Refresh.
        RALBENOR.Utils.Utils.FireAndForget(_undoable.DispatchAsync(new PlaceVisualiserFixturesBundle(edit.ToImmutable(), none.ToImmutable())));
    }

    /// <summary>
    /// The placement turned to a new rotation. A fixture on a truss also has its clamp carried round with it.
    /// </summary>
    private static FixturePlacement Rotated(FixturePlacement placement, VisualiserSelectedFixture selected, float degrees)
    {
        // Strips and fixtures off a truss only take the new rotation.
        if (selected.IsStrip || selected.TrussYaw is not { } trussYaw) return placement with { RotationDegrees = degrees };

        // The clamp is read against the old body yaw and saved against the new one, so it turns
        // with the fixture.
        var clamp = TrussClamp.Of(placement.Clamp, trussYaw, selected.BodyYawOf(placement.RotationDegrees));
        return placement with { RotationDegrees = degrees, Clamp = TrussClamp.Saved(clamp, trussYaw, selected.BodyYawOf(degrees)) };
    }

    /// <summary>The fixture's placement in the layout, its default one, or a plain one at its own position.</summary>
    private static FixturePlacement PlacementOf(VisualiserLayout layout, VisualiserSelectedFixture selected) =>
        layout.PlacementOf(selected.FixtureId)
        ?? selected.DefaultPlacement
        ?? new FixturePlacement(selected.FixtureId, selected.Position, 0f, FixtureMount.Rig, 0f, null, null, false, 0f, null, null);

    /// <summary>
    /// Wrapped, then rounded to 0.1 deg. The modulo folds a rounded 360.0 back to 0, so 359.96 and
    /// 0 compare equal.
    /// </summary>
    private static double RoundDegrees(float degrees) => Math.Round((double)PlanAngle.Wrap(degrees), 1) % 360d;

    /// <summary>
    /// Tilt is not wrapped, only rounded to 0.1 deg.
    /// </summary>
    private static double RoundTilt(float degrees) => Math.Round((double)degrees, 1);

    /// <summary>
    /// Centimetre precision, used to decide whether a length still equals the span.
    /// </summary>
    private static double RoundMetres(double metres) => Math.Round(metres, 2);

    /// <summary>
    /// 0.1 deg precision, for both shown and stored beam angles.
    /// </summary>
    private static double RoundBeam(double degrees) => Math.Round(degrees, 1);

    /// <summary>
    /// The beam a fixture shows: the one set on its placement where that is a riggable beam, otherwise its automatic one.
    /// None for a fixture without a beam.
    /// </summary>
    private static (bool Auto, double Degrees)? BeamOf(FixturePlacement placement, VisualiserSelectedFixture selected)
    {
        // A fixture without an automatic beam offers no beam control at all.
        if (selected.AutoBeamDegrees is not { } auto) return null;

        // A stored angle that BeamOptics does not accept as riggable is shown as the automatic
        // beam.
        return placement.BeamDegrees is { } chosen && BeamOptics.IsRiggableBeam(chosen)
            ? (false, RoundBeam(chosen))
            : (true, RoundBeam(auto));
    }

    /// <summary>The fixture's length in metres, its span unless the placement sets one; none for a fixture without a span.</summary>
    private static double? LengthOf(FixturePlacement placement, VisualiserSelectedFixture selected) =>
        selected.SpanMetres is { } span ? RoundMetres(placement.LengthMetres ?? span) : null;

    /// <summary>
    /// The edits Change knows. Lock is the only one a locked fixture takes, and Facing is the only
    /// one that reads Change's facing argument.
    /// </summary>
    private enum EditKind
    {
        Rotation,
        Tilt,
        Facing,
        Length,
        Beam,
        BeamAuto,
        Lock,
        Turn,
        TapeFaces,
        Mount,
    }

    /// <summary>
    /// Runs the action on every call; the parameter is ignored.
    /// </summary>
    private sealed class ActionCommand(Action action) : ICommand
    {
        /// <summary>
        /// The empty accessors mean no handler is ever kept, so CanExecute never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }

    /// <summary>
    /// Binds an edit kind to Change so a typed value can be confirmed through a command.
    /// </summary>
    private sealed class CommandCommand(VisualiserFixtureEditor editor, EditKind kind) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// Only a boxed double is accepted; a string, an int or null is ignored without any
        /// feedback.
        /// </summary>
        public void Execute(object? parameter) { if (parameter is double value) editor.Change(kind, value); }
    }
}
