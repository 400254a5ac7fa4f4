/*
 * Apply ignores the incoming state and returns the stored snapshot as the new device patch state,
 * whatever mutations came before.
 */
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

public sealed record RestoreDevicePatchStateMutation(DevicePatchState SnapshotState) : IDevicePatchMutation, ILockedInLiveMutation
{
    /// <inheritdoc />
    public string Description => "Restore device patch state snapshot";

    /// <inheritdoc />
    public DevicePatchState Apply(DevicePatchState state) => SnapshotState;
}
