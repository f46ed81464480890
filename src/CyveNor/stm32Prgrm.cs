/*
 * Every NextStep call, from data or a timeout, raises ProgramEnd without writing to the port, so
 * the episode ends on its first step.
 */
using System;
using System.Text;

namespace CyveNor {
  public class stm32Prgrm : DevProgrammer {
    #region Episode events
    private EventHandler programEndHandler;
    public override event EventHandler ProgramEnd {
      add { programEndHandler += value; }
      remove { programEndHandler -= value; }
    }
    #endregion

    public override void Tick(object sender) {
      if (t1 > 0) {
        // NextStep is called only as t1 falls from 1 to 0, so Create's value of 2 gives one call
        // on the second tick.
        if (--t1 == 0) NextStep(sender, new byte[2] { 0xff, 0xff });
      }
    }
    public override void NextStep(object sender, byte[] rxdata) {
      if (programEndHandler != null) programEndHandler(this, new EventArgs());
    }

    public override string ToString() {
      StringBuilder sb = new StringBuilder("stm32Prgrm:");
      sb.Append(stateStr);
      return sb.ToString();
    }
  }
}
