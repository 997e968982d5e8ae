using System.Globalization;
using System.Text;

namespace Fentevo.FentevoLib.Utils
{
    /// <summary>
    /// A record layout: named items at fixed addresses. It reads and writes items of a record in
    /// a caller's buffer, at the current record offset, or in its own internal record, which
    /// grows with what is written (used to build command packets).
    /// </summary>
    public class FentevoByteTable
    {
        private static readonly Encoding Latin1 = Encoding.Latin1;

        private readonly Dictionary<string, FentevoByteTableItem> _Items = new Dictionary<string, FentevoByteTableItem>();
        private readonly bool _BigEndian;
        private int _Offset;
        private int _RecordSize;
        private byte[] _Record = new byte[0];
        private int _LastAffected;

        /// <summary>
        /// A layout whose WORD and DWORD items are little-endian.
        /// </summary>
        public FentevoByteTable() : this(false)
        {
        }

        /// <summary>
        /// A layout whose WORD and DWORD items are big-endian when <paramref name="bigEndian"/> is set.
        /// </summary>
        public FentevoByteTable(bool bigEndian)
        {
            _BigEndian = bigEndian;
        }

        public void Add(string name, FentevoByteTableItem item)
        {
            _Items.Add(name, item);
        }

        #region Layout

        /// <summary>
        /// The items in the order they were added.
        /// </summary>
        public Dictionary<string, FentevoByteTableItem> GetTableItems()
        {
            return _Items;
        }

        public FentevoByteTableItem GetItem(string name)
        {
            return _Items[name];
        }

        public int GetAddressOf(string name)
        {
            return _Items[name].Address;
        }

        public int GetLengthOf(string name)
        {
            return _Items[name].GetLength();
        }

        public bool ContainsKey(string name)
        {
            return _Items.ContainsKey(name);
        }

        /// <summary>
        /// The size set by <see cref="SetRecordSize"/>, else the end of the furthest item.
        /// </summary>
        public int GetRecordSize()
        {
            if (_RecordSize > 0) return _RecordSize;
            int size = 0;
            foreach (var item in _Items.Values) size = Math.Max(size, item.Address + item.GetLength());
            return size;
        }

        public void SetRecordSize(int size)
        {
            _RecordSize = size;
        }

        #endregion

        #region Record cursor

        public void FirstRecord()
        {
            _Offset = 0;
        }

        public void NextRecord()
        {
            _Offset += GetRecordSize();
        }

        public void SetOffset(int offset)
        {
            _Offset = offset;
        }

        public int GetOffset()
        {
            return _Offset;
        }

        /// <summary>
        /// Fills the bytes of the current record with <paramref name="value"/>.
        /// </summary>
        public void FillRecord(ref byte[] data, byte value)
        {
            int end = _Offset + GetRecordSize();
            if (data.Length < end) Array.Resize(ref data, end);
            for (int i = _Offset; i < end; i++) data[i] = value;
        }

        #endregion

        #region Reading

        /// <summary>
        /// The item of the current record: byte, ushort or uint for numbers (a bit field is
        /// masked, not shifted), byte[] for ARRAY, string for STRING and MAC.
        /// </summary>
        public object GetValue(byte[] data, string name)
        {
            var item = _Items[name];
            int pos = _Offset + item.Address;
            switch (item.Type)
            {
                case FentevoDataTypes.BYTE:
                    return (byte)(data[pos] & item.Mask);
                case FentevoDataTypes.WORD:
                    return (ushort)ReadNumber(data, pos, 2);
                case FentevoDataTypes.DWORD:
                    return (uint)ReadNumber(data, pos, 4);
                case FentevoDataTypes.STRING:
                    string text = Latin1.GetString(data, pos, item.GetLength());
                    int end = text.IndexOf('\0');
                    return (end < 0 ? text : text.Substring(0, end)).Trim();
                case FentevoDataTypes.MAC:
                    return BitConverter.ToString(data, pos, 6).Replace('-', ':');
                default:
                    return GetSubArray(data, pos, item.GetLength());
            }
        }

        /// <summary>
        /// <paramref name="length"/> bytes from the item's address in the current record.
        /// </summary>
        public object GetValue(byte[] data, string name, int length)
        {
            return GetSubArray(data, _Offset + _Items[name].Address, length);
        }

        /// <summary>
        /// The item as text: decimal for numbers, the text for STRING and MAC, hex pairs
        /// ("01-02") for ARRAY.
        /// </summary>
        public string GetValueAsString(byte[] data, string name)
        {
            object value = GetValue(data, name);
            if (value is byte[] bytes) return BitConverter.ToString(bytes);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private ulong ReadNumber(byte[] data, int pos, int width)
        {
            ulong v = 0;
            for (int i = 0; i < width; i++)
            {
                int index = _BigEndian ? pos + i : pos + width - 1 - i;
                v = (v << 8) | data[index];
            }
            return v;
        }

        #endregion

        #region Writing

        /// <summary>
        /// Writes the item into the current record of <paramref name="data"/>, growing it when
        /// it is too short.
        /// </summary>
        public void SetValue(ref byte[] data, string name, object value)
        {
            var item = _Items[name];
            int pos = _Offset + item.Address;
            byte[] bytes = Encode(item, value, data, pos, false);
            if (data.Length < pos + bytes.Length) Array.Resize(ref data, pos + bytes.Length);
            Array.Copy(bytes, 0, data, pos, bytes.Length);
        }

        /// <summary>
        /// Writes the item into the current record of <paramref name="data"/>.
        /// </summary>
        public void SetValue(byte[] data, string name, object value)
        {
            var item = _Items[name];
            int pos = _Offset + item.Address;
            byte[] bytes = Encode(item, value, data, pos, false);
            Array.Copy(bytes, 0, data, pos, bytes.Length);
        }

        /// <summary>
        /// Starts an empty internal record.
        /// </summary>
        public void NewRecord()
        {
            _Record = new byte[0];
            _LastAffected = 0;
        }

        /// <summary>
        /// Writes the item into the internal record. A byte[] into an ARRAY item is written
        /// whole, even past the item's length, so a record can carry a payload of any size.
        /// </summary>
        public void SetValue(string name, object value)
        {
            var item = _Items[name];
            byte[] bytes = Encode(item, value, _Record, item.Address, true);
            int end = item.Address + bytes.Length;
            if (_Record.Length < end) Array.Resize(ref _Record, end);
            Array.Copy(bytes, 0, _Record, item.Address, bytes.Length);
            _LastAffected = Math.Max(_LastAffected, end);
        }

        /// <summary>
        /// The end of the furthest item written into the internal record since <see cref="NewRecord"/>.
        /// </summary>
        public int GetLastAffected()
        {
            return _LastAffected;
        }

        /// <summary>
        /// The internal record, up to <see cref="GetLastAffected"/>.
        /// </summary>
        public byte[] GetRecord()
        {
            return GetSubArray(_Record, 0, _LastAffected);
        }

        /// <summary>
        /// The bytes that <paramref name="value"/> puts at <paramref name="pos"/>. Numbers are
        /// cut to the item's width; true sets all bits of the item, and any non-zero value sets
        /// an item whose mask is a single bit.
        /// </summary>
        private byte[] Encode(FentevoByteTableItem item, object value, byte[] data, int pos, bool whole)
        {
            int length = item.GetLength();
            if (value is byte[] raw)
            {
                return whole && item.Type == FentevoDataTypes.ARRAY ? raw : GetSubArray(raw, 0, Math.Min(raw.Length, length));
            }
            switch (item.Type)
            {
                case FentevoDataTypes.STRING:
                    byte[] text = new byte[length];
                    byte[] chars = Latin1.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                    Array.Copy(chars, text, Math.Min(chars.Length, length));
                    return text;
                case FentevoDataTypes.MAC:
                    return Convert.FromHexString(((string)value).Replace(":", "").Replace("-", ""));
                case FentevoDataTypes.ARRAY:
                    byte[] filled = new byte[length];
                    Array.Fill(filled, (byte)ToNumber(value));
                    return filled;
                case FentevoDataTypes.WORD:
                    return EncodeNumber(ToNumber(value), 2);
                case FentevoDataTypes.DWORD:
                    return EncodeNumber(ToNumber(value), 4);
                default:
                    ulong number = ToNumber(value);
                    byte b = (item.Mask & (item.Mask - 1)) == 0 && number != 0 ? (byte)0xFF : (byte)number;
                    if (item.Mask == 0xFF) return new[] { b };
                    byte old = pos < data.Length ? data[pos] : (byte)0;
                    return new[] { (byte)((old & ~item.Mask) | (b & item.Mask)) };
            }
        }

        private byte[] EncodeNumber(ulong v, int width)
        {
            byte[] bytes = new byte[width];
            for (int i = 0; i < width; i++)
            {
                bytes[_BigEndian ? width - 1 - i : i] = (byte)(v >> (8 * i));
            }
            return bytes;
        }

        private static ulong ToNumber(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? ulong.MaxValue : 0;
                case ulong u:
                    return u;
                case string s:
                    return bool.TryParse(s, out bool f) ? ToNumber(f) : unchecked((ulong)long.Parse(s, CultureInfo.InvariantCulture));
                default:
                    return unchecked((ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }

        #endregion

        #region Bits and arrays

        public static byte[] GetSubArray(byte[] data, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }

        /// <summary>
        /// <paramref name="count"/> bits from bit <paramref name="start"/>, where bit 0 is the
        /// most significant bit of the byte.
        /// </summary>
        public static int GetBits(byte b, int start, int count)
        {
            return GetBits(new[] { b }, start, count);
        }

        /// <summary>
        /// <paramref name="count"/> bits from bit <paramref name="start"/>, numbered from the most
        /// significant bit of data[0] onwards.
        /// </summary>
        public static int GetBits(byte[] data, int start, int count)
        {
            int v = 0;
            for (int bit = start; bit < start + count; bit++)
            {
                v = (v << 1) | ((data[bit / 8] >> (7 - bit % 8)) & 1);
            }
            return v;
        }

        #endregion
    }
}
