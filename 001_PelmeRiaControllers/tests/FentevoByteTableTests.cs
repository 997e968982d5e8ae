/*
 * Tests FentevoByteTable, which maps named items to an offset, a type and a length in a byte
 * record. The tests cover typed reads and writes, byte order, flag bits under a mask, a record
 * cursor over a buffer of several records, an internal record that grows as it is written, and
 * bit-field reads. Most tests build the shared Layout, whose items sit back to back from offset 0
 * to 19.
 */
using Fentevo.FentevoLib.Utils;
using Xunit;

namespace PelmeRiaControllers.Tests
{
    public class FentevoByteTableTests
    {
        /// <summary>
        /// The last item ends at offset 19, so the record size is 20; bigEndian sets the byte order
        /// of multi-byte items.
        /// </summary>
        private static FentevoByteTable Layout(bool bigEndian = false)
        {
            var table = new FentevoByteTable(bigEndian);
            table.Add("Byte", new FentevoByteTableItem(0, FentevoDataTypes.BYTE, 1));
            table.Add("Word", new FentevoByteTableItem(1, FentevoDataTypes.WORD, 2));
            table.Add("DWord", new FentevoByteTableItem(3, FentevoDataTypes.DWORD, 4));
            table.Add("Array", new FentevoByteTableItem(7, FentevoDataTypes.ARRAY, 2));
            table.Add("Text", new FentevoByteTableItem(9, FentevoDataTypes.STRING, 4));
            table.Add("Mac", new FentevoByteTableItem(13, FentevoDataTypes.MAC, 6));
            table.Add("Flag", new FentevoByteTableItem(19, FentevoDataTypes.BYTE, 1, 0x04));
            return table;
        }

        [Fact]
        public void TypedValuesRoundTripWithExactBoxedTypes()
        {
            var table = Layout();
            // The empty array passed by ref grows with the writes and ends at 19 bytes, because
            // Mac, ending at offset 18, is the last item written; Flag at 19 is never touched.
            var data = new byte[0];
            // 0x1FF does not fit a byte, so only the low byte 0xFF is kept; the text "258" is
            // parsed and stored little-endian as 2, 1; the enum is stored by its number (Friday is
            // 5).
            table.SetValue(ref data, "Byte", 0x1FF);
            table.SetValue(ref data, "Word", "258");
            table.SetValue(ref data, "DWord", DayOfWeek.Friday);
            // The three-byte array is cut to the item's length of 2, and "ABCDEF" to four
            // characters.
            table.SetValue(ref data, "Array", new byte[] { 1, 2, 3 });
            table.SetValue(ref data, "Text", "ABCDEF");
            table.SetValue(ref data, "Mac", new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0xAB });

            Assert.Equal(19, data.Length);
            // GetValue boxes the item's own type (byte, ushort, uint or byte[]), while string and
            // MAC items come back as text.
            Assert.Equal((byte)0xFF, Assert.IsType<byte>(table.GetValue(data, "Byte")));
            Assert.Equal((ushort)258, Assert.IsType<ushort>(table.GetValue(data, "Word")));
            Assert.Equal(new byte[] { 2, 1 }, data[1..3]);
            Assert.Equal(5u, Assert.IsType<uint>(table.GetValue(data, "DWord")));
            Assert.Equal(new byte[] { 1, 2 }, Assert.IsType<byte[]>(table.GetValue(data, "Array")));
            Assert.Equal("ABCD", table.GetValue(data, "Text"));
            Assert.Equal("00:11:22:33:44:AB", table.GetValue(data, "Mac"));
            // GetValueAsString renders arrays as dash-separated hex; passing a length to GetValue
            // returns the raw bytes at the item's offset.
            Assert.Equal("258", table.GetValueAsString(data, "Word"));
            Assert.Equal("01-02", table.GetValueAsString(data, "Array"));
            Assert.Equal(new byte[] { 2, 1 }, table.GetValue(data, "Word", 2));

            // A number written to an array item fills every byte of it.
            table.SetValue(data, "Array", 7);
            Assert.Equal(new byte[] { 7, 7 }, data[7..9]);
        }

        [Fact]
        public void BigEndianLayoutWritesMostSignificantByteFirst()
        {
            var table = Layout(true);
            var data = new byte[7];
            // In big-endian mode the word 0x0102 goes to offsets 1–2 as 1, 2 and the dword to
            // offsets 3–6 as 1, 2, 3, 4, while offset 0 stays 0.
            table.SetValue(data, "Word", 0x0102);
            table.SetValue(data, "DWord", 0x01020304u);
            Assert.Equal(new byte[] { 0, 1, 2, 1, 2, 3, 4 }, data);
            Assert.Equal((ushort)0x0102, table.GetValue(data, "Word"));
        }

        [Fact]
        public void FlagUnderMaskLeavesOtherBits()
        {
            var table = Layout();
            var data = new byte[20];
            // Bits 0 and 7 are set beforehand to show that writing the flag changes only its 0x04
            // bit: 0x81 | 0x04 = 0x85.
            data[19] = 0x81;
            table.SetValue(data, "Flag", true);
            Assert.Equal(0x85, data[19]);
            // A masked read returns the masked bits, 4, not true or 1.
            Assert.Equal((byte)4, table.GetValue(data, "Flag"));
            Assert.Equal("4", table.GetValueAsString(data, "Flag"));
            table.SetValue(data, "Flag", 0);
            Assert.Equal(0x81, data[19]);
            // The written value is tested for nonzero, not ANDed with the mask: 255 sets the bit,
            // and "1" sets it too although 1 & 0x04 would be 0.
            table.SetValue(data, "Flag", 255);
            Assert.Equal(0x85, data[19]);
            table.SetValue(data, "Flag", false);
            Assert.Equal(0x81, data[19]);
            table.SetValue(data, "Flag", "1");
            Assert.Equal(0x85, data[19]);
        }

        [Fact]
        public void RecordCursorMovesByRecordSize()
        {
            var table = Layout();
            // NextRecord moves the offset by the record size, 20.
            Assert.Equal(20, table.GetRecordSize());
            var data = new byte[40];
            table.FirstRecord();
            table.SetValue(data, "Byte", 1);
            table.NextRecord();
            Assert.Equal(20, table.GetOffset());
            table.SetValue(data, "Byte", 2);
            // FillRecord fills the record at the current offset, bytes 20–39, overwriting the 2
            // just written and leaving the first record's byte 1.
            table.FillRecord(ref data, 0xFF);
            Assert.Equal(0xFF, data[39]);
            Assert.Equal(1, data[0]);

            // After SetRecordSize(8) and SetOffset(12), NextRecord lands on 12 + 8 = 20, where the
            // filled record reads 0xFF.
            table.SetRecordSize(8);
            table.SetOffset(12);
            table.NextRecord();
            Assert.Equal(20, table.GetOffset());
            Assert.Equal((byte)0xFF, table.GetValue(data, "Byte"));
        }

        [Fact]
        public void InternalRecordFollowsVariablePayload()
        {
            var table = new FentevoByteTable();
            table.Add("Const", new FentevoByteTableItem(0, FentevoDataTypes.BYTE, 1));
            table.Add("Length", new FentevoByteTableItem(1, FentevoDataTypes.BYTE, 1));
            table.Add("Data", new FentevoByteTableItem(2, FentevoDataTypes.ARRAY, 1));
            // NewRecord starts an empty internal record that grows only as far as the furthest
            // item written: after Const it holds one byte.
            table.NewRecord();
            table.SetValue("Const", 5);
            Assert.Equal(new byte[] { 5 }, table.GetRecord());
            // The three-byte Data runs past its declared length of 1, so the record grows to 2 + 3
            // = 5 bytes, the end GetLastAffected reports; writing Length afterwards fills byte 1
            // without cutting the payload.
            table.SetValue("Data", new byte[] { 9, 8, 7 });
            table.SetValue("Length", 3);
            Assert.Equal(5, table.GetLastAffected());
            Assert.Equal(new byte[] { 5, 3, 9, 8, 7 }, table.GetRecord());
            // Calling NewRecord again discards the previous contents.
            table.NewRecord();
            Assert.Empty(table.GetRecord());
        }

        [Fact]
        public void GetBitsReadsPackedTimeMostSignificantBitFirst()
        {
            // parity 1, month 12, day 31, hour 23, minute 59, second 58
            uint packed = 1u << 31 | 12u << 27 | 31u << 22 | 23u << 17 | 59u << 11 | 58u << 5;
            // The bytes are reversed so the most significant comes first, and GetBits counts bit 0
            // as the top bit of byte 0: parity at 0, month at 1–4, day at 5–9 and so on.
            var time = BitConverter.GetBytes(packed).Reverse().ToArray();
            Assert.Equal(1, FentevoByteTable.GetBits(time, 0, 1));
            // The single-byte overload reads within that byte, here bits 1–4 of the first byte.
            Assert.Equal(12, FentevoByteTable.GetBits(time[0], 1, 4));
            Assert.Equal(31, FentevoByteTable.GetBits(time, 5, 5));
            Assert.Equal(23, FentevoByteTable.GetBits(time, 10, 5));
            Assert.Equal(59, FentevoByteTable.GetBits(time, 15, 6));
            Assert.Equal(58, FentevoByteTable.GetBits(time, 21, 6));
        }
    }
}
