/*
 * Ends the episode on the first step: NextStep raises ProgramEnd on any call, data or timeout,
 * without writing to the port.
 */
using System;
using System.Text;

namespace CyveNor {
  public class p89c51Prgrm : DevProgrammer {
    #region Episode events
    private EventHandler programEndHandler;
    public override event EventHandler ProgramEnd {
      add { programEndHandler += value; }
      remove { programEndHandler -= value; }
    }
    #endregion

    public override void Tick(object sender) {
      if (t1 > 0) {
        // With the t1 of 2 set by Create, the second tick calls NextStep, and t1 then stays 0.
        if (--t1 == 0) NextStep(sender, new byte[2] { 0xff, 0xff });
      }
    }
    public override void NextStep(object sender, byte[] rxdata) {
      if (programEndHandler != null) programEndHandler(this, new EventArgs());
    }

    public override string ToString() {
      StringBuilder sb = new StringBuilder("p89c51Prgrm:");
      sb.Append(stateStr);
      return sb.ToString();
    }

  }
}
