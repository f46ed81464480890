/*
 * Drives a text-command serial dialog that erases a target and loads a hex image into it, one step
 * per NextStep call. A call is either a timeout (sender is a Windows Forms Timer) or received
 * bytes, which are also read as UTF-8 text. The branch chosen by _state.Main, Sub and uState
 * writes the next command to sp, moves the state on and reloads the tick countdown t1. The path
 * runs idle, Prepare, Erase, Program and Cleanup, then ProgramEnd is raised. Block carries between
 * calls, and MakeH8Vector and MakeChecksum patch Source before the first chunk for some targets.
 */
using System;
using System.Text;

namespace CyveNor {
  public class StdPrgrm:DevProgrammer {

    #region Private fields

    /// <summary>
    /// Value parsed as hex from the text after "V:" in the reply to IV, in Prepare uState 4.
    /// </summary>
    private int IV;
    /// <summary>
    /// Last selected 64 KB block (address &gt;&gt; 16), compared with each new MemPos to decide
    /// when a block record must come before the data.
    /// </summary>
    private uint Block;			// optimizes HexRecordStr generation by saving block-level change commands
    #endregion

    /// <summary>
    /// Called both by the tick countdown and for received data. A branch that leaves t1 at 0 after
    /// a timeout then waits for data alone, since Tick only calls back when t1 falls from 1 to 0.
    /// </summary>
    public override void NextStep(object sender, byte[] rxdata) {
      String tstr;
      bool Timeout = false;
      bool Finished = false;


      // Timer calls count as timeouts whatever rxdata holds (Tick passes 0xFF 0xFF). t1 is zeroed
      // so no further timeout fires unless a branch below rearms it.
      if (sender is System.Windows.Forms.Timer) {			// detect tick-event, with null rxdata
        t1 = 0;				// dont expect another event
        tstr = "Timeout";
        Timeout = true;
      } else {
        // Any received data rearms a two-tick timeout; branches below may lengthen it.
        t1 = 2;
        if (rxdata != null) {
          // Null or empty data becomes "\0", so the Contains checks below simply fail.
          if (rxdata.Length > 0) tstr = System.Text.Encoding.UTF8.GetString(rxdata);
          else tstr = "\0";
        } else tstr = "\0";
      }

      switch (_state.Main) {
        case PrgrmState.stmain.idle:
          stateStr = "Idle";
          // Only a timeout leaves idle; the port is opened with DTR and RTS raised if it is not
          // open yet.
          if (Timeout) {
            if (!sp.IsOpen) {
              sp.Open();
              sp.DtrEnable = true;
              sp.RtsEnable = true;
            }
            // LDM64 and DAP191 skip the OP open step and start at identify, uState 1. Other
            // targets send OP with SubAddr and expect OK in uState 0.
            if ((tdescr.Target == DeviceDescr.Code.LDM64) || (tdescr.Target == DeviceDescr.Code.DAP191)) {
              sp.Write("ID\r");
              _state.Main = PrgrmState.stmain.Prepare;
              _state.uState = 1;
            } else {
              sp.Write("OP" + SubAddr + "\r");
              _state.Main = PrgrmState.stmain.Prepare;
            }
          }
          // Rearms after the timeout zeroed t1, so the reply or the next timeout drives the
          // following step.
          t1 = 2;
          break;
        case PrgrmState.stmain.Prepare:
          switch (_state.Sub) {
            case PrgrmState.stsub.prepare: switch (_state.uState) {
                case 0:	// try to open a dialog
                  // Until OK comes back, OP is resent on each reply or timeout.
                  if (tstr.Contains("OK")) {
                    sp.Write("ID\r");
                    _state.uState++;
                  } else {
                    sp.Write("OP" + SubAddr + "\r");
                    t1 = 2;
                  }
                  break;
                case 1:	// identify
                  if (tstr.Contains("D:")) {
                    int j = tstr.IndexOf("D:");
                    // The hex after "D:" is the ID, and the target matches when its code equals
                    // the high byte. For example, "D:1410" gives 0x1410, and 0x1410 >> 8 = 0x14;
                    // EGM87_2 needs exactly 0x8720.
                    int id = Int32.Parse(tstr.Substring(j + 2), System.Globalization.NumberStyles.HexNumber);
                    if (((int)tdescr.Target == (id >> 8)) || ((tdescr.Target == DeviceDescr.Code.EGM87_2) && (id == 0x8720))) {
                      stateStr = "Connecting...";
                      _state.uState++;
                      sp.Write("IV330130\r");
                      t1 = 7;
                      // Other targets wait in uState 2 with a seven-tick timeout; DAD141, DAP191
                      // and LDM64 continue at uState 5.
                      if ((tdescr.Target != DeviceDescr.Code.DAD141) && (tdescr.Target != DeviceDescr.Code.DAP191) && (tdescr.Target != DeviceDescr.Code.LDM64)) break;
                      else {
                        _state.uState = 5;
                      }
                    } else {
                      // expect response Erase-OK, Erase-ERROR or Noise
                      if ((tdescr.Target == DeviceDescr.Code.DAD141) ||
                          (tdescr.Target == DeviceDescr.Code.DAP191) ||
                          (tdescr.Target == DeviceDescr.Code.LDM64)) {
                        // For these three targets, an ID reply containing ":0000", such as
                        // "D:0000", goes straight to erase with a 60-tick timeout instead of the
                        // error.
                        if (tstr.Contains(":0000")) {
                          sp.Write("E\r");
                          t1 = 60;
                          _state.Main = PrgrmState.stmain.Erase;
                          break;
                        }
                      }
                      // ErrMsg switches Main to Error, so the next event ends the episode.
                      ErrMsg("Illegal device ID - " + id.ToString("X4"));
                    }
                  } else {
                    sp.Write("ID\r");
                    t1 = 2;
                  }
                  break;
                case 2:	// later ID gets "Device is locked" if it gets there at all!
                  // Data arriving here only rearms seven ticks; the step moves on once the line
                  // has been quiet that long.
                  if (Timeout) {
                    sp.Write("OP" + SubAddr + "\r");
                    _state.uState++;
                    t1 = 2;
                  } else
                    t1 = 7;
                  break;
                case 3:	// open PGM kernel
                  if (tstr.Contains("OK")) {
                    sp.Write("IV\r");
                    _state.uState++;
                  } else {
                    sp.Write("OP" + SubAddr + "\r");
                    t1 = 2;
                  }
                  break;
                case 4:	// read initial vectors
                  if (tstr.Contains("V:")) {
                    int j = tstr.IndexOf("V:");
                    IV = Int32.Parse(tstr.Substring(j + 2), System.Globalization.NumberStyles.HexNumber);
                    stateStr = "Erasing...";
                    if (tdescr.Target == DeviceDescr.Code.DAD141) sp.Write("E\r");
                    else sp.Write("Erase1\r");
                    // Erase starts at uState 0, whose handler treats a timeout as failure, so the
                    // erase has 300 ticks to answer.
                    t1 = 300;			//takes a while. this timeout is a kludge to get into erase state
                    _state.Main = PrgrmState.stmain.Erase;
                  } else {
                    sp.Write("ID\r");
                    t1 = 2;
                    // Assigning Main, even its current value, resets Sub and uState. The reply to
                    // this ID is therefore handled by uState 0, which expects OK.
                    _state.Main = PrgrmState.stmain.Prepare;
                  }
                  break;
                case 5:		// Magic-key ID dad141 ldm64
                  // An OK here leads to a 60-tick quiet wait in uState 6 before identifying again.
                  if (tstr.Contains("OK")) {
                    _state.uState++;
                    t1 = 60;
                  }
                  else {
                    sp.Write("ID\r");
                    t1 = 2;
                    _state.Main = PrgrmState.stmain.Prepare;
                  }
                  break;
                case 6:		// Magic-key ID dad141
                  if (Timeout) {
                    sp.Write("ID\r");
                    _state.uState++;
                    t1 = 2;
                  } else
                    t1 = 60;
                  break;
                case 7:		// check device type ALT
                  // Accepted IDs are matched as text; 8720 erases with ERASE, the others with E.
                  if (tstr.Contains("D:1410") || tstr.Contains("D:1420") || tstr.Contains("D:1910") || tstr.Contains("D:6410")) {
                    stateStr = "Erasing...";
                    sp.Write("E\r");
                    t1 = 60;//takes a while. this timeout is a kludge to get into erase state
                    _state.Main = PrgrmState.stmain.Erase;
                  } else if (tstr.Contains("D:8720")) {
                    stateStr = "Erasing...";
                    sp.Write("ERASE\r");
                    t1 = 60;//takes a while. this timeout is a kludge to get into erase state
                    _state.Main = PrgrmState.stmain.Erase;
                  } else {
                    sp.Write("ID\r");
                    t1 = 2;
                    _state.Main = PrgrmState.stmain.Prepare;
                  }
                  break;
              }
            break;
          }
          break;
        case PrgrmState.stmain.Erase:
          switch (_state.uState) {
            case 0:	// erase ok
              byte lastbyte = rxdata[rxdata.Length - 1];
              // ACK (0x06), a trailing '.' or OK ends the erase. Entering Program leaves Sub at
              // prepare and uState at 0, where the next timeout sends the first record.
              if ((lastbyte == 0x06) || (lastbyte == 0x2e) || tstr.Contains("OK")) {			// ACK
                stateStr = "Programming...";
                if ((tdescr.Target == DeviceDescr.Code.DAD141) || (tdescr.Target == DeviceDescr.Code.DAP191) || (tdescr.Target == DeviceDescr.Code.LDM64) || (tdescr.Target == DeviceDescr.Code.EGM87_2))
                  sp.Write("P\r");
                else
                  sp.Write("L\r");
                _state.Main = PrgrmState.stmain.Program;
              }
              else if (rxdata[rxdata.Length - 1] == 0x06) {
                stateStr = "Programming...";
                sp.Write("P\r");
                _state.uState++;
              } else {						// NAK
                // A timeout also lands here, since its bytes end in 0xFF and its text is
                // "Timeout"; identification restarts at uState 0.
                sp.Write("ID\r");
                t1 = 2;
                _state.Main = PrgrmState.stmain.Prepare;
              }
              break;
            case 1: if (rxdata[rxdata.Length - 1] == 0x06) {
                memStart = memPos = Source.ProgramData.StartAddr;
                memEnd = Source.ProgramData.EndAddr;
                String outstr = Source.GetHexRecord(MemPos);
                sp.Write(outstr + "\r");
                _state.Main = PrgrmState.stmain.Program;
                _state.Sub = PrgrmState.stsub.Program;
              }
              break;
          }
          break;

        case PrgrmState.stmain.Program:
          switch (_state.Sub) {

            case PrgrmState.stsub.prepare:
              if (_state.uState == 0) {
                // Replies to P or L only rearm t1; the first record is sent once the line has been
                // quiet for two ticks.
                if (sender is System.Windows.Forms.Timer) {
                  if ((tdescr.Target == DeviceDescr.Code.CGM85) ||
                      (tdescr.Target == DeviceDescr.Code.PGM86) ||
                      (tdescr.Target == DeviceDescr.Code.EGM87) ||
                      (tdescr.Target == DeviceDescr.Code.LDM88) ||
                      (tdescr.Target == DeviceDescr.Code.WCN122)) {
                    // For these targets Source is patched before any record is built: LDM88 gets
                    // the vector table, then all five get the checksum word.
                    if (tdescr.Target == DeviceDescr.Code.LDM88) MakeH8Vector();
                    MakeChecksum();
                  }
                  memStart = memPos = Source.ProgramData.StartAddr;
                  memEnd = Source.ProgramData.EndAddr;
                  _state.Sub = PrgrmState.stsub.Program;
                  // Each run starts at Block 0, the block of a freshly reset device, so an image
                  // starting below 64 KB skips the block record and goes straight to data.
                  Block = 0;
                  // For example, a start of 0x00020000 gives 0x00020000 >> 16 = 2, so a block
                  // record goes first and uState 0 waits for its ACK. A start below 0x10000 sends
                  // the first chunk directly with uState 1.
                  if (MemPos >> 16 != Block) {
                    Block = MemPos >> 16;
                    tstr = Source.GetHexRecord(MemPos);
                    _state.uState = 0;
                  } else {
                    tstr = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                    stateStr = "Programming " + MemPos.ToString("X8");
                    _state.uState = 1;
                  }
                  sp.Write(tstr + "\r");
                } else t1 = 2;
              }
              break;

            case PrgrmState.stsub.Program: switch (_state.uState) {
                case 0:
                  byte lastbyte = rxdata[rxdata.Length - 1];
                  switch (lastbyte) {
                    // Only ACK or '.' releases the first chunk of the new block; any other byte is
                    // ignored.
                    case 0x06:						// if acknowledge
                    case 0x2e:						// kludge alert block change warning has prompt character '.'. 
                      stateStr = "Programming " + MemPos.ToString("X8");
                      tstr = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                      _state.uState = 1;
                      sp.Write(tstr + "\r");
                      break;
                  }
                  break;
                case 1:
                  switch (rxdata[rxdata.Length - 1]) {
                    case 0x06:
                    case 0x2e:						// Bprompt cahracter in uplink, kludgy
                      // The chunk was acknowledged, so memPos moves on. For example, ChunkSize
                      // 0x40 at 0x0000FFC0 gives 0x00010000, whose block 1 differs from 0 and
                      // triggers a block record.
                      memPos += (uint)tdescr.ChunkSize;
                      if (memPos < Source.ProgramData.EndAddr) {
                        if (MemPos >> 16 != Block) {
                          Block = MemPos >> 16;
                          tstr = Source.GetHexRecord(MemPos);
                          _state.uState = 0;
                        } else {
                          stateStr = "Programming " + MemPos.ToString("X8");
                          // Blank chunks are skipped without being sent; the loop stops at the
                          // first non-blank chunk or at the image end.
                          if (Source.IsBlankData(MemPos, tdescr.ChunkSize)) {	// optimize by skipping blank records.
                            do {
                              memPos += (uint)tdescr.ChunkSize;
                            } while (Source.IsBlankData(MemPos, tdescr.ChunkSize) && (memPos < Source.ProgramData.EndAddr));
                            if (memPos < Source.ProgramData.EndAddr) {
                              if (MemPos >> 16 != Block) {
                                Block = MemPos >> 16;
                                tstr = Source.GetHexRecord(MemPos);
                                _state.uState = 0;
                              } else {
                                tstr = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                                _state.uState = 1;
                              }
                            } else {
                              stateStr = "Programming End";
                              tstr = Source.GetHexRecordEnd();
                              _state.Sub = PrgrmState.stsub.Cleanup;
                              // DAD141 and EGM87_2 take the end-record ACK path, LDM64 and DAP191
                              // the checksum and start at uState 2, as on the path below; others
                              // fall to default and send G.
                              if ((tdescr.Target == DeviceDescr.Code.DAD141) || (tdescr.Target == DeviceDescr.Code.EGM87_2)) _state.uState = 1;
                              else if ((tdescr.Target == DeviceDescr.Code.LDM64) || (tdescr.Target == DeviceDescr.Code.DAP191)) _state.uState = 2;
                              else _state.uState = 5;
                              // Cleanup's first step runs on the next event: the end record's
                              // reply, or a timeout two ticks later.
                              t1 = 2;
                            }
                          } else {
                            tstr = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                            _state.uState = 1;
                          }
                        }
                      } else {
                        stateStr = "Programming End";
                        tstr = Source.GetHexRecordEnd();
                        // Same end-of-image handling as after a run of blank chunks.
                        _state.Sub = PrgrmState.stsub.Cleanup;
                        if ((tdescr.Target == DeviceDescr.Code.DAD141) || (tdescr.Target == DeviceDescr.Code.EGM87_2)) _state.uState = 1;
                        else if ((tdescr.Target == DeviceDescr.Code.LDM64) || (tdescr.Target == DeviceDescr.Code.DAP191)) _state.uState = 2;
                        else _state.uState = 5;
                        t1 = 2;
                      }
                      sp.Write(tstr + "\r");
                      break;
                    // 0x52 ('R') asks for the same chunk again; memPos is not advanced.
                    case 0x52:							// retransmit last chunk
                      tstr = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                      _state.uState = 1;
                      sp.Write(tstr + "\r");
                      break;
                  }
                  break;

              }
              break;
            case PrgrmState.stsub.Cleanup:
              switch (_state.uState) {
                case 1:	// End block
                  // DAD141 and EGM87_2: the end record must be answered by ACK, '.', or text
                  // containing Load=. Then C is sent and uState jumps to 3 with 60 ticks to
                  // answer.
                  if (!Timeout) {
                    byte lastbyte = rxdata[rxdata.Length - 1];
                    switch (lastbyte) {
                      case 0x06:
                      case 0x2e:
                        sp.Write("C\r\n\r\n");
                        _state.uState += 2;
                        t1 = 60;
                        break;
                      default: if (tstr.Contains("Load=")) {
                          sp.Write("C\r\n\r\n");
                          _state.uState += 2;
                          t1 = 60;
                        } else {
                          ErrMsg("Programming failed on End-record");
                        }
                        break;
                    }
                  } else
                    ErrMsg("Programming timed out on End-record");
                  break;
                // LDM64 and DAP191: any data triggers C, while a timeout keeps waiting two more
                // ticks.
                case 2: if (!Timeout) {
                    sp.Write("C\r");
                    _state.uState++;
                  } else
                    t1 = 2;
                  break;
                case 3:
                  if (!Timeout) {
                    byte lastbyte = rxdata[rxdata.Length - 1];
                    // The error texts name C the CrcCheckApplication step and R the Start
                    // Application step. EGM87_2 finishes as soon as R is sent; others wait in
                    // uState 4 for its reply.
                    if ((lastbyte == 0x06) || (lastbyte == 0x2e) || tstr.Contains("OK")) {
                      sp.Write("R\r");
                      t1 = 60;
                      if (tdescr.Target == DeviceDescr.Code.EGM87_2) {
                        stateStr = "Programming DONE";
                        t1 = 2;
                        Finished = true;
                      } else _state.uState++;
                    } else
                      ErrMsg("Programming failed on CrcCheckApplication \r\n" + tstr);
                  } else
                    ErrMsg("Programming timed out on CrcCheckApplication");
                  break;
                case 4: if (!Timeout) {
                    byte lastbyte = rxdata[rxdata.Length - 1];
                    switch (lastbyte) {
                      case 0x06:
                      case 0x2e:
                        stateStr = "Programming DONE";
                        t1 = 60;
                        Finished = true;
                        break;
                      default: if (tstr.Contains("OK")) {
                          stateStr = "Programming DONE";
                          t1 = 60;
                          Finished = true;
                        } else {
                          ErrMsg("Programming failed on Start Application");
                        }
                        break;
                    }
                  } else
                    ErrMsg("Programming timed out on Start Application");
                  break;
                // uState 5, set for all other targets, sends G on the next event and finishes
                // without waiting for a reply.
                default:
                  stateStr = "Programming DONE";
                  sp.Write("G\r");
                  t1 = 2;
                  Finished = true;
                  break;
              }
              break;
          } break;
        // Verify and Error end the episode on the first event that reaches them.
        case PrgrmState.stmain.Verify: Finished = true; break;
        case PrgrmState.stmain.Error: Finished = true; break;
      }
      if (Finished) {	// EPISODE TERMINATION
        // Putting memPos back at memStart makes StatusPercent read 0. _state is left as it is, and
        // the base reset() rebuilds it as idle.
        memPos = memStart;
        // send event to terminate episode
        if (programEndHandler != null) programEndHandler(this, new EventArgs());
      }
    }

    /// <summary>
    /// Construct the H8 vectors required by the LDM8x type K0 kernel. The following points will be
    ///     very iffy until the underlying operation of the K0 kernel is fully verified,
    /// </summary>
    private void MakeH8Vector() {
      // Builds a 128-byte table of 32 four-byte entries from the words at 0x1000 + 2i and adds it
      // at 0x0F80, so it ends at 0x1000. Slots whose source byte is outside 0x10..0x7F stay 0xFF.
      int i;
      byte[] bytes = new byte[128];

      for (i = 0; i < 128; i++) bytes[i] = 0xff;
      for (i = 0; i < 32; i++) {			// assemble uptp 32 PGM-type vectors from program file vectors

        int j = 4 * i;						// index into vector blok
        int k = 0x1000 + 2 * i;		// IROM address range 0000-0FFFh

        // For example, i = 3 with 0x12 and 0x34 at 0x1006 and 0x1007 fills bytes 12..15 with 5A 00
        // 12 34.
        if ((Source.ProgramData[(uint)k] >= 0x10) && (Source.ProgramData[(uint)k] < 0x80)) {
          bytes[j++] = 0x5a;
          bytes[j++] = 0x00;
          bytes[j++] = Source.ProgramData[(uint)k++];
          bytes[j] = Source.ProgramData[(uint)k];
        }
      }
      Source.ProgramData.Add(0x0f80, bytes);
    }

    /// <summary>
    /// Sums the image as big-endian 16-bit words from MemLo up to MemHi, modulo 65536. If the sum
    /// is not 0, the word at EndAddr rounded up to even is replaced, so that the sum becomes 0 when
    /// that word lies in the summed range.
    /// </summary>
    private void MakeChecksum() {
      ushort csum = 0;
      ushort v = 0;
      uint i = tdescr.MemLo;

      while (i < tdescr.MemHi) {
        v = (ushort)(Source.ProgramData[i++] << 8);
        v += Source.ProgramData[i++];
        csum += v;
      }
      if (csum != 0) {
        i = Source.ProgramData.EndAddr;
        // Rounds up to even: 0x3FFF gives 0x4000, while 0x3FFE stays.
        i = (i + 1) & 0xfffffffe;
        v = (ushort)(Source.ProgramData[i] << 8);
        v += Source.ProgramData[i + 1];
        csum -= v;
        // With total S and old word w, the new word is -(S - w), so S - w + new = 0 modulo 65536.
        csum = (ushort)(-csum);
        Source.ProgramData.Add(i, new byte[2] { (byte)(csum >> 8), (byte)(csum & 0xff) });
      }
    }
    #region episode events
    /// <summary>
    /// Subscribers of ProgramEnd, invoked with this instance as sender when an episode finishes.
    /// </summary>
    private EventHandler programEndHandler;
    public override event EventHandler ProgramEnd {
      add { programEndHandler += new EventHandler(value); }
      remove { programEndHandler -= new EventHandler(value); }
    }
    #endregion

    /// <summary>
    /// Report the state of the programmer.
    /// </summary>
    public override string ToString() {
      // For example, "StdPrgrm:Programming 00001040" while the chunk at 0x1040 is being sent.
      StringBuilder sb = new StringBuilder("StdPrgrm:");
      sb.Append(stateStr);
      return sb.ToString();
    }

  }
}
