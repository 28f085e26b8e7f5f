using System;
using System.IO;
using TaldaNix.History.Writer;
using Xunit;

namespace Tests.TaldaNix
{
    public class HistoryTests
    {
        [Fact]
        public void V4ReaderReadsWhatDataWriterWrites()
        {
            var ms = new MemoryStream();
            var dw = new DataWriter(ms);
            long last = 0;
            // Growing values: a step up, a step down (marker + signed delta), a jump past 28 bits.
            long[] growing = { 1000, 1005, 990, 990 + 0x10000000L, 0 };
            foreach (long v in growing)
                dw.WriteGrowing(v, ref last);
            long[] values = { 0, -1, 63, -64, 64, -65, long.MaxValue, long.MinValue, -1234567890123 };
            foreach (long v in values)
                dw.WriteLeb128(v);
            dw.Flush();

            ms.Position = 0;
            var dr = new global::TaldaNix.History.Reader.V4.DataReader(ms);
            last = 0;
            foreach (long v in growing)
                Assert.Equal(v, last = dr.ReadGrowing(last));
            foreach (long v in values)
                Assert.Equal(v, dr.ReadLeb128());
            Assert.Equal(ms.Length, ms.Position);
        }

        [Fact]
        public void V3ReaderDecodesPackedAndRelativeValues()
        {
            var t = new DateTime(2020, 5, 6, 7, 8, 9);
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write((byte)0x41); bw.Write((byte)0x05);        // 261
            bw.Write((byte)0x85);                              // ~5
            bw.Write((ushort)0xFFFF); bw.Write(t.Ticks);       // new base
            bw.Write((ushort)1500);                            // base + 1.5 s
            bw.Write((sbyte)-128); bw.Write(1000);             // new int base
            bw.Write((sbyte)-3);                               // 997, base stays 1000
            bw.Write((sbyte)5); bw.Write((sbyte)-2);           // long offsets chain: 5, 3
            bw.Flush();

            ms.Position = 0;
            var dr = new global::TaldaNix.History.Reader.V3.DataReader(ms);
            Assert.Equal(261, dr.ReadPackInt());
            Assert.Equal(~5, dr.ReadPackInt());
            DateTime bt = DateTime.MinValue;
            Assert.Equal(t, dr.ReadDateTime(ref bt));
            Assert.Equal(t.AddMilliseconds(1500), dr.ReadDateTime(ref bt));
            Assert.Equal(t, bt);
            int bi = 0;
            Assert.Equal(1000, dr.ReadRelative(ref bi));
            Assert.Equal(997, dr.ReadRelative(ref bi));
            long bl = 0;
            Assert.Equal(5, dr.ReadRelative(ref bl));
            Assert.Equal(3, dr.ReadRelative(ref bl));
        }
    }
}
