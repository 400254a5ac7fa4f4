/*
 * Serializable storage form of a canvas. Scalar settings are written as XML attributes, alongside
 * arrays of content entries and fixture mappings. FromState and ToState copy every field across.
 * They convert the nested lists element by element through CanvasContentStore and
 * FixtureLedMappingStore, going from immutable lists to arrays on save and back to immutable lists
 * wrapped by WithValueSemantics on load.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Serialization;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.Store;

[Serializable]
public sealed class CanvasStore
{
    /// <summary>
    /// A new instance gets a fresh random Guid. If the attribute is missing on load, the canvas
    /// keeps that new id, while FromState always overwrites it with the state's id.
    /// </summary>
    [XmlAttribute]
    public Guid Id { get; set; } = Guid.NewGuid();

    [XmlAttribute]
    public string Name { get; set; } = "Canvas 1";

    [XmlAttribute]
    public int Order { get; set; }

    [XmlAttribute]
    public string SelectedContentName { get; set; } = string.Empty;

    /// <summary>
    /// This property has no XmlAttribute, so it is written as a child element. FixtureMappings is
    /// written the same way.
    /// </summary>
    public CanvasContentStore[] ContentStates { get; set; } = Array.Empty<CanvasContentStore>();

    [XmlAttribute]
    public double LedSquareSize { get; set; } = 20d;

    [XmlAttribute]
    public uint GridColumns { get; set; } = 4;

    [XmlAttribute]
    public uint GridRows { get; set; } = 4;

    [XmlAttribute]
    public int ColorMode { get; set; } = 0;

    /// <summary>
    /// The hex text is parsed on every construction, giving the unsigned value 0xFF30A7EC. A stored
    /// attribute or FromState replaces it.
    /// </summary>
    [XmlAttribute]
    public uint PixelBorderColor { get; set; } = uint.Parse("FF30A7EC", System.Globalization.NumberStyles.HexNumber);

    [XmlAttribute]
    public double PreviewOpacity { get; set; } = 1d;

    public FixtureLedMappingStore[] FixtureMappings { get; set; } = Array.Empty<FixtureLedMappingStore>();

    /// <summary>
    /// Content and fixture mappings keep the state's list order. Order is copied as a number only,
    /// and nothing is sorted here.
    /// </summary>
    public static CanvasStore FromState(CanvasState state) =>
        new()
        {
            Id = state.Id,
            Order = state.Order,
            Name = state.Name,
            SelectedContentName = state.SelectedContentName,
            ContentStates = state.ContentStates.Select(CanvasContentStore.FromState).ToArray(),
            LedSquareSize = state.LedSquareSize,
            GridColumns = state.GridColumns,
            GridRows = state.GridRows,
            ColorMode = state.ColorMode,
            PixelBorderColor = state.PixelBorderColor,
            PreviewOpacity = state.PreviewOpacity,
            FixtureMappings = state.FixtureMappings.Select(FixtureLedMappingStore.FromState).ToArray()
        };

    public CanvasState ToState() =>
        new()
        {
            Id = Id,
            Order = Order,
            Name = Name,
            SelectedContentName = SelectedContentName,
            ContentStates = ContentStates
                .Select(static c => c.ToState())
                .ToImmutableList()
                .WithValueSemantics(),
            LedSquareSize = LedSquareSize,
            GridColumns = GridColumns,
            GridRows = GridRows,
            ColorMode = ColorMode,
            PixelBorderColor = PixelBorderColor,
            PreviewOpacity = PreviewOpacity,
            FixtureMappings = FixtureMappings
                .Select(static m => m.ToState())
                .ToImmutableList()
                .WithValueSemantics()
        };
}
