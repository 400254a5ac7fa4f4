/*
 * Frames and unframes A2 USB messages. A frame is a start byte, a type byte, a 16-bit length
 * stored low byte first, the payload and an end byte. Encode writes one frame into a buffer the
 * caller supplies. TryExtractFirst scans a receive buffer for its first frame and reports how many
 * leading bytes the caller may drop, so the caller can call it again on what is left.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

internal static class DinPixieA2UsbEnvelope
{
    public static int Encode(byte type, ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        if (payload.Length > DinPixieA2UsbProtocol.MaxPayloadLength)
            throw new ArgumentException("UsbMessage body exceeds the A2 inner maximum.", nameof(payload));

        // For example, a 10-byte payload needs 10 plus EnvelopeOverhead bytes. That total is
        // returned, so the caller knows how much of destination was written.
        var total = payload.Length + DinPixieA2UsbProtocol.EnvelopeOverhead;
        if (destination.Length < total)
            throw new ArgumentException($"The frame of {total} bytes can't fit the destination span ({destination.Length}).", nameof(destination));

        destination[0] = DinPixieA2UsbProtocol.IncomingStartByte;
        destination[1] = type;
        destination[DinPixieA2UsbProtocol.LengthOffsetLow] = (byte)payload.Length;
        destination[DinPixieA2UsbProtocol.LengthOffsetHigh] = (byte)(payload.Length >> 8);
        payload.CopyTo(destination.Slice(DinPixieA2UsbProtocol.HeaderLength));
        destination[DinPixieA2UsbProtocol.HeaderLength + payload.Length] = DinPixieA2UsbProtocol.End;
        return total;
    }

    public static bool TryExtractFirst(
        ReadOnlySpan<byte> buffer,
        int maxFrame,
        out byte type,
        out Range payload,
        out int consumed,
        out bool oversized)
    {
        type = 0;
        payload = default;
        oversized = false;

        // Any bytes before the first start byte count as consumed even when no frame comes back.
        // With no start byte at all, the whole buffer is consumed.
        var start = buffer.IndexOf(DinPixieA2UsbProtocol.IncomingStartByte);
        if (start < 0) { consumed = buffer.Length; return false; }
        consumed = start;

        var window = buffer.Slice(start);
        // On an incomplete header the method returns false with consumed set to the start byte, so
        // the partial frame is kept for the next read.
        if (window.Length < DinPixieA2UsbProtocol.HeaderLength) return false;

        var length = window[DinPixieA2UsbProtocol.LengthOffsetLow] | (window[DinPixieA2UsbProtocol.LengthOffsetHigh] << 8);
        // A declared length above maxFrame drops the whole buffer and returns true with oversized
        // set. Callers must check oversized before they use type or payload.
        if (length > maxFrame) { consumed = buffer.Length; oversized = true; return true; }

        var total = length + DinPixieA2UsbProtocol.EnvelopeOverhead;
        if (window.Length < total) return false;

        consumed = start + total;
        // A missing end byte also consumes the whole claimed frame and is reported through
        // oversized.
        if (window[total - 1] != DinPixieA2UsbProtocol.End) { oversized = true; return true; }

        type = window[1];
        // The range indexes the original buffer, offset by start, not window.
        payload = new Range(start + DinPixieA2UsbProtocol.HeaderLength, start + DinPixieA2UsbProtocol.HeaderLength + length);
        return true;
    }
}
