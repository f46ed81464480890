/*
 * Loads firmware files of each accepted format through HBFile and checks the detected type, the
 * address range and the stored bytes. EndAddr is one past the last byte, and addresses holding no
 * data read as 0xFF.
 */
using System;
using System.Linq;
using Xunit;
using zentalin;

namespace CyveNor.Tests
{
	public class LoadingTests
	{
		[Fact]
		public void IntelHexTakesDataAndExtendedAddressesAndDropsABadChecksum()
		{
			// The extended linear address record sets the upper 16 address bits, so data at 0x4000
			// lands at 0x08004000.
			string good = HexIntel.CreateExtendedLinearAddress(0x0800) + "\n"
				+ new HexIntel(0x4000, new byte[] { 1, 2, 3, 4 }) + "\n";
			string bad = new HexIntel(0x4004, new byte[] { 5, 6 }).ToString();
			// Replaces the record's two checksum digits with 00, which breaks the checksum.
			bad = bad.Substring(0, bad.Length - 2) + "00\n";
			HBFile f = new HBFile(Firmware.Write("ela.hex", good + bad + ":00000001FF\n"));

			Assert.Equal(TFileType.HEX_FILE, f.FileType);
			Assert.Equal(0x08004000u, f.ProgramData.StartAddr);
			// The record with the bad checksum is dropped: data stops after the first four bytes,
			// and 0x08004004 reads 0xFF.
			Assert.Equal(0x08004004u, f.ProgramData.EndAddr);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, f.GetDataChunk(0x08004000, 4));
			Assert.Equal(0xFF, f.ProgramData[0x08004004]);
		}

		[Fact]
		public void SRecordsOfEveryAddressWidthAndTheHeader()
		{
			// The S0 header is followed by S1, S2 and S3 records with 2, 3 and 4 address bytes,
			// and S9 ends the file.
			string s = string.Join("\n",
				Firmware.SRecord(0, 0, 2, System.Text.Encoding.ASCII.GetBytes("HDR")),
				Firmware.SRecord(1, 0x1000, 2, new byte[] { 1, 2 }),
				Firmware.SRecord(2, 0x021000, 3, new byte[] { 3, 4 }),
				Firmware.SRecord(3, 0x08001000, 4, new byte[] { 5, 6 }),
				Firmware.SRecord(9, 0, 2, new byte[0]));
			HBFile f = new HBFile(Firmware.Write("all.s19", s + "\n"));

			Assert.Equal(TFileType.SREC_FILE, f.FileType);
			Assert.Equal("HDR", f.ProgramData.Header);
			Assert.Equal(0x1000u, f.ProgramData.StartAddr);
			// The range runs from the lowest address, 0x1000, to 0x08001000 + 2.
			Assert.Equal(0x08001002u, f.ProgramData.EndAddr);
			// The two bytes after 0x1001 were never written, so they read 0xFF.
			Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF }, f.GetDataChunk(0x1000, 4));
			Assert.Equal(4, f.ProgramData[0x021001]);
			Assert.Equal(5, f.ProgramData[0x08001000]);
		}

		/// <summary>
		/// Covers both header versions, each with a binary and a text body.
		/// </summary>
		[Theory]
		[InlineData(0, true)]
		[InlineData(0, false)]
		[InlineData(1, true)]
		[InlineData(1, false)]
		public void ContainersOfBothHeaderFormatsWithBinaryAndTextBodies(int version, bool binary)
		{
			byte[] data = Firmware.Bytes(40, version);
			byte[] image = Firmware.Container((ushort)version, binary, 0x14100000, "Release 7", 0x4010, data);
			HBFile f = new HBFile(Firmware.Write("c" + version + binary + ".zentalin", image));

			Assert.Equal(TFileType.ZENTALIN_FILE, f.FileType);
			Assert.Equal("Release 7", f.HBFileHeader.Description);
			Assert.Equal(0x14100000u, f.HBFileHeader.TargetList.Single());
			Assert.Equal(0x4010u, f.ProgramData.StartAddr);
			// 40 bytes from 0x4010 end at 0x4010 + 0x28 = 0x4038.
			Assert.Equal(0x4038u, f.ProgramData.EndAddr);
			Assert.Equal(data, f.GetDataChunk(0x4010, 40));
		}

		[Fact]
		public void AContainerWithAChangedBodyIsNotTakenAsAContainer()
		{
			byte[] image = Firmware.Container(0, true, 0x14100000, "x", 0x4000, Firmware.Bytes(8, 1));
			image[image.Length - 1] ^= 1;
			// A body that fails its check makes the file unknown rather than throwing.
			Assert.Equal(TFileType.UNK_FILE, new HBFile(Firmware.Write("changed.zentalin", image)).FileType);
		}

		[Fact]
		public void AFileOfNoKnownTypeIsUnknown()
		{
			Assert.Equal(TFileType.UNK_FILE, new HBFile(Firmware.Write("junk.txt", "hello world\n")).FileType);
		}

		[Fact]
		public void ProgramDataAddedAcrossAPageBoundary()
		{
			ProgramData pd = new ProgramData();
			byte[] data = Firmware.Bytes(16, 3);
			// The 16 bytes cross 0x20000, and data[8] lands exactly at 0x1FFF8 + 8 = 0x20000.
			pd.Add(0x1FFF8, data);

			Assert.Equal(0x1FFF8u, pd.StartAddr);
			Assert.Equal(0x20008u, pd.EndAddr);
			Assert.Equal(data[8], pd[0x20000]);
			Assert.Equal(data, pd.GetDataChunk(0x1FFF8, 16));
			// Asking for 1 byte returns four: the last real byte, then 0xFF for the addresses past
			// EndAddr.
			Assert.Equal(new byte[] { data[15], 0xFF, 0xFF, 0xFF }, pd.GetDataChunk(0x20007, 1));
		}
	}
}
