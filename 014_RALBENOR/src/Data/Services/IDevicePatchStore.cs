using System;
using System.Reactive;
using System.Reactive.Subjects;
using DynamicData;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Data.Services;

/// <summary>
/// Device patch store; Current, Committed and IsDirty follow the same pattern as the other stores.
/// </summary>
public interface IDevicePatchStore
{
    DevicePatchState Current { get; }

    /// <summary>
    /// Last persisted state — the baseline that <see cref="Current"/> is diffed against.
    /// </summary>
    DevicePatchState Committed { get; }

    /// <summary>
    /// True when <see cref="Current"/> differs from <see cref="Committed"/>.
    /// </summary>
    bool IsDirty { get; }

    IObservable<DevicePatchState> StateChanged { get; }

    long Version { get; }

    /// <summary>
    /// Keyed by device id string; config and runtime state are separate streams.
    /// </summary>
    IObservable<IChangeSet<DeviceConfigState, string>> DeviceConfigs { get; }
    IObservable<IChangeSet<DeviceRuntimeState, string>> RuntimeStates { get; }

    /// <summary>
    /// The updater should be pure; it maps the current state to the next one.
    /// </summary>
    void Update(Func<DevicePatchState, DevicePatchState> updater);

    void SetState(DevicePatchState newState);

    /// <summary>
    /// Changes one flag without the caller building a new state.
    /// </summary>
    void SetDeviceEnabled(string deviceId, bool enabled);

    void Reset();
}
