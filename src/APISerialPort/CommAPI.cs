/*
 * Declares managed copies of the Win32 serial structures and a thin wrapper over the kernel32 port
 * functions. Every CommAPI call takes the handle that CreateFile returned. With that handle,
 * SetupComm, SetCommState, SetCommTimeouts and SetCommMask configure the port, ReadFile and
 * WriteFile move the bytes, ClearCommError reports line errors, and CloseHandle releases the port.
 * The structures are classes with sequential layout, so the marshaller passes each one as a
 * pointer to a native struct laid out in field order. Because of that, reordering, adding or
 * removing a field changes what Windows reads.
 */
using System;
using System.Runtime.InteropServices;

namespace APISerialPort
{
  /// <summary>
  /// Received bytes travel as their own argument, alongside the event arguments.
  /// </summary>
  public delegate void SerialReceivedEventHandler(object sender, byte[] data, SerialReceivedEventArgs e);
  public delegate void SerialErrorEventHandler(object sender, SerialErrorEventArgs e);

  /// <summary>
  /// Win32 parity values (NOPARITY), stored in DCB.Parity.
  /// </summary>
  public enum Parity
  {
    none = 0
  }

  /// <summary>
  /// Win32 stop-bit values (ONESTOPBIT), stored in DCB.StopBits.
  /// </summary>
  public enum StopBits
  {
    one = 0
  }

  public enum SerialReceived
  {
    /// <summary>
    /// The value 1 equals EV_RXCHAR in the event mask.
    /// </summary>
    ReceivedChars = 1
  }

  public enum SerialPinChanges
  {
  }

  /// <summary>
  /// Line errors (CE_*) that ClearCommError reports.
  /// </summary>
  [Flags]
  public enum CommErrorFlags : uint
  {
  }

  /// <summary>
  /// Event mask of SetCommMask; ALLPC is every event of a PC port, EV_RXCHAR (0x001) to EV_RING
  /// (0x100).
  /// </summary>
  [Flags]
  public enum CommEventFlags : uint
  {
    /// <summary>
    /// 0x1FF sets the nine low bits, 0x001 through 0x100, so every listed event is watched.
    /// </summary>
    ALLPC = 0x1FF
  }

  /// <summary>
  /// Win32 COMMTIMEOUTS, in milliseconds.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class CommTimeouts
  {
    /// <summary>
    /// Field order follows COMMTIMEOUTS exactly, since the marshaller copies the fields in
    /// declaration order.
    /// </summary>
    public uint ReadIntervalTimeout;
    /// <summary>
    /// Windows computes the total read timeout as multiplier × bytes requested + constant; for
    /// example, a multiplier of 2 and a constant of 100 on a 10-byte read give 120 ms.
    /// </summary>
    public uint ReadTotalTimeoutMultiplier;
    public uint ReadTotalTimeoutConstant;
    /// <summary>
    /// The write total uses the same formula with these two fields.
    /// </summary>
    public uint WriteTotalTimeoutMultiplier;
    public uint WriteTotalTimeoutConstant;
  }

  /// <summary>
  /// Win32 COMSTAT, filled by ClearCommError.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class CommStat
  {
    /// <summary>
    /// The order matches COMSTAT: the packed status bits come first, then the counts of bytes
    /// waiting in the input and output queues.
    /// </summary>
    private uint flags;
    private uint cbInQue;
    private uint cbOutQue;
  }

  /// <summary>
  /// Win32 DCB: 28 bytes, with the flags packed in one bit field as Windows lays them out.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class DCB
  {
    public enum DtrControlFlags : uint { Disable = 0, Enable = 1 }
    public enum RtsControlFlags : uint { Disable = 0, Enable = 1 }

    /// <summary>
    /// Windows checks this size: 3×4 for the DWORDs, 3×2 for the WORDs, 8 single bytes and 2 for
    /// the last WORD add up to 28.
    /// </summary>
    private uint DCBlength = 28;
    public uint BaudRate;
    /// <summary>
    /// Holds every flag from fBinary to fAbortOnError in the bit positions the accessors below use.
    /// </summary>
    private uint bits;
    /// <summary>
    /// Nothing in the class writes to this field, so it keeps its initial zero.
    /// </summary>
    private ushort wReserved;
    public ushort XonLim;
    public ushort XoffLim;
    public byte ByteSize;
    public byte Parity;
    public byte StopBits;
    public byte XonChar;
    public byte XoffChar;
    public byte ErrorChar;
    public byte EofChar;
    public byte EvtChar;
    private ushort wReserved1;

    /// <summary>
    /// Tests one bit; for example, bit 9 checks the mask 0x200.
    /// </summary>
    private bool Get(int bit) { return (bits & (1u << bit)) != 0; }
    /// <summary>
    /// Setting ORs in the mask, and clearing ANDs with its complement, so the other bits stay as
    /// they are.
    /// </summary>
    private void Set(int bit, bool value) { if (value) bits |= 1u << bit; else bits &= ~(1u << bit); }

    public bool fBinary { get { return Get(0); } set { Set(0, value); } }
    public bool fParity { get { return Get(1); } set { Set(1, value); } }
    public bool fOutxCtsFlow { get { return Get(2); } set { Set(2, value); } }
    public bool fOutxDsrFlow { get { return Get(3); } set { Set(3, value); } }
    public DtrControlFlags fDtrControl
    {
      // Reads the two-bit field at bits 4–5; a raw 2 or 3 comes back as an enum value with no
      // named member.
      get { return (DtrControlFlags)((bits >> 4) & 3); }
      // Clears bits 4–5 first, then ORs in the new value; for example, Enable (1) leaves 0x10 in
      // the field.
      set { bits = (bits & ~(3u << 4)) | ((uint)value << 4); }
    }
    public bool fDsrSensitivity { get { return Get(6); } set { Set(6, value); } }
    public bool fTXContinueOnXoff { get { return Get(7); } set { Set(7, value); } }
    public bool fOutX { get { return Get(8); } set { Set(8, value); } }
    public bool fInX { get { return Get(9); } set { Set(9, value); } }
    public bool fErrorChar { get { return Get(10); } set { Set(10, value); } }
    public bool fNull { get { return Get(11); } set { Set(11, value); } }
    public RtsControlFlags fRtsControl
    {
      // Same two-bit scheme as fDtrControl, moved to bits 12–13.
      get { return (RtsControlFlags)((bits >> 12) & 3); }
      // Enable (1) sets 0x1000.
      set { bits = (bits & ~(3u << 12)) | ((uint)value << 12); }
    }
    /// <summary>
    /// Bits above 14 are never touched and stay zero.
    /// </summary>
    public bool fAbortOnError { get { return Get(14); } set { Set(14, value); } }
  }

  /// <summary>
  /// The Win32 serial API of kernel32 that SerialPort calls.
  /// </summary>
  public class CommAPI
  {
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    /// <summary>
    /// With OPEN_EXISTING, CreateFile fails if the port is absent instead of creating a file.
    /// </summary>
    private const uint OPEN_EXISTING = 3;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error fetch the Win32 failure code after any of these
    /// imports fails.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr API_CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
      IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    [DllImport("kernel32.dll", EntryPoint = "SetupComm", SetLastError = true)]
    private static extern bool API_SetupComm(IntPtr hFile, int dwInQueue, int dwOutQueue);
    [DllImport("kernel32.dll", EntryPoint = "SetCommState", SetLastError = true)]
    private static extern bool API_SetCommState(IntPtr hFile, DCB lpDCB);
    [DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts", SetLastError = true)]
    private static extern bool API_SetCommTimeouts(IntPtr hFile, CommTimeouts lpCommTimeouts);
    [DllImport("kernel32.dll", EntryPoint = "SetCommMask", SetLastError = true)]
    private static extern bool API_SetCommMask(IntPtr hFile, CommEventFlags dwEvtMask);
    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool API_ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, int nNumberOfBytesToRead,
      ref int lpNumberOfBytesRead, IntPtr lpOverlapped);
    [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
    private static extern bool API_WriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite,
      ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);
    /// <summary>
    /// [In, Out] makes the marshaller copy the native writes back into the CommStat object, which a
    /// formatted class would not get by default.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "ClearCommError", SetLastError = true)]
    private static extern bool API_ClearCommError(IntPtr hFile, ref CommErrorFlags lpErrors, [In, Out] CommStat lpStat);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool API_CloseHandle(IntPtr hObject);

    public IntPtr CreateFile(string FileName)
    {
      // Share mode 0 gives exclusive access, so a second open of the same port fails while this
      // handle lives. Flags 0 means non-overlapped, synchronous I/O. On failure Windows returns
      // INVALID_HANDLE_VALUE, not zero.
      return API_CreateFile(FileName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
    }
    /// <summary>
    /// Queue sizes are in bytes, and Windows treats them as a recommendation to the driver.
    /// </summary>
    public bool SetupComm(IntPtr hPort, int InQueue, int OutQueue) { return API_SetupComm(hPort, InQueue, OutQueue); }
    public bool SetCommState(IntPtr hPort, DCB dcb) { return API_SetCommState(hPort, dcb); }
    public bool SetCommTimeouts(IntPtr hPort, CommTimeouts timeouts) { return API_SetCommTimeouts(hPort, timeouts); }
    public bool SetCommMask(IntPtr hPort, CommEventFlags mask) { return API_SetCommMask(hPort, mask); }
    /// <summary>
    /// read receives the number of bytes actually stored, which can be fewer than count when a
    /// timeout expires. Because the handle is not overlapped, overlapped is expected to be
    /// IntPtr.Zero.
    /// </summary>
    public bool ReadFile(IntPtr hPort, byte[] buffer, int count, ref int read, IntPtr overlapped)
    {
      return API_ReadFile(hPort, buffer, count, ref read, overlapped);
    }
    public bool WriteFile(IntPtr hPort, byte[] buffer, int count, ref int written, IntPtr overlapped)
    {
      return API_WriteFile(hPort, buffer, count, ref written, overlapped);
    }
    /// <summary>
    /// Besides reporting, ClearCommError clears the port's error state; errors receives the CE_
    /// bits.
    /// </summary>
    public bool ClearCommError(IntPtr hPort, ref CommErrorFlags errors, CommStat stat)
    {
      return API_ClearCommError(hPort, ref errors, stat);
    }
    public bool CloseHandle(IntPtr hPort) { return API_CloseHandle(hPort); }
  }
}
