/*
 * Removes a set of device-universe bindings through the mutation dispatcher and restores them on
 * undo. Execute builds one key per binding from the device id and both universe numbers and
 * dispatches RemoveBindings; undo dispatches AddBindingsExact with the stored states. In both
 * directions, each affected device is refreshed once after the dispatch, and then the save command
 * runs through CommandExecutor. Refresh therefore always comes before the save.
 */
using RALBENOR.Commands.Core;
using RALBENOR.Mutations;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.Commands.Specific
{
    // Remove multiple bindings - undoable
    // Routed through the mutation dispatcher; the per-device refresh callback
    // and the trailing save command run after dispatch.
    public sealed class RemoveBindingCommand : IUndoableCommand
    {
        private readonly IMutationDispatcher dispatcher;
        private readonly IReadOnlyList<UniverseBindingState> bindingsToRemove; // full states for undo
        private readonly Action<string> refreshDevice; // per-device patch refresh
        private readonly ICommand saveCommand;
        private readonly string description;

        public string Description => description;

        public RemoveBindingCommand(
            IMutationDispatcher dispatcher,
            IReadOnlyList<UniverseBindingState> bindingsToRemove,
            Action<string> refreshDevice,
            ICommand saveCommand,
            string description)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.bindingsToRemove = bindingsToRemove ?? throw new ArgumentNullException(nameof(bindingsToRemove));
            this.refreshDevice = refreshDevice ?? throw new ArgumentNullException(nameof(refreshDevice));
            this.saveCommand = saveCommand ?? throw new ArgumentNullException(nameof(saveCommand));
            this.description = description;
        }

        public Task ExecuteAsync(CancellationToken ct = default)
        {
            // Cancellation is checked only here; once the dispatch starts, the refresh and save
            // also run.
            ct.ThrowIfCancellationRequested();

            // There is one key per stored binding, in list order, so two bindings on device "A"
            // with universe pairs (1,1) and (1,2) give two keys.
            var keys = new BindingKey[bindingsToRemove.Count];
            for (int i = 0; i < bindingsToRemove.Count; i++)
            {
                var b = bindingsToRemove[i];
                keys[i] = new BindingKey(b.DeviceId, b.RalbenorUniverseNumber, b.OutputUniverseNumber);
            }

            dispatcher.Dispatch(new RemoveBindings(keys));
            RefreshAffectedDevices();
            CommandExecutor.ExecuteCommand(saveCommand);
            return Task.CompletedTask;
        }

        public Task UndoAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            dispatcher.Dispatch(new AddBindingsExact(bindingsToRemove)); // restore the exact removed bindings
            RefreshAffectedDevices();
            CommandExecutor.ExecuteCommand(saveCommand);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Both execute and undo use the same stored bindings to pick devices, because removal and
        /// restore touch the same devices.
        /// </summary>
        private void RefreshAffectedDevices()
        {
            // The set removes duplicate device ids, so three bindings spread over two devices
            // refresh exactly two devices.
            var deviceIds = new HashSet<string>();
            foreach (var binding in bindingsToRemove)
            {
                deviceIds.Add(binding.DeviceId);
            }
            foreach (var deviceId in deviceIds)
            {
                refreshDevice(deviceId);
            }
        }
    }
}
