/*
 * Holds the editable settings and recording status of a standalone show for binding: loop delay,
 * DMX channel count to record, play count choice, output port, play-on-powerup and recorded-frame
 * progress. The caller supplies the option lists and the DMX channel bounds, so these are set once
 * in the constructor and only read afterwards. Each [Reactive] field is turned into a notifying
 * property by the source generator. One subscription keeps the recorded-duration visibility flag
 * in step with the frame count and duration, and it is released through the base class's
 * Disposables.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Models.StandaloneShow;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls;

public sealed partial class EshowParametersViewModel : RalbenorBaseViewModel
{
    private readonly IEshowParametersLocalization _localization;
    /// <summary>
    /// Maximum show name length, exposed through ShowNameMaxLength for binding.
    /// </summary>
    private readonly int _showNameMaxLength = 128;

    private readonly ushort _dmxChannelsMin;
    [Reactive] private ushort _dmxChannelsMax;
    [Reactive] private byte _showLoopDelayInSeconds;
    [Reactive] private ushort _dmxChannelsForRecord;
    [Reactive] private int _showRecordedFramesCount;
    [Reactive] private string _showRecordingMessage = string.Empty;
    [Reactive] private int _showMaxFramesToRecord;
    [Reactive] private string _showPlayCountSelectedString;
    [Reactive] private string _showRecordName = string.Empty;
    private readonly ReadOnlyObservableCollection<string> _showPlayCounts;

    [Reactive] private LocalizedValue<byte> _showOutputPortSelectedValue;
    [Reactive] private bool _showPlayOnPowerup = true;
    [Reactive] private bool _showRecordedFramesDurationVisibility;
    [Reactive] private TimeSpan _showRecordedFramesDuration;

    private readonly byte _showLoopDelayInSecondsMin;
    /// <summary>
    /// The upper bound of the loop delay is the full byte range, 255 seconds.
    /// </summary>
    private readonly byte _showLoopDelayInSecondsMax = byte.MaxValue;
    private readonly ReadOnlyObservableCollection<LocalizedValue<byte>> _showOutputPortValues;

    public EshowParametersViewModel(
        ViewModelServices services,
        ReadOnlyObservableCollection<string> showPlayCounts,
        ReadOnlyObservableCollection<LocalizedValue<byte>> showOutputPortValues,
        ushort dmxChannelsMin,
        ushort dmxChannelsMax,
        IEshowParametersLocalization localization)
        : base(services)
    {
        _showPlayCounts = showPlayCounts;
        _showOutputPortValues = showOutputPortValues;
        // The loop delay starts at the minimum, which is zero because the minimum field is never
        // assigned.
        ShowLoopDelayInSeconds = ShowLoopDelayInSecondsMin;
        _dmxChannelsMin = dmxChannelsMin;
        DmxChannelsMax = dmxChannelsMax;
        // Of all the arguments, only the localization is null-checked.
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // WhenAnyValue emits the current values at once, so visibility is also computed during
        // construction, not only on later changes.
        this.WhenAnyValue(o => o.ShowRecordedFramesCount, o => o.ShowRecordedFramesDuration)
            .Subscribe(_ => UpdateRecordedFramesVisibility())
            .AddToCompositeDisposable(Disposables);
    }

    private void UpdateRecordedFramesVisibility()
    {
        // Both values must be non-zero: for example, 120 frames with a zero duration leaves the
        // duration hidden.
        if (ShowRecordedFramesCount != 0 &&
            ShowRecordedFramesDuration != TimeSpan.Zero)
        {
            ShowRecordedFramesDurationVisibility = true;
            return;
        }

        ShowRecordedFramesDurationVisibility = false;
    }

    public IEshowParametersLocalization ParametersLocalization => _localization;
    public int ShowNameMaxLength => _showNameMaxLength;
    public ushort DmxChannelsMin => _dmxChannelsMin;
    public ReadOnlyObservableCollection<string> ShowPlayCounts => _showPlayCounts;
    public byte ShowLoopDelayInSecondsMin => _showLoopDelayInSecondsMin;
    public byte ShowLoopDelayInSecondsMax => _showLoopDelayInSecondsMax;
    public ReadOnlyObservableCollection<LocalizedValue<byte>> ShowOutputPortValues => _showOutputPortValues;
}
