using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using DORMEREL.Devices.MessageFilters;
using Serilog;

namespace RALBENOR.Output.OutputDevices.ESP;

/// <summary>
/// Concrete implementation of <c>IMessageFilter</c> for ESP datagrams.
/// </summary>
public class EspMessageFilter : IMessageFilter, IEqualityComparer<IMessageFilter>, IEquatable<IMessageFilter> {
	private readonly int _messageSize;
	private readonly string _identifier;
	private readonly byte[] _bIdentifier;

	/// <summary>
	/// Constructs a new ESP message filter.
	/// </summary>
	/// <param name="identifier">ESP packet identifier eg. 'Art-Net'.</param>
	/// <param name="messageSize">ESP packet size - used for filter differentiation.</param>
	public EspMessageFilter(string identifier, int messageSize) {
		// The identifier must not be null and the size must not be negative. A size of 0 only
		// matches an empty datagram, and only if the identifier is also empty.
		Guard.IsNotNull(identifier);
		Guard.IsGreaterThanOrEqualTo(messageSize, 0);
		_identifier = identifier;
		// The identifier is encoded as ASCII once, here, because FindMessage compares it against
		// raw bytes on every datagram.
		_bIdentifier = Encoding.ASCII.GetBytes(Identifier);
		_messageSize = Convert.ToInt32(messageSize);
	}

	#region Interface implementation

	/// <summary>
	/// Effectively Gets the underlying private read only property.
	/// </summary>
	public int MessageSize => _messageSize;

	/// <summary>
	/// Effectively Gets the underlying private read only property.
	/// </summary>
	public string Identifier => _identifier;
	private byte[] _bID => _bIdentifier;

	#endregion

	#region IEqualityComparer

	/// <summary>
	/// Two ESP Filters are only equal if they have the same identifier and
	/// packet size.
	/// </summary>
	public bool Equals(IMessageFilter? x, IMessageFilter? y) {
		// Only two EspMessageFilter instances can be equal. Any other IMessageFilter, or null,
		// compares unequal even if it holds the same values.
		bool equals = false;
		if (x is EspMessageFilter x_filter && y is EspMessageFilter y_filter) {
			equals = EqualityComparer<string>.Default.Equals(x_filter.Identifier, y_filter.Identifier)
				&& (x_filter.MessageSize == y_filter.MessageSize);
		}
		return equals;
	}

	/// <summary>
	/// Returns true when the supplied filter checks for an ESP packet.
	/// </summary>
	public bool Equals(IMessageFilter? other) => Equals(this, other);

	#endregion

	/// <summary>
	/// ESP packets are identified by an ASCII identifier at the start of
	/// each datagram and are of particular sizes related to different
	/// Reply types so this MessageFilter only finds a match (full message)
	/// if these conditions are met.
	/// </summary>
	/// <param name="data">The data in which to attempt to find a match.</param>
	/// <returns>A tuple containing the matched start offset - or -1 indicating no
	/// match, and the matched end of the message.</returns>
	public (int, int) FindMessage(byte[] data) {
		(int, int) message = (-1, -1);
		// A match needs the exact length. Trailing bytes or a truncated datagram are rejected, not
		// trimmed.
		if (data != null && data.Length == MessageSize) {
			// Take is safe here because the length has already matched. The identifier is compared
			// as a prefix only, with no terminator check.
			if (data.Take(_bID.Length).SequenceEqual(_bID)) {
				// A match always spans the whole datagram, from offset 0 to MessageSize.
				message = (0, MessageSize);
			}
		}
		return message;
	}

	public int GetHashCode([DisallowNull] IMessageFilter obj) {
		return obj is not null ? obj.GetHashCode() : 0;
	}
}
