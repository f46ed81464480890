using System;
using System.Text;
using System.Windows.Forms;
using zentalin;

namespace CyveNor
{
	/// <summary>
	/// Read-only view of a loaded file: its description, then its program data from StartAddr to
	/// EndAddr as a hex dump of 16 bytes a line.
	/// </summary>
	public partial class ViewForm : Form
	{
		public ViewForm(HBFile Source)
		{
			InitializeComponent();

			StringBuilder sb = new StringBuilder(Source.ToString());
			sb.Append("\r\n");
			for (uint addr = Source.ProgramData.StartAddr; addr < Source.ProgramData.EndAddr; addr += 16)
			{
				int count = (int)Math.Min(16, Source.ProgramData.EndAddr - addr);
				byte[] chunk = Source.GetDataChunk(addr, count);
				sb.Append(addr.ToString("X8"));
				sb.Append(':');
				for (int i = 0; i < count; i++)
				{
					sb.Append(' ');
					sb.Append(chunk[i].ToString("X2"));
				}
				sb.Append("\r\n");
			}
			tbView.Text = sb.ToString();
		}
	}
}
