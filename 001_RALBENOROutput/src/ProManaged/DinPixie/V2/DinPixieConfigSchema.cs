/*
 * Turns the device configuration JSON, read from an embedded resource or passed in as text, into
 * an immutable object. That object holds device identity, named value lists, settings and presets.
 * Parsing is strict: each field goes through a typed reader that first checks its parent is a JSON
 * object, then checks the field's kind and range, and throws InvalidDataException naming the field
 * on the first mismatch. After parsing, the instance methods combine the lists and settings with
 * caller-supplied current values, keyed by setting id and output number, to find list items,
 * stream geometry and the outputs fed from the "usb" source.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

using System.IO;
using System.Text.Json;

/// <summary>Parsed view of the DinPixie-generated JSON configuration schema.</summary>
public sealed class DinPixieConfigSchema {
    /// <summary>Name of the bundled schema resource.</summary>
    public const string ResourceName = "DinPixie.V2.din_pixie_config_schema.json";
    /// <summary>Schema version accepted by this assembly.</summary>
    public const int SupportedSchemaVersion = 1;
    /// <summary>Key of the USB source setting.</summary>
    public const string UsbSourceKey = "source.usb";
    /// <summary>Key of the primary source setting.</summary>
    public const string SourcePrimaryKey = "source.primary";
    /// <summary>Key of the fallback source setting.</summary>
    public const string SourceFallbackKey = "source.fallback";
    /// <summary>Key of the show source setting.</summary>
    public const string ShowSourceKey = "source.show";
    /// <summary>Key of the first show universe setting.</summary>
    public const string ShowFirstUniverseKey = "show.first_universe";
    /// <summary>Key of the show universe count setting.</summary>
    public const string ShowUniverseCountKey = "show.universe_count";
    /// <summary>Key of the output protocol setting.</summary>
    public const string ProtocolKey = "output.protocol";
    /// <summary>Key of the output colour order setting.</summary>
    public const string OrderKey = "output.order";
    /// <summary>Key of the DMX pixel count setting.</summary>
    public const string PixelCountKey = "dmx.pixel_count";

    /// <summary>
    /// Private, so instances come only from Parse, which validates every argument before calling
    /// it.
    /// </summary>
    private DinPixieConfigSchema(
            int schemaVersion,
            string product,
            byte firmwareMajor,
            byte firmwareMinor,
            byte firmwareBeta,
            uint schemaHash,
            int outputs,
            IReadOnlyDictionary<string, IReadOnlyList<DinPixieListItem>> lists,
            IReadOnlyList<DinPixieSetting> settings,
            IReadOnlyList<DinPixiePreset> presets) =>
        (SchemaVersion, Product, FirmwareMajor, FirmwareMinor, FirmwareBeta, SchemaHash, Outputs, Lists, Settings, Presets) =
        (schemaVersion, product, firmwareMajor, firmwareMinor, firmwareBeta, schemaHash, outputs, lists, settings, presets);

    /// <summary>JSON schema version.</summary>
    public int SchemaVersion { get; }
    /// <summary>Product identifier.</summary>
    public string Product { get; }
    /// <summary>Firmware major version.</summary>
    public byte FirmwareMajor { get; }
    /// <summary>Firmware minor version.</summary>
    public byte FirmwareMinor { get; }
    /// <summary>Firmware beta version.</summary>
    public byte FirmwareBeta { get; }
    /// <summary>Firmware schema hash.</summary>
    public uint SchemaHash { get; }
    /// <summary>Number of logical outputs on the device.</summary>
    public int Outputs { get; }
    /// <summary>Selectable value lists by key.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<DinPixieListItem>> Lists { get; }
    /// <summary>Device settings in schema order.</summary>
    public IReadOnlyList<DinPixieSetting> Settings { get; }
    /// <summary>Setting presets in schema order.</summary>
    public IReadOnlyList<DinPixiePreset> Presets { get; }

    /// <summary>Finds a setting by firmware identifier.</summary>
    public DinPixieSetting? FindSetting(ushort id) => Settings.FirstOrDefault(setting => setting.Id == id);

    /// <summary>Computes stream geometry from the current logical values.</summary>
    public DinPixieStreamGeometry? StreamGeometry(IReadOnlyDictionary<DinPixieConfigKey, uint> values, byte output)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every lookup must succeed or the method returns null. Both settings need a current value
        // for this output, and each value must match an item in the setting's list. The
        // strip-width item must define Colours, and StreamBytes must yield a byte count.
        if (ListItem("source.baud") is not { } baudItem
            || ListItem("source.strip_width") is not { Colours: int colours }
            || StreamBytes(baudItem) is not int retainedBytes)
            return null;

        var geometry = new DinPixieStreamGeometry(0, colours, retainedBytes);
        // The geometry is built first so its computed PixelsPerUniverse can be read, then copied
        // with Pixels set to four times that figure.
        return geometry with { Pixels = 4 * geometry.PixelsPerUniverse };

        // Resolves the byte count of the baud item. A direct Bytes value wins. Otherwise BytesFrom
        // names another setting whose current value picks an item in that setting's list, and that
        // item's Bytes is used. For example, BytesFrom 7 with setting 7 set to value 2 returns the
        // Bytes of the item whose Value is 2. Only one level is followed.
        int? StreamBytes(DinPixieListItem item)
        {
            if (item.Bytes is { } bytes)
                return bytes;
            if (item.BytesFrom is not { } id || FindSetting(id) is not { } setting)
                return null;
            return SettingItem(setting)?.Bytes;
        }

        DinPixieListItem? ListItem(string key)
        {
            // Settings are matched by their textual key, not by firmware id. The first match wins.
            if (Settings.FirstOrDefault(candidate => candidate.Key == key) is not { } setting)
                return null;
            return SettingItem(setting);
        }

        DinPixieListItem? SettingItem(DinPixieSetting setting)
        {
            // Reads the `values` and `output` captured from StreamGeometry, so the same item
            // lookup applies to both the direct and the indirect paths.
            if (!Lists.TryGetValue(setting.List, out var items) || !values.TryGetValue(new DinPixieConfigKey(setting.Id, output), out var value))
                return null;
            return items.FirstOrDefault(item => item.Value == value);
        }
    }

    /// <summary>Gets outputs connected to USB or ArtNet.</summary>
    public IReadOnlySet<byte> UsbFedOutputs(DinPixieConfigValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var usedOutputs = new HashSet<byte>();
        // The "usb" item is looked up separately in each setting's own list, because the two
        // settings may use different lists with different numeric values.
        foreach (var key in new[] { "source.usb", "source.artnet" })
        {
            // A key whose setting, list or "usb" item is missing is skipped rather than treated as
            // an error.
            if (Settings.FirstOrDefault(setting => setting.Key == key) is { } setting
                && Lists.TryGetValue(setting.List, out var items)
                && items.FirstOrDefault(item => item.Key == "usb") is { } usbItem)
            {
                // Each stored value is compared numerically with the "usb" item's Value. The set
                // collapses outputs that match under both settings into one entry.
                foreach (var ((id, output), item) in values.Values)
                    if (id == setting.Id && (int)item == usbItem.Value)
                        usedOutputs.Add(output);
            }
        }
        return usedOutputs;
    }

    /// <summary>Loads the schema embedded in this assembly.</summary>
    public static DinPixieConfigSchema LoadBundled()
    {
        // A missing resource is a packaging problem, not bad data, so it raises
        // InvalidOperationException rather than InvalidDataException.
        using var stream = typeof(DinPixieConfigSchema).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("DinPixie V2 configuration schema resource is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>Parses DinPixie-generated configuration JSON.</summary>
    public static DinPixieConfigSchema Parse(string json)
    {
        JsonDocument document;
        // Wraps JSON syntax errors so callers only need to handle InvalidDataException for bad
        // schema content.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException ex) { throw new InvalidDataException("DinPixie V2 configuration schema is not valid JSON.", ex); }
        // JsonElement values are invalid once the document is disposed. Every ToList below
        // materialises the parsed data while the document is still open.
        using (document)
        {
            var root = document.RootElement;
            // The version is checked before any other field, so a schema in a different format
            // fails with a version message instead of a field error.
            var version = Int(root, "schema_version", ".");
            if (version != SupportedSchemaVersion)
                throw new InvalidDataException($"DinPixie V2 configuration schema version {version} is unsupported; this assembly supports version {SupportedSchemaVersion}.");
            var device = Obj(root, "device", ".");
            var lists = new Dictionary<string, IReadOnlyList<DinPixieListItem>>();
            // Each property of "lists" must hold an array. A repeated property name overwrites the
            // earlier list. Bytes is optional and may only be 1 or 2; Colours is optional and may
            // only be 3 or 4.
            foreach (var list in Props(root, "lists", "."))
                lists[list.Name] = Array(list.Value, list.Name)
                    .Select((item, index) => new DinPixieListItem(
                        Int(item, "value", $"{list.Name}[{index}]"),
                        Str(item, "key", $"{list.Name}[{index}]"),
                        Str(item, "label", $"{list.Name}[{index}]")) {
                        Bytes = OptionalInt(item, "bytes", $"{list.Name}[{index}]", 1, 2),
                        BytesFrom = OptionalUShort(item, "bytes_from", $"{list.Name}[{index}]"),
                        Colours = OptionalInt(item, "colours", $"{list.Name}[{index}]", 3, 4)
                    }).ToList();
            var settings = Array(root, "settings", ".").Select((setting, index) => {
                var path = $"settings[{index}]";
                // Order passes through PositiveInt, which accepts 0 to int.MaxValue. Min, max and
                // each "invalid" entry accept the full uint range.
                return new DinPixieSetting(
                    UShort(setting, "id", path), Str(setting, "name", path), Str(setting, "key", path),
                    Str(setting, "widget", path), Str(setting, "group", path), Str(setting, "list", path),
                    Str(setting, "confirm", path), PositiveInt(setting, "order", path), UInt(setting, "min", path),
                    UInt(setting, "max", path), Array(setting, "invalid", path).Select(v => UInt(v, $"{path}.invalid")).ToList()) {
                    // These two arrays may be absent, which yields an empty list. When present,
                    // each entry must be a setting id from 0 to 65535.
                    LimitedBy = AcceptedArray(setting, "limited_by", path).Select(v => checked((ushort)UInt(v, ushort.MaxValue, $"{path}.limited_by"))).ToList(),
                    DistinctFrom = AcceptedArray(setting, "distinct_from", path).Select(v => checked((ushort)UInt(v, ushort.MaxValue, $"{path}.distinct_from"))).ToList()
                };
            }).ToList();
            var presets = Array(root, "presets", ".").Select((preset, index) => {
                var path = $"presets[{index}]";
                // Within each preset entry, the target key must fit a ushort, the value a byte,
                // and the order a uint.
                return new DinPixiePreset(
                    Int(preset, "value", path), Str(preset, "name", path), Str(preset, "list", path),
                    Array(preset, "settings", path).Select((set, setIndex) => new DinPixiePresetSet(
                        UShort(set, "key", $"{path}.settings[{setIndex}]"),
                        Byte(set, "value", $"{path}.settings[{setIndex}]"),
                        UInt(set, "order", $"{path}.settings[{setIndex}]"))).ToList());
            }).ToList();
            // Runs after settings are parsed because bytes_from refers to setting ids, which are
            // not known while the lists are read.
            foreach (var (list, items) in lists)
                foreach (var item in items.Where(item => item.BytesFrom is not null))
                {
                    // An item must take its byte count from one source only. StreamGeometry would
                    // otherwise silently prefer Bytes.
                    if (item.Bytes is not null)
                        throw new InvalidDataException($"DinPixie V2 configuration item '{list}.{item.Key}' defines both bytes_from and bytes.");
                    // For example, bytes_from 12 fails here unless some setting has id 12.
                    if (settings.All(setting => setting.Id != item.BytesFrom))
                        throw new InvalidDataException($"DinPixie V2 configuration item '{list}.{item.Key}' references missing setting {item.BytesFrom}.");
                }
            var manufacturedAt = Str(root, "manufactured_at", ".");
            // An optional "0x" or "0X" prefix is stripped, then the rest is parsed as hexadecimal.
            // For example, "0x1A2B" gives 6699. More than 32 bits of value fails TryParse.
            if (!uint.TryParse(manufacturedAt.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? manufacturedAt[2..] : manufacturedAt, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var schemaHash))
                throw new InvalidDataException("DinPixie V2 configuration schema hash must be a 32-bit value.");
            // Outputs is read as a plain int, so no range check is applied to it. Each firmware
            // byte must be 0 to 255.
            return new DinPixieConfigSchema(
                version, Str(root, "product", "."), Byte(device, "firmware_major", "device"), Byte(device, "firmware_minor", "device"), Byte(device, "firmware_beta", "device"),
                schemaHash, Int(root, "outputs", "."), lists, settings, presets);
        }
    }

    private static void Require(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"DinPixie V2 configuration value '{path}' must be an object.");
    }
    private static string Str(JsonElement value, string name, string path)
    {
        Require(value, path);
        // The error names only the property, not the path, so nested failures report just the
        // field name.
        if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"DinPixie V2 configuration value '{name}' must be a string.");
        return child.GetString()!;
    }
    private static int Int(JsonElement value, string name, string path)
    {
        Require(value, path);
        // TryGetInt32 rejects fractional numbers such as 1.5 and values outside the int range.
        if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Number || !child.TryGetInt32(out var number))
            throw new InvalidDataException($"DinPixie V2 configuration value '{name}' must be an integer.");
        return number;
    }
    private static uint UInt(JsonElement value, string name, string path) => UInt(value, name, uint.MaxValue, path);
    /// <summary>
    /// The checked casts in these wrappers cannot overflow, because the max passed down already
    /// bounds the value.
    /// </summary>
    private static ushort UShort(JsonElement value, string name, string path) => checked((ushort)UInt(value, name, ushort.MaxValue, path));
    private static byte Byte(JsonElement value, string name, string path) => checked((byte)UInt(value, name, byte.MaxValue, path));
    private static int PositiveInt(JsonElement value, string name, string path) => checked((int)UInt(value, name, int.MaxValue, path));
    private static uint UInt(JsonElement value, string name, uint max, string path)
    {
        Require(value, path);
        // A missing property and an out-of-range value produce the same message, which states the
        // allowed range.
        if (!value.TryGetProperty(name, out var child) || !UInt32(child, max, out var number))
            throw new InvalidDataException($"DinPixie V2 configuration value '{name}' must be an integer from 0 to {max}.");
        return number;
    }
    /// <summary>
    /// These overloads read an element directly, such as an array entry, so the path alone
    /// identifies it in errors.
    /// </summary>
    private static uint UInt(JsonElement value, string path) => UInt(value, uint.MaxValue, path);
    private static uint UInt(JsonElement value, uint max, string path)
    {
        if (!UInt32(value, max, out var number))
            throw new InvalidDataException($"DinPixie V2 configuration value '{path}' must be an integer in range.");
        return number;
    }
    private static bool UInt32(JsonElement value, uint max, out uint number)
    {
        // TryGetUInt32 rejects negatives and fractions. The max check then narrows the range, so
        // for example 300 fails when max is byte.MaxValue.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out number) && number <= max)
            return true;
        // The out value is zeroed on failure because an out parameter must be assigned on every
        // path.
        number = 0;
        return false;
    }
    private static JsonElement Obj(JsonElement value, string name, string path)
    {
        Require(value, path);
        if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"DinPixie V2 configuration value '{name}' must be an object.");
        return child;
    }
    private static JsonElement.ObjectEnumerator Props(JsonElement value, string name, string path) => Obj(value, name, path).EnumerateObject();
    private static JsonElement.ArrayEnumerator Array(JsonElement value, string name, string path)
    {
        Require(value, path);
        if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"DinPixie V2 configuration value '{name}' must be an array.");
        return child.EnumerateArray();
    }
    private static IEnumerable<JsonElement> AcceptedArray(JsonElement value, string name, string path)
    {
        Require(value, path);
        if (!value.TryGetProperty(name, out var child))
            return [];
        // JSON null counts as present, so an explicit null is rejected rather than treated as
        // empty.
        if (child.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"DinPixie V2 configuration value '{path}.{name}' must be an array.");
        return child.EnumerateArray();
    }
    private static int? OptionalInt(JsonElement value, string name, string path, params int[] values)
    {
        Require(value, path);
        if (!value.TryGetProperty(name, out var child))
            return null;
        // Only the listed values pass. For example, with 1 and 2 allowed, a value of 3 fails and
        // the message lists "1, 2".
        if (child.ValueKind != JsonValueKind.Number || !child.TryGetInt32(out var number) || !values.Contains(number))
            throw new InvalidDataException($"DinPixie V2 configuration value '{path}.{name}' must be one of {string.Join(", ", values)}.");
        return number;
    }
    private static ushort? OptionalUShort(JsonElement value, string name, string path)
    {
        Require(value, path);
        // As with AcceptedArray, a present null fails the range check instead of yielding null.
        return value.TryGetProperty(name, out var child) ? checked((ushort)UInt(child, ushort.MaxValue, $"{path}.{name}")) : null;
    }
    private static JsonElement.ArrayEnumerator Array(JsonElement value, string path)
    {
        // Used when the element itself must be an array, such as each value under "lists".
        if (value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"DinPixie V2 configuration value '{path}' must be an array.");
        return value.EnumerateArray();
    }
}
