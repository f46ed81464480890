/*
 * Wraps a Win32 serial port behind a System.IO.Ports-style API, keeping the line settings in a DCB
 * and pushing them to the device through CommAPI. Open starts a background reader thread
 * (CommThread) and blocks on OpenedEvent until that thread has opened and configured the handle;
 * any setup error is handed back through ThreadException and rethrown by Open. While isOpen stays
 * true the thread polls ReadFile, passing bytes either to ReceivedEvent or into a 4096-byte ring
 * buffer that ReadByte drains, then reports line errors through ErrorEvent. Close clears isOpen so
 * the loop ends and the thread closes the handle. Every CommAPI call is serialized by locking
 * m_CommAPI, and the ring buffer is guarded by locking RxBuffer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace APISerialPort {
	/// <summary>
	/// SerialPort class compatible with System.IO.Ports.SerialPort of .NET 2.0.
	/// </summary>
	public class SerialPort : IDisposable, ICloneable {
	/// <summary>
	/// Constant class
	/// </summary>
	public class Consts {
		//BaudRate
		/// <summary>Initial value of BaudRate</summary>
		public const int InitBaudRate = 9600;
		
		//Parity
		/// <summary>Initial value of Parity</summary>
		public const Parity InitParity = Parity.none;
		
		//DataBits
		/// <summary>Initial value of DataBits</summary>
		public const int InitDataBits = 8;
		
		//StopBits
		/// <summary>Initial value of StopBits</summary>
		public const StopBits InitStopBits = StopBits.one;
		
		//DtrEnable
		/// <summary>Initial value of DtrEnable</summary>
		public const bool InitDtrEnable = false;
		
		//RtsEnable
		/// <summary>Initial value of RtsEnable</summary>
		public const bool InitRtsEnable = false;
	}

		//
		// CommAPI実体へのリファレンス 
		//
		private CommAPI		m_CommAPI;
		
		//
		// Win32APIコールのハンドルを保持する変数 
		//
		private IntPtr		hPort;

		//
		// DCB 保持する変数 
		//
		private DCB		dcb;
		
		//
		// シリアルポート有効判定 
		//
		private bool		isOpen;
		
		//
		// ポート名 
		//
		private string		_portName;
		
		//
		// DTR状態 
		//
		private bool		_dtrEnable;
		
		//
		// RTS状態 
		//
		private bool		_rtsEnable;

		//
		// エンコーディング
		//
		private Encoding	_encoding;
		
		//
		// 改行記号
		//
		private string		_newLine;

		//
		// 受信バッファ Notes: Bufferのサイズは2のn乗に限る 
		//
		private AutoResetEvent	OpenedEvent;
		/// <summary>
		/// Set by the reader thread during setup and read by Open once OpenedEvent fires; Open
		/// clears it after rethrowing.
		/// </summary>
		private Exception	ThreadException;
		/// <summary>
		/// Reader thread; non-null from Open until Close joins it, and Open starts a new thread
		/// only while it is null.
		/// </summary>
		private Thread		RdTh;
		private byte[]		RxBuffer;
		/// <summary>
		/// GetIndex is the next byte ReadByte takes and PutIndex the next free slot; equal values
		/// mean the ring is empty, and both stay in 0..4095 by masking with 0xfff.
		/// </summary>
		private int		GetIndex;
		private int		PutIndex;

		//
		// イベント定義
		//
		public event SerialErrorEventHandler		ErrorEvent;
		/// <summary>
		/// Both events are raised on the reader thread. While a ReceivedEvent handler is attached,
		/// received bytes go only to the handler and never reach the ring buffer.
		/// </summary>
		public event SerialReceivedEventHandler		ReceivedEvent;

		//
		// メソッド定義
		//
		private SerialPort(SerialPort org) {
			// Used by Clone: copies the port name, the DTR/RTS flags and every DCB field, but
			// builds a fresh closed state with no handle, an empty buffer, the default NewLine and
			// no stored Encoding, so the copy reads as ASCII until one is set.
			m_CommAPI = new CommAPI();
			hPort = (IntPtr)(-1);
			dcb = new DCB();
			isOpen = false;
			this._dtrEnable = org._dtrEnable;
			this._rtsEnable = org._rtsEnable;

			OpenedEvent = new AutoResetEvent(false);
			ThreadException = null;
			RdTh = null;
			_newLine = System.Environment.NewLine;
			this._portName = org._portName;
			RxBuffer = new byte[4096];
			GetIndex = PutIndex = 0;
			
			dcb.BaudRate			= org.dcb.BaudRate;
			dcb.ByteSize			= org.dcb.ByteSize;
			dcb.EofChar				= org.dcb.EofChar;
			dcb.ErrorChar			= org.dcb.ErrorChar;
			dcb.EvtChar				= org.dcb.EvtChar;
			dcb.fAbortOnError		= org.dcb.fAbortOnError;
			dcb.fBinary				= org.dcb.fBinary;
			dcb.fDsrSensitivity		= org.dcb.fDsrSensitivity;
			dcb.fDtrControl			= org.dcb.fDtrControl;
			dcb.fErrorChar			= org.dcb.fErrorChar;
			dcb.fInX				= org.dcb.fInX;
			dcb.fNull				= org.dcb.fNull;
			dcb.fOutX				= org.dcb.fOutX;
			dcb.fOutxCtsFlow		= org.dcb.fOutxCtsFlow;
			dcb.fOutxDsrFlow		= org.dcb.fOutxDsrFlow;
			dcb.fParity				= org.dcb.fParity;
			dcb.fRtsControl			= org.dcb.fRtsControl;
			dcb.fTXContinueOnXoff	= org.dcb.fTXContinueOnXoff;
			dcb.Parity				= org.dcb.Parity;
			dcb.StopBits			= org.dcb.StopBits;
			dcb.XoffChar			= org.dcb.XoffChar;
			dcb.XonChar				= org.dcb.XonChar;
			dcb.XonLim				= org.dcb.XonLim;
			dcb.XoffLim				= org.dcb.XoffLim;
		}
		
		/// <summary>
		/// Uses the first name returned by GetPortNames, so it throws IndexOutOfRangeException when
		/// the registry lists no serial port.
		/// </summary>
		public SerialPort() : this( GetPortNames()[0] , Consts.InitBaudRate , Consts.InitParity , Consts.InitDataBits , Consts.InitStopBits) {
		}
		
		public SerialPort(string portName) : this(portName, Consts.InitBaudRate , Consts.InitParity , Consts.InitDataBits , Consts.InitStopBits) {
		}
		
		public SerialPort(string portName, int baudRate) : this( portName , baudRate , Consts.InitParity , Consts.InitDataBits , Consts.InitStopBits) {
		}
		
		public SerialPort(string portName, int baudRate, Parity parity) : this( portName , baudRate , parity , Consts.InitDataBits , Consts.InitStopBits) {
		}
		
		public SerialPort(string portName, int baudRate, Parity parity, int dataBits) : this( portName , baudRate , parity , dataBits , Consts.InitStopBits) {
		}

		/// <summary>
		/// Only fills in fields; no device is touched until Open. The DCB starts in binary mode
		/// with parity checking, hardware and XON/XOFF flow control all off, and DTR/RTS disabled
		/// to match InitDtrEnable and InitRtsEnable.
		/// </summary>
		public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) {
			m_CommAPI = new CommAPI();
			hPort = (IntPtr)(-1);
			dcb = new DCB();
			isOpen = false;
			_dtrEnable = Consts.InitDtrEnable;
			_rtsEnable = Consts.InitRtsEnable;
			
			OpenedEvent = new AutoResetEvent(false);
			ThreadException = null;
			RdTh = null;
			_newLine = System.Environment.NewLine;
			
			this._portName = portName;
			RxBuffer = new byte[4096];
			GetIndex = PutIndex = 0;
			
			dcb.BaudRate			= (uint)baudRate;
			dcb.ByteSize			= (byte)dataBits;
			dcb.EofChar				= 4;
			dcb.ErrorChar			= 0x15;
			dcb.EvtChar				= 0;
			dcb.fAbortOnError		= false;
			dcb.fBinary				= true;
			dcb.fDsrSensitivity		= false;
			dcb.fDtrControl			= DCB.DtrControlFlags.Disable;
			dcb.fErrorChar			= false;
			dcb.fInX				= false;
			dcb.fOutX				= false;
			dcb.fNull				= false;
			dcb.fOutxCtsFlow		= false;
			dcb.fOutxDsrFlow		= false;
			dcb.fParity				= false;
			dcb.fRtsControl			= DCB.RtsControlFlags.Disable;
			dcb.fTXContinueOnXoff	= true;
			dcb.Parity				= (byte)parity;
			dcb.StopBits			= (byte)stopBits;
			dcb.XoffChar			= 0x13;
			dcb.XonChar				= 0x11;
			// Both flow-control thresholds are set to 255 bytes.
			dcb.XonLim				= dcb.XoffLim = 0xff;
		}
			
		
		/// <summary>
		/// Stops the reader thread if it is still running; the thread itself closes the handle when
		/// its loop ends.
		/// </summary>
		~SerialPort() {
			Close();
		}

		public int BaudRate {
			get { return (int)dcb.BaudRate; }
			set
			{ 
				// Each setter stores the value in dcb and also sends it with SetCommState. The
				// whole dcb is applied again by CommThread during Open, so values set before Open
				// take effect at that point.
				dcb.BaudRate = (uint)value;
				lock(m_CommAPI) {
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}

		public int BytesToRead {
			get { return 0; }			// Not Implemented
		}

		public int DataBits {
			get { return dcb.ByteSize; }
			set
			{ 
				dcb.ByteSize = (byte)value;
				lock(m_CommAPI) {
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}
		
		public bool DtrEnable {
			get { return _dtrEnable; }
			set
			{ 
				_dtrEnable = value;
				lock(m_CommAPI) {
					// The boolean is turned into the DCB control mode Enable or Disable before the
					// whole DCB is sent.
					if(_dtrEnable)
						dcb.fDtrControl = DCB.DtrControlFlags.Enable;
					else
						dcb.fDtrControl = DCB.DtrControlFlags.Disable;
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}
		
		public Encoding Encoding {
			get {
				// Created lazily, so the encoding is ASCII until a caller assigns another one.
				if (_encoding == null) {
					_encoding = new ASCIIEncoding();
				}
				return _encoding;
			}
			set { _encoding = value; }
		}
		
		public bool IsOpen {
			get { return isOpen; }
		}
		
		public string NewLine {
			get { return _newLine; }
			set	{ _newLine = value; }
		}
		
		public Parity Parity {
			get { return (Parity)dcb.Parity; }
			set
			{ 
				dcb.Parity = (byte)value;
				lock(m_CommAPI) {
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}
		
		public string PortName {
			get { return this._portName; }
			set
			{
				// The name is only read when CommThread creates the handle, so it cannot be
				// changed while the port is open.
				if (isOpen) {
					throw new CommPortException("SerialPort is Open");
				}
				this._portName = value;
			}
		}
		
		public bool RtsEnable {
			get { return _rtsEnable; }
			set
			{ 
				_rtsEnable = value;
				lock(m_CommAPI) {
					if(_rtsEnable)
						dcb.fRtsControl = DCB.RtsControlFlags.Enable;
					else
						dcb.fRtsControl = DCB.RtsControlFlags.Disable;
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}
		
		public StopBits StopBits {
			get { return (StopBits)dcb.StopBits; }
			set
			{ 
				dcb.StopBits = (byte)value;
				lock(m_CommAPI) {
					m_CommAPI.SetCommState(hPort, dcb);
				}
			}
		}

		public bool Close() {
			// Clearing isOpen makes the reader loop exit after its current pass. The thread gets
			// one second to finish, then is aborted. Returns true once the port is no longer
			// marked open.
			if(RdTh != null) {
				isOpen = false;
				if (!RdTh.Join(1000)) {
					RdTh.Abort();
					RdTh.Join();
				}
				RdTh = null;
			}
			return !isOpen;
		}

		protected void Dispose(bool disposing) {
			Close();
		}

		public void Dispose() {
			Dispose(true);
		}

		public bool Open() {
			// Blocks until the reader thread has finished setup. When setup failed, the thread is
			// shut down first and the stored exception is then rethrown, so a failed Open leaves
			// RdTh null and a later Open can retry.
			Exception _ThreadException = null;
			if(RdTh == null) {
				RdTh = new Thread(CommThread);
				RdTh.Start();
				OpenedEvent.WaitOne();
			}
			if(ThreadException != null) {
				Close();
				_ThreadException = ThreadException;
				ThreadException = null;
				throw _ThreadException;
			}
			return isOpen;
		}

		/// <summary>
		/// Returns the value data (device names) under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM, sorted,
		/// or an empty array when that key is missing.
		/// </summary>
		public static string[] GetPortNames() {
			List<string> SerialPorts = new List<string>();

			RegistryKey	regkey = Registry.LocalMachine;
			regkey = regkey.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
			if(regkey == null) {
				return SerialPorts.ToArray();
			}
			string[] names = regkey.GetValueNames();
			for(int i = 0 ; i <= names.GetUpperBound(0) ; ++i) {
				SerialPorts.Add(regkey.GetValue( names[i] ).ToString());
			}
			regkey.Close();

			SerialPorts.Sort();

			return SerialPorts.ToArray();
		}

		/// <summary>
		/// Polls the ring buffer every 50 ms. CheckCount increments after each empty check, so 21
		/// sleeps happen (about 1050 ms) before the 22nd empty check throws TimeoutException.
		/// </summary>
		public int ReadByte() {
			int value = 0;
			int num = 0;
			int CheckCount = 0;
			do {
				lock(RxBuffer) {
					num = 0;
					if( GetIndex != PutIndex ) {
						value = RxBuffer[GetIndex];
						// Wraps the index at 4096, for example from 4095 to 0.
						GetIndex = ++GetIndex & 0xfff;
						num = 1;
					}
				}
				if(num == 0) {
					if(CheckCount++ > 20) {
						throw new TimeoutException();
					}else{
						Thread.Sleep(50);
						continue;
					}
				}
			}while(num == 0);
			return value;
		}

		/// <summary>
		/// Encodes with the Encoding property and returns the byte count that WriteFile reports as
		/// written.
		/// </summary>
		public int Write(string str) {
			int len = 0;
			byte[] buffer = Encoding.GetBytes(str);
			lock(m_CommAPI) {
				m_CommAPI.WriteFile(hPort, buffer, buffer.Length, ref len, IntPtr.Zero);
			}
			return len;
		}
		
		public int Write(byte[] buffer) {
			int len = 0;
			lock(m_CommAPI) {
				m_CommAPI.WriteFile(hPort, buffer, buffer.Length, ref len, IntPtr.Zero);
			}
			return len;
		}
				
		public int Write(byte[] buffer, int offset, int count) {
			int len = 0;
			// With offset 0, count is passed straight to WriteFile. Otherwise the bytes are copied
			// first, trimmed to what the array holds: length 10, offset 4, count 10 copies and
			// sends 6 bytes.
			if(offset == 0) { 
				lock(m_CommAPI) {
					m_CommAPI.WriteFile(hPort, buffer, count, ref len, IntPtr.Zero);
				}
			}else{
				byte[] _buffer;
				if( buffer.Length >= offset + count ) {
					_buffer = new byte[count];
				}else{
					_buffer = new byte[buffer.Length - offset];
				}
				Array.Copy(buffer, offset, _buffer, 0, _buffer.Length);
				lock(m_CommAPI) {
					m_CommAPI.WriteFile(hPort, _buffer, _buffer.Length, ref len, IntPtr.Zero);
				}
			}
			return len;
		}
		
		public int WriteLine(string str) {
			return Write(str + this._newLine);
		}

		/// <summary>
		/// Runs on RdTh. Setup has two paths: it reuses a handle that is still open from an earlier
		/// attempt, or it creates a new one from _portName. Either way, Open is released through
		/// OpenedEvent before any data is read.
		/// </summary>
		private void CommThread() {
			Byte[] b			= new Byte[1024];
			Int32 RdCnt			= 0;

			CommTimeouts commTimeouts	 = new CommTimeouts();
			// A total read timeout of 5 ms makes ReadFile return within about 5 ms even when no
			// data arrives, so the loop checks isOpen often. Writes give up after 500 ms.
			commTimeouts.ReadIntervalTimeout		= 5;
			commTimeouts.ReadTotalTimeoutConstant	= 5;
			commTimeouts.ReadTotalTimeoutMultiplier	= 0;
			commTimeouts.WriteTotalTimeoutConstant	= 500;
			commTimeouts.WriteTotalTimeoutMultiplier= 0;

			isOpen = false;
			
			// Init Port
			if(hPort != (IntPtr)(-1)) {
				lock(m_CommAPI) {
					// Requests 32768-byte input and output queues, then applies the DCB and the
					// timeouts. Stops at the first call that fails.
					if(m_CommAPI.SetupComm(hPort, 0x8000, 0x8000) &&
						m_CommAPI.SetCommState(hPort, dcb) &&
						m_CommAPI.SetCommTimeouts(hPort, commTimeouts)) {
						isOpen = true;
					}
				}
				if(!isOpen) {
					ThreadException = new CommPortException("Failed to initialize COM port");
				}
			} else {
				// The name is opened through the Win32 device namespace.
				string name = @"\\.\" + _portName;
				lock(m_CommAPI) {
					hPort = m_CommAPI.CreateFile(name);
				}
				try {
					if (hPort == (IntPtr)(-1)) {
						// Turns the last Win32 error into an exception and stores it for Open
						// instead of letting it end the thread.
						Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
					}
				} catch(Exception e) {
					ThreadException = e;
				}
				if(ThreadException == null) {
					if(m_CommAPI.SetupComm(hPort, 0x8000, 0x8000) &&
						m_CommAPI.SetCommState(hPort, dcb) &&
						m_CommAPI.SetCommTimeouts(hPort, commTimeouts)) {
						isOpen = true;
					}
					if(!isOpen) {
						ThreadException = new CommPortException("Failed to initialize COM port");
					}
				}
			}
			
			// Must come after isOpen and ThreadException are final, because Open reads both as
			// soon as it wakes.
			OpenedEvent.Set();
			// A handle that opened but could not be set up goes on with isOpen false, so it skips
			// the loop and is closed at the end, as after Close.
			if(ThreadException != null && hPort == (IntPtr)(-1)) {
				// Without a handle there is nothing to watch or close.
				return;
			}
			
			// Init Mask
			lock(m_CommAPI) {
				m_CommAPI.SetCommMask(hPort, CommEventFlags.ALLPC);
			}
			
			// ポートを監視(Open中) 
			while(isOpen) {
				// "WaitCommEvent"使用は懐かしのVB5時代を思い出して止める 
				RdCnt = 0;
				lock(m_CommAPI) {
				m_CommAPI.SetCommMask(hPort, CommEventFlags.ALLPC);
				}
				// 受信データあり 
				if(m_CommAPI.ReadFile(hPort, b, 1024, ref RdCnt, IntPtr.Zero) && RdCnt > 0) {
					// The copy is needed because b is reused by the next ReadFile call.
					var _b = new byte[RdCnt];
					Array.Copy( b , _b , RdCnt );

					// ReceivedEvent
					if(ReceivedEvent != null) {
						// Resetting the indices discards anything still buffered, so ReadByte sees
						// no data while a handler is attached.
						GetIndex = PutIndex = 0;
						ReceivedEvent(this, _b, new SerialReceivedEventArgs(SerialReceived.ReceivedChars));
					}else{
						lock(RxBuffer) {
							// Left is the unread count before this read. For example, Put 100 and
							// Get 4000 gives -3900 + 4096 = 196.
							int Left	= PutIndex - GetIndex;
							if(Left < 0) Left += 0x1000;
							int Linear = 0x1000 - PutIndex;
							// When the data crosses the end of the buffer it is split: with
							// PutIndex 4000 and RdCnt 200, 96 bytes go to the tail and 104 to the
							// start, and PutIndex becomes 104. RdCnt is at most 1024, so a single
							// wrap is enough.
							if(RdCnt >= Linear) {
								if(Linear > 0)
									System.Array.Copy(b, 0, RxBuffer, PutIndex, Linear);
								if(RdCnt - Linear > 0)
									System.Array.Copy(b, Linear, RxBuffer, 0, RdCnt - Linear);
							} else {
								System.Array.Copy(b, 0, RxBuffer, PutIndex, RdCnt);
							}
							PutIndex = (PutIndex + RdCnt) & 0xfff;
							Left += RdCnt;
							// On overflow the oldest bytes are dropped by moving GetIndex to one
							// past PutIndex, which leaves 4095 unread bytes.
							if (Left >= 0xfff)
								GetIndex = (PutIndex + 1) & 0xfff;
						}
					}
				}
				// errer event 
				CommErrorFlags Errors = 0;
				CommStat Status = new CommStat();
				bool b_ret = true;
				lock(m_CommAPI) {
					// Runs after every read attempt. A failed call is reported with the Win32
					// error code, and nonzero error flags are passed to ErrorEvent.
					b_ret = m_CommAPI.ClearCommError(hPort, ref Errors, Status);
				}
				if(!b_ret) {
					string Trace = String.Format("ClearCommError Failed: {0}", Marshal.GetLastWin32Error());
					if(ErrorEvent != null)
						ErrorEvent(this, new SerialErrorEventArgs(new CommPortException(Trace)));
				}
				if (Errors != 0 && ErrorEvent != null)
					ErrorEvent(this, new SerialErrorEventArgs(Errors));
			}

			// Close Port
			lock(m_CommAPI) {
				// hPort is reset only if closing the handle succeeds; otherwise the next Open
				// reuses that handle through the first setup path.
				if(m_CommAPI.CloseHandle(hPort)) {
					hPort = (IntPtr)(-1);
				}
			}
		}

		/// <summary>
		/// Produces an unopened port with the same name and line settings; see the private
		/// constructor.
		/// </summary>
		public object Clone() {
			return new SerialPort(this);
		}
	}
}
