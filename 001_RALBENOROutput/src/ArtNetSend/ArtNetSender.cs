/*
 * Sends ArtNet UDP packets from one broadcast-enabled IPv4 socket bound to a port the OS picks.
 * Send checks disposal and arguments, then passes the packet to SendTo. The broadcast and unicast
 * helpers only fix the destination port at 0x1936 before calling Send. Dispose closes the socket
 * once.
 */
using RALBENOR.Utils;
using System.Net;
using System.Net.Sockets;

namespace RALBENOR.Output.ArtNetSend;

public sealed class ArtNetSender : IArtNetSender, IDisposable
{
	private readonly Socket _socket;
	private volatile bool _disposed;

	public ArtNetSender()
	{
		// Let the OS assign a source port (0) instead of the ArtNet recipient port (0x1936).
		_socket = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		_socket.EnableBroadcast = true;
		_socket.Bind (new IPEndPoint (IPAddress.Any, 0));
		ClaudeDebugLog.Write ($"ArtNetSender bound to {_socket.LocalEndPoint}");
	}

	public void Send(byte[] packet, IPEndPoint destination)
	{
		// After Dispose, packets are dropped silently instead of reaching the closed socket, and
		// the argument checks are skipped too.
		if (_disposed)
		{
			return;
		}

		if (packet == null)
		{
			throw new ArgumentNullException(nameof(packet));
		}

		if (destination == null)
		{
			throw new ArgumentNullException(nameof(destination));
		}

		// Send errors are logged and swallowed, so one failing destination never throws to the
		// caller.
		try
		{
			_ = _socket.SendTo(packet, destination);
		}
		catch (Exception ex)
		{
			ClaudeDebugLog.Write ($"ArtNetSender.Send FAILED dest={destination} err={ex.GetType ().Name}: {ex.Message}");
		}
	}

	public void SendBroadcast(byte[] packet, IPAddress broadcastAddress)
		=> Send(packet, new IPEndPoint(broadcastAddress, 0x1936));

	public void SendUnicast(byte[] packet, IPAddress destinationAddress)
		=> Send(packet, new IPEndPoint(destinationAddress, 0x1936));

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;

		try
		{
			_socket?.Close();
		}
		catch
		{
			// Ignore close failures during shutdown.
		}

		_socket?.Dispose();
	}
}
