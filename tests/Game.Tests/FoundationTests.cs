/*
 * Round-trips three building blocks: the text serial format of TestCustomSerialize types through
 * Writer and Reader, the binary FastOutStream and FastInStream pair, and GameRandom's state copy.
 * Each test compares the two sides value by value.
 */
using System;
using System.IO;
using Melvorio;
using Melvorio.BulkSerialize;
using Xunit;
using Serialized = Melvorio.TestCustomSerialize.CustomSerializeMePlease;

namespace Game.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// These values strain the text format: a string with spaces, a colon and a newline, an
        /// empty array element, an element holding a colon and a space, negative numbers, accented
        /// text and extreme floats.
        /// </summary>
        static Serialized Item(int version)
        {
            return new Serialized
            {
                version = version, bipp = "a b:\n c", groove = new[] { "x", "", "3:y z" }, flaff = -7,
                hdhd = "\u00e9t\u00e9", snopes = -0.1f, kneet = new[] { float.MaxValue, 1e-30f }
            };
        }

        [Fact]
        public void MovesetTextReadsBackThroughReader()
        {
            var written = new TestCustomSerialize.NextLevel { owo = new[] { Item(0), Item(1) } };
            var writer = new Writer();
            written.WriteSerial(writer);
            var read = TestCustomSerialize.NextLevel.ReadSerial(new Reader(writer.GetString()));

            Assert.Equal(2, read.owo.Length);
            for (int i = 0; i < 2; i++)
            {
                var a = written.owo[i];
                var b = read.owo[i];
                // Arrays are compared apart from the tuple because Assert.Equal compares array
                // elements, while a tuple holding arrays would compare references.
                Assert.Equal((a.version, a.bipp, a.flaff, a.hdhd, a.snopes), (b.version, b.bipp, b.flaff, b.hdhd, b.snopes));
                Assert.Equal(a.groove, b.groove);
                Assert.Equal(a.kneet, b.kneet);
            }
        }

        [Fact]
        public void FastStreamsRoundTripEveryType()
        {
            var o = new FastOutStream(4);
            o.Write((byte)200); o.Write(true); o.Write((short)-3); o.Write((ushort)65000); o.Write(-123456);
            o.Write(4000000000u); o.Write(-1L << 40); o.Write(2.5f);
            // Write(array, 1, 2) stores just 8 and 7 with no length, so the reader takes them with
            // a fixed-size Read. WriteByteArray stores its length, so ReadByteArray returns all
            // three bytes.
            o.Write(new byte[] { 9, 8, 7 }, 1, 2); o.WriteByteArray(new byte[] { 1, 2, 3 }, 0, 3);
            o.WriteVariableUInt32(300); o.WriteVariableInt64(-5); o.WriteAscii("ok"); o.WriteUtf8("\u00fc");
            var bytes = o.ToArray();

            // There are three readers over the same bytes: one with a length of 0, which the
            // Length check shows still covers the whole array, one with an explicit length, and
            // one after a trip through Base64.
            foreach (var i in new[] { new FastInStream(bytes, 0, 0), new FastInStream(bytes, 0, bytes.Length), FastInStream.FromBase64(o.ToBase64String()) })
            {
                Assert.Equal(bytes.Length, i.Length);
                Assert.Equal(200, i.ReadByte()); Assert.True(i.ReadBoolean()); Assert.Equal(-3, i.ReadInt16());
                Assert.Equal(65000, i.ReadUInt16()); Assert.Equal(-123456, i.ReadInt32()); Assert.Equal(4000000000u, i.ReadUInt32());
                Assert.Equal(-1L << 40, i.ReadInt64()); Assert.Equal(2.5f, i.ReadSingle());
                var two = new byte[2];
                i.Read(two, 0, 2);
                Assert.Equal(new byte[] { 8, 7 }, two);
                Assert.Equal(new byte[] { 1, 2, 3 }, i.ReadByteArray());
                Assert.Equal(300u, i.ReadVariableUInt32()); Assert.Equal(-5, i.ReadVariableInt64());
                Assert.Equal("ok", i.ReadAscii()); Assert.Equal("\u00fc", i.ReadUtf8());
                Assert.Equal(i.Length, i.Position);
                // A read past the end throws and leaves Position at Length, so a failed read
                // consumes nothing.
                Assert.Throws<EndOfStreamException>(() => i.ReadInt32());
                Assert.Equal(i.Length, i.Position);
            }
        }

        [Fact]
        public void GameRandomCopiedMidSequenceContinuesIdentically()
        {
            var a = new GameRandom();
            a.ResetWithSeed(1234);
            // a is advanced 37 draws so the copy is taken mid-sequence, and b starts from another
            // seed, so any state CopyState left behind would show in the 100 rounds below.
            for (int n = 0; n < 37; n++) a.Select(10);
            var b = new GameRandom();
            b.ResetWithSeed(99);
            b.CopyState(a);
            for (int n = 0; n < 100; n++)
            {
                Assert.Equal(a.Select(1000), b.Select(1000));
                Assert.Equal(a.RangeFloat(-1, 1), b.RangeFloat(-1, 1));
                Assert.Equal(a.Ratio(3, 7), b.Ratio(3, 7));
            }
        }
    }
}
