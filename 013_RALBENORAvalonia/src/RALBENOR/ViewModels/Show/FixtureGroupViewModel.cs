/*
 * Holds one fixture group's display and DMX state as a reactive view model, converts it to and
 * from FixtureGroupState snapshots, and turns UI command actions into events raised to
 * subscribers. Assigning DmxAddress or Faders renumbers the faders one channel apart, starting at
 * the address start. SetMemento rebuilds every fader as a new FaderViewModel from its stored
 * state, and CreateMemento collects the fader mementos back. Clone goes through a memento and then
 * gives the copy a new InstanceId. IsInited reports whether the seven handlers it checks are all
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using Avalonia.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace RALBENOR.ViewModels.Show;

public sealed partial class FixtureGroupViewModel : ReactiveObject, IFixtureGroupViewModel, IWeight, IFixtureInformation, ICloneable, IMemento<FixtureGroupState>
{

    [Reactive] public uint Color { get; set; }

    [Reactive] public int Id { get; set; }

    [Reactive] public Guid InstanceId { get; private set; }
    public Guid DatabaseId { get; set; }
    private DmxAddress _dmxAddress;

    [Reactive] public string Mode { get; set; }
    [Reactive] public string FixtureName { get; set; }
    [Reactive] public string FixtureOriginalName { get; set; }
    [Reactive] public string DmxAddressTitle { get; set; }

    [Reactive] public PointerPressedEventArgs PointerArgs { get; set; }

    public DmxAddress DmxAddress  
    {
        get => _dmxAddress;
        set
        {
            // Fader renumbering runs even when the value is unchanged, and DmxAddressChanged is
            // raised for every non-null assignment, not only for real changes.
            this.RaiseAndSetIfChanged(ref _dmxAddress, value, nameof(DmxAddress));
            UpdateFadersAddresses();
            if (value is not null)
                OnDmxAddressChanged(value);
        }
    }

    public string FixtureSize { get; set; }

    private List<IFaderViewModel> _faders;
    /// <summary>
    /// The setter raises no change notification and renumbers the new list against the current
    /// DmxAddress.
    /// </summary>
    public List<IFaderViewModel> Faders
    {
        get => _faders;
        set
        {
            _faders = value;
            UpdateFadersAddresses();
        }
    }
    [Reactive] public bool IsSelected { get; set; }
    [Reactive] public string Manufacturer { get; set; }
    [Reactive] public bool IsFavourite { get; set; }
    public string FriendlyName => $"{Manufacturer} {FixtureName} {Mode}";
    public List<DmxAddressMappingViewModel> Mappings { get; set; }
    /// <summary>
    /// A fixture without an address gets int.MaxValue, which puts it above any addressed fixture
    /// when ordered by weight.
    /// </summary>
    public double Weight => DmxAddress == null ? int.MaxValue : DmxAddress.Start;
    private IRalbenorDataConverter RalbenorDataConverter { get; }
    private ILocalizationViewModel Localization { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> PointerArgCommand { get; }
    public ReactiveCommand<Guid, Unit> DeleteFixtureCommand { get; }
    public ReactiveCommand<Guid, Unit> RenameFixtureCommand { get; }
    public ReactiveCommand<Guid, Unit> MapFixtureCommand { get; }
    public ReactiveCommand<Guid, Unit> SelectionCommand { get; }
    public ReactiveCommand<Tuple<Guid, int, string, string, string>, Unit> AddToFavouriteCommand { get; }
    public ReactiveCommand<string, Unit> RemoveFromFavouriteCommand { get; }
    public ReactiveCommand<PointerPressedEventArgs, Unit> ClickCommand { get; }


    public FixtureGroupViewModel(
        FixtureGroupState state,
        IRalbenorDataConverter ralbenorDataConverter, 
        ILocalizationViewModel localization) : this(ralbenorDataConverter, localization)
    {
        SetMemento(state);
    }

    /// <summary>
    /// The sender is this view model, with the pointer arguments passed along unchanged.
    /// </summary>
    private void OnClickAction(PointerPressedEventArgs obj)
    {
        OnClick?.Invoke(this, obj);
    }

    /// <summary>
    /// Gives faders consecutive channels from DmxAddress.Start in list order. For example, start 10
    /// with three faders gives 10, 11 and 12. Each fader's Value is zeroed before its address moves
    /// and then set to the UserValue read before the move.
    /// </summary>
    private void UpdateFadersAddresses()
    {
        // With no address the faders keep their current addresses, and a null Faders list is
        // skipped by the null-conditional call.
        if (DmxAddress == null) return;

        var startAddress = DmxAddress.Start;
        
        Faders?.ForEach(f =>
        {
            var lastValue = f.UserValue;
            f.Value = 0;
            f.DmxAddress = startAddress++;
            f.Value = lastValue;
        });
    }

    public event IFixtureGroupViewModel.ClickHandler OnClick;
    public event IFixtureGroupViewModel.DeleteHandler OnDelete;
    public event IFixtureGroupViewModel.RenameHandler OnRename;
    public event IFixtureGroupViewModel.MapHandler OnBindToVst;
    public event EventHandler<DmxAddress> DmxAddressChanged;
    public event IFixtureGroupViewModel.SelectHandler OnSelect;
    public event IFixtureGroupViewModel.AddToFavouriteHandler OnAddToFavourite;
    public event IFixtureGroupViewModel.RemoveFromFavouriteHandler OnRemoveFromFavourite;
    public event IFixtureGroupViewModel.PointerArgHandler OnPointerArg;

    public void SetFavourite()
    {
        IsFavourite = true;
    }

    /// <summary>
    /// OnClick, DmxAddressChanged and GetInformation are not part of this check.
    /// </summary>
    public bool IsInited() =>
        OnSelect != null &&
        OnPointerArg != null &&
        OnDelete != null &&
        OnRename != null &&
        OnBindToVst != null &&
        OnAddToFavourite != null &&
        OnRemoveFromFavourite != null;

    public event EventHandler<FixtureInformationEventArgs> GetInformation;

    public void OnGetInformation(FixtureInformationEventArgs e)
    {
        GetInformation?.Invoke(this, e);
    }

    /// <summary>
    /// SetMemento copies state.Guid into InstanceId, so the initializer runs afterwards and
    /// replaces it. The faders in the copy are new objects built from fader mementos.
    /// </summary>
    public object Clone()
    {
        return new FixtureGroupViewModel(CreateMemento(), RalbenorDataConverter, Localization)
        {
            InstanceId = Guid.NewGuid(),
        };
    }

    private void OnDmxAddressChanged(DmxAddress e)
    {
        DmxAddressChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Throws through Guard on a null state. DmxAddress is assigned before Faders, so the new
    /// faders are numbered from state.DmxAddress.Start by the Faders setter whatever addresses
    /// their own states hold. When that address is null, they keep the addresses their fader states
    /// give them.
    /// </summary>
    public void SetMemento(FixtureGroupState state)
    {
        Guard.IsNotNull(state, nameof(state));

        Color = state.Color;
        DmxAddress = state.DmxAddress;
        DmxAddressTitle = state.DmxAddressTitle;
        var faders = state.Faders.Select(o => new FaderViewModel(o, RalbenorDataConverter, Localization)).ToList();
        Faders = faders.Cast<IFaderViewModel>().ToList();
        FixtureName = state.FixtureName;
        FixtureOriginalName = state.FixtureOriginalName;
        FixtureSize = state.FixtureSize;
        InstanceId = state.Guid;
        DatabaseId = state.DatabaseId;
        Id = state.Id;
        IsFavourite = state.IsFavourite;
        Manufacturer = state.Manufacturer;
        Mode = state.Mode;
    }

    /// <summary>
    /// Fader mementos are gathered into an immutable list passed through WithValueSemantics.
    /// InstanceId is stored as Guid, and the other values are copied field for field.
    /// </summary>
    public FixtureGroupState CreateMemento()
    {
        var faders = Faders
            .Select(o => o.CreateMemento())
            .ToImmutableList()
            .WithValueSemantics();
        
        return new FixtureGroupState
        {
            Color = Color,
            DmxAddress = DmxAddress,
            DmxAddressTitle = DmxAddressTitle,
            Faders = faders,
            FixtureName = FixtureName,
            FixtureOriginalName = FixtureOriginalName,
            FixtureSize = FixtureSize,
            Guid = InstanceId,
            DatabaseId = DatabaseId,
            Id = Id,
            IsFavourite = IsFavourite,
            Manufacturer = Manufacturer,
            Mode = Mode,
        };
    }

    private void OnDeleteAction(Guid guid)
    {
        OnDelete?.Invoke(guid);
    }

    private void OnRenameAction(Guid guid)
    {
        OnRename?.Invoke(guid);
    }

    private void OnMapAction(Guid guid)
    {
        OnBindToVst?.Invoke(guid);
    }

    private void OnSelectAction(Guid guid)
    {
        OnSelect?.Invoke(guid);
    }

    /// <summary>
    /// Spreads the five tuple items positionally into the handler arguments.
    /// </summary>
    private void OnAddToFavouriteAction(Tuple<Guid, int, string, string, string> param)
    {
        OnAddToFavourite?.Invoke(param.Item1, param.Item2, param.Item3, param.Item4, param.Item5);
    }

    /// <summary>
    /// Expects "guid_id_name_mode". For example, "&lt;guid&gt;_7_Spot_16ch" yields id 7, name
    /// "Spot" and mode "16ch". The name runs from the second to the last underscore, so it may
    /// contain underscores, but the guid, id and mode may not. A string lacking the separators, or
    /// with a non-numeric id, makes the Substring or Parse calls throw.
    /// </summary>
    private void OnRemoveFromFavouriteAction(string param)
    {
        var firstSeparator = param.IndexOf("_");
        var secondSeparator = param.IndexOf("_", firstSeparator + 1);
        var lastSeparator = param.LastIndexOf("_");
        var guid = Guid.Parse(param.AsSpan(0, firstSeparator));
        var id = int.Parse(param.Substring(firstSeparator + 1, secondSeparator - firstSeparator - 1));
        var name = param.Substring(secondSeparator + 1, lastSeparator - secondSeparator - 1);
        var mode = param.Substring(lastSeparator + 1);
        OnRemoveFromFavourite?.Invoke(guid, id, name, mode);
    }

    private void OnPointerArgAction(PointerPressedEventArgs e)
    {
        OnPointerArg?.Invoke(e);
    }
}
