/*
 * Calls the zentalin library directly, checking four things: header images built and parsed back,
 * Intel HEX record text, device descriptions read from XML, and the programmer chosen for a
 * device. Inputs are built in memory or written by the Firmware helper.
 */
using System;
using System.Xml;
using Xunit;
using zentalin;
using APISerialPort;

namespace CyveNor.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void AHeaderBuiltImagedAndReadBack()
		{
			HBFileHeader h = new HBFileHeader();
			h.HdVersion = 1;
			h.SW_Version = 0x01020304;
			h.TargetList.Add(0x88010000);
			h.Description = "Odd";
			ProgramData pd = new ProgramData();
			pd.Add(0x1000, new byte[] { 1, 2, 3 });
			h.SetSignature(pd);
			byte[] image = h.HeaderImage;

			HBFileHeader r = new HBFileHeader(image);
			// This is the image length expected for a header with one target and a three-character
			// description.
			Assert.Equal(32 + 4 + 4, image.Length);
			Assert.Equal(1, r.HdVersion);
			Assert.Equal(0x01020304u, r.SW_Version);
			// Prgrm equals the header length, meaning program data begins right after the header.
			Assert.Equal(image.Length, r.Prgrm);
			// The signature is the CRC of the program data under crc32_V1.
			Assert.Equal(pd.CRC(new crc32_V1()), r.Signature2);
			Assert.Equal("[LDM88,Odd]", r.ToString());

			image[4] ^= 1;
			// Flipping one bit of the image makes parsing throw, so the image is checked when it
			// is read.
			Assert.Throws<ZentalinException>(() => new HBFileHeader(image));

			// A new header without a description, then a target and a description given after
			// the last setter.
			HBFileHeader late = new HBFileHeader();
			Assert.Equal(late.HeaderImageLength, late.HeaderImage.Length);
			late.TargetList.Add(0x14100000);
			late.Description = "Late";
			// The target and description were set after the other values, and they still appear,
			// so the image reflects the header's current state.
			r = new HBFileHeader(late.HeaderImage);
			Assert.Equal(new uint[] { 0x14100000 }, r.TargetList);
			Assert.Equal("Late", r.Description);
		}

		[Fact]
		public void HexIntelRecordRoundTripAndBadChecksum()
		{
			HexIntel rec = new HexIntel(0x1234, new byte[] { 0xAA });
			rec.Add(new byte[] { 0xBB, 0xCC });
			// The leading "x" is why extraction starts at offset 1; two records follow each other
			// with no separator.
			string text = "x" + rec.ToString() + HexIntel.CreateExtendedLinearAddress(0x0800).ToString();
			int offset = 1, length;
			HexIntel back = HexIntel.Extract(text, ref offset, out length);
			// The checksum 0x86 follows the Intel HEX rule: 03+12+34+00+AA+BB+CC sums to 0x27A,
			// its low byte is 0x7A, and 0x100−0x7A is 0x86.
			Assert.Equal(":03123400AABBCC86", back.ToString());
			// length is the number of characters the record took, so adding it moves the offset to
			// the next record.
			offset += length;
			// 02+00+00+04+08+00 is 0x0E, giving the checksum 0x100−0x0E = 0xF2.
			Assert.Equal(":020000040800F2", HexIntel.Extract(text, ref offset, out length).ToString());

			offset = 0;
			// A checksum one off (87 instead of 86) throws exactly Exception, not a subclass.
			Assert.Throws<Exception>(() => HexIntel.Extract(":03123400AABBCC87", ref offset, out length));
			Assert.Throws<NotImplementedException>(() => HexIntel.CreateEndOfFile().Add(1));
		}

		[Fact]
		public void DeviceDescrFromXmlTakesTheSegmentsAndTheAlgorithm()
		{
			XmlDocument doc = new XmlDocument();
			// addr, size and chunk are read as hex: the segments cover 0x1000–0x1100 and
			// 0x2000–0x2800, and the lower-case name still maps to LDM84a.
			doc.LoadXml("<mcu name='ldm84A' chunk='40'><Manufacturer name='Renesas'><segments>"
				+ "<segment addr='2000' size='800'/><segment addr='1000' size='100'/></segments>"
				+ "<algorithm name='h83664'/></Manufacturer></mcu>");
			DeviceDescr d = new DeviceDescr(doc.DocumentElement);

			Assert.Equal(DeviceDescr.Code.LDM84a, d.Target);
			Assert.Equal("Renesas", d.Manufacturer);
			Assert.Equal(0x1000u, d.MemLo);
			Assert.Equal(0x2800u, d.MemHi);
			Assert.Equal(DeviceDescr.Algorithm.H83664, d.PrgrmAlgorithm);
			Assert.Equal(0x40, d.ChunkSize);

			// Here chunk sits on the algorithm element rather than on mcu.
			doc.LoadXml("<mcu name='CGM85'><Manufacturer name='M'><algorithm name='stdpgm' chunk='80'/></Manufacturer></mcu>");
			Assert.Equal(0x80, new DeviceDescr(doc.DocumentElement).ChunkSize);
			// A null element yields the Code.C88614122 target.
			Assert.Equal(DeviceDescr.Code.C88614122, new DeviceDescr(null).Target);
			doc.LoadXml("<mcu name='nosuch'/>");
			Assert.Throws<ArgumentException>(() => new DeviceDescr(doc.DocumentElement));
		}

		[Fact]
		public void CreatePicksTheProgrammerOfTheAlgorithm()
		{
			// 32 bytes at 0x4000 make MemEnd 0x4020, one past the last byte.
			HBFile f = new HBFile(Firmware.Write("create.hex", Firmware.Hex(0x4000, Firmware.Bytes(32, 0))));
			SerialPort port = new SerialPort("COM9");
			DeviceDescr cgm = new DeviceDescr("CGM85", DeviceDescr.Code.CGM85, DeviceDescr.Algorithm.STDPGM, 0x4000, 0xC000, 128, 115200);
			DeviceDescr h8 = new DeviceDescr("H8-3664", DeviceDescr.Code.H3664, DeviceDescr.Algorithm.H83664, 0, 0x8000, 128, 9600);
			DeviceDescr ldu = new DeviceDescr("LDU68", DeviceDescr.Code.LDU68, DeviceDescr.Algorithm.H83664, 0, 0x4000, 128, 115200);

			DevProgrammer p = DevProgrammer.Create(cgm, f, port);
			Assert.IsType<StdPrgrm>(p);
			Assert.Equal("Created", p.StateStr);
			Assert.Equal(0x4000u, p.MemStart);
			Assert.Equal(0x4020u, p.MemEnd);
			Assert.IsType<h83664Prgrm>(DevProgrammer.Create(h8, f, port));
			// LDU68 shares H8-3664's algorithm yet gets no programmer, so the choice depends on
			// more than the algorithm.
			Assert.Null(DevProgrammer.Create(ldu, f, port));
			// Without a port, no programmer is created.
			Assert.Null(DevProgrammer.Create(cgm, f, null));

			// These end the episode on any event, and a handler taken off hears no more of it.
			int ended = 0;
			void End(object sender, EventArgs e) { ended++; }
			foreach (DeviceDescr.Algorithm a in new[] { DeviceDescr.Algorithm.STM32F, DeviceDescr.Algorithm.P89C51 })
			{
				DevProgrammer q = DevProgrammer.Create(new DeviceDescr("X", DeviceDescr.Code.CGM85, a, 0, 0x8000, 128, 115200), f, port);
				q.ProgramEnd += End;
				q.NextStep(port, new byte[] { 0x06 });
				q.ProgramEnd -= End;
				q.NextStep(port, new byte[] { 0x06 });
			}
			// Each of the two programmers counts once: the first step raises ProgramEnd, and the
			// second step, after the handler is removed, reaches nobody.
			Assert.Equal(2, ended);
		}
	}
}
