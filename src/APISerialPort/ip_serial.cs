/*
 * Makes a TCP connection act like a serial port. The caller builds a SerialSocket for an IPv4
 * endpoint and calls Open to connect, then sends with the Write methods. Received data goes to
 * ReceivedEvent, or, when no handler is attached, into a ring buffer that ReadByte drains one byte
 * at a time. Open starts a thread that connects, signals OpenedEvent and then loops on Receive;
 * the thread and callers share isOpen, ThreadException and the ring buffer indices. Close stops
 * the thread and replaces the socket, so the same object can be opened again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using Microsoft.Win32;

namespace APISerialPort
{
  public class CommPortException : Exception
  {
    public CommPortException(string desc) : base(desc)
    {
    }
  }

  /// <summary>
  /// Carries either an error flag value or the exception that ended the connection; the constructor
  /// used decides which one is set, and the other stays at its default.
  /// </summary>
  public class SerialErrorEventArgs : EventArgs
  {
    private CommErrorFlags _EventType;
    private Exception innerException;

    public CommErrorFlags EventType
    {
      get
      {
        return _EventType;
      }
    }

    public Exception InnerException
    {
      get { return innerException; }
    }

    public SerialErrorEventArgs(CommErrorFlags eventType)
    {
      _EventType = eventType;
      innerException = null;
    }
    
    public SerialErrorEventArgs(Exception InnerException)
    {
      // default(CommErrorFlags) is the enum's zero value, so for an exception-based instance
      // EventType and ToString report that zero value.
      _EventType = default(CommErrorFlags);
      innerException = InnerException;
    }

    public override string ToString()
    {
      return "UART Error: " + Enum.Format(typeof(CommErrorFlags), EventType, "G");
    }
  }

  public class SerialPinChangedEventArgs : EventArgs
  {
    private SerialPinChanges _EventType;
    public SerialPinChanges EventType
    {
      get
      {
        return _EventType;
      }
    }
    public SerialPinChangedEventArgs(SerialPinChanges eventType)
    {
      _EventType = eventType;
    }
    public override string ToString()
    {
      return "Serial Pin Changed: " + Enum.Format(typeof(SerialPinChanges), EventType, "G");
    }
  }

  public class SerialReceivedEventArgs : EventArgs
  {
    private SerialReceived _EventType;
    public SerialReceived EventType
    {
      get
      {
        return _EventType;
      }
    }
    public SerialReceivedEventArgs(SerialReceived eventType)
    {
      _EventType = eventType;
    }
    public override string ToString()
    {
      return "Serial Received Event: " + Enum.Format(typeof(SerialReceived), EventType, "G");
    }
  }

  public class SerialSocket : IDisposable
  {
    private bool isOpen;
    private Encoding _encoding;
    private string _newLine;
    private Socket s;
    private IPEndPoint endpoint;

    private AutoResetEvent OpenedEvent;
    private Exception ThreadException;
    private Thread RdTh;

    /// <summary>
    /// Ring buffer filled by the receive thread and drained by ReadByte. Indices wrap by masking
    /// with Length - 1, which needs a power-of-two size such as 4096: index 4095 advances to 4096
    /// &amp; 4095 = 0. GetIndex == PutIndex means empty, and one slot always stays unused, so at
    /// most 4095 bytes are held.
    /// </summary>
    private byte[] RxBuffer;
    private int GetIndex, PutIndex;

    public SerialSocket(IPEndPoint ie)
    {
      endpoint = ie;
      s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      OpenedEvent = new AutoResetEvent(false);
      ThreadException = null;
      RdTh = null;
      isOpen = false;
      _encoding = new System.Text.ASCIIEncoding();
      _newLine = Environment.NewLine;
      RxBuffer = new byte[4096];
      GetIndex = PutIndex = 0;
    }

    public event SerialErrorEventHandler ErrorEvent;
    public event SerialReceivedEventHandler ReceivedEvent;

    public bool Close()
    {
      if (RdTh != null)
      {
        // Clearing isOpen and closing the socket makes the receive loop exit. The thread gets 1
        // second to finish before it is aborted. A closed socket can't connect again, so the next
        // Open gets a new one.
        isOpen = false;
        try {
          s.Close();
        } catch { }
        if (!RdTh.Join(1000))
        {
          RdTh.Abort();
          RdTh.Join();
        }
        RdTh = null;
        s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      }
      // With no thread started, the teardown is skipped and the result is the current isOpen,
      // which is false before any Open.
      return !isOpen;
    }

    protected void Dispose(bool disposing)
    {
      Close();
    }

    public void Dispose()
    {
      Dispose(true);
    }

    public bool Open()
    {
      Exception e = null;
      if (RdTh == null)
      {
        RdTh = new Thread(new ThreadStart(CommThread));
        RdTh.Start();
        // WaitOne returns once the thread signals, either after a completed Connect or from its
        // catch block after Connect throws.
        OpenedEvent.WaitOne();
      }
      // A connect failure is rethrown on the caller's thread. Close first joins the finished
      // thread and replaces the socket, so a later Open starts fresh.
      if (ThreadException != null)
      {
        Close();
        e = ThreadException;
        ThreadException = null;
        throw e;
      }
      return isOpen;
    }

    /// <summary>
    /// Only data received while no ReceivedEvent handler is attached reaches this buffer. Each
    /// empty check sleeps 50 ms. Timeout is compared before it increments, so the checks with
    /// counts 0 to 20 sleep and the 22nd empty check throws, after about 21 × 50 ms = 1.05 s.
    /// </summary>
    public int ReadByte()
    {
      int b = 0;
      int Done, Timeout;
      Done = Timeout = 0;
      do
      {
        lock (RxBuffer)
        {
          if (GetIndex != PutIndex)
          {
            b = RxBuffer[GetIndex];
            GetIndex = (GetIndex + 1) & (RxBuffer.Length - 1);
            Done = 1;
          }
        }
        if (Done == 0)
        {
          if (Timeout++ > 20)
            throw new TimeoutException();
          Thread.Sleep(50);
        }
      } while (Done == 0);
      return b;
    }

    public void Write(string str)
    {
      // Encoding is ASCII unless replaced, and under ASCIIEncoding characters above 0x7F become
      // '?'.
      byte[] data = Encoding.GetBytes(str);
      s.Send(data);
    }

    public void Write(byte[] buffer)
    {
      s.Send(buffer);
    }

    public void Write(byte[] buffer, int offset, int count)
    {
      s.Send(buffer, offset, count, SocketFlags.None);
    }

    public void WriteLine(string str)
    {
      Write(str + _newLine);
    }

    private void CommThread()
    {
      byte[] buffer = new byte[4096];
      try
      {
        s.Connect(endpoint);
        isOpen = s.Connected;
        OpenedEvent.Set();
        while (isOpen)
        {
          try
          {
            // Receive blocks until data arrives, returns 0 when the peer closes, and throws when
            // the socket is closed or fails.
            int rxb = s.Receive(buffer);
            if (rxb > 0)
            {
              if (ReceivedEvent != null)
              {
                // Handlers get a new array sized to this chunk, because buffer is reused by the
                // next Receive.
                byte[] dataOut = new byte[rxb];
                Array.Copy(buffer, dataOut, rxb);
                ReceivedEvent(this, dataOut, new SerialReceivedEventArgs(SerialReceived.ReceivedChars));
              }
              else
              {
                int nPutIndex = (PutIndex + 1) & (RxBuffer.Length - 1);
                // Copying stops when the next put position would equal GetIndex, so bytes beyond
                // the free space are dropped. PutIndex advances per byte, so ReadByte can take
                // each byte as soon as it is stored.
                for (int k = 0; (nPutIndex != GetIndex) && (k < rxb); k++)
                {
                  RxBuffer[PutIndex] = buffer[k];
                  PutIndex = nPutIndex;
                  nPutIndex = (PutIndex + 1) & (RxBuffer.Length - 1);
                }
              }
            }
            else
              isOpen = false;  // the peer closed the connection
          } catch (Exception e) {
            // Close clears isOpen before it closes the socket, so only a broken connection is
            // reported here.
            if (isOpen)
            {
              isOpen = false;
              if (ErrorEvent != null)
                ErrorEvent(this, new SerialErrorEventArgs(e));
            }
          }
        }
      }
      catch (Exception e)
      {
        ThreadException = e;
        OpenedEvent.Set();
      }
    }

    public int BytesToRead
    {
      get
      {
        return 0;
      }
    }

    public Encoding Encoding
    {
      get
      {
        // Setting Encoding to null falls back to a new ASCII encoding on the next read.
        if (_encoding == null)
        {
          _encoding = new System.Text.ASCIIEncoding();
        }
        return _encoding;
      }
      set { _encoding = value; }
    }

    public bool IsOpen
    {
      get
      {
        return isOpen;
      }
    }

    public string NewLine
    {
      get
      {
        return _newLine;
      }
      set
      {
        _newLine = value;
      }
    }
  }
}
