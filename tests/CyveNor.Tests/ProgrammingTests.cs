using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using APISerialPort;
using Xunit;
using zentalin;

namespace CyveNor.Tests
{
	/// <summary>
	/// Programs the device stand-in as MelleVioForm does: DevProgrammer.Create, a Timer as the
	/// sender of Tick every 100 ms, and the port's ReceivedEvent calling NextStep.
	/// </summary>
	public class ProgrammingTests
	{
		/// <summary>
		/// Programs a fresh device on each of the runs with one programmer, reset between runs;
		/// line stands for the serial line, handing on each reply as it arrives.
		/// </summary>
		static Device Program(string target, string file, int runs = 1, Func<byte[], byte[]> line = null)
		{
			DeviceDescr descr;
			using (DropWindow w = new DropWindow())
				descr = ((ToolStripComboBox)w.Item("cbxTarget")).Items.Cast<DeviceDescr>().Single(d => d.Name == target);
			SerialPort sp = new SerialPort(Device.Port, descr.DefaultBaud);
			DevProgrammer p = DevProgrammer.Create(descr, new HBFile(file), sp);
			ManualResetEvent end = new ManualResetEvent(false);
			p.ProgramEnd += (sender, e) => end.Set();
			sp.ReceivedEvent += (sender, data, e) => p.NextStep(sender, line == null ? data : line(data));
			Device device = null;
			for (int run = 0; run < runs; run++)
				using (device = new Device(target))
				{
					if (run > 0) p.reset();
					end.Reset();
					sp.Open();
					System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
					for (int i = 0; i < 400 && !end.WaitOne(100); i++)
						p.Tick(timer);
					sp.Close();
					Assert.Equal("Programming DONE", p.StateStr);
				}
			return device;
		}

		static void AssertHolds(ProgramData device, ProgramData file)
		{
			for (uint a = file.StartAddr; a < file.EndAddr; a++)
				Assert.True(device[a] == file[a], "device differs at " + a.ToString("X8"));
		}

		[Fact]
		public void MagicKeyDialogProgramsTheFileAsItIs()
		{
			// The last chunks are blank, so no record goes out for them.
			byte[] data = Firmware.Bytes(100, 5).Concat(Enumerable.Repeat((byte)0xFF, 48)).ToArray();
			string file = Firmware.Write("ldm64.hex", Firmware.Hex(0x2000, data));
			Device device = Program("LDM64", file);
			AssertHolds(device.Memory, new HBFile(file).ProgramData);
			Assert.Equal(0xFF, device.Memory[0x2064]);
			Assert.False(device.Memory.GetDataChunk(0x2070, 32).Any(b => b != 0xFF));
			// The end of this dialog: the checksum, then the start.
			Assert.Equal(new[] { "C", "R" }, device.Commands.Skip(device.Commands.Count - 2));
		}

		[Fact]
		public void StandardDialogAddsTheH8VectorsAndTheChecksum()
		{
			string file = Firmware.Write("ldm88.hex", Firmware.Hex(0x1000, Firmware.Bytes(256, 0x12)));
			ProgramData data = new HBFile(file).ProgramData;
			ProgramData device = Program("LDM88", file).Memory;

			AssertHolds(device, data);
			for (uint i = 0; i < 32; i++)
			{
				byte hi = data[0x1000 + 2 * i], lo = data[0x1001 + 2 * i];
				byte[] vector = hi >= 0x10 && hi < 0x80 ? new byte[] { 0x5A, 0, hi, lo } : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
				Assert.Equal(vector, device.GetDataChunk(0x0F80 + 4 * i, 4));
			}
			ushort sum = 0;
			for (uint a = 0x1000; a < 0x8000; a += 2)
				sum += (ushort)((device[a] << 8) + device[a + 1]);
			Assert.Equal(0, sum);
			Assert.NotEqual(0xFF, device[0x1100]);
		}

		[Fact]
		public void H8BootUploadsTheKernelThenTheRecords()
		{
			string file = Firmware.Write("h8.hex", Firmware.Hex(0x0000, Firmware.Bytes(300, 9)));
			AssertHolds(Program("H8-3664", file).Memory, new HBFile(file).ProgramData);

			// Every other acknowledge fails on the line: the record goes again, as often as that
			// happens, as long as each failure is recovered at once.
			file = Firmware.Write("h8.hex", Firmware.Hex(0x0000, Firmware.Bytes(0x800, 9)));
			int acks = 0;
			Device device = Program("H8-3664", file, 1, data => data[data.Length - 1] == 0x06 && acks++ % 2 == 1 ? new byte[] { 0x15 } : data);
			AssertHolds(device.Memory, new HBFile(file).ProgramData);
		}

		[Fact]
		public void TheSameProgrammerProgramsAFreshDeviceAgainAbove64K()
		{
			string file = Firmware.Write("wcn122.hex", Firmware.Hex(0x08004000, Firmware.Bytes(100, 1)));
			Device device = Program("WCN122", file, 2);
			Assert.Equal(Firmware.Bytes(100, 1), device.Memory.GetDataChunk(0x08004000, 100));
		}

		[Fact]
		public void AContainerDroppedOnTheWindowSelectsItsTargetAndIsProgrammed()
		{
			byte[] data = Firmware.Bytes(200, 3);
			string file = Firmware.Write("dad141.zentalin",
				Firmware.Container(1, true, 0x14100000, "DAD141 release", 0x08004000, data));
			using (Device device = new Device("DAD141"))
			using (DropWindow w = new DropWindow())
			{
				w.Show();
				w.Drop(file);
				Assert.Equal("DAD141", ((ToolStripComboBox)w.Item("cbxTarget")).SelectedItem.ToString());
				Assert.Equal("DAD141 release", w.Find<TextBox>("tbFileInfo").Text);
				Button program = w.Find<Button>("btPrgrm");
				Assert.True(program.Enabled);

				program.PerformClick();
				ToolStripItem status = w.Find<StatusStrip>("statusStrip1").Items["toolStripStatusLabel1"];
				for (int i = 0; i < 400 && !program.Enabled; i++)
				{
					Application.DoEvents();
					Thread.Sleep(50);
				}
				Assert.Equal("Programming DONE", status.Text);
				Assert.Equal(data, device.Memory.GetDataChunk(0x08004000, 200));
				Assert.Equal(0x08004000u, device.Memory.StartAddr);
			}
		}
	}
}
