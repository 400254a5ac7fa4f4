/*
 * Holds the observable settings of one audio trigger: a name, a band from FreqFrom to FreqTo, a
 * gain starting at 50, a display color starting at "#FFFFFF" and a TriggerMode. Each setter raises
 * a property change only when the value actually differs, so bindings do not loop.
 */
using ReactiveUI;

namespace RALBENOR.Audio;

public class AudioTrigger : ReactiveUI.ReactiveObject
{
    /// <summary>
    /// Special value for AudioTrigger.Index that indicates automatic beat detection.
    /// </summary>
    public const int AutoBeatIndex = -1;

    /// <summary>
    /// True if this is the special auto beat detector trigger (Index = -1).
    /// </summary>
    public bool IsAutoBeat => Index == AutoBeatIndex;

    /// <summary>
    /// Setting this to AutoBeatIndex makes the trigger the auto beat detector; IsAutoBeat is
    /// computed from it and raises no change notification of its own.
    /// </summary>
    private int _index;
    public int Index
    {
        get => _index;
        set => this.RaiseAndSetIfChanged(ref _index, value);
    }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private int _freqFrom;
    public int FreqFrom
    {
        get => _freqFrom;
        set => this.RaiseAndSetIfChanged(ref _freqFrom, value);
    }

    private int _freqTo;
    public int FreqTo
    {
        get => _freqTo;
        set => this.RaiseAndSetIfChanged(ref _freqTo, value);
    }

    private int _gain = 50;
    public int Gain
    {
        get => _gain;
        set => this.RaiseAndSetIfChanged(ref _gain, value);
    }

    private string _hexColor = "#FFFFFF";
    public string HexColor
    {
        get => _hexColor;
        set => this.RaiseAndSetIfChanged(ref _hexColor, value);
    }

    private TriggerMode _mode;
    public TriggerMode Mode
    {
        get => _mode;
        set => this.RaiseAndSetIfChanged(ref _mode, value);
    }
}
