/*
 * Talks to live peers: a Device fixture that answers on Device.Port, and a TcpListener on
 * loopback. It checks SerialPort, TerminalForm and SerialSocket against them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using APISerialPort;
using Xunit;

namespace CyveNor.Tests
{
	public class SerialTests
	{
		/// <summary>
		/// Collects bytes until '\n', leaving out the newline but keeping any '\r'.
		/// </summary>
		static string ReadLine(Func<int> readByte)
		{
			StringBuilder sb = new StringBuilder();
			int b;
			while ((b = readByte()) != '\n') sb.Append((char)b);
			return sb.ToString();
		}

		[Fact]
		public void SerialPortTalksToTheDeviceByReadByteAndByReceivedEvent()
		{
			using (new Device("CGM85"))
			{
				Assert.Contains(Device.Port, SerialPort.GetPortNames());
				SerialPort sp = new SerialPort(Device.Port, 115200);
				Assert.True(sp.Open());
				sp.Write("ID\r");
				// The device answers the ID query with "D:8510\r".
				Assert.Equal("D:8510\r", ReadLine(sp.ReadByte));

				StringBuilder received = new StringBuilder();
				ManualResetEvent answered = new ManualResetEvent(false);
				sp.ReceivedEvent += (sender, data, e) =>
				{
					received.Append(Encoding.ASCII.GetString(data));
					if (received.ToString().EndsWith("\n")) answered.Set();
				};
				// Offset 1 and count 4 send "OP3\r", skipping the leading X.
				sp.Write(Encoding.ASCII.GetBytes("XOP3\r"), 1, 4);
				// The handler runs off the test thread; the event lets the test wait up to 2 s for
				// a full line.
				Assert.True(answered.WaitOne(2000));
				Assert.Equal("OK\r\n", received.ToString());
				Assert.True(sp.Close());
				Assert.False(sp.IsOpen);
			}
			// With the fixture disposed, the port no longer exists and opening it throws.
			Assert.ThrowsAny<Exception>(() => new SerialPort(Device.Port).Open());
		}

		[Fact]
		public void SerialPortThatCannotBeSetUpLeavesNoHandleOpen()
		{
			using (new Device("CGM85"))
			{
				// Finalizers run first so that stale descriptors close before the count is taken.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				// Counts the process's open descriptors through the Linux /proc/self/fd directory.
				int handles = Directory.GetFiles("/proc/self/fd").Length;
				// A baud rate that the port does not take fails SetCommState after the port opened.
				SerialPort sp = new SerialPort(Device.Port, 12345);
				Assert.Throws<CommPortException>(() => sp.Open());
				// An unchanged count shows that the handle opened before the failure was closed
				// again.
				Assert.Equal(handles, Directory.GetFiles("/proc/self/fd").Length);
			}
		}

		[Fact]
		public void TerminalSendsATypedLineAndShowsTheAnswer()
		{
			using (new Device("LDM88"))
			using (SerialPort sp = new SerialPort(Device.Port, 115200))
			using (TerminalForm terminal = new TerminalForm(sp))
			{
				terminal.Show();
				// Showing the terminal opened the port.
				Assert.True(sp.IsOpen);
				TextBox typed = (TextBox)terminal.Controls.Find("tbSend", true).Single();
				Control shown = terminal.Controls.Find("tbReceived", true).Single();
				typed.Text = "ID";
				// Enter as a key press: the framework's own raiser of the KeyPress event, since
				// keys reach only the active window, and Xvfb has no window manager to make one.
				typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(typed, new object[] { new KeyPressEventArgs('\r') });
				// Polls up to 50 × 20 ms, about 1 s, pumping messages so the reply can reach the
				// text box.
				for (int i = 0; i < 50 && !shown.Text.Contains("\n"); i++)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Assert.Equal("D:8810\r\n", shown.Text);
				// Enter both sends the line and clears the input box.
				Assert.Equal("", typed.Text);
				terminal.Close();
				sp.Close();
			}
		}

		[Fact]
		public void SerialSocketWritesReadsAndTimesOut()
		{
			// Port 0 lets the OS choose a free port, which LocalEndpoint then reports.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (SerialSocket socket = new SerialSocket((IPEndPoint)listener.LocalEndpoint))
			{
				Assert.True(socket.Open());
				using (TcpClient peer = listener.AcceptTcpClient())
				{
					NetworkStream stream = peer.GetStream();
					socket.WriteLine("ID");
					byte[] buffer = new byte[16];
					int n = stream.Read(buffer, 0, buffer.Length);
					// WriteLine appends Environment.NewLine.
					Assert.Equal("ID" + Environment.NewLine, Encoding.ASCII.GetString(buffer, 0, n));
					stream.Write(Encoding.ASCII.GetBytes("D:8510\n"), 0, 7);
					Assert.Equal("D:8510", ReadLine(socket.ReadByte));
					// Once the reply is consumed and nothing more arrives, ReadByte throws
					// TimeoutException instead of blocking.
					Assert.Throws<TimeoutException>(() => socket.ReadByte());
				}
				socket.Close();
			}
			listener.Stop();
		}

		[Fact]
		public void SerialSocketEndsWithItsConnectionAndOpensAgain()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (SerialSocket socket = new SerialSocket((IPEndPoint)listener.LocalEndpoint))
			{
				Assert.True(socket.Open());
				listener.AcceptTcpClient().Close();
				for (int i = 0; i < 50 && socket.IsOpen; i++) Thread.Sleep(20);
				// The socket notices the peer's orderly close on its own and reports closed within
				// about 1 s.
				Assert.False(socket.IsOpen);
				socket.Close();

				// The same object can be opened again after Close.
				Assert.True(socket.Open());
				SerialErrorEventArgs error = null;
				ManualResetEvent raised = new ManualResetEvent(false);
				socket.ErrorEvent += (sender, e) => { error = e; raised.Set(); };
				Socket peer = listener.AcceptSocket();
				// No lingering: the peer resets the connection instead of closing it.
				peer.LingerState = new LingerOption(true, 0);
				peer.Close();
				Assert.True(raised.WaitOne(2000));
				// A reset is reported through ErrorEvent, carrying the SocketException, and it
				// also closes the socket.
				Assert.IsType<SocketException>(error.InnerException);
				Assert.False(socket.IsOpen);
				socket.Close();
			}
			listener.Stop();
		}
	}
}
