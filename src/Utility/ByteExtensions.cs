using System;
using System.Collections.Generic;
using System.Text;
using CodeStage.AntiCheat.ObscuredTypes;

namespace Utility
{
    /// <summary>
    /// The save-file format of CloudPlayerPrefs. A section is an int count and then, per entry, the
    /// key and the value, each as an int length and its bytes. A value is a 4-byte float or int, the
    /// UTF-8 bytes of a string, or a list: an int count and then the items (strings again as length
    /// and UTF-8 bytes). Ints and floats are little-endian.
    /// </summary>
    public static class ByteExtensions
    {
        public static IEnumerable<byte> GetBytes(this Dictionary<string, ObscuredFloat> dict)
        {
            return GetSectionBytes(dict, v => BitConverter.GetBytes((float)v));
        }

        public static IEnumerable<byte> GetBytes(this Dictionary<string, ObscuredInt> dict)
        {
            return GetSectionBytes(dict, v => BitConverter.GetBytes((int)v));
        }

        public static IEnumerable<byte> GetBytes(this Dictionary<string, ObscuredString> dict)
        {
            return GetSectionBytes(dict, v => Encoding.UTF8.GetBytes((string)v ?? string.Empty));
        }

        public static IEnumerable<byte> GetBytes(this Dictionary<string, List<ObscuredFloat>> dict)
        {
            return GetSectionBytes(dict, list => GetListBytes(list, v => BitConverter.GetBytes((float)v)));
        }

        public static IEnumerable<byte> GetBytes(this Dictionary<string, List<ObscuredInt>> dict)
        {
            return GetSectionBytes(dict, list => GetListBytes(list, v => BitConverter.GetBytes((int)v)));
        }

        public static IEnumerable<byte> GetBytes(this Dictionary<string, List<ObscuredString>> dict)
        {
            return GetSectionBytes(dict, list => GetListBytes(list, v => WithLength(Encoding.UTF8.GetBytes((string)v ?? string.Empty))));
        }

        /// <summary>
        /// Reads one section from index on and leaves index after it.
        /// </summary>
        public static Dictionary<string, byte[]> GetDictionary(this byte[] bytes, ref int index)
        {
            int count = bytes.ReadInt(ref index);
            var result = new Dictionary<string, byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                byte[] key = ReadBlock(bytes, ref index);
                result[Encoding.UTF8.GetString(key)] = ReadBlock(bytes, ref index);
            }
            return result;
        }

        public static float ReadFloat(this byte[] bytes, ref int index)
        {
            float value = BitConverter.ToSingle(bytes, index);
            index += 4;
            return value;
        }

        public static int ReadInt(this byte[] bytes, ref int index)
        {
            int value = BitConverter.ToInt32(bytes, index);
            index += 4;
            return value;
        }

        public static List<ObscuredFloat> GetFloatListFromBytes(this byte[] bytes, ref int index)
        {
            int count = bytes.ReadInt(ref index);
            var list = new List<ObscuredFloat>(count);
            for (int i = 0; i < count; i++)
                list.Add(bytes.ReadFloat(ref index));
            return list;
        }

        public static List<ObscuredInt> GetIntListFromBytes(this byte[] bytes, ref int index)
        {
            int count = bytes.ReadInt(ref index);
            var list = new List<ObscuredInt>(count);
            for (int i = 0; i < count; i++)
                list.Add(bytes.ReadInt(ref index));
            return list;
        }

        public static List<ObscuredString> GetStringListFromBytes(this byte[] bytes, ref int index)
        {
            int count = bytes.ReadInt(ref index);
            var list = new List<ObscuredString>(count);
            for (int i = 0; i < count; i++)
                list.Add(Encoding.UTF8.GetString(ReadBlock(bytes, ref index)));
            return list;
        }

        static IEnumerable<byte> GetSectionBytes<T>(Dictionary<string, T> dict, Func<T, byte[]> valueBytes)
        {
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(dict.Count));
            foreach (var kvp in dict)
            {
                bytes.AddRange(WithLength(Encoding.UTF8.GetBytes(kvp.Key)));
                bytes.AddRange(WithLength(valueBytes(kvp.Value)));
            }
            return bytes;
        }

        static byte[] GetListBytes<T>(List<T> list, Func<T, byte[]> itemBytes)
        {
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(list == null ? 0 : list.Count));
            if (list != null)
            {
                foreach (T item in list)
                    bytes.AddRange(itemBytes(item));
            }
            return bytes.ToArray();
        }

        static byte[] WithLength(byte[] data)
        {
            var bytes = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(bytes, 0);
            data.CopyTo(bytes, 4);
            return bytes;
        }

        static byte[] ReadBlock(byte[] bytes, ref int index)
        {
            int length = bytes.ReadInt(ref index);
            var block = new byte[length];
            Array.Copy(bytes, index, block, 0, length);
            index += length;
            return block;
        }
    }
}
