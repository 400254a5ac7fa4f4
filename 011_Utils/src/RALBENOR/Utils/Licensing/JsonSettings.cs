using Newtonsoft.Json;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// The serializer settings the licensing JSON types share (OfflineLicense); Newtonsoft's defaults.
/// </summary>
internal static class JsonSettings
{
    public static readonly JsonSerializerSettings Settings = new();
}
