using System;
using System.Windows.Forms;
using APISerialPort;

namespace CyveNor
{
	/// <summary>
	/// Shows what the port receives and sends each typed line, ending in "\r" as the programmers'
	/// commands do.
	/// </summary>
	public partial class TerminalForm : Form
	{
		private SerialPort sp;
		private SerialReceivedEventHandler spre;

		public TerminalForm(SerialPort port)
		{
			InitializeComponent();
			sp = port;
			spre = new SerialReceivedEventHandler(sp_ReceivedEvent);
		}

		private void TerminalForm_Load(object sender, EventArgs e)
		{
			sp.ReceivedEvent += spre;
			// The port is closed again after each programming run.
			if (!sp.IsOpen)
			{
				sp.Open();
				sp.DtrEnable = true;
				sp.RtsEnable = true;
			}
		}

		private void TerminalForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			sp.ReceivedEvent -= spre;
		}

		/// <summary>
		/// Runs on the serial receive thread, so the text is handed to the UI thread.
		/// </summary>
		private void sp_ReceivedEvent(object sender, byte[] rxdata, SerialReceivedEventArgs e)
		{
			if (IsHandleCreated)
			{
				BeginInvoke(new Action<string>(tbReceived.AppendText), sp.Encoding.GetString(rxdata));
			}
		}

		private void tbSend_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				sp.Write(tbSend.Text + "\r");
				tbSend.Clear();
				e.Handled = true;
			}
		}
	}
}
