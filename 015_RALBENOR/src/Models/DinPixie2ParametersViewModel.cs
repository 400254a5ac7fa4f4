/*
 * Holds the timing settings for a custom pixel output protocol. Each setting is reactive, so bound
 * editors see changes. The fixed nanosecond lower and upper limits for the high times, period and
 * reset are exposed as read-only properties.
 */
using RALBENOR.Data.ViewModels;
using ReactiveUI.SourceGenerators;
namespace RALBENOR.Models;

public sealed partial class DinPixie2ParametersViewModel : PixieDriverParametersViewModel, IDinPixie2ParametersViewModel
{
    [Reactive]
    private bool _customProtocolAvailable;

    [Reactive]
    private bool _useCustomProtocol;
    
    [Reactive]
    private ushort _bit0HighTimeNs;

    [Reactive]
    private ushort _bit1HighTimeNs;

    [Reactive]
    private ushort _customPeriodNs;

    [Reactive]
    private uint _customResetNs;

    private readonly ushort _highTimeNsMin = 100;
    private readonly ushort _highTimeNsMax = 1350;

    private readonly ushort _cPeriodNsMin = 500;
    private readonly ushort _cPeriodNsMax = 3000;

    private readonly uint _cResetNsMin = 25_000;
    private readonly uint _cResetNsMax = 1_000_000;

    /// <summary>
    /// Starts each timing at its lower limit: both bit high times at 100 ns, the period at 500 ns
    /// and the reset at 25,000 ns. It writes the backing fields directly, so no change
    /// notifications fire during construction.
    /// </summary>
    public DinPixie2ParametersViewModel()
    {
        _bit0HighTimeNs = HighTimeNsMin;
        _bit1HighTimeNs = HighTimeNsMin;

        _customPeriodNs = CustomPeriodMin;
        _customResetNs = CustomResetNsMin;
    }

    public ushort HighTimeNsMin => _highTimeNsMin;
    public ushort HighTimeNsMax => _highTimeNsMax;
    public ushort CustomPeriodMin => _cPeriodNsMin;
    public ushort CustomPeriodMax => _cPeriodNsMax;
    public uint CustomResetNsMin => _cResetNsMin;
    public uint CustomResetNsMax => _cResetNsMax;
}
