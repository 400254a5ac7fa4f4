/*
 * Converts the visualiser layout between its immutable state form and mutable classes shaped for
 * XmlSerializer. Each store class's FromState copies state out field by field. Resolve rebuilds
 * state through each entry's ToState, dropping null entries, entries with a non-finite float and
 * later duplicates of an id, and an empty result collapses to VisualiserLayout.Empty. Optional
 * values use Specified flags and ShouldSerialize methods, so omitted attributes load as defaults.
 * Mount kinds travel as strings, and an unknown kind keeps its raw text.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Xml.Serialization;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Data.Models.Store;

/// <summary>
/// The on-disk shape of fixture placements and set pieces in the visualiser.
/// </summary>
[Serializable]
[XmlRoot("VisualiserLayoutStore")]
public sealed class VisualiserLayoutStore
{
    /// <summary>The mount kinds, as stored.</summary>
    public const string FloorMount = "Floor";
    public const string TrussMount = "Truss";
    public const string DeckMount = "Deck";
    public const string RigMount = "Rig";
    public const string FreeMount = "Free";

    /// <summary>
    /// The row the rig's truss sits at, when set. An attribute with a Specified
    /// flag, so sidecars written without it still load.
    /// </summary>
    [XmlAttribute]
    public int RigTrussAt { get; set; }

    /// <summary>
    /// FromState sets this from RigTrussAt.HasValue, and Resolve turns false back into null, so an
    /// unset row stays unset rather than becoming 0.
    /// </summary>
    [XmlIgnore]
    public bool RigTrussAtSpecified { get; set; }

    /// <summary>
    /// Each collection is wrapped in its own container element. Resolve treats a null list as empty
    /// and filters each kind on its own.
    /// </summary>
    [XmlArray("Placements"), XmlArrayItem("Placement")]
    public List<VisualiserPlacementStore> Placements { get; set; } = new();

    [XmlArray("Truss"), XmlArrayItem("TrussPiece")]
    public List<VisualiserTrussStore> Truss { get; set; } = new();

    [XmlArray("Decks"), XmlArrayItem("StageDeck")]
    public List<VisualiserDeckStore> Decks { get; set; } = new();

    [XmlArray("Floors"), XmlArrayItem("StageFloor")]
    public List<VisualiserFloorStore> Floors { get; set; } = new();

    /// <summary>The on-disk shape of <paramref name="layout"/>; <see cref="Resolve"/> reads it back.</summary>
    public static VisualiserLayoutStore FromState(VisualiserLayout layout) => new()
    {
        RigTrussAt = layout.RigTrussAt ?? 0,
        RigTrussAtSpecified = layout.RigTrussAt.HasValue,
        Placements = layout.Placements.Select(VisualiserPlacementStore.FromState).ToList(),
        Truss = layout.Truss.Select(VisualiserTrussStore.FromState).ToList(),
        Decks = layout.Decks.Select(VisualiserDeckStore.FromState).ToList(),
        Floors = layout.Floors.Select(VisualiserFloorStore.FromState).ToList()
    };

    public static VisualiserLayout Resolve(VisualiserLayoutStore? stored)
    {
        // With no stored layout, the result is the shared empty layout.
        if (stored == null) return VisualiserLayout.Empty;
        var truss = Pieces(stored.Truss, t => t.Id, static t => t.ToState());
        var decks = Pieces(stored.Decks, d => d.Id, static d => d.ToState());
        var floors = Pieces(stored.Floors, f => f.Id, static f => f.ToState());
        var seen = new HashSet<Guid>();
        var placements = ImmutableArray.CreateBuilder<FixturePlacement>();
        foreach (var ps in stored.Placements ?? new List<VisualiserPlacementStore>())
        {
            // The first placement with a fixture id claims that id, and later ones are skipped. If
            // the claiming placement fails ToState, the id is released so a later valid duplicate
            // is used. For A (X = NaN), A (X = 1), A (X = 2), the second is kept and the third is
            // skipped.
            if (ps == null || !seen.Add(ps.FixtureInstanceId)) continue;
            // A placement with a non-finite value is dropped.
            var p = ps.ToState();
            if (p != null) placements.Add(p);
            else seen.Remove(ps.FixtureInstanceId);
        }
        // The truss row is restored only when the attribute was present; otherwise null is passed.
        var layout = new VisualiserLayout(placements.ToImmutable(), truss, decks, floors)
            .WithRigTrussAt(stored.RigTrussAtSpecified ? stored.RigTrussAt : null);
        // When the rebuilt layout reports IsEmpty, the shared Empty is returned, the same result
        // as a null store.
        return layout.IsEmpty ? VisualiserLayout.Empty : layout;
    }

    // Shared by the three set-piece kinds — only the id, the shape and creation
    // differ. Stored pieces with duplicate ids or a non-finite shape are dropped
    // rather than adopted.
    private static ImmutableArray<T> Pieces<S, T>(
        List<S>? stored, Func<S, Guid> id, Func<S, T?> create) where S : class where T : class
    {
        var seen = new HashSet<Guid>();
        var builder = ImmutableArray.CreateBuilder<T>();
        foreach (var item in stored ?? new List<S>())
        {
            if (item == null) continue;
            var state = create(item);
            // create runs before the id is claimed, so an invalid piece never takes its id and a
            // later valid piece with that id is still kept. Of two valid pieces sharing an id,
            // only the first is kept. Output follows stored order.
            if (state != null && seen.Add(id(item))) builder.Add(state);
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Whether every float is a real number.
    /// </summary>
    internal static bool FiniteFloats(params float[] values)
    {
        foreach (var v in values)
        {
            // float.IsFinite fails NaN and both infinities. With no values, the loop never runs
            // and the result is true.
            if (!float.IsFinite(v)) return false;
        }
        return true;
    }
}

[Serializable]
public sealed class VisualiserPlacementStore
{
    [XmlAttribute] public Guid FixtureInstanceId { get; set; }
    [XmlAttribute] public float X { get; set; }
    [XmlAttribute] public float Y { get; set; }
    [XmlAttribute] public float Z { get; set; }
    [XmlAttribute] public float RotationDegrees { get; set; }
    [XmlAttribute] public float TiltDegrees { get; set; }
    /// <summary>
    /// These ShouldSerialize methods make XmlSerializer omit TiltDegrees when zero and Locked and
    /// Standing when false. A missing attribute leaves the default, so loading restores the same
    /// values.
    /// </summary>
    public bool ShouldSerializeTiltDegrees() => TiltDegrees != 0f;
    [XmlAttribute] public bool Locked { get; set; }
    public bool ShouldSerializeLocked() => Locked;
    [XmlAttribute] public bool Standing { get; set; }
    public bool ShouldSerializeStanding() => Standing;

    /// <summary>
    /// The turn, in degrees; written only when non-zero.
    /// </summary>
    [XmlAttribute("Turn")]
    public float TurnDegrees { get; set; }
    public bool ShouldSerializeTurnDegrees() => TurnDegrees != 0f;
    /// <summary>
    /// Defaults to Floor, so a placement with no Mount attribute resolves to FixtureMount.Floor in
    /// ToState.
    /// </summary>
    [XmlAttribute("Mount")] public string Mount { get; set; } = VisualiserLayoutStore.FloorMount;

    /// <summary>
    /// The head's shape, in the form read by <see cref="StripShape.Parse"/>.
    /// </summary>
    [XmlAttribute("Shape")] public string ShapeText { get; set; }

    /// <summary>A strip's length, metres — present only when specified.</summary>
    [XmlAttribute] public float LengthMetres { get; set; }

    /// <summary>
    /// XmlSerializer writes LengthMetres only while this is true and sets it when the attribute is
    /// read. FromState sets it from HasValue, and ToState passes null when it is false.
    /// BeamDegreesSpecified works the same way for BeamDegrees.
    /// </summary>
    [XmlIgnore] public bool LengthMetresSpecified { get; set; }

    /// <summary>
    /// A strip's beam angle, degrees — present only when specified.
    /// </summary>
    [XmlAttribute] public float BeamDegrees { get; set; }

    [XmlIgnore] public bool BeamDegreesSpecified { get; set; }
    /// <summary>
    /// Written from the clamp's ToString. ToState accepts only the exact names WithTheTruss and
    /// Reversed, so any other text, including a different casing, loads as no clamp.
    /// </summary>
    [XmlAttribute("Clamp")] public string ClampText { get; set; }
    [XmlAttribute("MountId")] public string MountIdText { get; set; }
    [XmlAttribute("Offset")] public string OffsetText { get; set; }

    [XmlIgnore]
    public Guid MountId
    {
        // Null or unparsable text reads as Guid.Empty. The setter writes the hyphenated D form of
        // 32 hex digits in 8-4-4-4-12 groups.
        get => Guid.TryParse(MountIdText, out var id) ? id : Guid.Empty;
        set => MountIdText = value.ToString("D");
    }

    /// <summary>
    /// The offset along the truss, stored as invariant text; NaN when the text
    /// doesn't parse.
    /// </summary>
    [XmlIgnore]
    public float Offset
    {
        // Missing text reads as 0, but text that is present and unparsable reads as NaN, so
        // ToState rejects a truss placement with a garbled offset rather than placing it at 0.
        // Parsing uses the invariant culture to match the XmlConvert text the setter writes, for
        // example 1.5f as 1.5.
        get => OffsetText == null ? 0f
            : float.TryParse(OffsetText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN;
        set => OffsetText = System.Xml.XmlConvert.ToString(value);
    }

    /// <summary>
    /// The initializer copies the values that don't depend on the mount. The switch then sets Mount
    /// and only the fields that kind uses, leaving the others null or false. ToState relies on that
    /// to recognise Rig and Free.
    /// </summary>
    public static VisualiserPlacementStore FromState(FixturePlacement p)
    {
        var store = new VisualiserPlacementStore
        {
            FixtureInstanceId = p.FixtureId,
            X = p.Position.X, Y = p.Position.Y, Z = p.Position.Z,
            RotationDegrees = p.RotationDegrees, TiltDegrees = p.TiltDegrees,
            Locked = p.Locked, TurnDegrees = p.TurnDegrees,
            ShapeText = p.Shape?.ToText(),
            ClampText = p.Clamp?.ToString(),
            LengthMetres = p.LengthMetres ?? 0f, LengthMetresSpecified = p.LengthMetres.HasValue,
            BeamDegrees = p.BeamDegrees ?? 0f, BeamDegreesSpecified = p.BeamDegrees.HasValue
        };
        // The mount kinds as ToState reads them back; an unrecognised kind keeps its raw text.
        switch (p.Mount)
        {
            case FixtureMount.OnTruss truss:
                store.Mount = VisualiserLayoutStore.TrussMount;
                store.MountId = truss.TrussId;
                store.Offset = truss.Offset;
                store.Standing = truss.Standing;
                break;
            case FixtureMount.OnDeck deck:
                store.Mount = VisualiserLayoutStore.DeckMount;
                store.MountId = deck.DeckId;
                break;
            case FixtureMount.OnRig rig:
                store.Mount = VisualiserLayoutStore.RigMount;
                store.Standing = rig.Standing;
                break;
            case FixtureMount.FreeMount free:
                store.Mount = VisualiserLayoutStore.FreeMount;
                store.Standing = free.Standing;
                break;
            // An unrecognised kind's raw kind, id and offset text are written back unchanged, so a
            // layout that is read and saved keeps them.
            case FixtureMount.Other other:
                store.Mount = other.Kind;
                store.MountIdText = other.MountId;
                store.OffsetText = other.Offset;
                break;
            // Floor, and any mount not matched above, is stored as Floor.
            default:
                store.Mount = VisualiserLayoutStore.FloorMount;
                break;
        }
        return store;
    }

    internal FixturePlacement? ToState()
    {
        var onTruss = Mount == VisualiserLayoutStore.TrussMount;
        // Offset enters the check only for truss mounts, and length and beam only when specified;
        // otherwise 0 is checked instead. Offset text abc on a Deck placement still loads, while
        // the same text on a Truss placement reads as NaN and fails.
        if (!VisualiserLayoutStore.FiniteFloats(X, Y, Z, RotationDegrees, TiltDegrees,
                onTruss ? Offset : 0f,
                LengthMetresSpecified ? LengthMetres : 0f,
                BeamDegreesSpecified ? BeamDegrees : 0f)
            || !float.IsFinite(TurnDegrees))
        {
            return null;
        }

        // Names are compared exactly. Truss and Deck take MountId even when it read as Guid.Empty.
        // Rig and Free are recognised only with no id and no offset text. Otherwise, like an
        // unknown or null kind, they become Other with the raw text, so Mount Rig with Offset 0
        // gives Other(Rig, null, 0).
        var mount =
            Mount == VisualiserLayoutStore.TrussMount ? new FixtureMount.OnTruss(MountId, Offset, Standing) as FixtureMount
            : Mount == VisualiserLayoutStore.DeckMount ? new FixtureMount.OnDeck(MountId)
            : Mount == VisualiserLayoutStore.FloorMount ? FixtureMount.Floor
            // Rig and free mounts carry no id or offset; anything else is kept as Other.
            : Mount == VisualiserLayoutStore.RigMount && MountIdText == null && OffsetText == null
                ? (Standing ? new FixtureMount.OnRig(true) : FixtureMount.Rig)
            : Mount == VisualiserLayoutStore.FreeMount && MountIdText == null && OffsetText == null
                ? (Standing ? FixtureMount.FreeStanding : FixtureMount.Free)
            : new FixtureMount.Other(Mount ?? string.Empty, MountIdText, OffsetText);
        // Only the two exact names are recognised.
        var clamp = ClampText switch
        {
            nameof(ClampTurn.WithTheTruss) => ClampTurn.WithTheTruss as ClampTurn?,
            nameof(ClampTurn.Reversed) => ClampTurn.Reversed as ClampTurn?,
            _ => null
        };
        // ShapeText is passed to StripShape.Parse exactly as read, null included.
        return new FixturePlacement(
            FixtureInstanceId, new Vector3(X, Y, Z), RotationDegrees, mount, TiltDegrees, clamp,
            LengthMetresSpecified ? LengthMetres : null, Locked, TurnDegrees, StripShape.Parse(ShapeText),
            BeamDegreesSpecified ? BeamDegrees : null);
    }
}

[Serializable]
public sealed class VisualiserTrussStore
{
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public float StartX { get; set; }
    [XmlAttribute] public float StartY { get; set; }
    [XmlAttribute] public float StartZ { get; set; }
    [XmlAttribute] public float EndX { get; set; }
    [XmlAttribute] public float EndY { get; set; }
    [XmlAttribute] public float EndZ { get; set; }
    [XmlAttribute] public string Profile { get; set; } = "";
    [XmlAttribute] public bool Locked { get; set; }
    public bool ShouldSerializeLocked() => Locked;

    public static VisualiserTrussStore FromState(TrussPiece t) => new()
    {
        Id = t.Id,
        StartX = t.Start.X, StartY = t.Start.Y, StartZ = t.Start.Z,
        EndX = t.End.X, EndY = t.End.Y, EndZ = t.End.Z,
        Profile = t.Profile, Locked = t.Locked
    };

    /// <summary>
    /// All six coordinates must be finite. A null Profile becomes empty text.
    /// </summary>
    internal TrussPiece? ToState() =>
        VisualiserLayoutStore.FiniteFloats(StartX, StartY, StartZ, EndX, EndY, EndZ)
            ? new TrussPiece(Id, new Vector3(StartX, StartY, StartZ), new Vector3(EndX, EndY, EndZ), Profile ?? "", Locked)
            : null;
}

[Serializable]
public sealed class VisualiserDeckStore
{
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public float CentreX { get; set; }
    [XmlAttribute] public float CentreZ { get; set; }
    [XmlAttribute] public float Width { get; set; }
    [XmlAttribute] public float Depth { get; set; }
    [XmlAttribute] public float RotationDegrees { get; set; }
    [XmlAttribute] public float Height { get; set; }
    /// <summary>
    /// Defaults to true, so a deck read without a Skirted attribute loads skirted.
    /// </summary>
    [XmlAttribute] public bool Skirted { get; set; } = true;
    [XmlAttribute] public bool Locked { get; set; }
    public bool ShouldSerializeLocked() => Locked;

    /// <summary>
    /// Centre.Y is stored as CentreZ, Size.X as Width and Size.Y as Depth. ToState reverses the
    /// same mapping.
    /// </summary>
    public static VisualiserDeckStore FromState(StageDeck d) => new()
    {
        Id = d.Id,
        CentreX = d.Centre.X, CentreZ = d.Centre.Y,
        Width = d.Size.X, Depth = d.Size.Y, RotationDegrees = d.RotationDegrees,
        Height = d.Height,
        Skirted = d.Skirted, Locked = d.Locked
    };

    /// <summary>
    /// Only the float fields are checked; Skirted and Locked are copied as read.
    /// </summary>
    internal StageDeck? ToState() =>
        VisualiserLayoutStore.FiniteFloats(CentreX, CentreZ, Width, Depth, RotationDegrees, Height)
            ? new StageDeck(Id, new Vector2(CentreX, CentreZ), new Vector2(Width, Depth), RotationDegrees, Height, Skirted, Locked)
            : null;
}

[Serializable]
public sealed class VisualiserFloorStore
{
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public float CentreX { get; set; }
    [XmlAttribute] public float CentreZ { get; set; }
    [XmlAttribute] public float Width { get; set; }
    [XmlAttribute] public float Depth { get; set; }
    [XmlAttribute] public float RotationDegrees { get; set; }
    [XmlAttribute] public bool Locked { get; set; }
    public bool ShouldSerializeLocked() => Locked;

    /// <summary>
    /// Uses the same Centre and Size mapping as VisualiserDeckStore, without a height or skirt.
    /// </summary>
    public static VisualiserFloorStore FromState(StageFloor f) => new()
    {
        Id = f.Id,
        CentreX = f.Centre.X, CentreZ = f.Centre.Y,
        Width = f.Size.X, Depth = f.Size.Y, RotationDegrees = f.RotationDegrees,
        Locked = f.Locked
    };

    internal StageFloor? ToState() =>
        VisualiserLayoutStore.FiniteFloats(CentreX, CentreZ, Width, Depth, RotationDegrees)
            ? new StageFloor(Id, new Vector2(CentreX, CentreZ), new Vector2(Width, Depth), RotationDegrees, Locked)
            : null;
}
