/*
 * Unit tests for the Inflater and two helpers. Most tests decode small base64 fixtures, either to
 * the end through CopyStream or step by step through InflateEngine's Read, SkipBytes and Flush.
 * Others check which exception a truncated or malformed stream raises, how a back-reference reads
 * output from after a long stored block, and the results of MapCode and IntList. The three Inflate
 * overloads chain from base64 to bytes to a stream to an ASCII string, so each test can start from
 * whichever form it has.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace App.Tests
{
    public class InflaterTests
    {
        /// <summary>
        /// Hands out at most 7 bytes per Read, as a pipe or socket may.
        /// </summary>
        private sealed class ShortReadStream : MemoryStream
        {
            public ShortReadStream(byte[] data) : base(data)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 7));
            }
        }

        // Made by ../shared/tools/encode.py: "Hello, stored world!" with --stored, and MultiBlockText
        // with --block 125 (dynamic, empty stored, dynamic, empty stored, then fixed blocks).
        private const string Stored = "C2asSGVsbG8sIHN0b3JlZCB3b3JsZCE=";

        private const string MultiBlock =
            "zjQGRwAEIQhrJa2R/os40b2HIAyiYJCQslIYMhk3xZV2HbTGxNlIeg1/1Aedc8nGTrpfrqgtnwJyrG4wLTgIwlDsKj2AISh+" +
            "IF7CxBP0yYAB8hwyfqd3M02btGkLAhShEAGUPyFBGXxMiQdfHd4bRFcsdmpQ2dmg1N0M6K3zOqL19feO9HjKzpfrLS/w/DR2" +
            "WKEVpI9z5zlO+yEUy9rEs1mX5KcAcqwTAA==";

        private const string MultiBlockText =
            "b  ba b a aba bbb  bbbbb baab aaaab bbb bbaaabbbabab b a  b baaa ba   ab aaaabbaaabbaabbaa  ab a " +
            "a baaaaa  abba abaaaabbbb b  a  abbaba a aab aab  baabaa aba aa Pack my box with five dozen liquor" +
            " jugs; 0123456789 Sphinx of black quartz, judge my vow.";

        // "abcabcabcabcabcabcabcabcX" with --fixed: one back-reference of length 21.
        private const string Fixed = "MzEpOREbigAA";

        private static string Inflate(string base64)
        {
            return Inflate(Convert.FromBase64String(base64));
        }

        private static string Inflate(byte[] data)
        {
            return Inflate(new MemoryStream(data));
        }

        private static string Inflate(Stream input)
        {
            MemoryStream output = new MemoryStream();
            Inflater.CopyStream(input, output);
            // ASCII decoding is enough because every expected text here is plain ASCII.
            return Encoding.ASCII.GetString(output.ToArray());
        }

        /// <summary>
        /// Wraps the fixture without CopyStream, so a test can call the engine's Read, SkipBytes
        /// and Flush in its own order.
        /// </summary>
        private static Inflater.InflateEngine Engine(string base64)
        {
            return new Inflater.InflateEngine(new MemoryStream(Convert.FromBase64String(base64)));
        }

        [Fact]
        public void CopyStreamRestoresStoredFixedAndMultiBlockStreams()
        {
            Assert.Equal("Hello, stored world!", Inflate(Stored));
            Assert.Equal(MultiBlockText, Inflate(MultiBlock));
            Assert.Equal("abcabcabcabcabcabcabcabcX", Inflate(Fixed));
            Assert.Equal("Hello, stored world!", Inflate(new ShortReadStream(Convert.FromBase64String(Stored))));
        }

        [Fact]
        public void ReadWithOneByteBufferGivesSameBytesThenZero()
        {
            Inflater.InflateEngine engine = Engine(MultiBlock);
            byte[] one = new byte[1];
            StringBuilder text = new StringBuilder();
            // Reading one byte at a time makes every block boundary in MultiBlock fall inside some
            // Read call, so carried-over state must survive between calls.
            while (engine.Read(one, 0, 1) == 1)
            {
                text.Append((char)one[0]);
            }
            Assert.Equal(MultiBlockText, text.ToString());
            // A further Read after the end must keep returning 0 rather than throwing.
            Assert.Equal(0, engine.Read(one, 0, 1));
        }

        [Fact]
        public void SkipBytesMovesOnAndFlushDrains()
        {
            Inflater.InflateEngine engine = Engine(Fixed);
            byte[] buffer = new byte[4];
            // Skips "abcab", so the next four bytes, indexes 5 to 8 of the text, are "cabc".
            Assert.True(engine.SkipBytes(5));
            Assert.Equal(4, engine.Read(buffer, 0, 4));
            Assert.Equal("cabc", Encoding.ASCII.GetString(buffer));
            // After 9 of 25 bytes only 16 remain, so a skip of 100 cannot complete and reports
            // false.
            Assert.False(engine.SkipBytes(100));

            engine = Engine(Fixed);
            engine.Read(buffer, 0, 2);
            // Flush after a partial read leaves nothing for later reads, as the next assertion
            // expects.
            engine.Flush();
            Assert.Equal(0, engine.Read(buffer, 0, 4));
        }

        [Fact]
        public void StreamCutShortThrows()
        {
            // These four bytes must end in OverflowException, not EndOfStreamException, which the
            // second case expects from a stored stream cut at 10 bytes.
            Assert.Throws<OverflowException>(() => Inflate(new byte[] { 0x33, 0x31, 0x29, 0x39 }));
            Assert.Throws<EndOfStreamException>(() => Inflate(Convert.FromBase64String(Stored)[..10]));
        }

        [Theory]
        [InlineData(new byte[] { 0x0F, 0x00, 0x08, 0x90, 0x00 })] // first code-length symbol is 16
        [InlineData(new byte[] { 0x0F, 0x00, 0x00, 0x90 })] // bit pattern 1 matches no code
        [InlineData(new byte[] { 0x0F, 0x00, 0x00, 0x92, 0xFF, 0x7F })] // zero runs past the count
        public void BadDynamicHeaderThrowsInvalidData(byte[] data)
        {
            Assert.Throws<InvalidDataException>(() => Inflate(data));
        }

        [Fact]
        public void BackReferenceAfterLongStoredBlockReadsRecentOutput()
        {
            byte[] data = new byte[40000];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i % 251);
            }
            MemoryStream input = new MemoryStream();
            // The 3-byte header is 0x0A and the two low-order bytes of 40000 XOR 44146, followed
            // by the 40000 raw bytes and a 3-byte tail.
            int length = data.Length ^ 44146;
            input.Write(new byte[] { 0x0A, (byte)length, (byte)(length >> 8) }, 0, 3);
            input.Write(data, 0, data.Length);
            input.Write(new byte[] { 0x13, 0x08, 0x00 }, 0, 3);
            input.Position = 0;
            byte[] buffer = new byte[65536];
            // The buffer is larger than the output, so a single Read returns all 40003 bytes: the
            // stored data, then three bytes copied by the back-reference.
            Assert.Equal(40003, new Inflater.InflateEngine(input).Read(buffer, 0, buffer.Length));
            Assert.Equal(data, buffer[..40000]);
            // Each copied byte is 90, which is a value from the stored data, so the reference must
            // reach back into output that is far behind the current position.
            Assert.Equal(new byte[] { 90, 90, 90 }, buffer[40000..40003]);
        }

        [Fact]
        public void MapCodeKnowsTwoCodes()
        {
            // Pins the results for three inputs: 65 and 75 give different negative values, and 66
            // gives -1.
            Assert.Equal(-116, Inflater.MapCode(65));
            Assert.Equal(-18, Inflater.MapCode(75));
            Assert.Equal(-1, Inflater.MapCode(66));
        }

        [Fact]
        public void IntListGrowsPastSixteenAndKeepsOrder()
        {
            IntList list = new IntList();
            int[] expected = new int[40];
            for (int i = 0; i < expected.Length; i++)
            {
                expected[i] = i * 3;
                // Add returns the index of the new item, so the i-th call must return i. The 40
                // items go past the 16 named in the test.
                Assert.Equal(i, list.Add(expected[i]));
            }
            Assert.Equal(40, list.Count);
            Assert.Equal(expected, list.ToArray());
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], list[i]);
            }
        }
    }
}
