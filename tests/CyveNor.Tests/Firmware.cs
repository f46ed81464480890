using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zentalin;

namespace CyveNor.Tests
{
	/// <summary>
	/// Writes firmware files for the tests: Intel HEX, S-record and zentalin containers.
	/// </summary>
	static class Firmware
	{
		public static string SRecord(int type, uint address, int addressBytes, byte[] data)
		{
			List<byte> b = new List<byte> { (byte)(addressBytes + data.Length + 1) };
			for (int i = addressBytes - 1; i >= 0; i--) b.Add((byte)(address >> (8 * i)));
			b.AddRange(data);
			return "S" + type + string.Concat(b.Select(x => x.ToString("X2"))) + ((byte)~b.Sum(x => x)).ToString("X2");
		}

		/// <summary>
		/// Data records of 16 bytes at address (below 64 KiB) and the end record.
		/// </summary>
		public static string Hex(uint address, byte[] data)
		{
			List<string> lines = new List<string>();
			if ((address >> 16) != 0) lines.Add(HexIntel.CreateExtendedLinearAddress((ushort)(address >> 16)).ToString());
			for (int i = 0; i < data.Length; i += 16)
				lines.Add(new HexIntel((ushort)(address + i), data.Skip(i).Take(16).ToArray()).ToString());
			lines.Add(":00000001FF");
			return string.Join("\r\n", lines) + "\r\n";
		}

		public static byte[] Bytes(int count, int seed)
		{
			return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
		}

		/// <summary>
		/// A container: header of the given format, one target, a description and a binary or
		/// text body, signed as its writer signs it.
		/// </summary>
		public static byte[] Container(ushort version, bool binary, uint target, string description, uint address, byte[] data)
		{
			HBFileHeader h = new HBFileHeader();
			h.HdVersion = version;
			h.TargetList.Add(target);
			h.Description = description;
			h.BodyFormat = (ushort)(binary ? 0 : 1);
			byte[] body;
			if (binary)
			{
				ProgramData pd = new ProgramData();
				pd.Add(address, data);
				h.SetSignature(pd);
				body = BitConverter.GetBytes(address).Concat(data).ToArray();
			}
			else
			{
				body = System.Text.Encoding.ASCII.GetBytes(Hex(address, data));
				h.SetSignature(new ProgramData());
				crc32 c = version == 0 ? (crc32)new crc32_V0() : new crc32_V1();
				h.Signature2 = c.CalcCRC32(body, body.Length);
			}
			return h.HeaderImage.Concat(body).ToArray();
		}

		public static string Write(string name, byte[] content)
		{
			string dir = Path.Combine(Path.GetTempPath(), "cyvenor-tests");
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		public static string Write(string name, string content)
		{
			return Write(name, System.Text.Encoding.ASCII.GetBytes(content));
		}
	}
}
