/*
 * Lets the user load a firmware file, pick a target device and a serial port, and then runs a
 * programming session while showing its progress. Loading a file reads its header to pick the
 * target and opens the port. The Program button builds a DevProgrammer for the chosen device,
 * routes received serial data into its NextStep, and starts a 100 ms timer that calls Tick and
 * copies its state and percentage into the status bar. When the programmer raises ProgramEnd, the
 * handler is moved to the UI thread, which closes the port, stops the timer and unlocks the
 * controls. The fields sp, Pgrm, Source and SelectedDevice are shared by all these handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using APISerialPort;
using zentalin;

namespace CyveNor
{
	public partial class MelleVioForm : Form
	{
		/// <summary>
		/// Null until a file of known type has been read, and reset to null when a file has an
		/// unknown type.
		/// </summary>
		private HBFile Source;
		/// <summary>
		/// A new instance is made on each Program click; the timer stops itself while this is null.
		/// </summary>
		private DevProgrammer Pgrm;
		private DeviceDescr SelectedDevice;
		private Dictionary<DeviceDescr.Code, DeviceDescr> Devices;
		/// <summary>
		/// Created on the first target selection or Program click. It is closed at the end of each
		/// run but kept for reuse, and it is disposed only when the form closes.
		/// </summary>
		private SerialPort sp;
		/// <summary>
		/// Kept as a field so that the same delegate instance can be removed with -= when a run
		/// ends.
		/// </summary>
		private SerialReceivedEventHandler spre;
		private Timer ShowTimer;
		/// <summary>
		/// A configuration element whose text holds the port name; at startup only the first
		/// comma-separated field is used.
		/// </summary>
		private System.Xml.XmlNode SerialSetting;

		/// <summary>
		/// Called when the port cannot be opened, to end the message loop with exit code 1.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern void PostQuitMessage(int nExitCode);

		public MelleVioForm()
		{
			InitializeComponent();

			spre = new SerialReceivedEventHandler(sp_ReceivedEvent);

			cbxComSelect.Items.AddRange(SerialPort.GetPortNames());
			if (cbxComSelect.Items.Count > 0)
			{
				cbxComSelect.SelectedIndex = 0;
			}

			// CheckConf creates the element with "COM1" when it is missing, so this is non-null
			// here because the default is not empty.
			SerialSetting = CheckConf("SerialSetting", "COM1");
			if (SerialSetting != null)
			{
				string[] strData = SerialSetting.InnerText.Split(',');
				// Setting the text selects the port saved in the configuration, in place of index
				// 0 chosen above.
				cbxComSelect.Text = strData[0];
			}

			// Adds 65 entries, 0 through 64; 64 is the value forced for some targets.
			for (int i = 0; i <= 64; i++)
			{
				cbxSubAddr.Items.Add(i);
			}
			cbxSubAddr.SelectedIndex = 0;

			sp = null;
			Source = null;
			Pgrm = null;
			SelectedDevice = null;
			ShowTimer = new Timer();
			ShowTimer.Interval = 100;
			ShowTimer.Tick += new EventHandler(ShowTimer_Tick);

			Devices = new Dictionary<DeviceDescr.Code, DeviceDescr>();
			// The arguments are name, code, algorithm, start address, size, chunk size and baud;
			// for DAP191, 0x2000 plus 0xE000 gives MemHi 0x10000.
			Devices.Add(DeviceDescr.Code.DAD141, new DeviceDescr("DAD141", DeviceDescr.Code.DAD141, DeviceDescr.Algorithm.STDPGM, 0x08004000, 0x3C000 , 16, 115200));
			Devices.Add(DeviceDescr.Code.WCN122, new DeviceDescr("WCN122", DeviceDescr.Code.WCN122, DeviceDescr.Algorithm.STDPGM, 0x08004000, 0xFC000 , 64, 115200));
			Devices.Add(DeviceDescr.Code.DAP191, new DeviceDescr("DAP191", DeviceDescr.Code.DAP191, DeviceDescr.Algorithm.STDPGM, 0x2000, 0xE000 , 16, 115200));
			Devices.Add(DeviceDescr.Code.LDM64, new DeviceDescr("LDM64", DeviceDescr.Code.LDM64, DeviceDescr.Algorithm.STDPGM, 0x2000, 0xE000 , 16, 115200));
			Devices.Add(DeviceDescr.Code.LDM88, new DeviceDescr("LDM88", DeviceDescr.Code.LDM88, DeviceDescr.Algorithm.STDPGM, 0x1000, 0x7000, 128, 115200));
			Devices.Add(DeviceDescr.Code.EGM87, new DeviceDescr("EGM87", DeviceDescr.Code.EGM87, DeviceDescr.Algorithm.STDPGM, 0x4000, 0xC000, 128, 115200));
			Devices.Add(DeviceDescr.Code.EGM87_2, new DeviceDescr("EGM87.2", DeviceDescr.Code.EGM87_2, DeviceDescr.Algorithm.STDPGM, 0x4000, 0x3C000, 128, 115200));
			Devices.Add(DeviceDescr.Code.PGM86, new DeviceDescr("PGM86", DeviceDescr.Code.PGM86, DeviceDescr.Algorithm.STDPGM, 0x4000, 0xC000, 128, 115200));
			Devices.Add(DeviceDescr.Code.CGM85, new DeviceDescr("CGM85", DeviceDescr.Code.CGM85, DeviceDescr.Algorithm.STDPGM, 0x4000, 0xC000, 128, 115200));
			Devices.Add(DeviceDescr.Code.LDU68, new DeviceDescr("LDU68", DeviceDescr.Code.LDU68, DeviceDescr.Algorithm.H83664, 0x0, 0x4000, 128, 115200));
			Devices.Add(DeviceDescr.Code.LDU69, new DeviceDescr("LDU69", DeviceDescr.Code.LDU69, DeviceDescr.Algorithm.H83664, 0x0, 0x4000, 128, 115200));
			Devices.Add(DeviceDescr.Code.LDU78, new DeviceDescr("LDU78", DeviceDescr.Code.LDU78, DeviceDescr.Algorithm.H83664, 0x0, 0x8000, 128, 115200));
			Devices.Add(DeviceDescr.Code.DAS72_MK3, new DeviceDescr("DAS72", DeviceDescr.Code.DAS72_MK3, DeviceDescr.Algorithm.STDPGM, 0x1000, 0xB000, 128, 115200));
			Devices.Add(DeviceDescr.Code.H3664, new DeviceDescr("H8-3664", DeviceDescr.Code.H3664, DeviceDescr.Algorithm.H83664, 0x0, 0x8000, 128, 9600));
			Devices.Add(DeviceDescr.Code.H3687, new DeviceDescr("H8-3687", DeviceDescr.Code.H3687, DeviceDescr.Algorithm.H83664, 0x0, 0xC000, 128, 9600));

			foreach (KeyValuePair<DeviceDescr.Code, DeviceDescr> kv in Devices)
			{
				cbxTarget.Items.Add(kv.Value);
			}

			// args[0] is the program path, so args[1] is the first file argument.
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length > 1)
			{
				FileInfo argFile = new FileInfo(args[1]);
				if (argFile.Exists)
				{
					ReadSource(argFile.FullName);
				}
			}
			// This is subscribed only after the command-line file is loaded, so the selection that
			// ReadSource makes does not run this handler; ReadSource repeats the same work itself.
			cbxTarget.SelectedIndexChanged += new EventHandler(cbxTarget_SelectedIndexChanged);
		}

		/// <summary>
		/// Acts only when a loaded file has a non-empty program range, and it opens the port only
		/// if none exists yet.
		/// </summary>
		private void cbxTarget_SelectedIndexChanged(object sender, EventArgs e)
		{
			if ((Source != null) && (Source.ProgramData != null) && (Source.ProgramData.EndAddr > Source.ProgramData.StartAddr))
			{
				btPrgrm.Enabled = true;
				SelectedDevice = (DeviceDescr)(cbxTarget.SelectedItem);
				switch (SelectedDevice.Target)
				{
					case DeviceDescr.Code.CGM85:
					case DeviceDescr.Code.PGM86:
					case DeviceDescr.Code.EGM87:
					case DeviceDescr.Code.EGM87_2:
						// These targets are forced to sub-address 64 and the box is locked; it
						// stays disabled until Pgrm_ProgramEnd2 re-enables it.
						cbxSubAddr.Text = "64";
						cbxSubAddr.Enabled = false;
						break;
					default:
						break;
				}

				if ((sp == null) && (SelectedDevice != null))
				{
					sp = new SerialPort((string)(cbxComSelect.SelectedItem), SelectedDevice.DefaultBaud);
					try
					{
						// The configuration is saved only when the port name has changed.
						if (!SerialSetting.InnerText.Equals(sp.PortName))
						{
							SerialSetting.InnerText = sp.PortName;
							Configuration.Save();
						}

						sp.Open();
						sp.DtrEnable = true;
						sp.RtsEnable = true;
					}
					catch
					{
						MessageBox.Show("Can't open \"" + sp.PortName + "\"\nCheck your port settings.", "Contoso Programmer", MessageBoxButtons.OK, MessageBoxIcon.Stop);
						// Any failure while saving or opening ends the application.
						PostQuitMessage(1);
					}
				}
			}
		}

		private void ShowTimer_Tick(Object sender, EventArgs e)
		{
			if (Pgrm != null)
			{
				// Tick lets the programmer advance steps that depend on time; progressBar1 has a
				// maximum of 101, and StatusPercent is written to it directly.
				Pgrm.Tick(sender);
				toolStripStatusLabel1.Text = Pgrm.StateStr;
				progressBar1.Value = Pgrm.StatusPercent;
			}
			else
			{
				// The timer stops itself when no programmer exists.
				ShowTimer.Stop();
				toolStripStatusLabel1.Text = "Stopped";
				progressBar1.Value = progressBar1.Minimum;
			}
		}

		private void MelleVioForm_DragEnter(object sender, DragEventArgs e)
		{
			// Only file drops are accepted; for other data the effect is left unchanged.
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
			{
				e.Effect = DragDropEffects.All;
			}
		}

		private void MelleVioForm_DragDrop(object sender, DragEventArgs e)
		{
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
			FileInfo fi = null;
			// Only the first dropped path that exists is loaded; the rest are ignored.
			foreach (string fileName in files)
			{
				fi = new FileInfo(fileName);
				if (fi.Exists)
				{
					ReadSource(fi.FullName);
					break;
				}
			}
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OpenFileDialog OpenHF = new OpenFileDialog();
			OpenHF.DefaultExt = "zentalin";
			OpenHF.Filter = "Contoso Firmware files (*.zentalin)|*.zentalin|All files (*.*)|*.*";
			if (DialogResult.OK == OpenHF.ShowDialog())
			{
				ReadSource(OpenHF.FileName);
			}
		}

		private void viewToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (Source != null)
			{
				ViewForm vf = new ViewForm(Source);
				vf.Show();
			}
		}

		private void terminalToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (sp != null)
			{
				// Shown modally with the shared port, and only once that port has been created.
				TerminalForm tf = new TerminalForm(sp);
				tf.ShowDialog();
			}
		}

		/// <summary>
		/// Parses the file. An unknown type clears Source and Pgrm and disables Program. Otherwise
		/// the header's first target entry chooses the device, and then the port is opened as in
		/// the selection handler.
		/// </summary>
		private void ReadSource(string src)
		{
			Source = new HBFile(src);
			if (Source.FileType == TFileType.UNK_FILE)
			{
				Source = null;
				Pgrm = null;
				lbFileName.Text = "<Invalid file type>";
				btPrgrm.Enabled = false;
			}
			else
			{
				// Shows only the first path component and the file name. For example,
				// "C:\fw\a\b.zentalin" is shown as "C:\...\b.zentalin".
				string[] name = src.Split('\\', '/');
				StringBuilder sb = new StringBuilder(name[0]);
				sb.Append("\\...\\");
				sb.Append(name[name.Length - 1]);
				lbFileName.Text = sb.ToString();
				if (Source.FileType == TFileType.ZENTALIN_FILE)
				{
					if (Source.HBFileHeader.TargetList != null)
					{
						DeviceDescr.Code dcode;
						if (Source.HBFileHeader.TargetList.Count > 0)
						{
							// The upper 16 bits give the code. Most codes are shifted down a
							// further 8 bits; for example, an entry of 0x12005678 gives 0x1200 and
							// then 0x12, which is WCN122. H3664, H3687 and EGM87_2 are used
							// unshifted.
							dcode = (DeviceDescr.Code)(Source.HBFileHeader.TargetList[0] >> 16);
							switch (dcode)
							{
								case DeviceDescr.Code.H3664:
								case DeviceDescr.Code.H3687:
								case DeviceDescr.Code.EGM87_2:
									break;
								default:
									dcode = (DeviceDescr.Code)((int)dcode >> 8);
									break;
							}

							// A code that is not in the table leaves the current selection and
							// description unchanged.
							if (Devices.ContainsKey(dcode))
							{
								SelectedDevice = Devices[dcode];
								cbxTarget.SelectedItem = SelectedDevice;
								tbFileInfo.Text = Source.HBFileHeader.Description;
							}
						}
					}
				}


				// This also runs for non-ZENTALIN files and for headers that match no device, as long
				// as some target is already selected.
				if (cbxTarget.SelectedItem != null)
				{
					SelectedDevice = (DeviceDescr)(cbxTarget.SelectedItem);
					switch (SelectedDevice.Target)
					{
						case DeviceDescr.Code.CGM85:
						case DeviceDescr.Code.PGM86:
						case DeviceDescr.Code.EGM87:
						case DeviceDescr.Code.EGM87_2:
							cbxSubAddr.Text = "64";
							cbxSubAddr.Enabled = false;
							break;
						default:
							break;
					}

					// Unlike the selection handler, this enables Program without checking the
					// program range.
					btPrgrm.Enabled = true;
					if ((sp == null) && (SelectedDevice != null))
					{
						sp = new SerialPort((string)(cbxComSelect.SelectedItem), SelectedDevice.DefaultBaud);
						try
						{
							if (!SerialSetting.InnerText.Equals(sp.PortName))
							{
								SerialSetting.InnerText = sp.PortName;
								Configuration.Save();
							}

							sp.Open();
							sp.DtrEnable = true;
							sp.RtsEnable = true;
						}
						catch
						{
							MessageBox.Show("Can't open \"" + sp.PortName + "\"\nCheck your port settings.", "Contoso Programmer", MessageBoxButtons.OK, MessageBoxIcon.Stop);
							PostQuitMessage(1);
						}
					}
				}
			}
		}

		private void MelleVioForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (sp != null)
			{
				if (sp.IsOpen)
				{
					sp.Close();
				}
				sp.Dispose();
				sp = null;
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Reuses the port, or creates one from the combo selection and saves that name. If the
		/// combo has changed since the port was made, the port is replaced. The device's baud rate
		/// is then applied and the port is opened if it is closed.
		/// </summary>
		private void btPrgrm_Click(object sender, EventArgs e)
		{
			if (sp == null)
			{
				SerialSetting.InnerText = (string)(cbxComSelect.SelectedItem);
				Configuration.Save();
				sp = new SerialPort((string)(cbxComSelect.SelectedItem));
			}

			DeviceDescr DevDsc = (DeviceDescr)(cbxTarget.SelectedItem);
			// When Create returns null, the click does nothing further.
			Pgrm = DevProgrammer.Create(DevDsc, Source, sp);
			if (Pgrm != null)
			{
				if (cbxSubAddr.SelectedItem == null)
				{
					Pgrm.SubAddr = 0;
				}
				else
				{
					// For selected items the text is one of 0 through 64.
					Pgrm.SubAddr = int.Parse(cbxSubAddr.Text);
				}

				// Pgrm is new on each click, so one ProgramEnd handler is attached per run.
				Pgrm.ProgramEnd += new EventHandler(Pgrm_ProgramEnd);

				if (sp.PortName != (string)(cbxComSelect.SelectedItem))
				{
					if (sp.IsOpen)
					{
						sp.Close();
					}
					sp.Dispose();
					sp = new SerialPort((string)(cbxComSelect.SelectedItem), DevDsc.DefaultBaud);
				}
				sp.BaudRate = DevDsc.DefaultBaud;

				try
				{
					if (sp.IsOpen == false)
					{
						if (!SerialSetting.InnerText.Equals(sp.PortName))
						{
							SerialSetting.InnerText = sp.PortName;
							Configuration.Save();
						}

						sp.Open();
					}
					// The receive handler is attached once per run and detached in
					// Pgrm_ProgramEnd2.
					sp.ReceivedEvent += spre;
					sp.DtrEnable = true;
					sp.RtsEnable = true;
					// The controls are locked until ProgramEnd re-enables them.
					btPrgrm.Enabled = false;
					cbxComSelect.Enabled = false;
					cbxTarget.Enabled = false;
					cbxSubAddr.Enabled = false;
					ShowTimer.Start();
				}
				catch
				{
					MessageBox.Show("Can't open \"" + sp.PortName + "\"", "Contoso Programmer");
					PostQuitMessage(1);
				}
			}
		}

		private void Pgrm_ProgramEnd(Object sender, EventArgs e)
		{
			// Invoke runs the handler on the UI thread and waits for it, because Pgrm_ProgramEnd2
			// changes controls.
			Invoke(new EventHandler(Pgrm_ProgramEnd2), sender, e);
		}

		private void Pgrm_ProgramEnd2(Object sender, EventArgs e)
		{
			// The port is closed but kept, so the next click reopens it.
			if (sp != null)
			{
				if (sp.IsOpen)
				{
					sp.Close();
				}
				sp.ReceivedEvent -= spre;
			}
			// The timer must be stopped here, because Pgrm stays non-null and the tick would
			// otherwise keep running.
			ShowTimer.Stop();
			btPrgrm.Enabled = true;
			cbxComSelect.Enabled = true;
			cbxTarget.Enabled = true;
			cbxSubAddr.Enabled = true;
			// The combo items are integers, so an int SubAddr from 0 through 64 selects the
			// matching entry.
			cbxSubAddr.SelectedItem = Pgrm.SubAddr;
			toolStripStatusLabel1.Text = Pgrm.StateStr;
			progressBar1.Value = progressBar1.Minimum;
		}

		private void sp_ReceivedEvent(object sender, byte[] rxdata, SerialReceivedEventArgs e)
		{
			if (Pgrm != null)
			{
				// While no programmer exists, received data is dropped.
				Pgrm.NextStep(sender, rxdata);
			}
		}

		/// <summary>
		/// Returns the named child of the configuration root. If it is missing and a non-empty
		/// default is given, the child is created with that text and saved; otherwise a missing
		/// child gives null.
		/// </summary>
		private System.Xml.XmlNode CheckConf(string Name, string Default)
		{
			System.Xml.XmlNode parent = Configuration.RootNode;
			System.Xml.XmlNode node = parent[Name];
			if ((node == null) && (Default != null) && (Default.Length > 0))
			{
				node = parent.OwnerDocument.CreateNode(System.Xml.XmlNodeType.Element, Name, null);
				node.InnerText = Default;
				parent.AppendChild(node);
				Configuration.Save();
			}

			return node;
		}
	}
}
