/*
 * Describes an Art-Net device by its universe count, universe addresses, IPv4 address and short
 * name, and converts that description to and from a compact byte layout. ToBytes writes one count
 * byte, then each universe address as a little-endian UInt16, then the address bytes produced by a
 * serializer taken from a device fabric, then the ASCII short name in at most 36 bytes. FromBytes
 * reads the same layout back and reports how many bytes it consumed. Equality, hashing and
 * ToString cover every stored value, including the serializer instance.
 */
using DORMEREL.Devices;
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

///<summary>
/// Represents a media mediaData implementation for the associated Art-Net device.
/// </summary>
public sealed class RalbenorArtNetDeviceDescription : IEquatable<RalbenorArtNetDeviceDescription>
{
    ///<summary>
    /// The maximum size allowed for both the <see cref="ShortName"/> field. (18 bytes).
    /// </summary>
    public const byte ShortNameMaxLength = 18;

    /// <summary>
    /// Represents the maximum size allowed for both the <see cref="FromBytes(byte[])"/> and <see cref="ToBytes"/> in bytes (87).
    /// </summary>
    public const int MaxBytesSize = 87;

    private byte numberOfUniverses;
    
    private Type CurrentClr => GetType();

    /// <inheritdoc cref="numberOfUniverses"/>
    public byte NumberOfUniverses { get => numberOfUniverses; private set => numberOfUniverses = value; }

    /// <inheritdoc cref="AddressOfUniverses"/>
    public Data.ImmutableListWithValueSemantics<ushort> AddressOfUniverses {
        get => field;
        private set
        {
            field = value;
        }
    } = new();
    
    /// <inheritdoc cref="Ipv4Address"/>
    public System.Net.IPAddress Ipv4Address {
        get => field;
        set
        {
            field = value;
        }
    } = System.Net.IPAddress.Parse("127.0.0.1");
    
    /// <inheritdoc cref="ShortName"/>
    public string ShortName {
        get => field;
        set
        {
            field = value;
        }
    } = string.Empty;

    /// <summary>
    /// Supplied by the device fabric; it alone decides the IPv4 address bytes in both directions.
    /// </summary>
    private readonly IGenericDataSerializer<System.Net.IPAddress> ipSerializer;

    public RalbenorArtNetDeviceDescription(
        IDeviceFabric? deviceFabric = null
        )
    {
        // A null fabric falls back to DeviceFabric.Instance; the other public constructors always
        // pass null, so they use it.
        deviceFabric ??= DeviceFabric.Instance;
        this.ipSerializer = deviceFabric.GetIpAddressSerializer();
    }

    /// <summary>
    /// The count is cast to byte, so values above 255 wrap (300 becomes 44), and the address list
    /// starts with that many zero entries.
    /// </summary>
    public RalbenorArtNetDeviceDescription(ushort numberOfUniverses) : this(deviceFabric: null)
    {
        this.NumberOfUniverses = (byte)numberOfUniverses;
        this.AddressOfUniverses = new(new ushort[this.NumberOfUniverses]);
    }

    public RalbenorArtNetDeviceDescription(ushort[] universes) : this(deviceFabric: null)
    {
        this.NumberOfUniverses = (byte)universes.Length;
        this.AddressOfUniverses = new(universes);
    }

    public RalbenorArtNetDeviceDescription(byte[] bytes) : this(deviceFabric: null)
    {
        FromBytes(bytes);
    }

    /// <summary>
    /// Skips the fabric lookup and reuses the source's serializer instance, which Equals and
    /// GetHashCode also compare.
    /// </summary>
    private RalbenorArtNetDeviceDescription(RalbenorArtNetDeviceDescription descriptor)
    {
        this.NumberOfUniverses = descriptor.NumberOfUniverses;
        this.AddressOfUniverses = descriptor.AddressOfUniverses;
        this.Ipv4Address = descriptor.Ipv4Address;
        this.ShortName = descriptor.ShortName;
        this.ipSerializer = descriptor.ipSerializer;
    }

    /// <summary>
    /// Creates a copy of this instance.
    /// </summary>
    public RalbenorArtNetDeviceDescription Clone()
    {
        return new RalbenorArtNetDeviceDescription(this);
    }

    /// <summary>
    /// Initializes the bytes from the given byte array to its fields, in the consumer format digestable by the meschine use case.
    /// </summary>
    /// <param name="bytes"></param>
    public uint FromBytes(byte[] bytes)
    {
        using var memoryStream = new System.IO.MemoryStream(bytes);
        using var reader = new System.IO.BinaryReader(memoryStream);

        byte numberOfUniverses = reader.ReadByte();
        this.NumberOfUniverses = numberOfUniverses;

        ushort[] addressOfUniverses = new ushort[numberOfUniverses];

        // The bound is the count just read; a truncated buffer makes ReadUInt16 throw
        // EndOfStreamException partway through, after NumberOfUniverses has already been updated.
        for (var universeOrdinal = (byte)0; universeOrdinal < this.NumberOfUniverses; universeOrdinal++)
        {
            addressOfUniverses[universeOrdinal] = reader.ReadUInt16();
        }

        this.AddressOfUniverses = new(addressOfUniverses);
        // How many bytes the address takes is decided by the serializer, not by this class.
        this.Ipv4Address = this.ipSerializer.Deserialize(reader);

        var list = new List<byte>();
        // Reads at most 18 * 2 = 36 bytes of name, stopping at the first zero byte, which is
        // consumed but not kept.
        for(var index = 0; index < ShortNameMaxLength * sizeof(char); index++)
        {
            var b = reader.ReadByte();
            if (b == (byte)'\0')
            {
                break;
            }
            list.Add(b);
        }

        this.ShortName = System.Text.Encoding.ASCII.GetString(list.ToArray());

        // The count includes the terminator: a name "Stage" plus its zero byte adds 6 bytes after
        // the address. Position is read before Close because closing the reader also closes the
        // stream.
        var bytesRead = Convert.ToUInt32(memoryStream.Position);;
        reader.Close();
        return bytesRead;
    }

    /// <summary>
    /// Returns the field representation in the meschine use case digestable format.
    /// </summary>
    public byte[] ToBytes()
    {
        using var memoryStream = new System.IO.MemoryStream();
        using var writer = new System.IO.BinaryWriter(memoryStream);

        writer.Write(this.NumberOfUniverses);

        foreach(var universe in AddressOfUniverses)
        {
            writer.Write(universe);
        }
        
        var bytes = this.ipSerializer.Serialize(this.Ipv4Address);
        writer.Write(bytes);

        var shortNameBytes = System.Text.Encoding.ASCII.GetBytes(this.ShortName);
        // Room for the name plus a terminator, capped at 36: "Stage" gives min(36, 6) = 6, while a
        // 40-character name gives 36 and is cut to its first 36 bytes.
        var size = Math.Min(ShortNameMaxLength * sizeof(char), shortNameBytes.Length + 1 /* make room for the terminator */);

        var buffer = new byte[size];

        Array.Copy(shortNameBytes, buffer, Math.Min(shortNameBytes.Length, size));

        // Only a shorter name gets an explicit zero; a name filling all 36 bytes is written
        // without one, and FromBytes then stops by length.
        if (size < (ShortNameMaxLength * sizeof(char)))
        {
            buffer[size - 1] = (byte)'\0';
        }
        
        
        writer.Write(buffer);

        // Closing flushes the writer; MemoryStream.ToArray still returns the contents after the
        // stream is closed.
        writer.Close();

        return memoryStream.ToArray();
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('{');
        sb.Append(nameof(RalbenorArtNetDeviceDescription));
        sb.Append(' ');
        
        if(PrintMembers(sb))
        {
            sb.Append(' ');
        }
        
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder stringBuilder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted instead of
        // overflowing.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append(nameof(NumberOfUniverses));
        stringBuilder.Append(" = ");
        stringBuilder.Append(this.NumberOfUniverses.ToString());
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(AddressOfUniverses));
        stringBuilder.Append(" = ");
        stringBuilder.Append(AddressOfUniverses);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(Ipv4Address));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Ipv4Address);
        stringBuilder.Append(", ");
        stringBuilder.Append(nameof(ShortName));
        stringBuilder.Append(" = ");
        stringBuilder.Append(ShortName);

        return true;
    }

    public static bool operator !=(RalbenorArtNetDeviceDescription? left, RalbenorArtNetDeviceDescription? right)
    {
        return !(left == right);
    }

    public static bool operator ==(RalbenorArtNetDeviceDescription? left, RalbenorArtNetDeviceDescription? right)
    {
        // The same reference or both null gives true; a null left with a non-null right gives
        // false without calling Equals.
        return ReferenceEquals(left, right) || ((left is not null) && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Folds the type and all five stored values, serializer included, so two objects that are
        // equal under Equals give the same hash.
        return ((((EqualityComparer<Type>.Default.GetHashCode(this.CurrentClr) * -1521134295 +
                    EqualityComparer<byte>.Default.GetHashCode(this.numberOfUniverses)) * -1521134295 +
                   EqualityComparer<Data.ImmutableListWithValueSemantics<ushort>>.Default.GetHashCode(AddressOfUniverses)) * -1521134295 +
                  EqualityComparer<System.Net.IPAddress>.Default.GetHashCode(this.Ipv4Address)) * -1521134295 +
                 EqualityComparer<string>.Default.GetHashCode(this.ShortName)) * -1521134295 +
                EqualityComparer<IGenericDataSerializer<System.Net.IPAddress>>.Default.GetHashCode(this.ipSerializer);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as RalbenorArtNetDeviceDescription);
    }

    public bool Equals(RalbenorArtNetDeviceDescription? other)
    {
        // Compares exact runtime type first, then count, addresses through the list type's own
        // equality, IP address, name ordinally and serializer; a clone matches because it shares
        // the serializer and address list.
        return ReferenceEquals(this, other) || (other is not null &&
               CurrentClr == other.CurrentClr &&
               EqualityComparer<byte>.Default.Equals(this.numberOfUniverses, other.numberOfUniverses) &&
               EqualityComparer<Data.ImmutableListWithValueSemantics<ushort>>.Default.Equals(AddressOfUniverses, other.AddressOfUniverses) &&
               EqualityComparer<System.Net.IPAddress>.Default.Equals(this.Ipv4Address, other.Ipv4Address) &&
               EqualityComparer<string>.Default.Equals(this.ShortName, other.ShortName) &&
               EqualityComparer<IGenericDataSerializer<System.Net.IPAddress>>.Default.Equals(this.ipSerializer, other.ipSerializer));
    }
}
