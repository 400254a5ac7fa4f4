/*
 * Models one fixture mode with its channels and a channel count, and keeps the display label in
 * step with that count: zero shows the new-mode text, otherwise the count plus the short channel
 * label.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public sealed partial class CustomFixtureModeViewModel : ReactiveObject
{
    private readonly string _channelShortLabel;
    private readonly string _newLabel;

    public CustomFixtureModeViewModel(string channelShortLabel, string newLabel = "New")
    {
        _channelShortLabel = channelShortLabel;
        _newLabel = newLabel;
        Label = FormatLabel(ChannelCount, _channelShortLabel, _newLabel);
        // On each count change this recomputes the label and raises IsEmpty, since that computed
        // property raises no notification itself.
        this.WhenAnyValue(o => o.ChannelCount).Subscribe(count =>
        {
            Label = FormatLabel(count, _channelShortLabel, _newLabel);
            this.RaisePropertyChanged(nameof(IsEmpty));
        });
    }

    public Guid? ExistingId { get; set; }

    public List<CustomFixtureChannelViewModel> Channels { get; } = new();

    [Reactive] private int _channelCount;
    [Reactive] private string _label = string.Empty;
    [Reactive] private bool _isActive;

    public bool IsEmpty => ChannelCount == 0;

    public static string FormatLabel(int count, string channelShort, string newLabel)
    {
        // Example: count 3 with "ch" gives "3 ch"; count 0 gives newLabel.
        return count == 0 ? newLabel : $"{count} {channelShort}";
    }
}
