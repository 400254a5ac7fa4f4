/*
 * Holds an OCTO device's address and per-port pixel settings, and converts them to and from a flat
 * binary record. The record is the type byte, then four address bytes in reverse order. Next, for
 * each of two ports, comes a count byte followed by that many little-endian 16-bit universe
 * numbers. It ends with one byte each for the two pixel protocols and the two pixel orders.
 * FromBytes overwrites the instance from such a record and returns how many bytes it read, so a
 * caller can step through concatenated records; ToBytes writes the same layout. Equality, hashing,
 * text output and cloning all cover the same eight fields.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;

using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace DORMEREL.Devices.Ralbenor
{
    /// <summary>
    /// This class serializes an OCTO device's settings to/from bytes.
    /// </summary>
    public sealed class RalbenorOctoDeviceDescription : IRalbenorDormerelDeviceDescription, IEquatable<RalbenorOctoDeviceDescription>
    {
        /// <summary>
        /// Fixed type tag: FromBytes rejects records whose first byte differs, and ToBytes writes
        /// it first.
        /// </summary>
        private readonly RalbenorDormerelDeviceTypes _deviceType = RalbenorDormerelDeviceTypes.OCTO;
        /// <summary>
        /// Default address, kept until FromBytes or the setter replaces it.
        /// </summary>
        private IPAddress _ipAddress = IPAddress.Parse ("192.168.0.101");
        private ImmutableArrayWithValueSemantics<ushort> _universeNumbersForPort1 = [];
        private ImmutableArrayWithValueSemantics<ushort> _universeNumbersForPort2 = [];
        private LedStripType2 _pixelProtocolForPort1;
        private LedStripType2 _pixelProtocolForPort2;
        private PixelOrderingType _pixelOrderForPort1;
        private PixelOrderingType _pixelOrderForPort2;

        /// <summary>
        /// This is the same value on both sides of any comparison between two instances, so the
        /// type check in Equals always passes; it is also mixed into the hash.
        /// </summary>
        private Type EqualityType => typeof (RalbenorOctoDeviceDescription);

        public RalbenorDormerelDeviceTypes DeviceType => _deviceType;

        public IPAddress Ipv4Address { get => _ipAddress; set => _ipAddress = value; }

        public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort1 { get => _universeNumbersForPort1; set => _universeNumbersForPort1 = value; }
        public ImmutableArrayWithValueSemantics<ushort> UniverseNumbersForPort2 { get => _universeNumbersForPort2; set => _universeNumbersForPort2 = value; }
        public LedStripType2 PixelProtocolForPort1 { get => _pixelProtocolForPort1; set => _pixelProtocolForPort1 = value; }
        public LedStripType2 PixelProtocolForPort2 { get => _pixelProtocolForPort2; set => _pixelProtocolForPort2 = value; }
        public PixelOrderingType PixelOrderForPort1 { get => _pixelOrderForPort1; set => _pixelOrderForPort1 = value; }
        public PixelOrderingType PixelOrderForPort2 { get => _pixelOrderForPort2; set => _pixelOrderForPort2 = value; }

        public RalbenorOctoDeviceDescription () { }

        /// <summary>
        /// Parses the record but drops the returned length, so any bytes after the record are
        /// ignored.
        /// </summary>
        public RalbenorOctoDeviceDescription (byte[] bytes) => FromBytes (bytes);

        /// <summary>
        /// Reads from index 0 of the array, which is why the fabric passes a slice starting at the
        /// record. Properties are assigned as they are read, so a failure midway leaves the earlier
        /// ones already changed.
        /// </summary>
        public uint FromBytes (byte[] bytes)
        {
            using var ms = new MemoryStream (bytes);
            using var br = new BinaryReader (ms);

            var deviceType = br.ReadByte ();

            if (deviceType != (byte)DeviceType)
            {
                throw new InvalidOperationException ($"Expected device type {DeviceType}.");
            }

            // The stored order is reversed, so bytes 101, 0, 168, 192 become 192.168.0.101. If
            // fewer than four bytes remain, ReadBytes returns a shorter array and the IPAddress
            // constructor throws.
            var addrBytes = br.ReadBytes (4);
            Array.Reverse (addrBytes);
            Ipv4Address = new IPAddress (addrBytes);

            var universeCountForPort1 = br.ReadByte ();
            var universeNumbersForPort1 = new ushort[universeCountForPort1];

            // Each ReadUInt16 throws EndOfStreamException if the data ends before the count is
            // satisfied.
            for (var i = (byte)0; i < universeCountForPort1; i++)
            {
                universeNumbersForPort1[i] = br.ReadUInt16 ();
            }

            UniverseNumbersForPort1 = new ImmutableArrayWithValueSemantics<ushort> (universeNumbersForPort1);

            var universeCountForPort2 = br.ReadByte ();
            var universeNumbersForPort2 = new ushort[universeCountForPort2];

            for (var i = (byte)0; i < universeCountForPort2; i++)
            {
                universeNumbersForPort2[i] = br.ReadUInt16 ();
            }

            UniverseNumbersForPort2 = new ImmutableArrayWithValueSemantics<ushort> (universeNumbersForPort2);
            // The enum bytes are cast without checking that they name a defined member.
            PixelProtocolForPort1 = (LedStripType2)br.ReadByte ();
            PixelProtocolForPort2 = (LedStripType2)br.ReadByte ();
            PixelOrderForPort1 = (PixelOrderingType)br.ReadByte ();
            PixelOrderForPort2 = (PixelOrderingType)br.ReadByte ();

            // Position equals the bytes consumed, type byte included. It must be read before
            // Close, because Close also closes the stream.
            var position = Convert.ToUInt32 (ms.Position);
            br.Close ();

            return position;
        }

        /// <summary>
        /// Writes the fields in exactly the order FromBytes reads them, so the output round-trips.
        /// </summary>
        public byte[] ToBytes ()
        {
            using var ms = new MemoryStream ();
            using var br = new BinaryWriter (ms);

            br.Write ((byte)DeviceType);
            var addrBytes = Ipv4Address.GetAddressBytes ();
            Array.Reverse (addrBytes);
            br.Write (addrBytes);
            var universeNumbersForPort1 = UniverseNumbersForPort1;
            // Convert.ToByte throws OverflowException if a port has more than 255 universes,
            // before anything for that port is written.
            var universeCountForPort1 = Convert.ToByte (universeNumbersForPort1.Length);
            br.Write (universeCountForPort1);

            for (var i = 0; i < universeCountForPort1; i++)
            {
                // BinaryWriter writes each ushort little-endian, matching ReadUInt16 on the
                // reading side.
                br.Write (universeNumbersForPort1[i]);
            }

            var universeNumbersForPort2 = UniverseNumbersForPort2;
            var universeCountForPort2 = Convert.ToByte (universeNumbersForPort2.Length);
            br.Write (universeCountForPort2);

            for (var i = 0; i < universeCountForPort2; i++)
            {
                br.Write (universeNumbersForPort2[i]);
            }

            br.Write ((byte)PixelProtocolForPort1);
            br.Write ((byte)PixelProtocolForPort2);
            br.Write ((byte)PixelOrderForPort1);
            br.Write ((byte)PixelOrderForPort2);
            br.Close ();

            // MemoryStream.ToArray still works after the writer has closed the stream.
            return ms.ToArray ();
        }


        public override string ToString ()
        {
            var sb = new StringBuilder ();
            sb.Append (nameof (RalbenorOctoDeviceDescription) + " ");
            sb.Append ("{ ");
            if (PrintMembers (sb))
            {
                sb.Append (' ');
            }
            sb.Append ('}');
            return sb.ToString ();
        }

        private bool PrintMembers (StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack when
            // called very deep.
            RuntimeHelpers.EnsureSufficientExecutionStack ();
            builder.Append ("DeviceType = ");
            builder.Append (DeviceType.ToString ());
            builder.Append (", Ipv4Address = ");
            builder.Append (Ipv4Address);
            builder.Append (", UniverseNumbersForPort1 = ");
            // The universe lists are appended through their own ToString.
            builder.Append (UniverseNumbersForPort1);
            builder.Append (", UniverseNumbersForPort2 = ");
            builder.Append (UniverseNumbersForPort2);
            builder.Append (", PixelProtocolForPort1 = ");
            builder.Append (PixelProtocolForPort1.ToString ());
            builder.Append (", PixelProtocolForPort2 = ");
            builder.Append (PixelProtocolForPort2.ToString ());
            builder.Append (", PixelOrderForPort1 = ");
            builder.Append (PixelOrderForPort1.ToString ());
            builder.Append (", PixelOrderForPort2 = ");
            builder.Append (PixelOrderForPort2.ToString ());
            // Always true, so ToString always adds the space before the closing brace.
            return true;
        }

        public static bool operator != (RalbenorOctoDeviceDescription? left, RalbenorOctoDeviceDescription? right) => !(left == right);

        public static bool operator == (RalbenorOctoDeviceDescription? left, RalbenorOctoDeviceDescription? right)
        {
            // Two nulls are equal through ReferenceEquals; a null left with a non-null right is
            // unequal.
            return ReferenceEquals (left, right) || left is not null && left.Equals (right);
        }

        /// <summary>
        /// Combines the same fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode ()
        {
            // Each step multiplies the running hash by this constant before adding the next
            // field's hash, so the order of the fields affects the result.
            const int multiplier = -1521134295;

            var hash = EqualityComparer<Type>.Default.GetHashCode (EqualityType);
            hash = hash * multiplier + EqualityComparer<RalbenorDormerelDeviceTypes>.Default.GetHashCode (_deviceType);
            hash = hash * multiplier + EqualityComparer<IPAddress>.Default.GetHashCode (_ipAddress);
            hash = hash * multiplier + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode (_universeNumbersForPort1);
            hash = hash * multiplier + EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.GetHashCode (_universeNumbersForPort2);
            hash = hash * multiplier + EqualityComparer<LedStripType2>.Default.GetHashCode (_pixelProtocolForPort1);
            hash = hash * multiplier + EqualityComparer<LedStripType2>.Default.GetHashCode (_pixelProtocolForPort2);
            hash = hash * multiplier + EqualityComparer<PixelOrderingType>.Default.GetHashCode (_pixelOrderForPort1);
            hash = hash * multiplier + EqualityComparer<PixelOrderingType>.Default.GetHashCode (_pixelOrderForPort2);

            return hash;
        }

        /// <summary>
        /// Any object that is not this type becomes null here and compares unequal.
        /// </summary>
        public override bool Equals (object obj) => Equals (obj as RalbenorOctoDeviceDescription);

        public bool Equals (RalbenorOctoDeviceDescription? other)
        {
            return ReferenceEquals (this, other) ||
                   other is not null &&
                   EqualityType == other.EqualityType &&
                   EqualityComparer<RalbenorDormerelDeviceTypes>.Default.Equals (_deviceType, other._deviceType) &&
                   EqualityComparer<IPAddress>.Default.Equals (_ipAddress, other._ipAddress) &&
                   EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.Equals (_universeNumbersForPort1, other._universeNumbersForPort1) &&
                   EqualityComparer<ImmutableArrayWithValueSemantics<ushort>>.Default.Equals (_universeNumbersForPort2, other._universeNumbersForPort2) &&
                   EqualityComparer<LedStripType2>.Default.Equals (_pixelProtocolForPort1, other._pixelProtocolForPort1) &&
                   EqualityComparer<LedStripType2>.Default.Equals (_pixelProtocolForPort2, other._pixelProtocolForPort2) &&
                   EqualityComparer<PixelOrderingType>.Default.Equals (_pixelOrderForPort1, other._pixelOrderForPort1) &&
                   EqualityComparer<PixelOrderingType>.Default.Equals (_pixelOrderForPort2, other._pixelOrderForPort2);
        }



        /// <summary>Make a copy of current instance of the <see cref="RalbenorOctoDeviceDescription"/></summary>
        public RalbenorOctoDeviceDescription Clone ()
        {
            // Shallow copy: the new instance shares the address object and the universe
            // collections with this one.
            return new RalbenorOctoDeviceDescription (this);
        }

        /// <summary>Copy constructor</summary>
        private RalbenorOctoDeviceDescription (RalbenorOctoDeviceDescription original)
        {
            // Copies every field directly, including the readonly type tag, bypassing the setters.
            _deviceType = original._deviceType;
            _ipAddress = original._ipAddress;
            _universeNumbersForPort1 = original._universeNumbersForPort1;
            _universeNumbersForPort2 = original._universeNumbersForPort2;
            _pixelProtocolForPort1 = original._pixelProtocolForPort1;
            _pixelProtocolForPort2 = original._pixelProtocolForPort2;
            _pixelOrderForPort1 = original._pixelOrderForPort1;
            _pixelOrderForPort2 = original._pixelOrderForPort2;
        }
    }
}
