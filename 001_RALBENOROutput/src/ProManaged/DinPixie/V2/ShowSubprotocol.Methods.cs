/*
 * Builds the SHOW start body and decodes a page-reply window. FormatStart packs the session id and
 * chunk size as little-endian 16-bit values. TryReadPageReplyWindow checks a reply and appends its
 * 32-bit page offsets to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

internal static class DinPixieShowWireCodec {
    public static byte[] FormatStart(ushort sessionId, ushort chunkBytes) {
        byte[] body = new byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(body, sessionId);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(2), chunkBytes);
        return body;
    }

    public static bool TryReadPageReplyWindow(ReadOnlySpan<byte> afterOpId, ushort expectedSession, ushort maxPages, List<uint> offsets, out byte status) {
        // An empty reply reports TransactionSuperseded and false. A nonzero status returns true
        // without reading any offsets.
        status = afterOpId.IsEmpty ? DinPixieParents.TransactionSuperseded : afterOpId[0];
        if (afterOpId.IsEmpty) { return false; }
        if (status is not 0) { return true; }
        if (afterOpId.Length < 11) { return false; }
        ushort session = BinaryPrimitives.ReadUInt16LittleEndian(afterOpId[1..]);
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(afterOpId[5..]);
        // The session is at byte 1, the count at byte 5, and the offsets start at byte 11, so a
        // count of 3 needs exactly 23 bytes.
        if (session != expectedSession || count is 0 || count > maxPages || afterOpId.Length != 11 + 4 * count) { return false; }
        // The offsets are appended only after every check passes, and the list is never cleared
        // here.
        for (int page = 0; page < count; ++page) { offsets.Add(BinaryPrimitives.ReadUInt32LittleEndian(afterOpId[(11 + 4 * page)..])); }
        return true;
    }
}
