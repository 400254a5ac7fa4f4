using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Avalonia.Media;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// One tile of the palettes panel: the palette's name, families, swatch and state, and the
/// gestures of the tile, which it hands to its <see cref="IPaletteTileHost"/>.
/// </summary>
public sealed class PaletteTileViewModel : ReactiveObject
{
    private static readonly Dictionary<AttributeCategory, string> Icons = new()
    {
        [AttributeCategory.Intensity] = "fa-light fa-sun",
        [AttributeCategory.Position] = "fa-thin fa-arrows-up-down-left-right",
        [AttributeCategory.Colour] = "fa-solid fa-palette",
        [AttributeCategory.Gobo] = "fa-circle-nodes",
        [AttributeCategory.Beam] = "fa-arrows-to-circle",
    };

    private string _name = string.Empty;
    private bool _isPicked;
    private PaletteTileState _state;
    private string? _summary;
    private IBrush? _swatch;
    private IReadOnlyList<AttributeCategory> _families = Array.Empty<AttributeCategory>();
    private IReadOnlyList<string> _familyIcons = Array.Empty<string>();

    public PaletteTileViewModel(Guid id, IPaletteTileHost host)
    {
        Id = id;
        ApplyCommand = ReactiveCommand.CreateFromTask(() => host.ApplyAsync(this));
        UpdateCommand = ReactiveCommand.CreateFromTask(() => host.UpdateAsync(this));
        UnlinkCommand = ReactiveCommand.Create(() => host.Unlink(this));
        DeleteCommand = ReactiveCommand.CreateFromTask(() => host.DeleteAsync(this));
        CommitRenameCommand = ReactiveCommand.Create<string>(name => host.Rename(this, name));
        TogglePickCommand = ReactiveCommand.Create(() => host.TogglePick(this));
        PickRangeCommand = ReactiveCommand.Create(() => host.PickRange(this));
    }

    public Guid Id { get; }

    public string Name { get => _name; private set => this.RaiseAndSetIfChanged(ref _name, value); }

    public bool IsPicked { get => _isPicked; set => this.RaiseAndSetIfChanged(ref _isPicked, value); }

    public PaletteTileState State
    {
        get => _state;
        set
        {
            this.RaiseAndSetIfChanged(ref _state, value);
            this.RaisePropertyChanged(nameof(CanUnlink));
        }
    }

    /// <summary>Only a palette that applied last (lit, or partial since) holds a link to drop.</summary>
    public bool CanUnlink => State is PaletteTileState.Lit or PaletteTileState.Partial;

    public string? Summary { get => _summary; set => this.RaiseAndSetIfChanged(ref _summary, value); }

    /// <summary>The palette's colour when its colour family holds one colour; otherwise null.</summary>
    public IBrush? Swatch { get => _swatch; private set => this.RaiseAndSetIfChanged(ref _swatch, value); }

    /// <summary>The attribute families the palette stores, in enum order.</summary>
    public IReadOnlyList<AttributeCategory> Families { get => _families; private set => this.RaiseAndSetIfChanged(ref _families, value); }

    public IReadOnlyList<string> FamilyIcons { get => _familyIcons; private set => this.RaiseAndSetIfChanged(ref _familyIcons, value); }

    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    public ReactiveCommand<Unit, Unit> UpdateCommand { get; }
    public ReactiveCommand<Unit, Unit> UnlinkCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<string, Unit> CommitRenameCommand { get; }
    public ReactiveCommand<Unit, Unit> TogglePickCommand { get; }
    public ReactiveCommand<Unit, Unit> PickRangeCommand { get; }

    /// <summary>The FontAwesome icon of an attribute family; an empty string for a family without one.</summary>
    public static string IconOf(AttributeCategory family) => Icons.TryGetValue(family, out var icon) ? icon : string.Empty;

    /// <summary>Takes the palette's name, families and swatch from its stored state.</summary>
    public void Show(PaletteState palette)
    {
        Name = palette.Name;
        Families = palette.Families.Keys.OrderBy(family => family).ToList();
        FamilyIcons = Families.Select(IconOf).Where(icon => icon.Length > 0).ToList();
        Swatch = SwatchOf(palette);
    }

    private static IBrush? SwatchOf(PaletteState palette)
    {
        if (!palette.Families.TryGetValue(AttributeCategory.Colour, out var values))
        {
            return null;
        }
        var colours = values.Shared?.Colour is { } shared
            ? new List<RgbIntent> { shared }
            : values.PerFixture.Values.Select(value => value.Colour).OfType<RgbIntent>().Distinct().ToList();
        if (colours.Count != 1)
        {
            return null;
        }
        var rgb = colours[0];
        return new SolidColorBrush(Color.FromRgb(ToByte(rgb.R), ToByte(rgb.G), ToByte(rgb.B)));
    }

    private static byte ToByte(double fraction) => (byte)Math.Round(Math.Clamp(fraction, 0d, 1d) * 255d);
}
