/*
 * Edits a device description that holds eight ports, each with a list of ushort universe numbers,
 * a pixel protocol and a pixel order, and exposes them as bindable properties and commands. The
 * constructor builds the localized option lists, gives every port the first option of each,
 * creates the sixteen add and remove commands, and fills an index array that maps port numbers 1
 * to 8 onto the per-port collections. The add and remove paths reach the collections through that
 * array, so it must be filled before any command runs. GetParameters copies the current state into
 * the description built by the base class, and SetParameters loads a description back after the
 * base class has applied its own part.
 */
#nullable enable

using System.Collections.Immutable;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using DORMEREL.Devices.Ralbenor;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Ralbenor;

public sealed partial class RalbenorPixelatorMiniParametersViewModel : RalbenorDormerelDeviceParametersViewModel<RalbenorPixelatorMiniDeviceDescription>
{
    #region API/UI Properties
    
    /// <summary>
    /// Bounds for a universe number, published to the view through UniverseNumberForPortMin and
    /// UniverseNumberForPortMax.
    /// </summary>
    private readonly ushort _universeNumberForPortMax = ushort.MaxValue;
    private readonly ushort _universeNumberForPortMin = 1;

    /// <summary>
    /// Each per-port add command runs a wrapper that passes its fixed port number and that port's
    /// pending NewUniverseNumberForPortN value, read at execution time, to the shared
    /// AddUniverseNumberForPort.
    /// </summary>
    public ICommand AddUniverseNumberForPort1Command { get; }
    private void AddUniverseNumberForPort1() => AddUniverseNumberForPort(1, NewUniverseNumberForPort1);
    public ICommand AddUniverseNumberForPort2Command { get; }
    private void AddUniverseNumberForPort2() => AddUniverseNumberForPort(2, NewUniverseNumberForPort2);
    public ICommand AddUniverseNumberForPort3Command { get; }
    private void AddUniverseNumberForPort3() => AddUniverseNumberForPort(3, NewUniverseNumberForPort3);
    public ICommand AddUniverseNumberForPort4Command { get; }
    private void AddUniverseNumberForPort4() => AddUniverseNumberForPort(4, NewUniverseNumberForPort4);
    public ICommand AddUniverseNumberForPort5Command { get; }
    private void AddUniverseNumberForPort5() => AddUniverseNumberForPort(5, NewUniverseNumberForPort5);
    public ICommand AddUniverseNumberForPort6Command { get; }
    private void AddUniverseNumberForPort6() => AddUniverseNumberForPort(6, NewUniverseNumberForPort6);
    public ICommand AddUniverseNumberForPort7Command { get; }
    private void AddUniverseNumberForPort7() => AddUniverseNumberForPort(7, NewUniverseNumberForPort7);
    public ICommand AddUniverseNumberForPort8Command { get; }
    private void AddUniverseNumberForPort8() => AddUniverseNumberForPort(8, NewUniverseNumberForPort8);
    /// <summary>
    /// Appends newValue to the port's list when the port number is valid and the list holds fewer
    /// than MaxUniverseCountForPort entries; otherwise the call does nothing and raises no error. A
    /// value already in the list is appended again.
    /// </summary>
    private void AddUniverseNumberForPort(byte port, ushort newValue)
    {
        // Ports are numbered from 1, so port 0 or a value above PortCount (8) is ignored instead
        // of indexing outside _universeNumbersForPorts.
        if (port is > 0 and <= PortCount)
        {
            // Converts the 1-based port number to an array index, e.g. port 3 maps to index 2,
            // which the constructor set to UniverseNumbersForPort3.
            int i = port - 1;
            RangeObservableCollection<ushort> values = _universeNumbersForPorts[i];
            // The int count is compared with a uint limit, so C# promotes both to long. With the
            // limit of 8, a list holding 7 entries accepts one more; at 8 entries the comparison
            // is false and the new value is dropped.
            if (values.Count < MaxUniverseCountForPort)
            {
                values.Add(newValue);
            }
        }
	}
    
    /// <summary>
    /// Each remove wrapper passes its port number and the list index currently selected for that
    /// port, SelectedUniverseNumberForPortN.
    /// </summary>
    public ICommand RemoveUniverseNumberForPort1Command { get; }
    private void RemoveUniverseNumberForPort1() => RemoveUniverseNumberForPort(1, SelectedUniverseNumberForPort1);
    public ICommand RemoveUniverseNumberForPort2Command { get; }
    private void RemoveUniverseNumberForPort2() => RemoveUniverseNumberForPort(2, SelectedUniverseNumberForPort2);
    public ICommand RemoveUniverseNumberForPort3Command { get; }
    private void RemoveUniverseNumberForPort3() => RemoveUniverseNumberForPort(3, SelectedUniverseNumberForPort3);
    public ICommand RemoveUniverseNumberForPort4Command { get; }
    private void RemoveUniverseNumberForPort4() => RemoveUniverseNumberForPort(4, SelectedUniverseNumberForPort4);
    public ICommand RemoveUniverseNumberForPort5Command { get; }
    private void RemoveUniverseNumberForPort5() => RemoveUniverseNumberForPort(5, SelectedUniverseNumberForPort5);
    public ICommand RemoveUniverseNumberForPort6Command { get; }
    private void RemoveUniverseNumberForPort6() => RemoveUniverseNumberForPort(6, SelectedUniverseNumberForPort6);
    public ICommand RemoveUniverseNumberForPort7Command { get; }
    private void RemoveUniverseNumberForPort7() => RemoveUniverseNumberForPort(7, SelectedUniverseNumberForPort7);
    public ICommand RemoveUniverseNumberForPort8Command { get; }
    private void RemoveUniverseNumberForPort8() => RemoveUniverseNumberForPort(8, SelectedUniverseNumberForPort8);
    /// <summary>
    /// Removes the entry at selectedIndex from the given port's list. A negative index such as -1,
    /// or an out-of-range port, leaves the list untouched. A non-negative index must still be below
    /// the list's count, because RemoveAt throws ArgumentOutOfRangeException otherwise.
    /// </summary>
    private void RemoveUniverseNumberForPort(byte port, int selectedIndex)
    {
        if (port is > 0 and <= PortCount && selectedIndex >= 0)
        {
            int i = port - 1;
            // The index is a position in the list, not a universe number, so with values [5, 9] an
            // index of 1 removes 9.
            _universeNumbersForPorts[i].RemoveAt(selectedIndex);
		}
    }

    /// <summary>
    /// Read-only views of the bounds for the view's input controls.
    /// </summary>
    public ushort UniverseNumberForPortMax => _universeNumberForPortMax;
    public ushort UniverseNumberForPortMin => _universeNumberForPortMin;

    /// <summary>
    /// One collection per port. Each is bound by the view and exposed as get-only, so the instances
    /// never change. GetParameters and SetParameters read and refill them in place, and the
    /// commands reach the same instances through _universeNumbersForPorts.
    /// </summary>
    public RangeObservableCollection<ushort> UniverseNumbersForPort1 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort2 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort3 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort4 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort5 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort6 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort7 { get; } = new();
    public RangeObservableCollection<ushort> UniverseNumbersForPort8 { get; } = new();

    /// <summary>
    /// Index array that holds the same eight collection instances as the UniverseNumbersForPortN
    /// properties, so the add and remove helpers can select a port by number. Its slots stay null
    /// until the constructor assigns them.
    /// </summary>
    private readonly RangeObservableCollection<ushort>[] _universeNumbersForPorts = new RangeObservableCollection<ushort>[PortCount];
    /// <summary>
    /// Per-port entry limit, checked in AddUniverseNumberForPort and published as
    /// MaxUniverseCountForPort.
    /// </summary>
    private readonly uint _maxUniverseCountForPort = 8u;

    public uint MaxUniverseCountForPort => _maxUniverseCountForPort;
    
    /// <summary>
    /// The ReactiveUI source generator turns each [Reactive] field into a public property with
    /// change notification, e.g. SelectedUniverseNumberForPort1. These fields hold the selected
    /// list index used by the remove commands and start at 0, the first entry.
    /// </summary>
    [Reactive]
    private int _selectedUniverseNumberForPort1 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort2 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort3 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort4 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort5 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort6 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort7 = 0;
    [Reactive]
    private int _selectedUniverseNumberForPort8 = 0;
    
    /// <summary>
    /// Pending values typed by the user and appended by the add commands. They default to 0 and are
    /// not cleared after an add.
    /// </summary>
    [Reactive]
    private ushort _newUniverseNumberForPort1;
    [Reactive]
    private ushort _newUniverseNumberForPort2;
    [Reactive]
    private ushort _newUniverseNumberForPort3;
    [Reactive]
    private ushort _newUniverseNumberForPort4;
    [Reactive]
    private ushort _newUniverseNumberForPort5;
    [Reactive]
    private ushort _newUniverseNumberForPort6;
    [Reactive]
    private ushort _newUniverseNumberForPort7;
    [Reactive]
    private ushort _newUniverseNumberForPort8;

    /// <summary>
    /// Every LedStripType2 value wrapped with its localized text, produced once in the constructor.
    /// The constructor and SetParameters set the per-port selections from items of this sequence.
    /// </summary>
    public IEnumerable<LocalizedValue<LedStripType2>> PixelProtocols { get; }
	
	/// <summary>
	/// Selected pixel protocol per port; GetParameters stores only its InitialValue in the
	/// description.
	/// </summary>
	[Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort1;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort2;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort3;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort4;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort5;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort6;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort7;
    [Reactive]
    private LocalizedValue<LedStripType2> _pixelProtocolForPort8;
    
    /// <summary>
    /// Every PixelOrderingType value wrapped with its localized text, used in the same way as
    /// PixelProtocols.
    /// </summary>
    public IEnumerable<LocalizedValue<PixelOrderingType>> PixelOrderings { get; }
	
	/// <summary>
	/// Selected pixel order per port, unwrapped through InitialValue by GetParameters and matched
	/// back by SetParameters.
	/// </summary>
	[Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort1;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort2;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort3;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort4;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort5;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort6;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort7;
    [Reactive]
    private LocalizedValue<PixelOrderingType> _pixelOrderForPort8;
    
    #endregion

    #region API/Constructor/(De)Initialization

    /// <summary>
    /// Number of ports. It sizes _universeNumbersForPorts and bounds the port checks in the add and
    /// remove helpers.
    /// </summary>
    public const byte PortCount = 8;

    public RalbenorPixelatorMiniParametersViewModel(ViewModelServices services)
        : base(services)
    {
        // Both lists must be built before the selections below, since those take the first
        // element. First throws InvalidOperationException if an enum yields no localized values.
        PixelProtocols = LocalizeAllValues<LedStripType2>();
        PixelOrderings = LocalizeAllValues<PixelOrderingType>();
        
        // Every port starts with the first protocol and the first ordering, so the selections are
        // non-null before SetParameters loads a description.
        PixelProtocolForPort1 = PixelProtocols.First();
	    PixelProtocolForPort2 = PixelProtocols.First();
	    PixelProtocolForPort3 = PixelProtocols.First();
	    PixelProtocolForPort4 = PixelProtocols.First();
	    PixelProtocolForPort5 = PixelProtocols.First();
	    PixelProtocolForPort6 = PixelProtocols.First();
	    PixelProtocolForPort7 = PixelProtocols.First();
	    PixelProtocolForPort8 = PixelProtocols.First();
	    PixelOrderForPort1 = PixelOrderings.First();
	    PixelOrderForPort2 = PixelOrderings.First();
	    PixelOrderForPort3 = PixelOrderings.First();
	    PixelOrderForPort4 = PixelOrderings.First();
	    PixelOrderForPort5 = PixelOrderings.First();
	    PixelOrderForPort6 = PixelOrderings.First();
	    PixelOrderForPort7 = PixelOrderings.First();
	    PixelOrderForPort8 = PixelOrderings.First();

        AddUniverseNumberForPort1Command = BuildReactiveCommand(AddUniverseNumberForPort1);
        AddUniverseNumberForPort2Command = BuildReactiveCommand(AddUniverseNumberForPort2);
        AddUniverseNumberForPort3Command = BuildReactiveCommand(AddUniverseNumberForPort3);
        AddUniverseNumberForPort4Command = BuildReactiveCommand(AddUniverseNumberForPort4);
        AddUniverseNumberForPort5Command = BuildReactiveCommand(AddUniverseNumberForPort5);
        AddUniverseNumberForPort6Command = BuildReactiveCommand(AddUniverseNumberForPort6);
        AddUniverseNumberForPort7Command = BuildReactiveCommand(AddUniverseNumberForPort7);
        AddUniverseNumberForPort8Command = BuildReactiveCommand(AddUniverseNumberForPort8);
        RemoveUniverseNumberForPort1Command = BuildReactiveCommand(RemoveUniverseNumberForPort1);
        RemoveUniverseNumberForPort2Command = BuildReactiveCommand(RemoveUniverseNumberForPort2);
        RemoveUniverseNumberForPort3Command = BuildReactiveCommand(RemoveUniverseNumberForPort3);
        RemoveUniverseNumberForPort4Command = BuildReactiveCommand(RemoveUniverseNumberForPort4);
        RemoveUniverseNumberForPort5Command = BuildReactiveCommand(RemoveUniverseNumberForPort5);
        RemoveUniverseNumberForPort6Command = BuildReactiveCommand(RemoveUniverseNumberForPort6);
        RemoveUniverseNumberForPort7Command = BuildReactiveCommand(RemoveUniverseNumberForPort7);
        RemoveUniverseNumberForPort8Command = BuildReactiveCommand(RemoveUniverseNumberForPort8);

        // Links the index array to the bound collections. The commands created above only touch
        // _universeNumbersForPorts when they execute, so filling the array after creating them
        // works, but the filling must stay in the constructor.
        _universeNumbersForPorts[0] = UniverseNumbersForPort1;
        _universeNumbersForPorts[1] = UniverseNumbersForPort2;
        _universeNumbersForPorts[2] = UniverseNumbersForPort3;
        _universeNumbersForPorts[3] = UniverseNumbersForPort4;
        _universeNumbersForPorts[4] = UniverseNumbersForPort5;
        _universeNumbersForPorts[5] = UniverseNumbersForPort6;
        _universeNumbersForPorts[6] = UniverseNumbersForPort7;
        _universeNumbersForPorts[7] = UniverseNumbersForPort8;
    }
    
    #endregion

    #region Implementation

    /// <summary>
    /// Starts from the description built by the base class and overwrites the per-port fields with
    /// this view model's state.
    /// </summary>
    public override RalbenorPixelatorMiniDeviceDescription GetParameters()
    {
        RalbenorPixelatorMiniDeviceDescription parameters = base.GetParameters();

        // ToImmutableArray copies each collection at this moment, so later edits in the view do
        // not change the returned description.
        parameters.UniverseNumbersForPort1 = new(UniverseNumbersForPort1.ToImmutableArray());
        parameters.UniverseNumbersForPort2 = new(UniverseNumbersForPort2.ToImmutableArray());
        parameters.UniverseNumbersForPort3 = new(UniverseNumbersForPort3.ToImmutableArray());
        parameters.UniverseNumbersForPort4 = new(UniverseNumbersForPort4.ToImmutableArray());
        parameters.UniverseNumbersForPort5 = new(UniverseNumbersForPort5.ToImmutableArray());
        parameters.UniverseNumbersForPort6 = new(UniverseNumbersForPort6.ToImmutableArray());
        parameters.UniverseNumbersForPort7 = new(UniverseNumbersForPort7.ToImmutableArray());
        parameters.UniverseNumbersForPort8 = new(UniverseNumbersForPort8.ToImmutableArray());
        
        // Only the enum value inside each localized wrapper is stored; the display text stays in
        // the view model.
        parameters.PixelProtocolForPort1 = PixelProtocolForPort1.InitialValue;
        parameters.PixelProtocolForPort2 = PixelProtocolForPort2.InitialValue;
        parameters.PixelProtocolForPort3 = PixelProtocolForPort3.InitialValue;
        parameters.PixelProtocolForPort4 = PixelProtocolForPort4.InitialValue;
        parameters.PixelProtocolForPort5 = PixelProtocolForPort5.InitialValue;
        parameters.PixelProtocolForPort6 = PixelProtocolForPort6.InitialValue;
        parameters.PixelProtocolForPort7 = PixelProtocolForPort7.InitialValue;
        parameters.PixelProtocolForPort8 = PixelProtocolForPort8.InitialValue;
        
        parameters.PixelOrderForPort1 = PixelOrderForPort1.InitialValue;
        parameters.PixelOrderForPort2 = PixelOrderForPort2.InitialValue;
        parameters.PixelOrderForPort3 = PixelOrderForPort3.InitialValue;
        parameters.PixelOrderForPort4 = PixelOrderForPort4.InitialValue;
        parameters.PixelOrderForPort5 = PixelOrderForPort5.InitialValue;
        parameters.PixelOrderForPort6 = PixelOrderForPort6.InitialValue;
        parameters.PixelOrderForPort7 = PixelOrderForPort7.InitialValue;
        parameters.PixelOrderForPort8 = PixelOrderForPort8.InitialValue;
        return parameters;
    }

    /// <summary>
    /// Loads a description into the view. Null is rejected, the base class applies its own fields
    /// first, and then each port's list and selections are replaced.
    /// </summary>
    public override void SetParameters(RalbenorPixelatorMiniDeviceDescription parameters)
    {
        // Throws ArgumentNullException for a null description before the base class or any
        // collection is touched.
        Guard.IsNotNull(parameters);
        base.SetParameters(parameters);

        // Each bound collection is refilled in place through ReplaceRange rather than replaced,
        // since the view is bound to these get-only instances.
        UniverseNumbersForPort1.ReplaceRange(parameters.UniverseNumbersForPort1);
        UniverseNumbersForPort2.ReplaceRange(parameters.UniverseNumbersForPort2);
        UniverseNumbersForPort3.ReplaceRange(parameters.UniverseNumbersForPort3);
        UniverseNumbersForPort4.ReplaceRange(parameters.UniverseNumbersForPort4);
        UniverseNumbersForPort5.ReplaceRange(parameters.UniverseNumbersForPort5);
        UniverseNumbersForPort6.ReplaceRange(parameters.UniverseNumbersForPort6);
        UniverseNumbersForPort7.ReplaceRange(parameters.UniverseNumbersForPort7);
        UniverseNumbersForPort8.ReplaceRange(parameters.UniverseNumbersForPort8);
        
        // Picks the matching item from PixelProtocols instead of creating a new wrapper, so the
        // selection is one of the listed items. First throws InvalidOperationException when the
        // stored value has no entry in the list.
        PixelProtocolForPort1 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort1);
        PixelProtocolForPort2 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort2);
        PixelProtocolForPort3 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort3);
        PixelProtocolForPort4 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort4);
        PixelProtocolForPort5 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort5);
        PixelProtocolForPort6 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort6);
        PixelProtocolForPort7 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort7);
        PixelProtocolForPort8 = PixelProtocols.First(a => a.InitialValue == parameters.PixelProtocolForPort8);
        
        // Uses the same lookup for each port's pixel order, with the same exception when nothing
        // matches.
        PixelOrderForPort1 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort1);
        PixelOrderForPort2 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort2);
        PixelOrderForPort3 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort3);
        PixelOrderForPort4 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort4);
        PixelOrderForPort5 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort5);
        PixelOrderForPort6 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort6);
        PixelOrderForPort7 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort7);
        PixelOrderForPort8 = PixelOrderings.First(a => a.InitialValue == parameters.PixelOrderForPort8);
    }
    
    #endregion
}
