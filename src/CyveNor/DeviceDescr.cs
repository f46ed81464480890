/*
 * Describes one programmable target device for the programmer form: its display name, numeric
 * device code, programming algorithm, address range, transfer chunk size and default baud rate.
 * The form builds these objects once, looks them up by code and shows them in a list. Everything
 * is set in the constructor and then only read.
 */
using zentalin;

namespace CyveNor
{
	public partial class DeviceDescr
	{
		public enum Algorithm
		{
			ANONE,
			STDPGM,
			AT89C51,
			STM32F,
			P89C51,
			H83664
		}

		/// <summary>
		/// Values mix decimal and hexadecimal, and the members after PC6D have no explicit value,
		/// so they continue upward from 0xA2, starting at 0xA3.
		/// </summary>
		public enum Code
		{
			H3664         = 3664,
			H3687         = 3687,
			WCN122        = 0x12,
			DAD141        = 0x14,
			DAP191        = 0x19,
			LDM64         = 0x64,
			LDU68         = 0x68,
			LDU69         = 0x69,
			DAS72_MK3     = 0x72,
			LDU78         = 0x78,
			LDM88         = 0x88,
			CGM85         = 0x85,
			PGM86         = 0x86,
			EGM87         = 0x87,
			EGM87_2       = 0x8720,
			DAP91         = 0x91,
			DAP92         = 0x92,
			PC6D          = 0xA2,
			C88614122, DMR121, LDM84a, C8051120A, DEM354, LDM36530, LDM42130, STM32F3050, r9c51, at89c51, p89c51
		}

		private string name;
		private Code targetcode;
		private Algorithm algr;
		private uint memLo;
		private uint memHi;
		private int chunksize;
		private int defaultBaud;

		public string Name
		{
			get
			{
				return name;
			}
		}

		public Code Target
		{
			get
			{
				return targetcode;
			}
		}

		public Algorithm PrgrmAlgorithm
		{
			get
			{
				return algr;
			}
		}

		public uint MemLo
		{
			get
			{
				return memLo;
			}
		}

		public uint MemHi
		{
			get
			{
				return memHi;
			}
		}

		public int ChunkSize
		{
			get
			{
				return chunksize;
			}
		}

		public int DefaultBaud
		{
			get
			{
				return defaultBaud;
			}
		}

		public DeviceDescr(string Name, Code Target, Algorithm algr, uint MemLo, int memSize, int ChunkSize, int DefaultBaud)
		{
			name = Name;
			targetcode = Target;
			this.algr = algr;
			memLo = MemLo;
			// MemHi is the exclusive end of the range; for MemLo 0x2000 and memSize 0xE000 it
			// becomes 0x10000.
			memHi = memLo + (uint)memSize;
			chunksize = ChunkSize;
			defaultBaud = DefaultBaud;
		}

		public DeviceDescr(string Name, int Target, Algorithm algr, uint MemLo, int memSize, int ChunkSize, int DefaultBaud)
		{
			name = Name;
			// The cast accepts any integer, including one that matches no named member.
			targetcode = (Code)Target;
			this.algr = algr;
			memLo = MemLo;
			memHi = memLo + (uint)memSize;
			chunksize = ChunkSize;
			defaultBaud = DefaultBaud;
		}

		/// <summary>
		/// The target combo box holds these objects and shows them by this name.
		/// </summary>
		public override string ToString()
		{
			return name;
		}
	}
}
