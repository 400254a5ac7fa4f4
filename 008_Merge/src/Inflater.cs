/*
 * Decompresses a bit-packed stream of stored blocks and Huffman-coded blocks into plain bytes,
 * using literal/length and distance codes of the DEFLATE kind. CopyStream pumps an InflateStream
 * into an output stream. InflateStream.Read pulls block headers and block data through a
 * BitReader, which hands out bits least-significant first and counts its bit position. Every byte
 * it produces also goes into a SlidingWindow so that back-references can copy earlier output. The
 * current block type, the stored bytes left and any partly copied match are kept in fields, so one
 * block or match can span several Read calls.
 */
using System;
using System.IO;

internal sealed class Inflater
{
    /// <summary>
    /// Reads decompressed data in 81920-byte chunks until Read returns 0 and writes each chunk to
    /// output; output is neither flushed nor closed here.
    /// </summary>
    public static void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        InflateStream inflater = new InflateStream(input);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                return;
            }

            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflateStream
    {
        private BitReader reader;

        /// <summary>
        /// Current Huffman tables; tables.a is walked for literal/length symbols and tables.b for
        /// distance symbols, and both are null during a stored block.
        /// </summary>
        private aq tables;

        /// <summary>
        /// Set from the first header bit; once true, the next ReadBlockHeader call reports the end
        /// of the stream.
        /// </summary>
        private bool isFinalBlock;

        /// <summary>
        /// Raw bytes still to copy from the current stored block.
        /// </summary>
        private int storedRemaining;

        /// <summary>
        /// Bit positions from the reader: blockStart is taken where the header begins, and blockEnd
        /// after the header and after each InflateBlock step.
        /// </summary>
        private long blockStart;

        private long blockEnd;

        private bool endOfStream;

        /// <summary>
        /// A match that did not fit the caller's buffer keeps its remaining length here and its
        /// distance in matchDistance, and the next call resumes it.
        /// </summary>
        private int matchRemaining;

        private bool endOfBlock;

        private SlidingWindow window = new SlidingWindow(32769);

        /// <summary>
        /// A value of -1 means a new block header must be read before any more data can be
        /// produced.
        /// </summary>
        private int blockType = -1;

        private int matchDistance = -1;

        public InflateStream(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes, crossing block boundaries as needed, and returns fewer than
        /// count only at the end of the stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || endOfStream)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                // Headers are read only while no block is active; a false result from
                // ReadBlockHeader means the final block has already finished.
                while (blockType < 0 && !endOfStream)
                {
                    endOfStream = !ReadBlockHeader();
                }

                if (endOfStream)
                {
                    break;
                }

                // A zero result means the current block is used up, so blockType is reset and the
                // next pass reads a new header.
                int read = InflateBlock(buffer, offset + total, count - total);
                if (read <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }

            return total;
        }

        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }

            blockStart = reader.position;
            isFinalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);
            // Type 5 is a stored block: the remaining bits of the current byte are dropped, and
            // the byte count is the next 16 bits XORed with a fixed constant.
            if (blockType == 5)
            {
                reader.AlignToByte();
                storedRemaining = reader.ReadBits(16) ^ 44853;
                tables = null;
                endOfBlock = true;
            }
            else if (blockType == 1)
            {
                storedRemaining = 0;
                tables = am.u;
                endOfBlock = false;
            }
            else if (blockType == 3)
            {
                ReadDynamicTables(reader, out HuffmanEntry[] literals, out HuffmanEntry[] distances);
                storedRemaining = 0;
                tables = am.ct(literals, distances);
                endOfBlock = false;
            }

            blockEnd = reader.position;
            return true;
        }

        /// <summary>
        /// Decodes from the active block into buffer and returns the number of bytes written, which
        /// is 0 once the block is exhausted.
        /// </summary>
        private int InflateBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == 5)
            {
                if (storedRemaining > 0)
                {
                    int chunk = Math.Min(count, storedRemaining);
                    // Stored bytes are read straight from the stream. After the header's align and
                    // 16-bit read the bit buffer is empty, so this raw read starts at the right
                    // byte.
                    reader.ReadInto(buffer, offset, chunk);
                    window.WriteBytes(buffer, offset, chunk);
                    storedRemaining -= chunk;
                    count -= chunk;
                    offset += chunk;
                }
            }
            else if (!endOfBlock)
            {
                // Any match left over from the previous call is finished first.
                if (matchRemaining > 0)
                {
                    CopyMatch(buffer, ref offset, ref count);
                }

                if (count > 0)
                {
                    do
                    {
                        // Symbols 0 to 255 are literal bytes, 256 ends the block, and 257 to 285
                        // start a length/distance match.
                        int symbol = DecodeSymbol(reader, tables.a);
                        endOfBlock = symbol == 256;
                        if (endOfBlock)
                        {
                            break;
                        }

                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }

                        if (symbol <= 285)
                        {
                            int length = DecodeLength(reader, symbol);
                            int distance = DecodeDistance(reader, tables.b);
                            matchDistance = distance;
                            matchRemaining = length;
                            CopyMatch(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }

            blockEnd = reader.position;
            return offset - start;
        }

        /// <summary>
        /// Copies as much of the pending match as count allows, moving offset and count forward and
        /// keeping the rest in matchRemaining.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int remaining = Math.Min(matchRemaining, count);
            // Only min(length, distance) bytes are fetched, so the slice never reaches past the
            // newest byte. Longer matches repeat this chunk: with distance 2 and length 5, chunk
            // "ab" gives "ababa".
            byte[] chunk = window.CopyFromHistory(matchDistance, Math.Min(remaining, matchDistance));
            count -= remaining;
            matchRemaining -= remaining;
            while (remaining > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                remaining -= chunk.Length;
                window.WriteBytes(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, remaining);
            offset += remaining;
            window.WriteBytes(chunk, 0, remaining);
        }

        /// <summary>
        /// Decodes and discards count bytes; returns false if the stream ends first.
        /// </summary>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }

            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything up to the end of the stream.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks the tree one bit at a time, following node.d on a 1 bit and node.c on a 0 bit,
        /// until it reaches a node whose a flag is set, then returns that node's b.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, ap node)
        {
            while (node != null && !node.a)
            {
                node = reader.ReadBits(1) > 0 ? node.d : node.c;
            }

            return node.b;
        }

        /// <summary>
        /// am.cw maps the length symbol to a base length and a count of extra bits; the extra bits
        /// are added to the base.
        /// </summary>
        private static int DecodeLength(BitReader reader, int symbol)
        {
            am.cw(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }

            return baseLength;
        }

        /// <summary>
        /// The decoded distance code indexes am.z for the base distance and am.aa for the count of
        /// extra bits.
        /// </summary>
        private static int DecodeDistance(BitReader reader, ap tree)
        {
            int code = DecodeSymbol(reader, tree);
            int baseDistance = am.z[code];
            int extraBits = am.aa[code];
            if (extraBits <= 0)
            {
                return baseDistance;
            }

            return baseDistance + reader.ReadBits(extraBits);
        }

        /// <summary>
        /// Header counts: 5 bits plus 257 literal/length lengths, 5 bits plus 1 distance lengths,
        /// and 4 bits plus 4 code-length lengths of 3 bits each.
        /// </summary>
        private void ReadDynamicTables(BitReader reader, out HuffmanEntry[] literals, out HuffmanEntry[] distances)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            // The code-length lengths arrive in the order given by am.v; unsent entries stay 0.
            int[] order = am.v;
            int[] codeLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }

            // The tree from am.cu walks the code-length alphabet; literal and distance lengths are
            // read as one run, because repeats may cross from one set into the other.
            ap codeTree = am.cu(am.cr(codeLengths));
            int[] lengths = ReadCodeLengths(reader, codeTree, literalCount + distanceCount);
            literals = new HuffmanEntry[literalCount];
            for (int j = 0; j < literalCount; j++)
            {
                // The field named Symbol receives each code length before am.cs processes the
                // array.
                literals[j].Symbol = lengths[j];
            }

            am.cs(literals);
            distances = new HuffmanEntry[distanceCount];
            for (int k = 0; k < distanceCount; k++)
            {
                distances[k].Symbol = lengths[k + literalCount];
            }

            am.cs(distances);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths. 16 repeats the previous length 3 to 6 times. 17 and 18 skip
        /// 3 to 10 or 11 to 138 entries, which stay 0 from the new array.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, ap tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;
            while (index < count)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }

                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    // index moves forward by repeat minus 1 here and by 1 more below: a 17 with
                    // bits 5 fills 8 entries.
                    int repeat = reader.ReadBits(3) + 3;
                    index += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = reader.ReadBits(7) + 11;
                    index += repeat - 1;
                }

                index++;
            }

            return lengths;
        }
    }

    /// <summary>
    /// Reads the stream one byte at a time, least-significant bit first. Unused bits are kept in
    /// bits, and position counts every bit consumed.
    /// </summary>
    private sealed class BitReader
    {
        private uint bits;

        private int bitOffset;

        private int bitCount;

        private Stream stream;

        internal long position;

        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Example: ReadBits(3) on an empty buffer loads one byte and leaves bitOffset 3. A
        /// following ReadBits(16) needs 11 more bits, loads two bytes (bitCount 24), returns bits 3
        /// to 18, then shifts out 19 bits, leaving 5.
        /// </summary>
        internal int ReadBits(int count)
        {
            position += count;
            for (int needed = count - (bitCount - bitOffset); needed > 0; needed -= 8)
            {
                // At the end of the stream ReadByte returns -1, and the checked cast then throws
                // OverflowException.
                bits |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
            }

            int result = ((int)bits >>> bitOffset) & ((1 << count) - 1);
            bitOffset += count;
            if (bitCount == bitOffset)
            {
                bitCount = bitOffset = 0;
                bits = 0u;
                return result;
            }

            // Bits already consumed are shifted out so the 32-bit buffer keeps room for the next
            // bytes.
            if (bitOffset >= 8)
            {
                bits >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }

            return result;
        }

        /// <summary>
        /// Discards the unread bits left from bytes already loaded and still adds them to position,
        /// so the next read starts on a fresh byte.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                position += bitCount - bitOffset;
            }

            bitCount = bitOffset = 0;
            bits = 0u;
        }

        /// <summary>
        /// Bypasses the bit buffer and adds count times 8 to position.
        /// </summary>
        internal void ReadInto(byte[] buffer, int offset, int count)
        {
            stream.ReadExactly(buffer, offset, count);
            position += count << 3;
        }
    }

    /// <summary>
    /// Circular history of recent output: index is the next slot to write, and totalWritten counts
    /// every byte ever written.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] buffer;

        private int index;

        internal int windowSize;

        internal long totalWritten;

        internal SlidingWindow(int size)
        {
            windowSize = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[index++] = value;
            if (index >= windowSize)
            {
                index = 0;
            }

            totalWritten++;
        }

        /// <summary>
        /// When count is at least the window size, only the last windowSize bytes are kept. A split
        /// write wraps around: size 10, index 8 and count 5 put 2 bytes at 8 and 9 and 3 at 0 to 2,
        /// leaving index at 3.
        /// </summary>
        internal void WriteBytes(byte[] source, int offset, int count)
        {
            totalWritten += count;
            if (count >= windowSize)
            {
                Array.Copy(source, offset + count - windowSize, buffer, 0, windowSize);
                index = 0;
            }
            else if (index + count > windowSize)
            {
                int first = windowSize - index;
                int second = index + count - windowSize;
                Array.Copy(source, offset, buffer, index, first);
                Array.Copy(source, offset + first, buffer, 0, second);
                index = second;
            }
            else
            {
                Array.Copy(source, offset, buffer, index, count);
                index += count;
                if (index == windowSize)
                {
                    index = 0;
                }
            }
        }

        /// <summary>
        /// Returns length bytes that start distance bytes before index. Example: size 10, index 2,
        /// distance 5 and length 4 give back 3, so bytes 7 to 9 are copied, then byte 0.
        /// </summary>
        internal byte[] CopyFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];
            if (index >= distance)
            {
                Array.Copy(buffer, index - distance, result, 0, length);
            }
            else
            {
                int back = distance - index;
                if (back >= length)
                {
                    Array.Copy(buffer, windowSize - back, result, 0, length);
                }
                else
                {
                    Array.Copy(buffer, windowSize - back, result, 0, back);
                    Array.Copy(buffer, 0, result, back, length - back);
                }
            }

            return result;
        }
    }
}
