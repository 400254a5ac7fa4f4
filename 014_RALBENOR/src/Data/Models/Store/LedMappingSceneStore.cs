/*
 * Mutable storage class for one LED mapping scene, holding its name, selection flag, parameter
 * array and grid layout. Each property is a plain get and set over a backing field with a default.
 */
using System;
using System.Collections.Immutable;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Models.Store;

public sealed class LedMappingSceneStore
{
    private string nameData = string.Empty;
    private bool isSelected;
    /// <summary>
    /// The parameter array starts empty rather than null.
    /// </summary>
    private LedMappingSceneParameterStore[] parameters = Array.Empty<LedMappingSceneParameterStore>();
    private double ledSquareSize = 20.0;
    /// <summary>
    /// A new scene defaults to a 4 by 4 grid of squares of size 20.
    /// </summary>
    private uint gridColumns = 4;
    private uint gridRows = 4;

    public string Name
    {
        get => nameData;
        set => nameData = value;
    }

    public bool IsSelected
    {
        get => isSelected;
        set => isSelected = value;
    }

    public LedMappingSceneParameterStore[] Parameters
    {
        get => parameters;
        set => parameters = value;
    }

    public double LedSquareSize
    {
        get => ledSquareSize;
        set => ledSquareSize = value;
    }

    public uint GridColumns
    {
        get => gridColumns;
        set => gridColumns = value;
    }

    public uint GridRows
    {
        get => gridRows;
        set => gridRows = value;
    }
}
