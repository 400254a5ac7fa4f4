namespace RALBENOR.Audio.Interop;

/// <summary>
/// Display/storage name for a Link channel, carried in the device-id string. The persisted
/// device id is <see cref="Prefix"/> plus the 8-byte channel user-data encoded as base64.
/// </summary>
public static class RalbenorLinkChannelId
{
    /// <summary>
    /// Changing this prefix orphans every device id already persisted with it.
    /// </summary>
    private const string Prefix = "link:";

    /// <summary>Encodes an 8-byte channel user-data value into a display/storage name.</summary>
    public static string Encode(byte[] channelId)
    {
        ArgumentNullException.ThrowIfNull(channelId);
        // Exactly 8 bytes keeps the encoded id a fixed-length base64 string that TryDecode can
        // check.
        if (channelId.Length != RalbenorLinkInterop.ChannelIdBytes)
        {
            throw new ArgumentException(
                $"Link channel id must be {RalbenorLinkInterop.ChannelIdBytes} bytes.",
                nameof(channelId));
        }
        return Prefix + Convert.ToBase64String(channelId);
    }

    public static bool IsLinkDeviceId(string? deviceId) =>
        deviceId is not null && deviceId.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Decodes a Link device id back to its 8-byte channel user-data value.</summary>
    public static bool TryDecode(string? deviceId, out byte[]? channelId)
    {
        channelId = null;
        if (!IsLinkDeviceId(deviceId))
        {
            return false;
        }

        // Safe to dereference because IsLinkDeviceId already rejected null.
        string base64 = deviceId![Prefix.Length..];
        // Decoding into a fixed 8-byte buffer makes longer payloads fail and shorter ones fail the
        // written check, so only exact-size ids decode.
        Span<byte> decoded = stackalloc byte[RalbenorLinkInterop.ChannelIdBytes];
        if (!Convert.TryFromBase64String(base64, decoded, out int written) ||
            written != RalbenorLinkInterop.ChannelIdBytes)
        {
            return false;
        }

        channelId = decoded.ToArray();
        return true;
    }
}
