// Stand-in for the game's HTTP backend: the shared config it serves (/load/shared), read and written in the game's save format.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Servers
{
	/// <summary>CloudPlayerPrefs' bytes, LZF-compressed: six sections (floats, ints, strings, float lists, int lists,
	/// string lists), each a count and then per entry the key and the value as a length and its bytes, little-endian.
	/// A value the config does not hold is the client's own default, which the caller gives; nothing published holds none.</summary>
	sealed class SharedConfig
	{
		readonly List<Dictionary<string, byte[]>> sections = new List<Dictionary<string, byte[]>>();

		public SharedConfig(byte[] compressed)
		{
			var r = new BinaryReader(new MemoryStream(compressed == null ? new byte[6 * 4] : CLZF2.Decompress(compressed)));
			for (int s = 0; s < 6; s++)
			{
				var section = new Dictionary<string, byte[]>();
				for (int n = r.ReadInt32(); n > 0; n--) section[Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))] = r.ReadBytes(r.ReadInt32());
				sections.Add(section);
			}
		}

		BinaryReader Value(int section, string key)
		{
			return sections[section].TryGetValue(key, out byte[] v) ? new BinaryReader(new MemoryStream(v)) : null;
		}

		public float Float(string key, float otherwise) { return Value(0, key)?.ReadSingle() ?? otherwise; }

		public int Int(string key, int otherwise) { return Value(1, key)?.ReadInt32() ?? otherwise; }

		public void SetInt(string key, int value) { sections[1][key] = System.BitConverter.GetBytes(value); }

		/// <summary>An int list; empty when the config does not hold it.</summary>
		public List<int> Ints(string key)
		{
			var r = Value(4, key);
			return r == null ? new List<int>() : Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToList();
		}

		public List<string> Strings(string key)
		{
			var r = Value(5, key);
			return r == null ? new List<string>() : Enumerable.Range(0, r.ReadInt32()).Select(_ => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))).ToList();
		}

		public byte[] Compressed()
		{
			var o = new MemoryStream();
			var w = new BinaryWriter(o);
			foreach (var section in sections)
			{
				w.Write(section.Count);
				foreach (var kv in section)
				{
					byte[] key = Encoding.UTF8.GetBytes(kv.Key);
					w.Write(key.Length); w.Write(key); w.Write(kv.Value.Length); w.Write(kv.Value);
				}
			}
			return CLZF2.Compress(o.ToArray());
		}
	}
}
