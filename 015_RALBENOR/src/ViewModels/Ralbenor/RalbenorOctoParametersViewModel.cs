/*
 * Holds the editable settings for both ports of an Octo device: a list of universe numbers, a
 * pixel protocol and a pixel order for each port. It converts them to and from a
 * RalbenorOctoDeviceDescription. GetParameters starts from the base description and fills in the
 * port fields. SetParameters does the reverse: it replaces the lists and matches each enum value
 * to its localized entry. The protocol and order choices are localized once in the constructor and
 * default to the first entry. The add and remove commands edit the lists, limited to a maximum
 * count per port and driven by the selected index.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using DORMEREL.Devices.Ralbenor;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Ralbenor;

public sealed partial class RalbenorOctoParametersViewModel : 
    RalbenorDormerelDeviceParametersViewModel<RalbenorOctoDeviceDescription>
{
    /// <summary>
    /// With the minimum below, the UI range is 1 to 65535, exposed through UniverseNumberForPortMin
    /// and UniverseNumberForPortMax.
    /// </summary>
    private readonly ushort _universeNumberForPortMax = ushort.MaxValue;

    private readonly ushort _universeNumberForPortMin = 1;
    
    private readonly RangeObservableCollection<ushort> _universeNumbersForPort1 =
        new();

    private readonly RangeObservableCollection<ushort> _universeNumbersForPort2 =
        new();
    /// <summary>
    /// Maximum number of entries per port list, checked by both add commands.
    /// </summary>
    private readonly uint _maxUniverseCountForPort = 8;

    private readonly ICommand _addUniverseNumberForPort1Command;
    private readonly ICommand _addUniverseNumberForPort2Command;
    private readonly ICommand _removeUniverseNumberForPort1Command;
    private readonly ICommand _removeUniverseNumberForPort2Command;
    
    private readonly IEnumerable<LocalizedValue<LedStripType2>> _pixelProtocols;

    /// <summary>
    /// Локализованные строковые представления протоколов пикселей
    /// </summary>
    public IEnumerable<LocalizedValue<LedStripType2>> PixelProtocols => _pixelProtocols;


    private readonly IEnumerable<LocalizedValue<PixelOrderingType>> _pixelOrderings;

    /// <summary>
    /// Локализованные строковые представления порядка пикселей
    /// </summary>
    public IEnumerable<LocalizedValue<PixelOrderingType>> PixelOrderings => _pixelOrderings;


    public RalbenorOctoParametersViewModel(ViewModelServices services) : base(services)
    {
        _pixelProtocols = LocalizeAllValues<LedStripType2>(true);
        _pixelOrderings = LocalizeAllValues<PixelOrderingType>(false);
        // Each selection starts at the first localized entry so it has a value before
        // SetParameters runs; First throws if the enum yields no entries.
        PixelProtocolForPort1 = _pixelProtocols.First();
        PixelProtocolForPort2 = _pixelProtocols.First();
        PixelOrderForPort1 = _pixelOrderings.First();
        PixelOrderForPort2 = _pixelOrderings.First();

        _addUniverseNumberForPort1Command = this.BuildReactiveCommand(AddUniverseNumberForPort1CommandExecuted);
        _addUniverseNumberForPort2Command = this.BuildReactiveCommand(AddUniverseNumberForPort2CommandExecuted);
        _removeUniverseNumberForPort1Command = this.BuildReactiveCommand(RemoveUniverseNumberForPort1CommandExecuted);
        _removeUniverseNumberForPort2Command = this.BuildReactiveCommand(RemoveUniverseNumberForPort2CommandExecuted);
    }

    public ICommand AddUniverseNumberForPort1Command => _addUniverseNumberForPort1Command;

    private void AddUniverseNumberForPort1CommandExecuted()
    {
        // Count is compared with the cap of 8, so with 8 entries already in the list the add does
        // nothing and the typed number is kept.
        if (UniverseNumbersForPort1.Count < MaxUniverseCountForPort)
        {
            UniverseNumbersForPort1.Add(NewUniverseNumberForPort1);
            // Resets the entry field to 0 for the next number.
            NewUniverseNumberForPort1 = 0;
        }
    }

    public ICommand AddUniverseNumberForPort2Command => _addUniverseNumberForPort2Command;

    private void AddUniverseNumberForPort2CommandExecuted()
    {
        if (UniverseNumbersForPort2.Count < MaxUniverseCountForPort)
        {
            UniverseNumbersForPort2.Add(NewUniverseNumberForPort2);
            NewUniverseNumberForPort2 = 0;
        }
    }

    public ICommand RemoveUniverseNumberForPort1Command => _removeUniverseNumberForPort1Command;

    private void RemoveUniverseNumberForPort1CommandExecuted()
    {
        // A negative index such as -1 means no selection; a non-negative index must lie inside the
        // list, or RemoveAt throws.
        if (SelectedUniverseNumberForPort1 >= 0)
        {
            UniverseNumbersForPort1.RemoveAt(SelectedUniverseNumberForPort1);
        }
    }

    public ICommand RemoveUniverseNumberForPort2Command => _removeUniverseNumberForPort2Command;

    private void RemoveUniverseNumberForPort2CommandExecuted()
    {
        if (SelectedUniverseNumberForPort2 >= 0)
        {
            UniverseNumbersForPort2.RemoveAt(SelectedUniverseNumberForPort2);
        }
    }
    
    public ushort UniverseNumberForPortMax => _universeNumberForPortMax;
    public ushort UniverseNumberForPortMin => _universeNumberForPortMin;
    
    public RangeObservableCollection<ushort> UniverseNumbersForPort1 => _universeNumbersForPort1;
    
    public RangeObservableCollection<ushort> UniverseNumbersForPort2 => _universeNumbersForPort2;

    public uint MaxUniverseCountForPort => _maxUniverseCountForPort;

    public override RalbenorOctoDeviceDescription GetParameters()
    {
        var description = base.GetParameters();
        // ToImmutableArray copies the current items, so later edits to the collections do not
        // change the returned description.
        description.UniverseNumbersForPort1 = new(_universeNumbersForPort1.ToImmutableArray());
        description.UniverseNumbersForPort2 = new(_universeNumbersForPort2.ToImmutableArray());
        
        // InitialValue is the raw enum value behind the selected localized entry.
        description.PixelProtocolForPort1 = PixelProtocolForPort1.InitialValue;
        description.PixelProtocolForPort2 = PixelProtocolForPort2.InitialValue;
        
        description.PixelOrderForPort1 = PixelOrderForPort1.InitialValue;
        description.PixelOrderForPort2 = PixelOrderForPort2.InitialValue;
        
        return description;
    }
    
    public override void SetParameters(RalbenorOctoDeviceDescription parameters)
    {
        // Checked before base.SetParameters so a null never reaches the base class.
        Guard.IsNotNull(parameters);
        
        base.SetParameters(parameters);

        // ReplaceRange swaps the whole list content, so entries that were not saved are discarded.
        UniverseNumbersForPort1.ReplaceRange(parameters.UniverseNumbersForPort1);
        UniverseNumbersForPort2.ReplaceRange(parameters.UniverseNumbersForPort2);
        
        // First throws InvalidOperationException if the device reports a protocol that has no
        // entry in PixelProtocols; the same applies to the orderings below.
        PixelProtocolForPort1 = PixelProtocols.First(
            a => a.InitialValue == parameters.PixelProtocolForPort1);
        
        PixelProtocolForPort2 = PixelProtocols.First(
            a => a.InitialValue == parameters.PixelProtocolForPort2);

        PixelOrderForPort1 = PixelOrderings.First(
            a => a.InitialValue == parameters.PixelOrderForPort1);
        
        PixelOrderForPort2 = PixelOrderings.First(
            a => a.InitialValue == parameters.PixelOrderForPort2);
    }

    /// <summary>
    /// Indices selected in the two port lists and read by the remove commands.
    /// </summary>
    [Reactive] private int _selectedUniverseNumberForPort1;
    [Reactive] private int _selectedUniverseNumberForPort2;
    
    /// <summary>
    /// Numbers typed for each port and waiting to be added by the add commands.
    /// </summary>
    [Reactive] private ushort _newUniverseNumberForPort1;
    [Reactive] private ushort _newUniverseNumberForPort2;
    
    /// <summary>
    /// Selected localized entries; GetParameters stores their InitialValue in the description.
    /// </summary>
    [Reactive] private LocalizedValue<LedStripType2> _pixelProtocolForPort1;
    [Reactive] private LocalizedValue<LedStripType2> _pixelProtocolForPort2;

    [Reactive] private LocalizedValue<PixelOrderingType> _pixelOrderForPort1;
    [Reactive] private LocalizedValue<PixelOrderingType> _pixelOrderForPort2;
}
