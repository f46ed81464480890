/*
 * Handles only the opening of a programming dialog and the error exit. A timeout in idle opens the
 * port, sends ID (LDM64) or OP with SubAddr, and enters Prepare. An Error state resets memPos and
 * raises ProgramEnd. Calls in any other state leave the state unchanged.
 */
using System;
using System.Text;

namespace CyveNor {
  public class at89c51Prgrm : DevProgrammer {
    #region Episode events
    private EventHandler programEndHandler;
    public override event EventHandler ProgramEnd {
      add { programEndHandler += value; }
      remove { programEndHandler -= value; }
    }
    #endregion

    public override void NextStep(object sender, byte[] rxdata) {
      Boolean Timeout = false;

      // Timer calls count as timeouts and zero t1; received data rearms two ticks.
      if (sender is System.Windows.Forms.Timer) {			// detect tick-event, with null rxdata
        t1 = 0;				// dont expect another event
        Timeout = true;
      } else {
        t1 = 2;
      }

      switch (_state.Main) {
        case PrgrmState.stmain.idle:
          stateStr = "Idle";
          if (Timeout) {
            if (!sp.IsOpen) {
              sp.Open();
              sp.DtrEnable = true;
              sp.RtsEnable = true;
            }
            if (tdescr.Target == DeviceDescr.Code.LDM64) {
              sp.Write("ID\r");
              _state.Main = PrgrmState.stmain.Prepare;
              _state.uState = 1;
            } else {
              sp.Write("OP" + SubAddr + "\r");
              _state.Main = PrgrmState.stmain.Prepare;
            }
          }
          // Rearmed in idle whether the event was data or a timeout.
          t1 = 2;
          break;

        case PrgrmState.stmain.Error:
          // Putting memPos back at memStart makes StatusPercent read 0 again.
          memPos = memStart;
          // send event to terminate episode
          if (programEndHandler != null) programEndHandler(this, new EventArgs());
          break;

        default: break;
      }
    }

    public override string ToString() {
      StringBuilder sb = new StringBuilder("at89c51Prgrm:");
      sb.Append(stateStr);
      return sb.ToString();
    }


  }
}
