using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Dialogs;
using RALBENOR.Output;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils;

/// <summary>
/// The program's helper for fixtures and DMX addresses: flat 1-based addresses fold into 1-based
/// universes of 512 channels (universe 2 channel 1 is address 513), new fixtures are built as
/// presenters over the program's stores, and device settings open in the preferences window.
/// </summary>
public sealed class Assistant : IRalbenorAssistant
{
    private const int ChannelsPerUniverse = 512;

    private readonly IRalbenorAvaloniaFabric fabric;
    private readonly IDialogManager dialogManager;

    public Assistant(IRalbenorAvaloniaFabric fabric, IDialogManager dialogManager)
    {
        this.fabric = fabric ?? throw new ArgumentNullException(nameof(fabric));
        this.dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
    }

    /// <summary>The file extension of shared custom fixtures.</summary>
    public string CustomFixtureShareFileExtension => "femu";

    /// <summary>Runs the task without waiting; a failure is recorded instead of being lost.</summary>
    public void ExecuteTask(Func<Task> task)
    {
        ArgumentNullException.ThrowIfNull(task);
        ExecuteTask(Task.Run(task));
    }

    public void ExecuteTask(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        task.ContinueWith(
            t => Breadcrumbs.DropError(t.Exception!.GetBaseException(), new Dictionary<string, string> { ["operation"] = "Assistant.ExecuteTask" }),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>Keeps the stored UI frame rate inside the range the program supports.</summary>
    public void UpdateUiRenderingFps(IAppSettings appSettings)
    {
        ArgumentNullException.ThrowIfNull(appSettings);
        byte fps = Math.Clamp(appSettings.UiRenderingFps, AppConstraints.UiRenderingFpsMin, AppConstraints.UiRenderingFpsMax);
        if (fps != appSettings.UiRenderingFps)
            appSettings.UiRenderingFps = fps;
    }

    public string GetDeviceName(IOutputConfig config) => config.Name;

    public int GetAddressInTheUniverse(int absoluteDmxAddress, int universeNumber) =>
        absoluteDmxAddress - (universeNumber - 1) * ChannelsPerUniverse;

    public int GetAddressInUniverse(int address) => (address - 1) % ChannelsPerUniverse + 1;

    public int GetUniverseNumber(int address) => (address - 1) / ChannelsPerUniverse + 1;

    public int GetLastAbsoluteAddressInUniverse(int universeNumber) => universeNumber * ChannelsPerUniverse;

    public int GetAbsoluteDmxAddress(int universeNumber, int addressInUniverse) =>
        (universeNumber - 1) * ChannelsPerUniverse + addressInUniverse;

    /// <summary>The selected faders, or every fader when none is selected.</summary>
    public IEnumerable<IFaderViewModel> SelectFadersToSetValue(IEnumerable<IFaderViewModel> faders)
    {
        List<IFaderViewModel> all = [.. faders];
        List<IFaderViewModel> selected = [.. all.Where(f => f.IsSelected)];
        return selected.Count > 0 ? selected : all;
    }

    /// <summary>A fixture with one channel per mapped address, starting at the lowest of them.</summary>
    public FixturePresenter CreateFixture(IEnumerable<DmxAddressMappingViewModel> mappings, IRalbenorDataConverter ralbenorDataConverter, ILocalizationViewModel localization)
    {
        List<DmxAddressMappingViewModel> ordered = [.. mappings.OrderBy(m => m.Address)];
        ImmutableArray<ChannelRecord> channels = [.. ordered.Select((m, i) => new ChannelRecord(
            Guid.NewGuid(), (ushort)i,
            new LedChannelMetadata { Name = m.FriendlyName, Function = ChannelType.Unknown },
            m.FriendlyName))];
        int start = ordered.Count > 0 ? ordered[0].Address : 0;
        return Present(NewRecord(localization, start, channels), ralbenorDataConverter, localization);
    }

    /// <summary>A fixture over the given faders, their channels in order from the address's start.</summary>
    public FixturePresenter CreateFixture(List<IFaderViewModel> faders, DmxAddress dmxAddress, IRalbenorDataConverter ralbenorDataConverter, ILocalizationViewModel localization)
    {
        ImmutableArray<ChannelRecord> channels = [.. faders.Select((f, i) => new ChannelRecord(
            f.Id, (ushort)i,
            new LedChannelMetadata { Name = f.MappingName, Function = f.Settings?.ChannelType ?? ChannelType.Unknown },
            f.MappingName))];
        return Present(NewRecord(localization, dmxAddress?.Start ?? 0, channels), ralbenorDataConverter, localization);
    }

    /// <summary>
    /// A copy of the fixture; with <paramref name="newGuid"/> the copy and its channels get new
    /// ids, so it can live beside the original.
    /// </summary>
    public FixturePresenter CreateFixture(FixturePresenter fixture, ILocalizationViewModel localization, IRalbenorDataConverter ralbenorDataConverter, bool newGuid)
    {
        FixtureRecord record = fixture.Record;
        if (newGuid)
            record = record with
            {
                Id = Guid.NewGuid(),
                Channels = [.. record.Channels.Select(c => c with { Id = Guid.NewGuid() })],
            };
        return Present(record, ralbenorDataConverter, localization);
    }

    /// <summary>An empty, unpatched fixture for the fixture editor.</summary>
    public FixturePresenter CreateFixture(ILocalizationViewModel localization, IRalbenorDataConverter ralbenorDataConverter) =>
        Present(NewRecord(localization, 0, []), ralbenorDataConverter, localization);

    /// <summary>Opens the preferences window on the device, on the UI thread.</summary>
    public async Task OpenConfigureDeviceDialogAsync(DeviceConfigState config, DeviceRuntimeState runtimeState, IOutputService outputService, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Dispatcher.UIThread.InvokeAsync(() => dialogManager.OpenPreferencesAtDevice(config, runtimeState, outputService));
    }

    public void UpdateArtNetSendFromPort(IOutputService outputService, IAppSettings appSettings)
    {
        ArgumentNullException.ThrowIfNull(outputService);
        ArgumentNullException.ThrowIfNull(appSettings);
        outputService.UpdateArtNetSendFromPort(appSettings.ArtNetSendFromPort);
    }

    private FixtureRecord NewRecord(ILocalizationViewModel localization, int absoluteStart, ImmutableArray<ChannelRecord> channels) => new()
    {
        Id = Guid.NewGuid(),
        Name = localization?.FindLocalizedStringOrReturnTheKey(ConstStrings.Fixture) ?? ConstStrings.Fixture,
        // An address of 0 or less leaves the fixture unpatched at universe 0.
        Universe = absoluteStart > 0 ? (ushort)GetUniverseNumber(absoluteStart) : (ushort)0,
        StartChannel = absoluteStart > 0 ? (ushort)GetAddressInUniverse(absoluteStart) : (ushort)0,
        ChannelCount = (ushort)channels.Length,
        Channels = channels,
        Source = FixtureSource.Manual,
    };

    private FixturePresenter Present(FixtureRecord record, IRalbenorDataConverter converter, ILocalizationViewModel localization) =>
        new(record, converter, fabric.ConfigurationStore, fabric.ProgrammerState, localization, fabric.Dispatcher);
}
