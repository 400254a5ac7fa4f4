/*
 * Holds the configuration of one PixelatorMini device and converts it to and from a compact binary
 * form. The configuration is an IPv4 address plus, for each of eight output ports, a list of
 * universe numbers, a pixel protocol and a pixel order. FromBytes and ToBytes share one fixed
 * field order: a device-type byte, four reversed address bytes, eight length-prefixed universe
 * lists, eight protocol bytes and eight order bytes. A change to one of these methods must be
 * mirrored in the other, or round trips break. Equality, hashing and ToString follow the shape of
 * a C# record and cover the same set of fields. Clone builds a separate instance through a private
 * copy constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using RALBENOR.Data;
using RALBENOR.Data.Enums;

namespace DORMEREL.Devices.Ralbenor
{
	/// <summary>
	/// Equals(object) accepts only this sealed type, so a description of any other device type
	/// never compares equal to this one.
	/// </summary>
	public sealed class RalbenorPixelatorMiniDeviceDescription: IRalbenorDormerelDeviceDescription,
		IEquatable<RalbenorPixelatorMiniDeviceDescription>
	{
		/// <summary>
		/// Fixed at PixelatorMini by both the initializer and the byte constructor. FromBytes
		/// checks the first input byte against it, and ToBytes writes it as the first output byte.
		/// </summary>
		private readonly RalbenorDormerelDeviceTypes _DeviceType =
			RalbenorDormerelDeviceTypes.PixelatorMini;

		/// <summary>
		/// Stays IPAddress.Any until it is set or read from bytes. FromBytes replaces it with a new
		/// instance built from four bytes.
		/// </summary>
		private IPAddress _Ipv4Address =
			IPAddress.Any;

		/// <summary>
		/// Each port list starts empty, and an empty list serializes as a single zero count byte
		/// with no values after it. A list longer than 255 entries cannot be serialized, because
		/// ToBytes stores the count in one byte.
		/// </summary>
		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort1 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort2 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort3 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort4 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort5 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort6 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort7 =
			new();

		private ImmutableArrayWithValueSemantics<ushort> _UniverseNumbersForPort8 =
			new();

		/// <summary>
		/// Both public constructors leave these at the enum's zero value until they are set or read
		/// by FromBytes. Each is stored as one byte on the wire.
		/// </summary>
		private LedStripType2 _PixelProtocolForPort1;
		private LedStripType2 _PixelProtocolForPort2;
		private LedStripType2 _PixelProtocolForPort3;
		private LedStripType2 _PixelProtocolForPort4;
		private LedStripType2 _PixelProtocolForPort5;
		private LedStripType2 _PixelProtocolForPort6;
		private LedStripType2 _PixelProtocolForPort7;
		private LedStripType2 _PixelProtocolForPort8;

		/// <summary>
		/// The order fields follow the same rule, and they are serialized after all eight protocol
		/// bytes.
		/// </summary>
		private PixelOrderingType _PixelOrderForPort1;
		private PixelOrderingType _PixelOrderForPort2;
		private PixelOrderingType _PixelOrderForPort3;
		private PixelOrderingType _PixelOrderForPort4;
		private PixelOrderingType _PixelOrderForPort5;
		private PixelOrderingType _PixelOrderForPort6;
		private PixelOrderingType _PixelOrderForPort7;
		private PixelOrderingType _PixelOrderForPort8;

		/// <summary>
		/// Included in Equals and GetHashCode the way a record's contract is. Because the class is
		/// sealed, it always returns this type, so the contract check passes whenever the other
		/// instance is non-null.
		/// </summary>
		private Type EqualityContract =>
			typeof(RalbenorPixelatorMiniDeviceDescription);

		/// <inheritdoc />
		public RalbenorDormerelDeviceTypes DeviceType
		{
			get
			{
				return _DeviceType;
			}
		}

		/// <summary>
		/// The setter stores the reference as given without checks. ToBytes calls GetAddressBytes
		/// on this value, so it must be non-null before serializing.
		/// </summary>
		public IPAddress Ipv4Address
		{
			get
			{
				return _Ipv4Address;
			}
			set
			{
				_Ipv4Address = value;
			}
		}

		/// <summary>
		/// The universe setters replace the whole list and do no length check. A list of more than
		/// 255 entries is accepted here and only fails later, in ToBytes.
		/// </summary>
		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort1
		{
			get
			{
				return _UniverseNumbersForPort1;
			}
			set
			{
				_UniverseNumbersForPort1 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort2
		{
			get
			{
				return _UniverseNumbersForPort2;
			}
			set
			{
				_UniverseNumbersForPort2 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort3
		{
			get
			{
				return _UniverseNumbersForPort3;
			}
			set
			{
				_UniverseNumbersForPort3 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort4
		{
			get
			{
				return _UniverseNumbersForPort4;
			}
			set
			{
				_UniverseNumbersForPort4 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort5
		{
			get
			{
				return _UniverseNumbersForPort5;
			}
			set
			{
				_UniverseNumbersForPort5 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort6
		{
			get
			{
				return _UniverseNumbersForPort6;
			}
			set
			{
				_UniverseNumbersForPort6 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort7
		{
			get
			{
				return _UniverseNumbersForPort7;
			}
			set
			{
				_UniverseNumbersForPort7 = value;
			}
		}

		public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort8
		{
			get
			{
				return _UniverseNumbersForPort8;
			}
			set
			{
				_UniverseNumbersForPort8 = value;
			}
		}

		/// <summary>
		/// The protocol setters accept any enum value without validation. ToBytes writes each value
		/// as a single byte.
		/// </summary>
		public LedStripType2 PixelProtocolForPort1
		{
			get
			{
				return _PixelProtocolForPort1;
			}
			set
			{
				_PixelProtocolForPort1 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort2
		{
			get
			{
				return _PixelProtocolForPort2;
			}
			set
			{
				_PixelProtocolForPort2 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort3
		{
			get
			{
				return _PixelProtocolForPort3;
			}
			set
			{
				_PixelProtocolForPort3 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort4
		{
			get
			{
				return _PixelProtocolForPort4;
			}
			set
			{
				_PixelProtocolForPort4 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort5
		{
			get
			{
				return _PixelProtocolForPort5;
			}
			set
			{
				_PixelProtocolForPort5 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort6
		{
			get
			{
				return _PixelProtocolForPort6;
			}
			set
			{
				_PixelProtocolForPort6 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort7
		{
			get
			{
				return _PixelProtocolForPort7;
			}
			set
			{
				_PixelProtocolForPort7 = value;
			}
		}

		public LedStripType2 PixelProtocolForPort8
		{
			get
			{
				return _PixelProtocolForPort8;
			}
			set
			{
				_PixelProtocolForPort8 = value;
			}
		}

		/// <summary>
		/// The order setters follow the same rule as the protocol setters: no validation, and one
		/// byte each in ToBytes.
		/// </summary>
		public PixelOrderingType PixelOrderForPort1
		{
			get
			{
				return _PixelOrderForPort1;
			}
			set
			{
				_PixelOrderForPort1 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort2
		{
			get
			{
				return _PixelOrderForPort2;
			}
			set
			{
				_PixelOrderForPort2 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort3
		{
			get
			{
				return _PixelOrderForPort3;
			}
			set
			{
				_PixelOrderForPort3 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort4
		{
			get
			{
				return _PixelOrderForPort4;
			}
			set
			{
				_PixelOrderForPort4 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort5
		{
			get
			{
				return _PixelOrderForPort5;
			}
			set
			{
				_PixelOrderForPort5 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort6
		{
			get
			{
				return _PixelOrderForPort6;
			}
			set
			{
				_PixelOrderForPort6 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort7
		{
			get
			{
				return _PixelOrderForPort7;
			}
			set
			{
				_PixelOrderForPort7 = value;
			}
		}

		public PixelOrderingType PixelOrderForPort8
		{
			get
			{
				return _PixelOrderForPort8;
			}
			set
			{
				_PixelOrderForPort8 = value;
			}
		}


		/// <summary>
		///   Initializes a new instance of the
		///   <see cref="RalbenorPixelatorMiniDeviceDescription" />
		///   class.
		/// </summary>
		public RalbenorPixelatorMiniDeviceDescription()
		{
		}

		/// <summary>
		///   Initializes a new instance of the
		///   <see cref="RalbenorPixelatorMiniDeviceDescription" />
		///   class.
		/// </summary>
		/// <param name="bytes">
		///   The bytes.
		/// </param>
		public RalbenorPixelatorMiniDeviceDescription(Byte[] bytes)
		{
			// Resets each field to the same defaults the initializers use. FromBytes then
			// overwrites every one of them. If it throws, the exception leaves the constructor, so
			// no partly parsed instance is returned.
			_DeviceType = RalbenorDormerelDeviceTypes.PixelatorMini;
			this._Ipv4Address =
				IPAddress.Any;
			this._UniverseNumbersForPort1 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort2 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort3 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort4 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort5 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort6 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort7 =
				new ImmutableArrayWithValueSemantics<ushort>();
			this._UniverseNumbersForPort8 =
				new ImmutableArrayWithValueSemantics<ushort>();
			// Parsing runs last, after all the defaults are in place. A device-type byte other
			// than PixelatorMini makes FromBytes throw InvalidOperationException.
			FromBytes(bytes);
		}

		/// <inheritdoc />
		public UInt32 FromBytes(Byte[] bytes)
		{
			// The stream wraps the caller's array directly and reads from index 0. The description
			// must therefore begin at the first byte of the array.
			using var ms = new MemoryStream(bytes);
			using var reader = new BinaryReader(ms);
			// The type check runs before anything is assigned. A wrong first byte leaves every
			// property unchanged.
			if (reader.ReadByte() != ( Byte )DeviceType)
			{
				throw new InvalidOperationException($"Unable to serialize device description with device type '{nameof(RalbenorDormerelDeviceTypes.PixelatorMini)}' into a type '{DeviceType}' device configuration description.");
			}

			// The address is stored in reversed byte order, so reversing restores network order:
			// wire bytes 10, 1, 168, 192 become 192.168.1.10. At the end of input, ReadBytes
			// returns fewer than four bytes instead of throwing, and the IPAddress constructor
			// then rejects the short array.
			Byte[] ipBytes = reader.ReadBytes(4);
			Array.Reverse(ipBytes);
			this.Ipv4Address = new IPAddress(ipBytes);
			// Each port list is a one-byte count followed by that many UInt16 values, which
			// BinaryReader reads little-endian. For example, bytes 02, 01 00, 02 00 give port 1
			// the universes 1 and 2 and consume five bytes. If the input ends early, ReadByte or
			// ReadUInt16 throws EndOfStreamException, and the properties already assigned stay
			// changed.
			Byte port1Length = reader.ReadByte();
			UInt16[] port1Universes = new UInt16[port1Length];
			// A Byte counter is enough because the count is at most 255. With a count of 0 the
			// loop never runs, and an empty list is stored.
			for (Byte i = 0; i < port1Length; i++)
			{
				port1Universes[i] = reader.ReadUInt16();
			}

			// The local array goes to the wrapper and is not used again. The setter replaces the
			// previous port 1 list entirely.
			this.UniverseNumbersForPort1 = new ImmutableArrayWithValueSemantics<ushort>(port1Universes);
			// Ports 2 through 8 repeat the same count-then-values pattern in port order. That
			// order must match ToBytes exactly.
			Byte port2Length = reader.ReadByte();
			UInt16[] port2Universes = new UInt16[port2Length];
			for (Byte i = 0; i < port2Length; i++)
			{
				port2Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort2 = new ImmutableArrayWithValueSemantics<ushort>(port2Universes);
			Byte port3Length = reader.ReadByte();
			UInt16[] port3Universes = new UInt16[port3Length];
			for (Byte i = 0; i < port3Length; i++)
			{
				port3Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort3 = new ImmutableArrayWithValueSemantics<ushort>(port3Universes);
			Byte port4Length = reader.ReadByte();
			UInt16[] port4Universes = new UInt16[port4Length];
			for (Byte i = 0; i < port4Length; i++)
			{
				port4Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort4 = new ImmutableArrayWithValueSemantics<ushort>(port4Universes);
			Byte port5Length = reader.ReadByte();
			UInt16[] port5Universes = new UInt16[port5Length];
			for (Byte i = 0; i < port5Length; i++)
			{
				port5Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort5 = new ImmutableArrayWithValueSemantics<ushort>(port5Universes);
			Byte port6Length = reader.ReadByte();
			UInt16[] port6Universes = new UInt16[port6Length];
			for (Byte i = 0; i < port6Length; i++)
			{
				port6Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort6 = new ImmutableArrayWithValueSemantics<ushort>(port6Universes);
			Byte port7Length = reader.ReadByte();
			UInt16[] port7Universes = new UInt16[port7Length];
			for (Byte i = 0; i < port7Length; i++)
			{
				port7Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort7 = new ImmutableArrayWithValueSemantics<ushort>(port7Universes);
			Byte port8Length = reader.ReadByte();
			UInt16[] port8Universes = new UInt16[port8Length];
			for (Byte i = 0; i < port8Length; i++)
			{
				port8Universes[i] = reader.ReadUInt16();
			}

			this.UniverseNumbersForPort8 = new ImmutableArrayWithValueSemantics<ushort>(port8Universes);
			// After all eight lists come eight protocol bytes, one per port from 1 to 8. The cast
			// accepts any byte value, whether or not it names a defined LedStripType2 member.
			this.PixelProtocolForPort1 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort2 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort3 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort4 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort5 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort6 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort7 = ( LedStripType2 )reader.ReadByte();
			this.PixelProtocolForPort8 = ( LedStripType2 )reader.ReadByte();
			// Next come eight order bytes, read under the same rule. These are the last bytes
			// FromBytes consumes.
			this.PixelOrderForPort1 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort2 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort3 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort4 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort5 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort6 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort7 = ( PixelOrderingType )reader.ReadByte();
			this.PixelOrderForPort8 = ( PixelOrderingType )reader.ReadByte();
			// Position equals the number of bytes consumed, because reading began at 0. With all
			// ports empty this is 1 + 4 + 8 + 8 + 8 = 29 bytes, and each universe adds two, so two
			// universes on port 1 give 31. Trailing bytes are left unread, so the result tells a
			// caller where this description ends. The value is captured before Close because a
			// closed MemoryStream no longer reports its position.
			UInt32 bytesUsed = Convert.ToUInt32(ms.Position);
			reader.Close();
			return bytesUsed;
		}

		/// <inheritdoc />
		public Byte[] ToBytes()
		{
			// Builds the exact layout FromBytes expects, in the same order. The MemoryStream grows
			// as bytes are written.
			using var ms = new MemoryStream();
			using var writer = new BinaryWriter(ms);
			// The device-type byte comes first, so passing the output to FromBytes clears its type
			// check.
			writer.Write(( Byte )DeviceType);
			Byte[] ipBytes = this.Ipv4Address.GetAddressBytes();
			Array.Reverse(ipBytes);
			writer.Write(ipBytes);
			ImmutableArrayWithValueSemantics<ushort> port1Array = UniverseNumbersForPort1;
			// Convert.ToByte throws OverflowException when a port holds more than 255 universes.
			// Serialization then fails instead of writing a wrong count.
			Byte port1ArrayLength = Convert.ToByte(port1Array.Length);
			writer.Write(port1ArrayLength);
			for (Int32 i = 0; i < port1Array.Length; i++)
			{
				// BinaryWriter writes each ushort as two little-endian bytes, so universe 258
				// becomes 02 01.
				writer.Write(port1Array[i]);
			}

			// Ports 2 to 8 read the length from the property directly. They still produce the same
			// count-then-values bytes as port 1.
			Byte port2ArrayLength = Convert.ToByte(this.UniverseNumbersForPort2.Length);
			writer.Write(port2ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port2Array = this.UniverseNumbersForPort2;
			for (Int32 i = 0; i < port2Array.Length; i++)
			{
				writer.Write(port2Array[i]);
			}

			Byte port3ArrayLength = Convert.ToByte(this.UniverseNumbersForPort3.Length);
			writer.Write(port3ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port3Array = this.UniverseNumbersForPort3;
			for (Int32 i = 0; i < port3Array.Length; i++)
			{
				writer.Write(port3Array[i]);
			}

			Byte port4ArrayLength = Convert.ToByte(this.UniverseNumbersForPort4.Length);
			writer.Write(port4ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port4Array = this.UniverseNumbersForPort4;
			for (Int32 i = 0; i < port4Array.Length; i++)
			{
				writer.Write(port4Array[i]);
			}

			Byte port5ArrayLength = Convert.ToByte(this.UniverseNumbersForPort5.Length);
			writer.Write(port5ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port5Array = this.UniverseNumbersForPort5;
			for (Int32 i = 0; i < port5Array.Length; i++)
			{
				writer.Write(port5Array[i]);
			}

			Byte port6ArrayLength = Convert.ToByte(this.UniverseNumbersForPort6.Length);
			writer.Write(port6ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port6Array = this.UniverseNumbersForPort6;
			for (Int32 i = 0; i < port6Array.Length; i++)
			{
				writer.Write(port6Array[i]);
			}

			Byte port7ArrayLength = Convert.ToByte(this.UniverseNumbersForPort7.Length);
			writer.Write(port7ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port7Array = this.UniverseNumbersForPort7;
			for (Int32 i = 0; i < port7Array.Length; i++)
			{
				writer.Write(port7Array[i]);
			}

			Byte port8ArrayLength = Convert.ToByte(this.UniverseNumbersForPort8.Length);
			writer.Write(port8ArrayLength);
			ImmutableArrayWithValueSemantics<ushort> port8Array = this.UniverseNumbersForPort8;
			for (Int32 i = 0; i < port8Array.Length; i++)
			{
				writer.Write(port8Array[i]);
			}
			
			// Eight protocol bytes follow, then eight order bytes, each in port order from 1 to 8.
			// Each enum value is written as a single byte, matching the single ReadByte per value
			// in FromBytes.
			writer.Write(( Byte )this.PixelProtocolForPort1);
			writer.Write(( Byte )this.PixelProtocolForPort2);
			writer.Write(( Byte )this.PixelProtocolForPort3);
			writer.Write(( Byte )this.PixelProtocolForPort4);
			writer.Write(( Byte )this.PixelProtocolForPort5);
			writer.Write(( Byte )this.PixelProtocolForPort6);
			writer.Write(( Byte )this.PixelProtocolForPort7);
			writer.Write(( Byte )this.PixelProtocolForPort8);
			writer.Write(( Byte )this.PixelOrderForPort1);
			writer.Write(( Byte )this.PixelOrderForPort2);
			writer.Write(( Byte )this.PixelOrderForPort3);
			writer.Write(( Byte )this.PixelOrderForPort4);
			writer.Write(( Byte )this.PixelOrderForPort5);
			writer.Write(( Byte )this.PixelOrderForPort6);
			writer.Write(( Byte )this.PixelOrderForPort7);
			writer.Write(( Byte )this.PixelOrderForPort8);
			// ToArray returns only the bytes written, not the stream's spare capacity. Its length
			// therefore equals the count FromBytes returns when it reads this array back.
			return ms.ToArray();
		}

		/// <inheritdoc />
		public override String ToString()
		{
			// Produces record-style text of the form "RalbenorPixelatorMiniDeviceDescription {
			// DeviceType = PixelatorMini, Ipv4Address = ..., ... }" with every field included.
			StringBuilder builder = new();
			builder.Append("RalbenorPixelatorMiniDeviceDescription");
			builder.Append(" { ");
			// PrintMembers always returns true, so a space always separates the last member from
			// the closing brace.
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');
			return builder.ToString();
		}

		/// <summary>
		/// Appends every field as a "Name = value" pair, separated by ", " with no trailing
		/// separator, in the same order used for serialization. The address and universe lists go
		/// through StringBuilder.Append(object), which uses their own ToString.
		/// </summary>
		private Boolean PrintMembers(StringBuilder builder)
		{
			builder.Append("DeviceType = ");
			builder.Append(this.DeviceType.ToString());
			builder.Append(", ");
			builder.Append("Ipv4Address = ");
			builder.Append(this.Ipv4Address);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort1 = ");
			builder.Append(this.UniverseNumbersForPort1);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort2 = ");
			builder.Append(this.UniverseNumbersForPort2);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort3 = ");
			builder.Append(this.UniverseNumbersForPort3);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort4 = ");
			builder.Append(this.UniverseNumbersForPort4);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort5 = ");
			builder.Append(this.UniverseNumbersForPort5);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort6 = ");
			builder.Append(this.UniverseNumbersForPort6);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort7 = ");
			builder.Append(this.UniverseNumbersForPort7);
			builder.Append(", ");
			builder.Append("UniverseNumbersForPort8 = ");
			builder.Append(this.UniverseNumbersForPort8);
			builder.Append(", ");
			builder.Append("PixelProtocolForPort1 = ");
			builder.Append(this.PixelProtocolForPort1.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort2 = ");
			builder.Append(this.PixelProtocolForPort2.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort3 = ");
			builder.Append(this.PixelProtocolForPort3.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort4 = ");
			builder.Append(this.PixelProtocolForPort4.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort5 = ");
			builder.Append(this.PixelProtocolForPort5.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort6 = ");
			builder.Append(this.PixelProtocolForPort6.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort7 = ");
			builder.Append(this.PixelProtocolForPort7.ToString());
			builder.Append(", ");
			builder.Append("PixelProtocolForPort8 = ");
			builder.Append(this.PixelProtocolForPort8.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort1 = ");
			builder.Append(this.PixelOrderForPort1.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort2 = ");
			builder.Append(this.PixelOrderForPort2.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort3 = ");
			builder.Append(this.PixelOrderForPort3.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort4 = ");
			builder.Append(this.PixelOrderForPort4.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort5 = ");
			builder.Append(this.PixelOrderForPort5.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort6 = ");
			builder.Append(this.PixelOrderForPort6.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort7 = ");
			builder.Append(this.PixelOrderForPort7.ToString());
			builder.Append(", ");
			builder.Append("PixelOrderForPort8 = ");
			builder.Append(this.PixelOrderForPort8.ToString());
			return true;
		}

		/// <summary>Determines whether the specified objects are not equal.</summary>
		public static Boolean operator !=(RalbenorPixelatorMiniDeviceDescription left,
			RalbenorPixelatorMiniDeviceDescription right)
		{
			// Defined through the == operator, so the two operators can never disagree.
			return !( left == right );
		}

		/// <summary>Determines whether the specified objects are equal.</summary>
		public static Boolean operator ==(RalbenorPixelatorMiniDeviceDescription left,
			RalbenorPixelatorMiniDeviceDescription right)
		{
			// The reference check makes two nulls equal. The null test keeps a null left operand
			// from calling Equals, so a null left with a non-null right gives false.
			return (object)left == right || ( ( left is not null ) && left.Equals(right) );
		}

		/// <inheritdoc />
		public override Int32 GetHashCode()
		{
			// Combines field hashes as h = h * -1521134295 + next, starting from the
			// EqualityContract hash. The multiplications overflow and wrap in an unchecked
			// context. It covers exactly the fields Equals compares, so any new field must be
			// added to both. Every property has a setter, so changing one after the instance is
			// placed in a hash-based collection changes its hash, and the collection can no longer
			// find it.
			return (((((((((((((((((((((((((
				EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract)
				* -1521134295 + EqualityComparer<RalbenorDormerelDeviceTypes>.Default.GetHashCode(_DeviceType))
				* -1521134295 + EqualityComparer<IPAddress>.Default.GetHashCode(_Ipv4Address))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort1))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort2))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort3))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort4))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort5))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort6))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort7))
				* -1521134295 + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode(_UniverseNumbersForPort8))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort1))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort2))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort3))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort4))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort5))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort6))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort7))
				* -1521134295 + EqualityComparer<LedStripType2>.Default.GetHashCode(_PixelProtocolForPort8))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort1))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort2))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort3))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort4))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort5))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort6))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort7))
				* -1521134295 + EqualityComparer<PixelOrderingType>.Default.GetHashCode(_PixelOrderForPort8);
		}

		/// <inheritdoc />
		public override Boolean Equals(object obj)
		{
			// The as cast turns null, or any object of another type, into null, which
			// Equals(other) then rejects.
			return this.Equals(obj as RalbenorPixelatorMiniDeviceDescription);
		}

		/// <inheritdoc />
		public Boolean Equals(RalbenorPixelatorMiniDeviceDescription other)
		{
			// Returns true at once for the same reference. Otherwise it compares each field with
			// its default comparer, so IPAddress is compared by address value through its Equals
			// override, and the universe lists through their own equality. The first differing
			// field makes the result false.
			return ( (object)this == other )
					|| ( other is not null &&
						this.EqualityContract == other.EqualityContract &&
						EqualityComparer<RalbenorDormerelDeviceTypes>.Default
							.Equals(_DeviceType, other._DeviceType) &&
						EqualityComparer<IPAddress>.Default
							.Equals(_Ipv4Address, other._Ipv4Address) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort1, other._UniverseNumbersForPort1) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort2, other._UniverseNumbersForPort2) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort3, other._UniverseNumbersForPort3) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort4, other._UniverseNumbersForPort4) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort5, other._UniverseNumbersForPort5) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort6, other._UniverseNumbersForPort6) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort7, other._UniverseNumbersForPort7) &&
						EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default
							.Equals(_UniverseNumbersForPort8, other._UniverseNumbersForPort8) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort1, other._PixelProtocolForPort1) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort2, other._PixelProtocolForPort2) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort3, other._PixelProtocolForPort3) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort4, other._PixelProtocolForPort4) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort5, other._PixelProtocolForPort5) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort6, other._PixelProtocolForPort6) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort7, other._PixelProtocolForPort7) &&
						EqualityComparer<LedStripType2>.Default
							.Equals(_PixelProtocolForPort8, other._PixelProtocolForPort8) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort1, other._PixelOrderForPort1) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort2, other._PixelOrderForPort2) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort3, other._PixelOrderForPort3) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort4, other._PixelOrderForPort4) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort5, other._PixelOrderForPort5) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort6, other._PixelOrderForPort6 )
						&& EqualityComparer<PixelOrderingType>.Default.Equals(
								_PixelOrderForPort7, other._PixelOrderForPort7 ) &&
						EqualityComparer<PixelOrderingType>.Default
							.Equals(_PixelOrderForPort8, other._PixelOrderForPort8 ) );
		}

		/// <summary>
		/// Returns a new instance with the same field values. Setting a property on either instance
		/// afterwards does not affect the other, because the setters replace the field rather than
		/// modify the shared object.
		/// </summary>
		public RalbenorPixelatorMiniDeviceDescription Clone()
		{
			return new RalbenorPixelatorMiniDeviceDescription(this);
		}

		/// <summary>
		/// Private, so Clone is the only way to use it. It copies field by field, and the copy
		/// shares the same IPAddress and universe-list instances with the original.
		/// </summary>
		private RalbenorPixelatorMiniDeviceDescription(
			RalbenorPixelatorMiniDeviceDescription original)
		{
			// A readonly field may be assigned in a constructor, so the copy keeps the original's
			// device type.
			_DeviceType = original._DeviceType;
			_Ipv4Address = original._Ipv4Address;
			_UniverseNumbersForPort1 = original._UniverseNumbersForPort1;
			_UniverseNumbersForPort2 = original._UniverseNumbersForPort2;
			_UniverseNumbersForPort3 = original._UniverseNumbersForPort3;
			_UniverseNumbersForPort4 = original._UniverseNumbersForPort4;
			_UniverseNumbersForPort5 = original._UniverseNumbersForPort5;
			_UniverseNumbersForPort6 = original._UniverseNumbersForPort6;
			_UniverseNumbersForPort7 = original._UniverseNumbersForPort7;
			_UniverseNumbersForPort8 = original._UniverseNumbersForPort8;
			_PixelProtocolForPort1 = original._PixelProtocolForPort1;
			_PixelProtocolForPort2 = original._PixelProtocolForPort2;
			_PixelProtocolForPort3 = original._PixelProtocolForPort3;
			_PixelProtocolForPort4 = original._PixelProtocolForPort4;
			_PixelProtocolForPort5 = original._PixelProtocolForPort5;
			_PixelProtocolForPort6 = original._PixelProtocolForPort6;
			_PixelProtocolForPort7 = original._PixelProtocolForPort7;
			_PixelProtocolForPort8 = original._PixelProtocolForPort8;
			_PixelOrderForPort1 = original._PixelOrderForPort1;
			_PixelOrderForPort2 = original._PixelOrderForPort2;
			_PixelOrderForPort3 = original._PixelOrderForPort3;
			_PixelOrderForPort4 = original._PixelOrderForPort4;
			_PixelOrderForPort5 = original._PixelOrderForPort5;
			_PixelOrderForPort6 = original._PixelOrderForPort6;
			_PixelOrderForPort7 = original._PixelOrderForPort7;
			_PixelOrderForPort8 = original._PixelOrderForPort8;
		}
	}
}
