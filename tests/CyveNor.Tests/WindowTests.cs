/*
 * Drives the main window through a subclass that fakes file drops and finds controls and menu
 * items by name. Tests of the whole assembly run one at a time, so the device fixtures, ports and
 * open forms of one test never overlap another's.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using APISerialPort;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveNor.Tests
{
	/// <summary>
	/// The main window, with a file dropped on it as a user drops one.
	/// </summary>
	class DropWindow : MelleVioForm
	{
		public void Drop(string path)
		{
			// The missing path comes first; the tests expect the real file after it to be the one
			// loaded.
			DataObject data = new DataObject(DataFormats.FileDrop, new string[] { "/no/such/file", path });
			OnDragDrop(new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
		}

		public T Find<T>(string name) where T : Control
		{
			return (T)Controls.Find(name, true).Single();
		}

		public ToolStripItem Item(string name)
		{
			ToolStripItem[] found = MainMenuStrip.Items.Find(name, false);
			// Looks among the top-level menu items first, then in the first menu's drop-down list.
			return found.Length > 0 ? found[0] : ((ToolStripMenuItem)MainMenuStrip.Items[0]).DropDownItems[name];
		}
	}

	public class WindowTests
	{
		[Fact]
		public void StartShowsTheMenusTheTargetsAndTheSavedPort()
		{
			using (DropWindow w = new DropWindow())
			{
				Assert.Equal("Programmer 3.3", w.Text);
				ToolStripMenuItem program = (ToolStripMenuItem)w.Item("fileToolStripMenuItem");
				Assert.Equal(new[] { "&Open...", "&View ...", "Terminal...", "", "E&xit" },
					program.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
				ToolStripComboBox targets = (ToolStripComboBox)w.Item("cbxTarget");
				// 15 targets are listed, with DAD141 first.
				Assert.Equal(15, targets.Items.Count);
				Assert.Equal("DAD141", targets.Items[0].ToString());
				// There is one entry for each serial port the system reports.
				Assert.Equal(SerialPort.GetPortNames().Length, ((ToolStripComboBox)w.Item("cbxComSelect")).Items.Count);
				Assert.Equal(65, w.Find<ComboBox>("cbxSubAddr").Items.Count);
				// With no file loaded, programming is disabled.
				Assert.False(w.Find<Button>("btPrgrm").Enabled);
				Assert.NotNull(Configuration.RootNode["SerialSetting"]);
			}
		}

		[Fact]
		public void ADroppedFileIsLoadedAndAFileOfNoKnownTypeIsRefused()
		{
			string hex = Firmware.Write("window.hex", Firmware.Hex(0x4000, Firmware.Bytes(64, 1)));
			string srec = Firmware.Write("window.s19", Firmware.SRecord(1, 0x1000, 2, new byte[] { 1, 2 }) + "\n");
			string junk = Firmware.Write("window.txt", "no firmware here\n");
			using (DropWindow w = new DropWindow())
			{
				Label name = w.Find<Label>("lbFileName");
				w.Drop(hex);
				// The label shows only the file name, behind "\...\".
				Assert.Equal("\\...\\window.hex", name.Text);
				// Loading a file alone does not enable programming.
				Assert.False(w.Find<Button>("btPrgrm").Enabled);
				w.Drop(srec);
				Assert.Equal("\\...\\window.s19", name.Text);
				w.Drop(junk);
				// An unrecognised file replaces the name with this message, and programming stays
				// disabled.
				Assert.Equal("<Invalid file type>", name.Text);
				Assert.False(w.Find<Button>("btPrgrm").Enabled);
			}
		}

		[Fact]
		public void ViewShowsTheLoadedFileAsAHexDump()
		{
			string hex = Firmware.Write("view.hex", Firmware.Hex(0x4000, Firmware.Bytes(20, 0)));
			using (DropWindow w = new DropWindow())
			{
				w.Drop(hex);
				w.Item("viewToolStripMenuItem").PerformClick();
				// View opens its form without blocking, so the test finds the form among the open
				// forms.
				ViewForm view = Application.OpenForms.OfType<ViewForm>().Single();
				string[] lines = view.Controls.Find("tbView", true).Single().Text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				view.Close();
				// The dump starts with the type and the range (0x4000 + 20 = 0x4014), followed by
				// 16 bytes per row after an eight-digit address; the expected values step by 7.
				Assert.Equal(new[] { "HEX:4000-4014",
					"00004000: 00 07 0E 15 1C 23 2A 31 38 3F 46 4D 54 5B 62 69",
					"00004010: 70 77 7E 85" }, lines);
			}
		}
	}
}
