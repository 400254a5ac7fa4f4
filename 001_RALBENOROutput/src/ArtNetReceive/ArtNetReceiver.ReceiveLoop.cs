using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALBENOR.Utils;

namespace RALBENOR.Output.ArtNetReceive
{
    public sealed partial class ArtNetReceiver
    {
        /// <summary>
        /// Receives into the shared buffer until Stop clears the running flag; each datagram that
        /// parses as Art-Net is dispatched before the next receive overwrites the buffer.
        /// </summary>
        private void ReceiveLoop()
        {
            var socket = _socket;
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            while (_running && socket != null)
            {
                int length;
                try
                {
                    length = socket.ReceiveFrom(_buffer, ref remote);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    // The receive timeout only wakes the loop to look at the running flag.
                    continue;
                }
                catch (SocketException ex) when (_running && ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    // Stop closed the socket under the pending receive.
                    if (_running)
                        ClaudeDebugLog.Write($"⚠️ ArtNetReceiver receive fault: {ex.GetType().Name}: {ex.Message}");
                    break;
                }

                Interlocked.Increment(ref _received);

                if (!ArtNetPacketRef.TryParse(_buffer.AsSpan(0, length), (IPEndPoint)remote, out var packet))
                {
                    Interlocked.Increment(ref _dropped);
                    continue;
                }

                Dispatch(in packet);
            }
        }
    }
}
