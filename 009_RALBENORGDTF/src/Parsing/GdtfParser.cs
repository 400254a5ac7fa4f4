/*
 * Converts a GDTF fixture description, read as XML from a stream, into a FixtureType object tree.
 * Parse checks the document envelope (well-formed XML, a GDTF root, a DataVersion attribute and a
 * FixtureType child), then ParseFixtureType hands each child section to its own parser. Those
 * parsers descend through nested elements down to channel sets, and geometries are handled
 * recursively. Every method is static and works only on the XElement it is given, so there is no
 * shared state. Missing sections become empty lists or null, and the helpers at the end turn
 * missing or malformed numbers into defaults or null instead of throwing.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using RALBENOR.GDTF.Enums;
using RALBENOR.GDTF.Models;
using RALBENOR.GDTF.Models.AttributeDefinitions;
using RALBENOR.GDTF.Models.DmxModes;
using RALBENOR.GDTF.Models.Geometries;
using RALBENOR.GDTF.Models.Wheels;
using RALBENOR.GDTF.Values;

namespace RALBENOR.GDTF.Parsing;

/// <summary>
/// Has no fields, so concurrent calls share nothing, and each call builds a fresh object graph from
/// its own stream.
/// </summary>
public static class GdtfParser
{
    /// <summary>
    /// Checks run in a fixed order, and the first failing one throws GdtfParseException so no
    /// partial FixtureType is returned. Reading starts at the stream's current position. The stream
    /// is left open because CloseInput keeps its default of false, so the caller still owns and
    /// disposes it.
    /// </summary>
    public static FixtureType Parse(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        XDocument doc;
        try
        {
            // With DTDs prohibited, any document carrying a DOCTYPE fails with an XmlException and
            // surfaces below as an Invalid XML error. Because whitespace and comments are ignored,
            // the tree holds no whitespace or comment nodes, and the parsers below read only
            // elements and attributes.
            var settings = new XmlReaderSettings
            {
                // SECURITY: Disable DTD processing
                DtdProcessing = DtdProcessing.Prohibit,
                // SECURITY: Disable external entity resolution
                XmlResolver = null,
                IgnoreWhitespace = true,
                IgnoreComments = true
            };
            
            using var reader = XmlReader.Create(stream, settings);
            // XDocument.Load pulls the whole document into memory before the reader is disposed at
            // the end of this block, so the tree stays usable afterwards.
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            // Only XmlException is translated, and the original is kept as the inner exception.
            // Other exceptions, such as I/O errors from the stream, propagate unchanged.
            throw new GdtfParseException($"Invalid XML: {ex.Message}", ex);
        }

        var root = doc.Root ?? throw new GdtfParseException("Invalid GDTF: missing root element");

        // The root is matched by local name, so a root in a namespace still passes this check.
        if (root.Name.LocalName != "GDTF")
        {
            throw new GdtfParseException($"Invalid GDTF: expected GDTF root, got {root.Name.LocalName}");
        }

        // DataVersion is mandatory. Its text goes to GdtfVersion.Parse, and the result is passed
        // on and stored as the FixtureType's Version.
        var dataVersionStr = root.Attribute("DataVersion")?.Value 
            ?? throw new GdtfParseException("Invalid GDTF: missing DataVersion attribute");
        
        var version = GdtfVersion.Parse(dataVersionStr);

        var fixtureTypeElement = root.Element("FixtureType") 
            ?? throw new GdtfParseException("Invalid GDTF: missing FixtureType element");

        return ParseFixtureType(fixtureTypeElement, version);
    }

    /// <summary>
    /// Copies attributes directly and delegates each child section to a parser that accepts null,
    /// so a file without, for example, Wheels still yields a FixtureType with an empty Wheels list.
    /// Name-like fields fall back to string.Empty while optional ones stay null. CanHaveChildren is
    /// true only for the exact text Yes; yes, YES or a missing attribute give false.
    /// </summary>
    private static FixtureType ParseFixtureType(XElement element, GdtfVersion version)
    {
        return new FixtureType
        {
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            ShortName = element.Attribute("ShortName")?.Value ?? string.Empty,
            LongName = element.Attribute("LongName")?.Value ?? string.Empty,
            Manufacturer = element.Attribute("Manufacturer")?.Value ?? string.Empty,
            Description = element.Attribute("Description")?.Value,
            FixtureTypeId = element.Attribute("FixtureTypeID")?.Value ?? string.Empty,
            Thumbnail = element.Attribute("Thumbnail")?.Value,
            RefFT = element.Attribute("RefFT")?.Value,
            CanHaveChildren = element.Attribute("CanHaveChildren")?.Value == "Yes",
            Version = version,
            AttributeDefinitions = ParseAttributeDefinitions(element.Element("AttributeDefinitions")),
            Wheels = ParseWheels(element.Element("Wheels")),
            Geometries = ParseGeometries(element.Element("Geometries")),
            Models = ParseModels(element.Element("Models")),
            DmxModes = ParseDmxModes(element.Element("DMXModes")),
            Revisions = ParseRevisions(element.Element("Revisions"))
        };
    }

    /// <summary>
    /// A missing AttributeDefinitions element yields AttributeDefinitions.Empty. Otherwise the
    /// three sub-lists are parsed independently, and any missing sub-element gives an empty array.
    /// </summary>
    private static AttributeDefinitions ParseAttributeDefinitions(XElement? element)
    {
        if (element is null)
            return AttributeDefinitions.Empty;

        return new AttributeDefinitions
        {
            ActivationGroups = ParseActivationGroups(element.Element("ActivationGroups")),
            FeatureGroups = ParseFeatureGroups(element.Element("FeatureGroups")),
            Attributes = ParseAttributes(element.Element("Attributes"))
        };
    }

    private static IReadOnlyList<ActivationGroup> ParseActivationGroups(XElement? element)
    {
        if (element is null)
            return Array.Empty<ActivationGroup>();

        return element.Elements("ActivationGroup")
            .Select(e => new ActivationGroup
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty
            })
            .ToList();
    }

    /// <summary>
    /// Features come from the direct Feature children of each FeatureGroup, so a group without any
    /// gets an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<FeatureGroup> ParseFeatureGroups(XElement? element)
    {
        if (element is null)
            return Array.Empty<FeatureGroup>();

        return element.Elements("FeatureGroup")
            .Select(e => new FeatureGroup
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Pretty = e.Attribute("Pretty")?.Value,
                Features = e.Elements("Feature")
                    .Select(f => new Feature
                    {
                        Name = f.Attribute("Name")?.Value ?? string.Empty
                    })
                    .ToList()
            })
            .ToList();
    }

    /// <summary>
    /// For PhysicalUnit, a missing attribute short-circuits the null-conditional chain to null and
    /// becomes PhysicalUnit.None, while present text is converted by ParsePhysicalUnit. Feature,
    /// ActivationGroup and MainAttribute stay raw strings, and nothing here checks that they name
    /// existing entries.
    /// </summary>
    private static IReadOnlyList<GdtfAttribute> ParseAttributes(XElement? element)
    {
        if (element is null)
            return Array.Empty<GdtfAttribute>();

        return element.Elements("Attribute")
            .Select(e => new GdtfAttribute
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Pretty = e.Attribute("Pretty")?.Value,
                Feature = e.Attribute("Feature")?.Value,
                PhysicalUnit = e.Attribute("PhysicalUnit")?.Value.ParsePhysicalUnit() ?? PhysicalUnit.None,
                ActivationGroup = e.Attribute("ActivationGroup")?.Value,
                MainAttribute = e.Attribute("MainAttribute")?.Value
            })
            .ToList();
    }

    private static IReadOnlyList<Wheel> ParseWheels(XElement? element)
    {
        if (element is null)
            return Array.Empty<Wheel>();

        return element.Elements("Wheel")
            .Select(e => new Wheel
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Slots = ParseWheelSlots(e)
            })
            .ToList();
    }

    /// <summary>
    /// Color is null when the attribute is missing or ColorCie.TryParse rejects it. PrismFacets is
    /// null rather than empty for a slot without Facet children, so a null check tells prism slots
    /// from the others.
    /// </summary>
    private static IReadOnlyList<WheelSlot> ParseWheelSlots(XElement wheelElement)
    {
        return wheelElement.Elements("Slot")
            .Select(e => new WheelSlot
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Color = ColorCie.TryParse(e.Attribute("Color")?.Value, out var color) ? color : null,
                MediaFileName = e.Attribute("MediaFileName")?.Value,
                Filter = e.Attribute("Filter")?.Value,
                AnimationSystem = ParseAnimationSystem(e.Element("AnimationSystem")),
                PrismFacets = ParsePrismFacets(e)
            })
            .ToList();
    }

    /// <summary>
    /// Missing or malformed points become (0, 0) through ParsePoint, and a missing Radius becomes 0
    /// through ParseFloat.
    /// </summary>
    private static AnimationSystem? ParseAnimationSystem(XElement? element)
    {
        if (element is null)
            return null;

        return new AnimationSystem
        {
            P1 = ParsePoint(element.Attribute("P1")?.Value),
            P2 = ParsePoint(element.Attribute("P2")?.Value),
            P3 = ParsePoint(element.Attribute("P3")?.Value),
            Radius = ParseFloat(element.Attribute("Radius")?.Value)
        };
    }

    /// <summary>
    /// The facets are materialised once so they can be counted and then mapped without walking the
    /// XML twice. Rotation is kept as the raw attribute text.
    /// </summary>
    private static IReadOnlyList<PrismFacet>? ParsePrismFacets(XElement slotElement)
    {
        var facetElements = slotElement.Elements("Facet").ToList();
        if (facetElements.Count == 0)
            return null;

        return facetElements.Select(e => new PrismFacet
        {
            Color = ColorCie.TryParse(e.Attribute("Color")?.Value, out var color) ? color : null,
            Rotation = e.Attribute("Rotation")?.Value
        }).ToList();
    }

    /// <summary>
    /// Unlike the other list parsers, this one filters all children by local name, so Model
    /// elements in a namespace are picked up too. Missing or unparsable dimensions become 0, so a
    /// zero size cannot be told apart from an absent one.
    /// </summary>
    private static IReadOnlyList<Models.Geometries.Model> ParseModels(XElement? element)
    {
        if (element is null)
            return Array.Empty<Models.Geometries.Model>();

        return element.Elements()
            .Where(e => e.Name.LocalName == "Model")
            .Select(e => new Models.Geometries.Model
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Length = ParseNullableFloat(e.Attribute("Length")?.Value) ?? 0f,
                Width = ParseNullableFloat(e.Attribute("Width")?.Value) ?? 0f,
                Height = ParseNullableFloat(e.Attribute("Height")?.Value) ?? 0f
            })
            .ToList();
    }

    /// <summary>
    /// Called for the top-level Geometries element and, through ParseGeometry, for each geometry's
    /// own children, so the tree is rebuilt recursively with one call pair per nesting level. Break
    /// elements are therefore dropped at every depth, and any other element becomes a Geometry
    /// whatever its name.
    /// </summary>
    private static IReadOnlyList<Geometry> ParseGeometries(XElement? element)
    {
        if (element is null)
            return Array.Empty<Geometry>();

        // All child geometries except Break elements
        return element.Elements()
            .Where(e => e.Name.LocalName != "Break")
            .Select(ParseGeometry)
            .ToList();
    }

    /// <summary>
    /// The local element name becomes Type unchanged. Only a GeometryReference gets
    /// ReferencedGeometry and only a Beam gets BeamProperties; both stay null for every other type.
    /// Beam numbers stay null when missing or unparsable, unlike Model sizes, which become 0.
    /// </summary>
    private static Geometry ParseGeometry(XElement element)
    {
        var typeName = element.Name.LocalName;

        return new Geometry
        {
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            Type = typeName,
            ReferencedGeometry = typeName == "GeometryReference" 
                ? element.Attribute("Geometry")?.Value 
                : null,
            Beam = typeName == "Beam" ? new BeamProperties
            {
                BeamType = element.Attribute("BeamType")?.Value,
                BeamAngle = ParseNullableFloat(element.Attribute("BeamAngle")?.Value),
                FieldAngle = ParseNullableFloat(element.Attribute("FieldAngle")?.Value),
                LuminousFlux = ParseNullableFloat(element.Attribute("LuminousFlux")?.Value),
                LampType = element.Attribute("LampType")?.Value
            } : null,
            Children = ParseGeometries(element)
        };
    }

    private static IReadOnlyList<DmxMode> ParseDmxModes(XElement? element)
    {
        if (element is null)
            return Array.Empty<DmxMode>();

        return element.Elements("DMXMode")
            .Select(ParseDmxMode)
            .ToList();
    }

    /// <summary>
    /// Geometry names the mode's geometry by text and falls back to an empty string. Macros are
    /// read from FTMacros, and a mode without one gets an empty list.
    /// </summary>
    private static DmxMode ParseDmxMode(XElement element)
    {
        return new DmxMode
        {
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            Description = element.Attribute("Description")?.Value,
            Geometry = element.Attribute("Geometry")?.Value ?? string.Empty,
            DmxChannels = ParseDmxChannels(element.Element("DMXChannels")),
            Relations = ParseRelations(element.Element("Relations")),
            Macros = ParseMacros(element.Element("FTMacros"))
        };
    }

    private static IReadOnlyList<DmxChannel> ParseDmxChannels(XElement? element)
    {
        if (element is null)
            return Array.Empty<DmxChannel>();

        return element.Elements("DMXChannel")
            .Select(ParseDmxChannel)
            .ToList();
    }

    /// <summary>
    /// DmxBreak defaults to 1 when it is absent or not an integer, while a missing or rejected
    /// Highlight becomes null. LogicalChannel elements are read directly under the channel, with no
    /// wrapper element.
    /// </summary>
    private static DmxChannel ParseDmxChannel(XElement element)
    {
        return new DmxChannel
        {
            Offset = ParseOffset(element.Attribute("Offset")?.Value),
            DmxBreak = ParseInt(element.Attribute("DMXBreak")?.Value, defaultValue: 1),
            Geometry = element.Attribute("Geometry")?.Value ?? string.Empty,
            Highlight = DmxValue.TryParse(element.Attribute("Highlight")?.Value, out var hl) ? hl : null,
            InitialFunction = element.Attribute("InitialFunction")?.Value,
            LogicalChannels = element.Elements("LogicalChannel")
                .Select(ParseLogicalChannel)
                .ToList()
        };
    }

    /// <summary>
    /// Snap falls back to No and Master to None for missing or unknown text. MibFade and
    /// DmxChangeTimeLimit fall back to 0.
    /// </summary>
    private static LogicalChannel ParseLogicalChannel(XElement element)
    {
        return new LogicalChannel
        {
            Attribute = element.Attribute("Attribute")?.Value ?? string.Empty,
            Snap = ParseSnapMode(element.Attribute("Snap")?.Value),
            Master = ParseMasterMode(element.Attribute("Master")?.Value),
            MibFade = ParseFloat(element.Attribute("MibFade")?.Value),
            DmxChangeTimeLimit = ParseFloat(element.Attribute("DMXChangeTimeLimit")?.Value),
            ChannelFunctions = element.Elements("ChannelFunction")
                .Select(ParseChannelFunction)
                .ToList()
        };
    }

    /// <summary>
    /// When attributes are missing, Attribute becomes NoFeature, DmxFrom becomes DmxValue(0, 1),
    /// PhysicalFrom becomes 0 and PhysicalTo becomes 1, so a bare ChannelFunction maps onto a
    /// physical range from 0 to 1. Default, ModeFrom and ModeTo become null when missing or
    /// rejected by DmxValue.TryParse, and Min and Max stay null rather than 0. Wheel, Emitter,
    /// Filter, ColorSpace, Gamut, DmxProfile and ModeMaster are kept as unresolved name strings.
    /// </summary>
    private static ChannelFunction ParseChannelFunction(XElement element)
    {
        return new ChannelFunction
        {
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            Attribute = element.Attribute("Attribute")?.Value ?? "NoFeature",
            OriginalAttribute = element.Attribute("OriginalAttribute")?.Value,
            DmxFrom = DmxValue.TryParse(element.Attribute("DMXFrom")?.Value, out var dmxFrom) 
                ? dmxFrom 
                : new DmxValue(0, 1),
            Default = DmxValue.TryParse(element.Attribute("Default")?.Value, out var def) ? def : null,
            PhysicalFrom = ParseFloat(element.Attribute("PhysicalFrom")?.Value, defaultValue: 0f),
            PhysicalTo = ParseFloat(element.Attribute("PhysicalTo")?.Value, defaultValue: 1f),
            RealFade = ParseFloat(element.Attribute("RealFade")?.Value),
            RealAcceleration = ParseFloat(element.Attribute("RealAcceleration")?.Value),
            Wheel = element.Attribute("Wheel")?.Value,
            Emitter = element.Attribute("Emitter")?.Value,
            Filter = element.Attribute("Filter")?.Value,
            ColorSpace = element.Attribute("ColorSpace")?.Value,
            Gamut = element.Attribute("Gamut")?.Value,
            DmxProfile = element.Attribute("DMXProfile")?.Value,
            Min = ParseNullableFloat(element.Attribute("Min")?.Value),
            Max = ParseNullableFloat(element.Attribute("Max")?.Value),
            CustomName = element.Attribute("CustomName")?.Value,
            ModeMaster = element.Attribute("ModeMaster")?.Value,
            ModeFrom = DmxValue.TryParse(element.Attribute("ModeFrom")?.Value, out var mf) ? mf : null,
            ModeTo = DmxValue.TryParse(element.Attribute("ModeTo")?.Value, out var mt) ? mt : null,
            ChannelSets = element.Elements("ChannelSet")
                .Select(ParseChannelSet)
                .ToList()
        };
    }

    /// <summary>
    /// Uses the same DmxFrom fallback as ChannelFunction, but both physical bounds default to 0
    /// here instead of 0 and 1. A WheelSlotIndex that is absent or not an integer becomes null, so
    /// index 0 stays distinguishable from a missing one.
    /// </summary>
    private static ChannelSet ParseChannelSet(XElement element)
    {
        return new ChannelSet
        {
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            DmxFrom = DmxValue.TryParse(element.Attribute("DMXFrom")?.Value, out var dmxFrom)
                ? dmxFrom
                : new DmxValue(0, 1),
            PhysicalFrom = ParseFloat(element.Attribute("PhysicalFrom")?.Value),
            PhysicalTo = ParseFloat(element.Attribute("PhysicalTo")?.Value),
            WheelSlotIndex = ParseNullableInt(element.Attribute("WheelSlotIndex")?.Value)
        };
    }

    /// <summary>
    /// Type is compared case-insensitively, so Override, override or OVERRIDE give
    /// RelationType.Override, while any other text or a missing attribute gives Multiply.
    /// </summary>
    private static IReadOnlyList<Relation> ParseRelations(XElement? element)
    {
        if (element is null)
            return Array.Empty<Relation>();

        return element.Elements("Relation")
            .Select(e => new Relation
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                Master = e.Attribute("Master")?.Value ?? string.Empty,
                Follower = e.Attribute("Follower")?.Value ?? string.Empty,
                Type = e.Attribute("Type")?.Value?.ToUpperInvariant() == "OVERRIDE" 
                    ? RelationType.Override 
                    : RelationType.Multiply
            })
            .ToList();
    }

    private static IReadOnlyList<Macro> ParseMacros(XElement? element)
    {
        if (element is null)
            return Array.Empty<Macro>();

        return element.Elements("FTMacro")
            .Select(e => new Macro
            {
                Name = e.Attribute("Name")?.Value ?? string.Empty,
                ChannelFunction = e.Attribute("ChannelFunction")?.Value
            })
            .ToList();
    }

    /// <summary>
    /// Date goes through ParseDate, so a revision with an unreadable date is kept with a null Date
    /// instead of failing the whole parse.
    /// </summary>
    private static IReadOnlyList<Revision> ParseRevisions(XElement? element)
    {
        if (element is null)
            return Array.Empty<Revision>();

        return element.Elements("Revision")
            .Select(e => new Revision
            {
                Text = e.Attribute("Text")?.Value,
                Date = ParseDate(e.Attribute("Date")?.Value),
                UserId = e.Attribute("UserID")?.Value,
                ModifiedBy = e.Attribute("ModifiedBy")?.Value
            })
            .ToList();
    }

    /// <summary>
    /// Splits on commas and trims each entry. An entry that is not an integer becomes 0 but keeps
    /// its position, so "1,x" gives [1, 0] and "1,,2" gives [1, 0, 2]. Empty or whitespace-only
    /// text gives an empty list.
    /// </summary>
    private static IReadOnlyList<int> ParseOffset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<int>();

        return value.Split(',')
            .Select(s => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0)
            .ToList();
    }

    /// <summary>
    /// Accepts exactly two comma-separated numbers, and any other count, such as "1,2,3", yields
    /// (0, 0). Each coordinate falls back to 0 on its own, so "1.5,abc" gives (1.5, 0).
    /// </summary>
    private static (float X, float Y) ParsePoint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (0, 0);

        var parts = value.Split(',');
        if (parts.Length != 2)
            return (0, 0);

        var x = float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var xVal) ? xVal : 0f;
        var y = float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var yVal) ? yVal : 0f;

        return (x, y);
    }

    /// <summary>
    /// Invariant culture fixes the decimal separator to a dot on any machine, so "1.5" gives 1.5
    /// while "1,5" fails and yields defaultValue. NumberStyles.Float also accepts surrounding
    /// whitespace, a sign and exponents such as "2e3".
    /// </summary>
    private static float ParseFloat(string? value, float defaultValue = 0f)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;

        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Parses the same way as ParseFloat but reports missing or malformed text as null, for fields
    /// where absence must stay visible.
    /// </summary>
    private static float? ParseNullableFloat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) 
            ? result 
            : null;
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a leading sign but no decimal point,
    /// so "1.0" yields defaultValue.
    /// </summary>
    private static int ParseInt(string? value, int defaultValue = 0)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Parses like ParseInt but returns null instead of a default, so callers can tell a missing
    /// value from an explicit one.
    /// </summary>
    private static int? ParseNullableInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Whitespace-only text counts as missing and gives null, just like an absent attribute.
    /// </summary>
    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Date strings that cannot be parsed in invariant culture become null rather than an
        // error. A time part is accepted and only the date as written is kept.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? DateOnly.FromDateTime(result.DateTime)
            : null;
    }

    /// <summary>
    /// Matching ignores case, so yes and Yes both map to SnapMode.Yes. On and Off are separate
    /// values from Yes and No, and missing or unrecognised text maps to No.
    /// </summary>
    private static SnapMode ParseSnapMode(string? value) => value?.ToUpperInvariant() switch
    {
        "YES" => SnapMode.Yes,
        "NO" => SnapMode.No,
        "ON" => SnapMode.On,
        "OFF" => SnapMode.Off,
        _ => SnapMode.No
    };

    /// <summary>
    /// Matching ignores case, so grand and GRAND both map to MasterMode.Grand. Missing or
    /// unrecognised text maps to MasterMode.None.
    /// </summary>
    private static MasterMode ParseMasterMode(string? value) => value?.ToUpperInvariant() switch
    {
        "GRAND" => MasterMode.Grand,
        "GROUP" => MasterMode.Group,
        _ => MasterMode.None
    };
}
