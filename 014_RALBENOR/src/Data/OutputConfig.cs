/*
 * Describes one output device and how it is addressed, as mutable properties. Members marked
 * XmlIgnore hold runtime or display state that XmlSerializer skips; the rest, including the
 * universe bindings, are what it writes. Equality lets a known device match a discovered one by
 * type, method and the identifying field for that method. It uses the hash over Address, Name and
 * Type as an early filter, so GetHashCode and Equals must change together.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace RALBENOR.Data;

public class OutputConfig : IOutputConfig
{
    public OutputConfig()
    {
    }

    private string _deviceId = string.Empty;
    private bool _canBeEnabledByUser = true;
    private bool _isConfigurable;
    private bool _isEnabled;
    private bool _isConnected;
    private ushort _universeCount;
    private bool _hasFootswitch;
    private bool _hasMidi;
    /// <summary>
    /// Both collections start empty rather than null and can be replaced whole through their
    /// setters.
    /// </summary>
    private ObservableCollection<UniverseBindingDescription> _universeBindings = new();
    private List<ushort> _outputUniverseNumbers = new();
    private string _name = string.Empty;
    private ushort _maxUniverse = 32767;
    private OutputMethod _method;
    private string _outputMethodDisplayOverride = string.Empty;
    private DeviceType _type;
    private string _deviceName = string.Empty;
    private string _address = string.Empty;
    private string _networkMask = string.Empty;
    private string _addressForOutput = string.Empty;
    private string _macAddress = string.Empty;
    private string _serialNumber = string.Empty;

    public string DeviceId { get => _deviceId; set => _deviceId = value; }
    [XmlIgnore]
    public bool CanBeEnabledByUser { get => _canBeEnabledByUser; set => _canBeEnabledByUser = value; }
    [XmlIgnore]
    public bool IsConfigurable { get => _isConfigurable; set => _isConfigurable = value; }
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    [XmlIgnore]
    public bool IsConnected { get => _isConnected; set => _isConnected = value; }
    public ushort UniverseCount { get => _universeCount; set => _universeCount = value; }
    public ObservableCollection<UniverseBindingDescription> UniverseBindings { get => _universeBindings; set => _universeBindings = value; }
    [XmlIgnore]
    public List<ushort> OutputUniverseNumbers { get => _outputUniverseNumbers; set => _outputUniverseNumbers = value; }
    public string Name { get => _name; set => _name = value; }
    [XmlIgnore]
    public ushort MaxUniverse { get => _maxUniverse; set => _maxUniverse = value; }
    [XmlIgnore]
    public bool HasFootswitch { get => _hasFootswitch; set => _hasFootswitch = value; }
    [XmlIgnore]
    public bool HasMidi { get => _hasMidi; set => _hasMidi = value; }
    public OutputMethod Method { get => _method; set => _method = value; }
    [XmlIgnore]
    public string OutputMethodDisplayOverride { get => _outputMethodDisplayOverride; set => _outputMethodDisplayOverride = value; }
    /// <summary>
    /// A non-empty display override wins. Otherwise the two Art-Net methods get short names, and
    /// any other member shows its enum name with underscores turned to spaces, so a member A_B
    /// shows as "A B". An undefined value yields an empty string. Because the property is get-only,
    /// XmlSerializer does not write it.
    /// </summary>
    public string OutputMethodName
    {
        get
        {
            if (OutputMethodDisplayOverride.Length > 0)
            {
                return OutputMethodDisplayOverride;
            }

            return Method switch
            {
                OutputMethod.ARTNET_BROADCAST => "Broadcast",
                OutputMethod.ARTNET_UNICAST => "Unicast",
                _ => Enum.GetName(typeof(OutputMethod), Method)?.Replace('_', ' ') ?? string.Empty,
            };
        }
    }

    public DeviceType Type { get => _type; set => _type = value; }
    public string DeviceName { get => _deviceName; set => _deviceName = value; }
    public string Address { get => _address; set => _address = value; }
    public string NetworkMask { get => _networkMask; set => _networkMask = value; }
    [XmlIgnore]
    public string AddressForOutput
    {
        get
        {
            if (!string.IsNullOrEmpty(_addressForOutput))
            { return _addressForOutput; }

            return Address;
        }
        set => _addressForOutput = value;
    }

    public string MacAddress { get => _macAddress; set => _macAddress = value; }
    public string SerialNumber { get => _serialNumber; set => _serialNumber = value; }

    // we'll use this to override the equality operator to check
    // whether the essential data is the same rather than the display-level stuff
    // this then allows us to compare a known device to a discovered device
    public override bool Equals(object? ob)
    {
        if (ob is not OutputConfig you) { return false; }
        if (Type != you.Type) { return false; }
        // The hash covers Address, Name and Type, so configs that differ in Address or Name are
        // rejected here, before the per-method check. Only a hash collision lets such configs
        // reach the switch.
        if (GetHashCode() != you.GetHashCode()) { return false; }
        if (Method != you.Method) { return false; }
        // Broadcast devices match on Address, unicast devices on MacAddress, and other methods on
        // Name, since Type and Method already agree by this point.
        return Method switch
        {
            OutputMethod.ARTNET_BROADCAST => Address == you.Address,
            OutputMethod.ARTNET_UNICAST => MacAddress == you.MacAddress,
            _ => Type == you.Type && Name == you.Name && Method == you.Method,
        };
    }

    public override int GetHashCode()
    {
        // HashCode.Combine is seeded per process, so this value differs between runs and must not
        // be stored.
        return HashCode.Combine(Address, Name, Type).GetHashCode();
    }

    public override string ToString()
    {
        // Only the first five universe numbers are shown, so universes 1 to 7 appear as (1, 2, 3,
        // 4, 5).
        string sFirst5 = string.Join(", ", OutputUniverseNumbers.Take(5));
        return $"{Name} : {Type} - {Method} - {Address}, ({sFirst5})";
    }

}
