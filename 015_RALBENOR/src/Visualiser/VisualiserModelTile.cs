/*
 * Holds one selectable fixture-model tile: its choice, its label, and what it draws, which is
 * either a loaded bitmap or a vector glyph built from SVG-style path strings. The glyph text comes
 * from PictureOf for a fixed choice or, on the Automatic tile, from AutoPictureOf for the kind set
 * in AutoKind. It is parsed into a Geometry once and cached. Image and AutoKind raise ReactiveUI
 * change notifications, so bound views can swap between bitmap and glyph or redraw the glyph;
 * PicturedKind and PicturedStanding are plain stored values with no notification.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage.Profiles;
using ReactiveUI;

namespace RALBENOR.Visualiser;

public sealed class VisualiserModelTile : ReactiveObject
{
    public VisualiserModelTile(FixtureModelChoice choice, string label)
    {
        Choice = choice;
        Label = label;
    }

    public FixtureModelChoice Choice { get; }

    public string Label { get; }

    /// <summary>
    /// AutoPictureOf appends this subpath after a kind's glyph; the leading space separates it from
    /// the preceding path data.
    /// </summary>
    private const string BeamSpray = " M28,0.5 L29,3 L31.5,4 L29,5 L28,7.5 L27,5 L24.5,4 L27,3 Z";

    private Geometry? _picture;
    /// <summary>
    /// Parsed lazily and kept until the AutoKind setter clears it. For example, on the Automatic
    /// tile with AutoKind = Spot, the string parsed is PictureOf(Spot) + BeamSpray; on any other
    /// tile it is PictureOf(Choice), whatever AutoKind holds.
    /// </summary>
    public Geometry Picture => _picture ??= Geometry.Parse(
        Choice == FixtureModelChoice.Automatic ? AutoPictureOf(_autoKind) : PictureOf(Choice));

    /// <summary>
    /// Nine choices in a fixed sequence; Automatic, Par, Profile, Spot, Wash, Panel and Lantern
    /// have glyphs in PictureOf but are not listed here.
    /// </summary>
    public static readonly IReadOnlyList<FixtureModelChoice> Order = new[]
    {
        FixtureModelChoice.Generic, FixtureModelChoice.Moving, FixtureModelChoice.BarLed,
        FixtureModelChoice.TubeLed, FixtureModelChoice.Astera, FixtureModelChoice.Strobe,
        FixtureModelChoice.Laser, FixtureModelChoice.Smoke, FixtureModelChoice.Fan,
    };

    /// <summary>The generic-glyph path for a canonical kind (used by the Automatic tile and so any
    /// per-track fixture detected as that kind shows the same glyph).</summary>
    public static string AutoPictureOf(FixtureKind? kind) => kind switch
    {
        null => PictureOf(FixtureModelChoice.Automatic),
        FixtureKind.LaserFx => "M9,7 L23,7 L23,19 L9,19 Z" + BeamSpray,
        FixtureKind.MovingHead => PictureOf(FixtureModelChoice.Moving) + BeamSpray,
        FixtureKind.Profile => PictureOf(FixtureModelChoice.Profile) + BeamSpray,
        FixtureKind.Spot => PictureOf(FixtureModelChoice.Spot) + BeamSpray,
        FixtureKind.Wash => PictureOf(FixtureModelChoice.Wash) + BeamSpray,
        FixtureKind.Strobe => PictureOf(FixtureModelChoice.Strobe) + BeamSpray,
        FixtureKind.Matrix => PictureOf(FixtureModelChoice.Laser) + BeamSpray,
        FixtureKind.MatrixBlinder => PictureOf(FixtureModelChoice.Panel) + BeamSpray,
        FixtureKind.BladeBar => PictureOf(FixtureModelChoice.Astera) + BeamSpray,
        FixtureKind.Blinder => PictureOf(FixtureModelChoice.Fan) + BeamSpray,
        FixtureKind.Lantern => PictureOf(FixtureModelChoice.Lantern) + BeamSpray,
        FixtureKind.BarLed => PictureOf(FixtureModelChoice.BarLed) + BeamSpray,
        FixtureKind.TubeLed => PictureOf(FixtureModelChoice.TubeLed) + BeamSpray,
        _ => PictureOf(FixtureModelChoice.Automatic),
    };

    /// <summary>The resource key of a model tile's label.</summary>
    public static string LabelKeyOf(FixtureModelChoice choice) => "Visualiser_Model" + choice;

    /// <summary>
    /// Any choice without its own arm, such as Automatic, Generic or Smoke, falls through to the
    /// last glyph, which AutoPictureOf also uses for a null or unmatched kind.
    /// </summary>
    public static string PictureOf(FixtureModelChoice choice) => choice switch
    {
        FixtureModelChoice.Moving => "M8,8 L20,8 L20,18 L8,18 Z M20,8 L24,6 L24,20 L20,18 M14,8 L14,3 M10,3 L18,3",
        FixtureModelChoice.Laser => "M7,8 L19,8 L19,18 L7,18 Z M19,7 L21,7 L21,19 L19,19 Z M21,7 L26,4 M21,19 L26,22 M13,8 L13,3 M9,3 L17,3",
        FixtureModelChoice.Fan => "M3,10 L9,10 L9,18 L3,18 Z M9,11 L13,11 L13,17 L9,17 Z M13,12 L22,12 L22,16 L13,16 Z M22,10 L25,10 L25,18 L22,18 Z M6,10 L6,4 L14,4 L14,11",
        FixtureModelChoice.TubeLed => "M4,9 L24,9 L24,19 L4,19 Z M6,13 L22,13 M6,15 L22,15 M2,14 L4,14 M24,14 L26,14 M2,14 L2,5 L26,5 L26,14 M12,5 L12,2 L16,2 L16,5",
        FixtureModelChoice.BarLed => "M2,10 L30,10 L30,16 L2,16 Z M6,13 L7,13 M11,13 L12,13 M16,13 L17,13 M21,13 L22,13 M26,13 L27,13 M16,10 L16,5 M12,5 L20,5",
        FixtureModelChoice.Strobe => "M5,11 L27,11 A2.5,2.5 0 0 1 27,16 L5,16 A2.5,2.5 0 0 1 5,11 Z M16,11 L16,5 M12,5 L20,5",
        FixtureModelChoice.Par => "M14,3 A2,2 0 0 1 18,3 L18,19 L14,19 Z M16,19 L16,21 M9,22 L23,22",
        FixtureModelChoice.Astera => "M2,13 L30,13 M5,11 L5,15 M9,11 L9,15 M13,11 L13,15 M17,11 L17,15 M21,11 L21,15 M25,11 L25,15 M29,11 L29,15",
        FixtureModelChoice.Profile => "M8,4 L24,4 M8,4 L8,14 M24,4 L24,14 M12,8 L20,8 L22,19 L10,19 Z M12,22 L20,22",
        FixtureModelChoice.Spot => "M8,4 L24,4 M8,4 L8,13 M24,4 L24,13 M10,13 A6,6 0 1 0 22,13 A6,6 0 1 0 10,13 M12,23 L20,23",
        FixtureModelChoice.Wash => "M8,3 L24,3 M8,3 L8,11 M24,3 L24,11 M13,7 L19,7 L19,14 L13,14 Z M16,14 L16,23",
        FixtureModelChoice.Panel => "M6,6 L26,6 L26,22 L6,22 Z M8.5,10 A3,3 0 1 0 14.5,10 A3,3 0 1 0 8.5,10 M17.5,10 A3,3 0 1 0 23.5,10 A3,3 0 1 0 17.5,10 M8.5,18 A3,3 0 1 0 14.5,18 A3,3 0 1 0 8.5,18 M17.5,18 A3,3 0 1 0 23.5,18 A3,3 0 1 0 17.5,18 M6,14 L3,14 L3,2 L29,2 L29,14 L26,14",
        FixtureModelChoice.Lantern => "M5,9 L27,9 L27,21 L5,21 Z M8.5,15 A3.5,3.5 0 1 0 15.5,15 A3.5,3.5 0 1 0 8.5,15 M19,12 L24,12 M19,16 L24,16 M19,18 L24,18 M9,9 L9,4 L23,4 L23,9 M8,21 L8,22 M24,21 L24,22",
        _ => "M16,3 L18,10 L25,12 L18,14 L16,21 L14,14 L7,12 L14,10 Z M25,3 L25,7 M23,5 L27,5",
    };

    /// <summary>The loaded fixture's own picture, when shown instead of the glyph.</summary>
    private Bitmap? _image;
    public Bitmap? Image
    {
        get => _image;
        set
        {
            // Reassigning the same bitmap returns early, so no notifications are raised for it.
            if (ReferenceEquals(_image, value))
            {
                return;
            }

            _image = value;
            this.RaisePropertyChanged(nameof(Image));
            // HasImage is derived from _image, so it must be announced here as well; the tile
            // template binds the visibility of both the bitmap and the glyph to it.
            this.RaisePropertyChanged(nameof(HasImage));
        }
    }

    public bool HasImage => _image != null;

    /// <summary>The canonical kind of the fixture whose picture this tile shows.</summary>
    private FixtureKind? _picturedKind;
    /// <summary>
    /// Setting this raises no change notification, so bound views are not told of updates.
    /// </summary>
    public FixtureKind? PicturedKind { get => _picturedKind; set => _picturedKind = value; }

    /// <summary>Whether the fixture shown is standing (beam up).</summary>
    private bool _picturedStanding;
    public bool PicturedStanding { get => _picturedStanding; set => _picturedStanding = value; }

    private FixtureKind? _autoKind;
    /// <summary>The canonical kind shown by the Automatic tile (null = the generic glyph).</summary>
    public FixtureKind? AutoKind
    {
        get => _autoKind;
        set
        {
            // Equal values, including null to null, leave the cached picture untouched.
            if (_autoKind == value)
            {
                return;
            }

            _autoKind = value;
            // Only the Automatic tile's glyph depends on the kind; clearing the cache makes the
            // next Picture read parse it again, and the notification prompts bindings to read it.
            if (Choice == FixtureModelChoice.Automatic)
            {
                _picture = null;
                this.RaisePropertyChanged(nameof(Picture));
            }
        }
    }
}
