using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Takes in which of this device's outputs the patch routes universes to.
        /// </summary>
        private void RefreshRouting(RoutingSnapshot routing)
        {
            // Every four output universes belong to one output. Universe 5 maps to output 1, and
            // anything at 8 or above is dropped.
            this.routedOutputs = routing.DeviceRoutes.TryGetValue(this.Config.Address, out ImmutableArray<DeviceRouteEntry> entries)
                ? entries
                    .Select(a => a.OutputUniverseNumber / 4)
                    .Where(a => a < 2)
                    .Select(a => (byte)a)
                    .ToHashSet()
                : new();

            this.RefreshSetupNotes();
        }

        /// <summary>
        /// Marks which outputs need a USB source, and whether each can be tested.
        /// </summary>
        private void RefreshSetupNotes()
        {
            IReadOnlySet<byte>? usb = this.dinPixieUnit.UsbFedOutputs;
            IReadOnlySet<byte> driven = this.Send?.DrivenOutputs ?? new HashSet<byte>();
            IReadOnlySet<byte> savedUsb = this.UsbFedOutputs(this.savedValues);
            IReadOnlySet<byte> draftUsb = this.UsbFedOutputs(this.draftValues);

            foreach (DinPixieV2PortViewModel port in this.Ports)
            {
                // An output needs a USB source when it is routed or driven and the unit isn't
                // feeding it by USB. If the unit's USB set is unknown, nothing is flagged.
                port.NeedsUsbSource = usb is not null
                    && (this.routedOutputs.Contains(port.Output) || driven.Contains(port.Output))
                    && !usb.Contains(port.Output);

                // An output is testable when it is fed by USB now or in the saved values. If USB
                // is only in the draft, it is held over until the draft is saved.
                port.TestAvailability = usb is null
                    || usb.Contains(port.Output)
                    || savedUsb.Contains(port.Output)
                    ? DinPixieV2TestAvailability.Available
                    : draftUsb.Contains(port.Output)
                        ? DinPixieV2TestAvailability.HeldOverUsb
                        : DinPixieV2TestAvailability.NotRouted;
            }

            this.RefreshTestAvailability();
        }

        /// <summary>
        /// Points the send tab at the selected output, and says whether it can be tested
        /// there.
        /// </summary>
        private void RefreshTestAvailability()
        {
            // Called during construction before Send is assigned, and while no port is selected.
            // Both cases return early.
            if (this.Send is not { } send || this.SelectedPort is not { } selected)
            {
                return;
            }

            send.IsTargetAvailable = selected.TestAvailability is DinPixieV2TestAvailability.Available;

            // Only targets whose first port is the selected one are picked.
            if (send.Targets.FirstOrDefault(a => ReferenceEquals(a.Ports[0], selected)) is { } found)
            {
                send.SelectedTarget = found;
            }
        }

        /// <summary>
        /// Which outputs are given a USB stream in a set of values.
        /// </summary>
        private IReadOnlySet<byte> UsbFedOutputs(IReadOnlyDictionary<DinPixieConfigKey, uint> values)
        {
            // Revision 0 and an empty not-applicable set are used here, because only the values
            // themselves matter.
            return this.schema.UsbFedOutputs(new(0, values, new HashSet<DinPixieConfigKey>()));
        }
    }
}
