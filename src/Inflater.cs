/*
 * Decompresses a bit-packed stream of blocks into bytes. CopyStream drives an InflateEngine. The
 * engine pulls bits through a BitReader and reads each block header to pick a stored, fixed-code
 * or dynamic-code block. It then decodes literals and back-references by walking Huffman trees.
 * Every output byte is also recorded in a SlidingWindow so later back-references can copy from
 * recent history, and partial state survives between Read calls, so callers may use buffers of any
 * size.
 */
using System;
using System.IO;

namespace App
{
    internal sealed class Inflater
    {
        /// <summary>
        /// Pulls decoded data in 4096-byte chunks until Read returns zero or less, writing each
        /// chunk to output; neither stream is closed here.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[4096];
            InflateEngine engine = new InflateEngine(input);
            for (; ; )
            {
                int count = engine.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    return;
                }
                output.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// Maps exactly two input codes to fixed values and every other code to -1.
        /// </summary>
        internal static int MapCode(int code)
        {
            if (code == 65)
            {
                return -116;
            }
            if (code == 75)
            {
                return -18;
            }
            return -1;
        }

        /// <summary>
        /// A pull-based decoder in which each Read call resumes exactly where the previous one
        /// stopped, even in the middle of a block or a back-reference.
        /// </summary>
        public sealed class InflateEngine
        {
            private BitReader bitReader;

            private HuffmanCodes huffmanCodes;

            /// <summary>
            /// Set from the first header bit; once true, the next request for a header ends
            /// decoding instead of reading more bits.
            /// </summary>
            private bool isFinalBlock;

            /// <summary>
            /// Bytes still to copy from the current stored block.
            /// </summary>
            private int storedBytesRemaining;

            private long blockStartPosition;

            private long blockEndPosition;

            private bool isFinished;

            /// <summary>
            /// Bytes of the current back-reference not yet emitted because the caller's buffer
            /// filled; they are finished at the start of the next ReadBlock call.
            /// </summary>
            private int pendingLength;

            /// <summary>
            /// Set when symbol 256 ends a coded block, after which ReadBlock returns 0 for that
            /// block.
            /// </summary>
            private bool isEndOfBlock;

            /// <summary>
            /// Holds recent output for back-references; ReadFromHistory rejects any distance larger
            /// than its size.
            /// </summary>
            private SlidingWindow window = new SlidingWindow(32769);

            /// <summary>
            /// -1 means no block is active and a header must be read before any data.
            /// </summary>
            private int blockType = -1;

            private int pendingDistance = -1;

            public InflateEngine(Stream stream)
            {
                this.bitReader = new BitReader(stream);
            }

            /// <summary>
            /// Fills up to count bytes, crossing block boundaries as needed. A ReadBlock result of
            /// 0 means the current block is used up, so blockType is reset to force a new header.
            /// Fewer than count bytes come back only once the final block is done, and 0 after
            /// that.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                if (count == 0 || this.isFinished)
                {
                    return 0;
                }
                int total = 0;
                while (total < count)
                {
                    // ReadBlockHeader returns false only when the previous block was final, which
                    // marks decoding finished.
                    while (this.blockType < 0 && !this.isFinished)
                    {
                        this.isFinished = !this.ReadBlockHeader();
                    }
                    if (this.isFinished)
                    {
                        break;
                    }
                    // Passes only the space still free, so the offset and count stay within the
                    // caller's range across several blocks.
                    int read = this.ReadBlock(buffer, offset + total, count - total);
                    if (read > 0)
                    {
                        total += read;
                    }
                    else
                    {
                        this.blockType = -1;
                    }
                }
                return total;
            }

            private bool ReadBlockHeader()
            {
                if (this.isFinalBlock)
                {
                    return false;
                }
                this.blockStartPosition = this.bitReader.BitPosition;
                // Header layout is one final-block bit, then a four-bit block type, both taken
                // least significant bit first.
                this.isFinalBlock = this.bitReader.ReadBits(1) > 0;
                this.blockType = this.bitReader.ReadBits(4);
                if (this.blockType == 5)
                {
                    // Stored data starts on a byte boundary, so leftover header bits are dropped
                    // before the 16-bit length is read.
                    this.bitReader.AlignToByte();
                    // The stored length is the 16-bit field XORed with a fixed mask.
                    this.storedBytesRemaining = this.bitReader.ReadBits(16) ^ 44146;
                    this.huffmanCodes = null;
                    this.isEndOfBlock = false;
                }
                else if (this.blockType == 9)
                {
                    // Uses shared prebuilt trees, so no code lengths follow this header in the
                    // stream.
                    this.huffmanCodes = HuffmanTables.FixedCodes;
                    this.isEndOfBlock = false;
                    this.storedBytesRemaining = 0;
                }
                else if (this.blockType == 7)
                {
                    CodeEntry[] literals;
                    CodeEntry[] distances;
                    // Code lengths follow the header for this block type and are read and turned
                    // into trees before any data.
                    this.ReadDynamicCodes(this.bitReader, out literals, out distances);
                    this.storedBytesRemaining = 0;
                    this.huffmanCodes = HuffmanTables.BuildCodes(literals, distances);
                    this.isEndOfBlock = false;
                }
                else
                {
                    throw new InvalidDataException("Invalid block type in compressed data.");
                }
                this.blockEndPosition = this.bitReader.BitPosition;
                return true;
            }

            /// <summary>
            /// Returns the number of bytes written for the current block, where 0 signals the block
            /// is used up. Stored blocks copy raw bytes and mirror them into the window. Coded
            /// blocks first finish any pending back-reference, then decode symbols until the buffer
            /// fills or symbol 256 appears.
            /// </summary>
            private int ReadBlock(byte[] buffer, int offset, int count)
            {
                int start = offset;
                if (this.blockType == 5)
                {
                    if (this.storedBytesRemaining > 0)
                    {
                        int length = this.bitReader.ReadBytes(buffer, offset, Math.Min(count, this.storedBytesRemaining));
                        // A stream that yields no bytes before the stored length is reached is
                        // treated as truncated.
                        if (length == 0)
                        {
                            throw new EndOfStreamException("Stored block ends early in compressed data.");
                        }
                        this.window.Write(buffer, offset, length);
                        offset += length;
                        this.storedBytesRemaining -= length;
                        count -= length;
                    }
                }
                else if (!this.isEndOfBlock)
                {
                    if (this.pendingLength > 0)
                    {
                        this.CopyPending(buffer, ref offset, ref count);
                    }
                    while (count > 0)
                    {
                        // Symbols below 256 are literal bytes, 256 ends the block, and 257 to 285
                        // start a length/distance pair.
                        int symbol = DecodeSymbol(this.bitReader, this.huffmanCodes.Literals);
                        this.isEndOfBlock = symbol == 256;
                        if (this.isEndOfBlock)
                        {
                            break;
                        }
                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            this.window.WriteByte((byte)symbol);
                            count -= 1;
                        }
                        else if (symbol <= 285)
                        {
                            // Length and distance are both read before copying because they sit
                            // next to each other in the bit stream; only the copy itself can be
                            // split across calls.
                            this.pendingLength = DecodeLength(this.bitReader, symbol);
                            this.pendingDistance = DecodeDistance(this.bitReader, this.huffmanCodes.Distances);
                            this.CopyPending(buffer, ref offset, ref count);
                        }
                    }
                }
                this.blockEndPosition = this.bitReader.BitPosition;
                return offset - start;
            }

            /// <summary>
            /// Copies up to count bytes of the pending back-reference. At most distance bytes are
            /// fetched, because a longer match overlaps its own output and repeats with period
            /// distance, so the fetched block is reused chunk by chunk. Example: distance 3 and
            /// length 7 fetch 3 bytes and copy 3, 3, then 1. Each chunk also enters the window, so
            /// a copy resumed at the same distance continues the pattern.
            /// </summary>
            private void CopyPending(byte[] buffer, ref int offset, ref int count)
            {
                int length = Math.Min(this.pendingLength, count);
                byte[] data = this.window.ReadFromHistory(this.pendingDistance, Math.Min(length, this.pendingDistance));
                count -= length;
                this.pendingLength -= length;
                while (length > data.Length)
                {
                    Array.Copy(data, 0, buffer, offset, data.Length);
                    offset += data.Length;
                    length -= data.Length;
                    this.window.Write(data, 0, data.Length);
                }
                Array.Copy(data, 0, buffer, offset, length);
                offset += length;
                this.window.Write(data, 0, length);
            }

            /// <summary>
            /// Decodes and discards count bytes; returns false if the data ended first.
            /// </summary>
            public bool SkipBytes(int count)
            {
                byte[] buffer = new byte[1024];
                while (count > 0)
                {
                    int read = this.Read(buffer, 0, Math.Min(buffer.Length, count));
                    if (read <= 0)
                    {
                        break;
                    }
                    count -= read;
                }
                return count <= 0;
            }

            /// <summary>
            /// Decodes and discards everything left, up to the end of the final block.
            /// </summary>
            public void Flush()
            {
                byte[] buffer = new byte[1024];
                while (this.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }

            /// <summary>
            /// Walks from the root one bit per level, taking OneChild on bit 1 and ZeroChild on bit
            /// 0, until it reaches a leaf. A missing child or a null root means the bits match no
            /// code, and this throws.
            /// </summary>
            private static int DecodeSymbol(BitReader reader, HuffmanNode node)
            {
                while (node != null && !node.IsLeaf)
                {
                    int bit = reader.ReadBits(1);
                    node = bit > 0 ? node.OneChild : node.ZeroChild;
                }
                if (node == null)
                {
                    throw new InvalidDataException("Invalid Huffman code in compressed data.");
                }
                return node.Symbol;
            }

            /// <summary>
            /// Adds extraBits raw bits from the stream to the table base for the length symbol.
            /// </summary>
            private static int DecodeLength(BitReader reader, int symbol)
            {
                int baseLength;
                int extraBits;
                HuffmanTables.GetLengthBase(symbol, out baseLength, out extraBits);
                if (extraBits > 0)
                {
                    return baseLength + reader.ReadBits(extraBits);
                }
                return baseLength;
            }

            /// <summary>
            /// Decodes a distance symbol with the distance tree, then uses it as an index into both
            /// distance tables and adds its extra raw bits to the base.
            /// </summary>
            private static int DecodeDistance(BitReader reader, HuffmanNode tree)
            {
                int code = DecodeSymbol(reader, tree);
                int baseDistance = HuffmanTables.DistanceBase[code];
                int extraBits = HuffmanTables.DistanceExtraBits[code];
                if (extraBits > 0)
                {
                    return baseDistance + reader.ReadBits(extraBits);
                }
                return baseDistance;
            }

            /// <summary>
            /// Reads counts for the literal (257 to 288), distance (1 to 32) and code-length (4 to
            /// 19) codes, then three-bit lengths for the code-length alphabet in CodeLengthOrder's
            /// sequence. That alphabet's tree decodes one run-length-coded sequence covering both
            /// tables. The first literalCount entries become literal lengths and the rest become
            /// distance lengths, and AssignCodes gives each set its canonical codes.
            /// </summary>
            private void ReadDynamicCodes(BitReader reader, out CodeEntry[] literals, out CodeEntry[] distances)
            {
                int literalCount = reader.ReadBits(5) + 257;
                int distanceCount = reader.ReadBits(5) + 1;
                int codeLengthCount = reader.ReadBits(4) + 4;
                int[] order = HuffmanTables.CodeLengthOrder;
                int[] codeLengthLengths = new int[order.Length];
                for (int i = 0; i < codeLengthCount; i++)
                {
                    // Entries that codeLengthCount does not reach keep length 0.
                    codeLengthLengths[order[i]] = reader.ReadBits(3);
                }
                CodeEntry[] codeLengthCodes = HuffmanTables.CreateCodes(codeLengthLengths);
                HuffmanNode codeLengthTree = HuffmanTables.BuildTree(codeLengthCodes);
                int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
                literals = new CodeEntry[literalCount];
                for (int i = 0; i < literalCount; i++)
                {
                    literals[i].Length = lengths[i];
                }
                HuffmanTables.AssignCodes(literals);
                distances = new CodeEntry[distanceCount];
                for (int i = 0; i < distanceCount; i++)
                {
                    distances[i].Length = lengths[i + literalCount];
                }
                HuffmanTables.AssignCodes(distances);
            }

            /// <summary>
            /// Symbols 0 to 15 are lengths; 16 repeats the previous length 3 to 6 times, 17 gives 3
            /// to 10 zeros and 18 gives 11 to 138 zeros. Zeros need no writes because the new array
            /// is already zero-filled. Each repeat advances index by repeat - 1 and the shared
            /// index++ adds the last step; for example, symbol 18 with extra bits 5 covers 16
            /// entries.
            /// </summary>
            private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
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
                        // Symbol 16 needs an earlier length to copy, and no repeat may run past
                        // count.
                        if (index == 0 || index + repeat > count)
                        {
                            throw new InvalidDataException("Invalid code length repeat in compressed data.");
                        }
                        for (int i = 0; i < repeat; i++)
                        {
                            lengths[index + i] = lengths[index - 1];
                        }
                        index += repeat - 1;
                    }
                    else if (symbol == 17)
                    {
                        int repeat = reader.ReadBits(3) + 3;
                        if (index + repeat > count)
                        {
                            throw new InvalidDataException("Invalid code length repeat in compressed data.");
                        }
                        index += repeat - 1;
                    }
                    else if (symbol == 18)
                    {
                        int repeat = reader.ReadBits(7) + 11;
                        if (index + repeat > count)
                        {
                            throw new InvalidDataException("Invalid code length repeat in compressed data.");
                        }
                        index += repeat - 1;
                    }
                    index++;
                }
                return lengths;
            }
        }

        /// <summary>
        /// Reads bits least significant first from a byte stream, keeping partly used bytes in
        /// bitBuffer; BitPosition counts every bit returned or skipped.
        /// </summary>
        private sealed class BitReader
        {
            private uint bitBuffer;

            private int bitsConsumed;

            private int bitsAvailable;

            private Stream stream;

            internal long BitPosition;

            internal BitReader(Stream stream)
            {
                this.stream = stream;
            }

            /// <summary>
            /// Adds one byte at a time above the bits already held until count unread bits are
            /// available, then masks them off starting at bitsConsumed. Example: holding byte 0xB4
            /// with nothing consumed, ReadBits(3) returns 4 and leaves 5 bits. Consumed bits are
            /// shifted out once there are 8 or more, and the buffer is cleared when every held bit
            /// is used. At end of stream ReadByte gives -1 and the checked cast throws
            /// OverflowException.
            /// </summary>
            internal int ReadBits(int count)
            {
                this.BitPosition += count;
                int needed = count - (this.bitsAvailable - this.bitsConsumed);
                while (needed > 0)
                {
                    this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitsAvailable;
                    this.bitsAvailable += 8;
                    needed -= 8;
                }
                int result = (int)(this.bitBuffer >> this.bitsConsumed) & ((1 << count) - 1);
                this.bitsConsumed += count;
                if (this.bitsAvailable == this.bitsConsumed)
                {
                    this.bitsConsumed = this.bitsAvailable = 0;
                    this.bitBuffer = 0u;
                }
                else if (this.bitsConsumed >= 8)
                {
                    this.bitBuffer >>= this.bitsConsumed;
                    this.bitsAvailable -= this.bitsConsumed;
                    this.bitsConsumed = 0;
                }
                return result;
            }

            /// <summary>
            /// Drops the unread bits still held, which number fewer than 8 after any ReadBits, and
            /// counts them into BitPosition so the next read starts on a byte boundary.
            /// </summary>
            internal void AlignToByte()
            {
                if (this.bitsAvailable != this.bitsConsumed)
                {
                    this.BitPosition += this.bitsAvailable - this.bitsConsumed;
                }
                this.bitsAvailable = this.bitsConsumed = 0;
                this.bitBuffer = 0u;
            }

            /// <summary>
            /// Reads the stream directly, bypassing bitBuffer, so it must only follow AlignToByte.
            /// The position advances by the bytes actually read, which may be fewer than count, and
            /// that number is returned.
            /// </summary>
            internal int ReadBytes(byte[] buffer, int offset, int count)
            {
                int read = this.stream.Read(buffer, offset, count);
                this.BitPosition += read << 3;
                return read;
            }
        }

        /// <summary>
        /// A ring buffer of the most recent output bytes; position is the next write index and
        /// wraps to 0 at WindowSize.
        /// </summary>
        private sealed class SlidingWindow
        {
            private byte[] buffer;

            private int position;

            internal int WindowSize;

            internal long TotalWritten;

            internal SlidingWindow(int size)
            {
                this.WindowSize = size;
                this.buffer = new byte[size];
            }

            internal void WriteByte(byte value)
            {
                this.buffer[this.position++] = value;
                if (this.position >= this.WindowSize)
                {
                    this.position = 0;
                }
                this.TotalWritten++;
            }

            internal void Write(byte[] data, int offset, int count)
            {
                this.TotalWritten += count;
                // Only the last WindowSize bytes of the data are kept here, and position
                // restarts at 0.
                if (count >= this.WindowSize)
                {
                    Array.Copy(data, offset + count - this.WindowSize, this.buffer, 0, this.WindowSize);
                    this.position = 0;
                    return;
                }
                // Example: WindowSize 10, position 8 and count 5 write 2 bytes at the end and 3 at
                // the start, leaving position 3.
                if (this.position + count > this.WindowSize)
                {
                    int firstPart = this.WindowSize - this.position;
                    int rest = this.position + count - this.WindowSize;
                    Array.Copy(data, offset, this.buffer, this.position, firstPart);
                    Array.Copy(data, offset + firstPart, this.buffer, 0, rest);
                    this.position = rest;
                    return;
                }
                Array.Copy(data, offset, this.buffer, this.position, count);
                this.position += count;
                if (this.position == this.WindowSize)
                {
                    this.position = 0;
                }
            }

            /// <summary>
            /// Returns a copy of length bytes that starts distance bytes before position. Because
            /// length may not exceed distance, the copy never reaches bytes not yet written. When
            /// distance reaches back past index 0, the start wraps to the end of the buffer:
            /// WindowSize 10, position 2, distance 5 and length 4 copy indexes 7 to 9, then index
            /// 0.
            /// </summary>
            internal byte[] ReadFromHistory(int distance, int length)
            {
                if (distance <= 0 || distance > this.WindowSize || length < 0 || length > distance)
                {
                    throw new InvalidDataException("Invalid back-reference distance in compressed data.");
                }
                byte[] result = new byte[length];
                if (this.position < distance)
                {
                    int wrapped = distance - this.position;
                    if (wrapped < length)
                    {
                        Array.Copy(this.buffer, this.WindowSize - wrapped, result, 0, wrapped);
                        Array.Copy(this.buffer, 0, result, wrapped, length - wrapped);
                    }
                    else
                    {
                        Array.Copy(this.buffer, this.WindowSize - wrapped, result, 0, length);
                    }
                }
                else
                {
                    Array.Copy(this.buffer, this.position - distance, result, 0, length);
                }
                return result;
            }
        }
    }
}
