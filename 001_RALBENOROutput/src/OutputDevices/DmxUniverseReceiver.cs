/*
 * Connects a USB DMX device to a universe listener and keeps the device reporting incoming DMX
 * changes. Setting UniverseListener swaps the registration on the device. StartAsync starts a
 * background re-arm loop and then sends a packet request. The loop runs on the receiver's own
 * token source, so Dispose is what stops it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices.Data;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.OutputDevices
{
    public sealed class DmxUniverseReceiver(IDmxUsbDevice dmxDevice) : IUniverseReceiver, IDisposable
    {
        [SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Local", Justification = "<Pending>")]
        private readonly IDmxUsbDevice _dmxDevice = dmxDevice ?? throw new ArgumentNullException(nameof(dmxDevice));

        private IUniverseListener? _universeListener;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public IUniverseListener? UniverseListener
        {
            get => _universeListener;
            // The old listener is removed before the new one is added, so one listener set through
            // this property is registered at a time. Assigning null only detaches, and assigning
            // the same instance removes it and adds it again.
            set
            {
                if (_universeListener is not null)
                    _dmxDevice.RemoveListener(_universeListener);

                _universeListener = value;

                if (_universeListener is not null)
                    _dmxDevice.AddListener(_universeListener);
            }
        }

        /// <summary>
        /// Stops the re-arm loop, and detaches the listener when one is set.
        /// </summary>
        public void Dispose()
        {
            // Cancelling makes the loop's pending Task.Delay throw, which ends OnUniverseChanged.
            // The listener is detached from the device but stays assigned to the property.
            _cancellationTokenSource.Cancel();
            // ReSharper disable once InvertIf
            if (UniverseListener is not null)
            {
                _dmxDevice.RemoveListener(UniverseListener);
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // This call is not awaited, so the loop keeps running after StartAsync returns. It
            // takes the receiver's token, not cancellationToken, which bounds only the packet
            // request below.
            OnUniverseChanged(_cancellationTokenSource.Token);

            await _dmxDevice.SendDmxPacketRequestAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task OnUniverseChanged(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Re-arms change reporting for universe one every 191 ms while running. A failed
                // request is logged and made again on the next tick, so only disposal ends the loop.
                try
                {
                    // The exception filter lets exceptions through once cancellation is requested,
                    // so a request cut short by Dispose ends the loop instead of being logged.
                    await _dmxDevice.SetReceiveDmxOnChangeAsync(ReceiveDmxOnChangeOptions.SendOnChangeOnly, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    SerilogLogger.Instance.LogException(e);
                }

                await Task.Delay(191, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
