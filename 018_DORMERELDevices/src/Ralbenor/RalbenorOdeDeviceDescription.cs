/*
 * Holds an ODE device's address plus two ports' universe counts and numbers, and converts them to
 * and from a binary record. The address and the 16-bit numbers are encoded by serializers obtained
 * from a device fabric. The record is the type byte, the address, the two count bytes, then the
 * two universe numbers. FromBytes overwrites the instance and returns the bytes consumed so
 * records can be read back to back; ToBytes writes the same order. Equality and hashing use the
 * address and the four universe fields.
 */
using CommunityToolkit.Diagnostics;

using DORMEREL.Devices.Serialization;

using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace DORMEREL.Devices.Ralbenor
{
    public sealed class RalbenorOdeDeviceDescription : IRalbenorDormerelDeviceDescription, IEquatable<RalbenorOdeDeviceDescription>
    {
        /// <summary>
        /// Used as the leading byte of the record by both FromBytes and ToBytes.
        /// </summary>
        private readonly RalbenorDormerelDeviceTypes _deviceType;
        private IPAddress _ipAddress = IPAddress.Parse ("192.168.0.100");
        private byte _port1UniverseCount;
        private byte _port2UniverseCount;
        private ushort _universePort1;
        private ushort _universePort2;

        /// <summary>
        /// These serializers are fetched once at construction and shared by clones; the byte layout
        /// of the address and both universe numbers depends on them.
        /// </summary>
        private readonly IGenericDataSerializer<IPAddress> ipSerializer;
        private readonly IGenericDataSerializer<ushort> dataSerializer;

        public RalbenorDormerelDeviceTypes DeviceType => _deviceType;

        public IPAddress Ipv4Address { get => _ipAddress; set => _ipAddress = value; }
        public byte UniverseCountForPort1 { get => _port1UniverseCount; set => _port1UniverseCount = value; }
        public byte UniverseCountForPort2 { get => _port2UniverseCount; set => _port2UniverseCount = value; }
        public ushort UniverseNumberForPort1 { get => _universePort1; set => _universePort1 = value; }
        public ushort UniverseNumberForPort2 { get => _universePort2; set => _universePort2 = value; }

        /// <summary>
        /// Without a fabric, the shared DeviceFabric.Instance supplies the serializers. Every
        /// public constructor passes null, so that path is the one taken.
        /// </summary>
        private RalbenorOdeDeviceDescription (IDeviceFabric? deviceFabric = null)
        {
            deviceFabric ??= DeviceFabric.Instance;
            ipSerializer = deviceFabric.GetIpAddressSerializer ();
            dataSerializer = deviceFabric.GetUInt16ReverseSerializer ();
        }

        /// <summary>Create a default instance of <see cref="RalbenorOdeDeviceDescription"/></summary>
        public RalbenorOdeDeviceDescription () : this (deviceFabric: null) { }

        /// <summary>
        /// Parses the record and discards the consumed length.
        /// </summary>
        public RalbenorOdeDeviceDescription (byte[] bytes) : this (deviceFabric: null) => FromBytes (bytes);



        public uint FromBytes (byte[] bytes)
        {
            // Reads from index 0 of the array, so the record must start there.
            using var ms = new MemoryStream (bytes);
            using var br = new BinaryReader (ms);
            var deviceType = br.ReadByte ();

            if (deviceType != (byte)DeviceType)
            {
                // Throws ArgumentException, whereas the OCTO description throws
                // InvalidOperationException for the same mismatch.
                ThrowHelper.ThrowArgumentException ($"Expected device type {DeviceType}.");
            }

            // Fields are read in record order and assigned as they go, so a failure leaves the
            // earlier properties updated.
            Ipv4Address = ipSerializer.Deserialize (br);
            UniverseCountForPort1 = br.ReadByte ();
            UniverseCountForPort2 = br.ReadByte ();
            UniverseNumberForPort1 = dataSerializer.Deserialize (br);
            UniverseNumberForPort2 = dataSerializer.Deserialize (br);

            // Read before Close, since Close disposes the stream and Position would then throw.
            // The value counts the type byte too.
            var position = Convert.ToUInt32 (ms.Position);
            br.Close ();

            return position;
        }

        public byte[] ToBytes ()
        {
            using var ms = new MemoryStream ();
            using var br = new BinaryWriter (ms);

            br.Write ((byte)DeviceType);
            // Same field order as FromBytes, which round trips require.
            ipSerializer.SerializeTo (br, Ipv4Address);
            br.Write (UniverseCountForPort1);
            br.Write (UniverseCountForPort2);
            dataSerializer.SerializeTo (br, UniverseNumberForPort1);
            dataSerializer.SerializeTo (br, UniverseNumberForPort2);
            br.Close ();

            // ToArray remains valid after the stream is closed.
            return ms.ToArray ();
        }



        /// <summary>
        /// Compares the five settings only, not DeviceType; a null argument gives false.
        /// </summary>
        public bool Equals (RalbenorOdeDeviceDescription? other)
        {
            var equalsValue = !(other is null) &&
                               Ipv4Address.Equals (other.Ipv4Address) &&
                               UniverseCountForPort1.Equals (other.UniverseCountForPort1) &&
                               UniverseCountForPort2.Equals (other.UniverseCountForPort2) &&
                               UniverseNumberForPort1.Equals (other.UniverseNumberForPort1) &&
                               UniverseNumberForPort2.Equals (other.UniverseNumberForPort2);

            return equalsValue;
        }

        /// <summary>
        /// Hashes the same five values that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode () => HashCode.Combine (Ipv4Address, UniverseCountForPort1, UniverseCountForPort2, UniverseNumberForPort1, UniverseNumberForPort2);

        /// <summary>
        /// Same record-style text format as the OCTO description, listing DeviceType and the five
        /// settings.
        /// </summary>
        public override string ToString ()
        {
            var sb = new StringBuilder ();
            sb.Append (nameof (RalbenorOdeDeviceDescription) + " ");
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
            RuntimeHelpers.EnsureSufficientExecutionStack ();
            builder.Append ("DeviceType = ");
            builder.Append (DeviceType.ToString ());
            builder.Append (", Ipv4Address = ");
            builder.Append (Ipv4Address);
            builder.Append (", UniverseCountForPort1 = ");
            builder.Append (UniverseCountForPort1.ToString ());
            builder.Append (", UniverseCountForPort2 = ");
            builder.Append (UniverseCountForPort2.ToString ());
            builder.Append (", UniverseNumberForPort1 = ");
            builder.Append (UniverseNumberForPort1.ToString ());
            builder.Append (", UniverseNumberForPort2 = ");
            builder.Append (UniverseNumberForPort2.ToString ());
            return true;
        }

        public static bool operator != (RalbenorOdeDeviceDescription? left, RalbenorOdeDeviceDescription? right) => !(left == right);

        public static bool operator == (RalbenorOdeDeviceDescription? left, RalbenorOdeDeviceDescription? right)
        {
            // Two nulls are equal; otherwise a non-null left decides through Equals.
            return ReferenceEquals (left, right) || left is not null && left.Equals (right);
        }

        public override bool Equals (object obj) => Equals (obj as RalbenorOdeDeviceDescription);

        /// <summary>Make a copy of current instance of the <see cref="RalbenorOdeDeviceDescription"/></summary>
        public RalbenorOdeDeviceDescription Clone ()
        {
            // Shallow copy that shares the address object and both serializers with this instance.
            return new RalbenorOdeDeviceDescription (this);
        }

        /// <summary>Copy constructor</summary>
        private RalbenorOdeDeviceDescription (RalbenorOdeDeviceDescription original)
        {
            _deviceType = original._deviceType;
            _ipAddress = original._ipAddress;
            _port1UniverseCount = original._port1UniverseCount;
            _port2UniverseCount = original._port2UniverseCount;
            _universePort1 = original._universePort1;
            _universePort2 = original._universePort2;
            ipSerializer = original.ipSerializer;
            dataSerializer = original.dataSerializer;
        }
    }
}
