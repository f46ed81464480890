using System;
using System.Text;
using System.Windows.Forms;
using APISerialPort;

namespace CyveNor {
  /// <summary>
  /// Top-level device programmer model with each instance managing a programming session with a particular device.
  /// The Factory method <see>Create</see> is the ONLY constructor to use.
  /// </summary>
  public abstract class DevProgrammer {
    /// <summary>
    /// State of programmer and its communication EndPoint.
    /// This state/event engine runs whenever data are available at the attached end-point, or when a timeout occurs.
    /// Typically,an attached Timer object is expected, whose  counter is reloaded as <see>t1</see>= 0.1 secs for each step.
    /// </summary>
    public class PrgrmState {
      #region Definitions and data

      /// <summary>
      /// Subset of values of <see>DevProgrammer.prgrmstate.sub</see> meaningful in <see>sub:programming</see>.
      /// </summary>
      public enum stsub {
        /// <summary>
        /// <see>main:prepare</see> :get in touch with target.
        /// </summary>
        prepare
        , /// <summary>
        /// <see>main:program</see> :get ready to send chunks of data.
        /// </summary>
        Program
          ,/// <summary>
        /// <see>main:program</see> :Terminate all dialogs with target.
        /// </summary>
        Cleanup
      };

      /// <summary>
      /// Phases of the ProgramDevice process.
      /// </summary>
      public enum stmain {
        /// <summary>
        /// No active dialog with the target device
        /// </summary>
        idle, 
        /// <summary>
        /// Making contact with the device and authorising the programmer.
        /// </summary>
        Prepare, 
        /// <summary>
        /// Erasing the device.
        /// </summary>
        Erase, 
        /// <summary>
        /// Programming the device.
        /// </summary>
        Program, 
        /// <summary>
        /// Verifying the device program memory.
        /// </summary>
        Verify, 
        /// <summary>
        /// Communication error with the device.
        /// </summary>
        Error
      };

      #endregion

      #region Constructors

      /// <summary>
      /// Default constructor gives idle state.
      /// </summary>
      public PrgrmState() {
        _main = stmain.idle;
        _sub = stsub.prepare;
        uState = 0;
        Retries = 0;
      }

      /// <summary>
      /// Constructor of specified state.
      /// </summary>
      public PrgrmState(stmain ms) {
        _main = ms;
        _sub = stsub.prepare;
        uState = 0;
        Retries = 0;
      }

      /// <summary>
      /// Auxiliary routine converts state to readible form.
      /// </summary>
      public override string ToString() {
        StringBuilder sb = new StringBuilder();
        // Idle shows as "IDLE"; other states read as Main.Sub, plus .uState when that is not zero,
        // e.g. "Prepare.prepare.3".
        if ((_main == stmain.idle) && (_sub == stsub.prepare))
          sb.Append("IDLE");
        else {
          sb.Append(_main.ToString());
          sb.Append('.');
          sb.Append(_sub.ToString());
          if (uState != 0) {
            sb.Append('.');
            sb.Append(uState.ToString());
          }
        }
        return sb.ToString();
      }
      #endregion

      #region Public properties

      private stmain _main;
      private stsub _sub;
      /// <summary>
      /// Overall state [<see>idle,prepare,erase,program,verify,error</see>]
      /// </summary>
      public stmain Main {
        get { return _main; }
        // Setting Main always clears Sub, uState and Retries, so every new phase starts at its
        // first step.
        set { _main = value; _sub = stsub.prepare; uState = 0; Retries = 0; }
      }

      /// <summary>
      /// Programming substate is one of:
      ///		<list type="prepare">
      ///			<item>Connecting :Opening a dialog with an unidentified device and exchanging information for programming.</item>
      ///			<item>Programming ;Sending Hex-records for device programming.</item>
      ///			<item>Cleanup</item>
      ///		</list>
      /// </summary>
      public stsub Sub {
        get { return _sub; }
        // Setting Sub clears uState but keeps Retries.
        set { _sub = value; uState = 0; }
      }

      /// <summary>
      /// auxiliary state variable.
      /// </summary>
      public int uState;

      /// <summary>
      /// Allows multiple retries on episode failure.
      /// </summary>
      public int Retries;
      #endregion
    }


    public abstract event EventHandler ProgramEnd;

    protected SerialPort sp;
    protected zentalin.HBFile Source;
    protected PrgrmState _state;
    protected DeviceDescr tdescr;
    protected uint memStart;
    protected uint memEnd;
    protected uint memPos;
    protected string stateStr;
    protected int t1;


    /// <summary>
    /// Next iteration of the device programming state/event driver. Should be specifically defined for each device.
    /// </summary>
    public abstract void NextStep(Object sender, byte[] rxdata);



    /// <summary>
    /// Factory creation method of a type of programmer for some target device.
    /// </summary>
    /// <param name="targetdescr">device description record </param>
    /// <param name="src">PELRILOR-Format file to program</param>
    /// <param name="port">A z-80 SerialPort opened by an APISerialPort.SerialPort object</param>
    static public DevProgrammer Create(DeviceDescr targetdescr, zentalin.HBFile src, SerialPort port) {
      // Returns null when the description or port is null, or when no programmer fits the
      // algorithm; for H83664 only H3664 and H3687 get one. Callers must check for null.
      DevProgrammer p = null;
      if ((targetdescr != null) && (port != null)) {
        switch (targetdescr.PrgrmAlgorithm) {
          case DeviceDescr.Algorithm.STDPGM: p = new StdPrgrm(); break;
          case DeviceDescr.Algorithm.AT89C51: p = new at89c51Prgrm(); break;
          case DeviceDescr.Algorithm.STM32F: p = new stm32Prgrm(); break;
          case DeviceDescr.Algorithm.P89C51: p = new p89c51Prgrm(); break;
          case DeviceDescr.Algorithm.H83664: switch (targetdescr.Target) {
            case DeviceDescr.Code.H3664: p = new h83664Prgrm(PrgmKernels.H8Kernels.Kern3664_14); break;
            case DeviceDescr.Code.H3687: p = new h83664Prgrm(PrgmKernels.H8Kernels.kern3687_18); break;
          }
            break;
        }
        if (p != null) {
          p.sp = port;
          p.Source = src;
          // src is used without a null check, so a null file throws here. Progress counts from the
          // file's start address, not from the device's MemLo.
          p.memStart = p.memPos = src.ProgramData.StartAddr;
          p.memEnd = src.ProgramData.EndAddr;
          // Two ticks go by before the first NextStep, which opens the port and starts the dialog.
          p.t1 = 2;
          p.tdescr = targetdescr;
          p.stateStr = "Created";
          p._state = new PrgrmState();
        }
      }
      return p;
    }

    /// \brief  A descriptive state-name
    public string StateStr { get { return stateStr; } }


    /// \brief  The percentage completion of the current programming activity.
    public int StatusPercent {
      // Scaled to 0..99, so 100% is never shown during programming. Start 0, end 1000, pos 500
      // gives 49. If end equals start the division throws DivideByZeroException.
      get { return (int)((memPos - memStart) * 99 / (memEnd - memStart)); }
    }

    /// \brief  The hardware address of the first byte to be programmed.
    public uint MemStart { get { return memStart; } }

    /// \brief  The address of the last byte to be programmed.
    public uint MemEnd { get { return memEnd; } }

    /// \brief  The address of the most recently programmed byte.
    public uint MemPos { get { return memPos; } }

    #region Auxiliaries

    /// <summary>
    /// Timer tick handler for the DevProgrammer engine; counts down t1 and steps the engine when it reaches zero.
    /// This calls Nextstep on the DevProgrammer instance, same as the ultimate handler of ReceivedData. 
    /// So we presume there is a response or time-out handler routine attached.
    /// </summary>
    public virtual void Tick(Object sender) {
      // t1 counts down one per tick; a value of zero means no timeout is armed. NextStep runs only
      // when the count goes from 1 to 0.
      if (t1 > 0) {
        t1--;
        // The timeout call passes a two-byte 0xFF buffer, not null, so handlers that index rxdata
        // still have a last byte.
        if (t1 == 0) NextStep(sender, new byte[2] { 0xff, 0xff });
      }
    }


    /// \brief  Reset this instance to idle state, preparing to program the same datafile again.
    public virtual void reset() {
      // reset does not touch memEnd or the handlers; memPos goes back to memStart and two ticks
      // run before the idle step.
      _state = new PrgrmState();
      memPos = memStart;
      t1 = 2;
    }

    /// \brief Post error message to the user and put the state machine into error state
    protected void ErrMsg(String Msg) {
      String tmp;

      // The state text is read before Main changes to Error so the message box title shows where
      // the failure happened.
      tmp = _state.ToString();
      _state.Main = PrgrmState.stmain.Error;
      // MessageBox.Show blocks until the user closes it; the timeout waits meanwhile, so the next
      // event after it sees Error state and ends the episode.
      int armed = t1;
      t1 = 0;
      MessageBox.Show(Msg, tmp, MessageBoxButtons.OK, MessageBoxIcon.Hand);
      t1 = armed;
    }

    /// <summary>
    /// Appended to the OP command when opening the dialog, e.g. SubAddr 3 sends "OP3\r".
    /// </summary>
    public int SubAddr;
    #endregion
  }
}
