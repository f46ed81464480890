using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using zentalin;

namespace CyveNor.Tests
{
	/// <summary>
	/// Starts stubs/device.py as a target on COM3 and lists COM3 in the serial-port map, as
	/// stubs/start does (test.runsettings points the stand-ins at /tmp/cyvenor-tests).
	/// </summary>
	sealed class Device : IDisposable
	{
		public const string Port = "COM3";
		private readonly Process process;
		private readonly string memoryFile = "/tmp/cyvenor-tests/device.hex";

		public Device(string target)
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "stubs", "device.py")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			using (RegistryKey map = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
				map.SetValue("\\Device\\Serial2", Port);
			File.Delete(memoryFile);
			ProcessStartInfo start = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} {2} \"{3}\" \"{4}\"",
				Path.Combine(root, "stubs", "device.py"), target, Port, Environment.GetEnvironmentVariable("WIN32_COMPORTS"), memoryFile));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = new Process { StartInfo = start };
			ManualResetEvent ready = new ManualResetEvent(false);
			process.OutputDataReceived += (sender, e) =>
			{
				if (e.Data == "ready") ready.Set();
				else if (e.Data != null) lock (Commands) Commands.Add(e.Data);
			};
			process.Start();
			process.BeginOutputReadLine();
			if (!ready.WaitOne(10000))
				throw new InvalidOperationException("the device stand-in did not start");
		}

		/// <summary>
		/// The commands other than records that the device was sent, in order.
		/// </summary>
		public readonly List<string> Commands = new List<string>();

		/// <summary>
		/// What the device holds, read back from the Intel HEX file it writes when the dialog ends.
		/// </summary>
		public ProgramData Memory
		{
			get { return new HBFile(memoryFile).ProgramData; }
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}
	}
}
