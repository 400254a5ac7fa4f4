/*
 * Numeric limits, steps and starting sizes for visualiser blocks, rotation, tilt, fixture length
 * and beam, plus decimal counts for metre and degree values.
 */
using System.Numerics;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RALBENOR.Visualiser;

public static class VisualiserBlockLimits
{
    /// <summary>
    /// All starting sizes sit inside the ranges below: truss length 5 within 0.5 to 30, deck 2 by 1
    /// within 0.5 to 20, deck height 0.4 within 0.1 to 3, and floor 10 by 8 within 0.5 to 50.
    /// </summary>
    public const double NewTrussLength   = 5.000;
    public const double NewTrussHeight   = 2.9f;
    public const double NewDeckWidth     = 2.000;
    public const double NewDeckDepth     = 1.000;
    public const double NewDeckHeight    = 0.400;
    public const double NewFloorWidth    = 10.000;
    public const double NewFloorDepth    = 8.000;

    public const double TrussLengthMin   = 0.500;
    public const double TrussLengthMax   = 30.000;
    public const double TrussLengthStep  = 0.500;

    /// <summary>
    /// Truss height has a maximum and a step but no minimum constant in this class.
    /// </summary>
    public const double TrussHeightMax   = 12.000;
    public const double TrussHeightStep  = 0.100;

    public const double DeckSizeMin      = 0.500;
    public const double DeckSizeMax      = 20.000;
    public const double DeckSizeStep     = 0.500;
    public const double DeckHeightMin    = 0.100;
    public const double DeckHeightMax    = 3.000;
    public const double DeckHeightStep   = 0.100;

    public const double FloorSizeMin     = 0.500;
    public const double FloorSizeMax     = 50.000;
    public const double FloorSizeStep    = 0.500;

    /// <summary>
    /// The rotation box allows -360 to 720, a 1080 degree span, which at 15 degrees per step is 72
    /// steps from end to end.
    /// </summary>
    public const double RotationStep     = 15.0;
    public const double RotationBoxMin   = -360.0;
    public const double RotationBoxMax   = 720.0;

    public const double TiltMin          = -180.0;
    public const double TiltMax          = 180.0;
    public const double TiltStep         = 5.0;

    public const double FixtureLengthMin = 0.100;
    public const double FixtureLengthMax = 10.000;
    public const double FixtureLengthStep = 0.050;

    public const double BeamMin          = 0.5;
    public const double BeamMax          = 120.0;
    public const double BeamStep         = 1.0;

    public const int MetreDecimals       = 2;
    public const int DegreeDecimals      = 1;
}
