/*
 * Holds one remote-control trigger row: its target name and kind are fixed at construction, while
 * the display label, the nullable channel and the live value can change and raise property-change
 * notifications through RaiseAndSetIfChanged so bound views refresh.
 */
using ReactiveUI;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

/// <summary>
/// One trigger row exposed by the Remote Control tab.
/// </summary>
public sealed class RemoteActionRowViewModel : ReactiveObject
{
    private string _displayLabel;
    private readonly string _targetName;
    private readonly RemoteActionKind _kind;
    private ushort? _channel;
    private byte _liveValue;

    public string DisplayLabel
    {
        get => _displayLabel;
        set => this.RaiseAndSetIfChanged(ref _displayLabel, value);
    }

    public string TargetName => _targetName;

    public RemoteActionKind Kind => _kind;

    public ushort? Channel
    {
        get => _channel;
        set => this.RaiseAndSetIfChanged(ref _channel, value);
    }

    public byte LiveValue
    {
        get => _liveValue;
        set => this.RaiseAndSetIfChanged(ref _liveValue, value);
    }

    public RemoteActionRowViewModel(string displayLabel, string targetName, RemoteActionKind kind)
    {
        _displayLabel = displayLabel;
        _targetName = targetName;
        _kind = kind;
    }
}
