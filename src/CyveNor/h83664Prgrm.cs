/*
 * Drives a serial-port download to a target board as a state machine. Each received reply or timer
 * timeout is fed to NextStep, which acts on the current state, sends the next bytes and rearms the
 * timeout counter t1. After reset, the idle state opens the port at 9600 baud. The Prepare steps
 * then run a byte handshake and upload a fixed-length boot kernel one byte at a time, checking
 * each echo. Finally the Program steps switch to 115200 baud and send the source image as text hex
 * records. Port, state, address counters and source come from the DevProgrammer base.
 */
using System;
using System.Linq;
using System.Text;

namespace CyveNor
{
    public class h83664Prgrm : DevProgrammer
    {
        private byte LastSent;
        private int KernelPos;
        /// <summary>
        /// Kernel bytes streamed to the target; step 3 reads indices 0 to 0x3FF, so the array needs
        /// at least 0x400 (1024) bytes.
        /// </summary>
        private byte[] BootKernel;
        public h83664Prgrm(byte[] kernel)
        {
            BootKernel = kernel;
        }
        public override event EventHandler ProgramEnd;
        /// <summary>
        /// Restarts the machine: a fresh state, memPos back at memStart, and a two-tick countdown
        /// so that the idle step runs from the timer.
        /// </summary>
        public override void reset()
        {
            _state = new PrgrmState();
            memPos = memStart;
            t1 = 2;
        }
        /// <summary>
        /// Counts t1 down once per call. When it reaches zero, NextStep is called with the same
        /// sender and the bytes FF FF as rxdata, so states that test rxdata see those bytes on a
        /// timeout.
        /// </summary>
        public override void Tick(object sender)
        {
            if (t1 > 0)
            {
                if (--t1 == 0) NextStep(sender, new byte[2] { 0xff, 0xff });
            }
        }
        public override void NextStep(object sender, byte[] rxdata)
        {
            string cmd = "\0";
            bool tick = false;
            // A call from a Windows Forms timer is treated as a timeout and stops the countdown;
            // any other sender counts as received data and restarts a two-tick timeout.
            if (sender is System.Windows.Forms.Timer)
            { t1 = 0; tick = true; }
            else
            {
                t1 = 2;
            }
            switch (_state.Main)
            {
                case PrgrmState.stmain.idle:
                    {
                        stateStr = "Idle";
                        // Only a timer call opens the port, raises DTR and RTS, sends 0x00 and
                        // enters Prepare; t1 is rearmed in either case.
                        if (tick)
                        {
                            if (!sp.IsOpen)
                                sp.Open();
                            sp.DtrEnable = true;
                            sp.RtsEnable = true;
                            sp.BaudRate = 9600;
                            sp.Write(new byte[1] { 0x00 });
                            _state.Main = PrgrmState.stmain.Prepare;
                        }
                        t1 = 2;
                    }
                    return;

                case PrgrmState.stmain.Prepare:
                    // Prepare steps run only while Sub is prepare; uState selects the handshake
                    // step.
                    if (_state.Sub != PrgrmState.stsub.prepare) return;
                    switch (_state.uState)
                    {
                        // Step 0 answers a reply ending in 0x00 with 0x55 and a five-tick timeout.
                        // On a timeout it sends 0x00 again, so the step repeats every two ticks
                        // until the target answers.
                        case 0:
                            {
                                stateStr = "Connecting..";
                                if (!tick)
                                {
                                    if (rxdata[rxdata.Length - 1] == 0x00)
                                    {
                                        sp.Write(new byte[1] { 0x55 });
                                        _state.uState++;
                                        t1 = 5;
                                    }
                                    break;
                                }
                                else
                                {
                                    sp.Write(new byte[1] { 0x00 });
                                    t1 = 2;
                                    break;
                                }
                            }
                        // Step 1 accepts only a reply whose last byte is 0xAA; a timeout arrives
                        // here as FF FF and leads to ErrMsg.
                        case 1:
                            {
                                if (rxdata[rxdata.Length - 1] == 0xaa)
                                {
                                    sp.Write(new byte[1] { 0x04 });
                                    _state.uState++;
                                    t1 = 5;
                                    break;
                                }
                                ErrMsg("H8 Connection failed.");
                                break;
                            }
                        case 2:
                            {
                                // Step 2 checks that the first reply byte is the 0x04 just sent.
                                // It then sends 0x00 and sets LastSent to match, so step 3 checks
                                // that byte's echo like any kernel byte.
                                if (rxdata[0] == 0x04)
                                {
                                    sp.Write(new byte[1] { 0x00 });
                                    LastSent = 0;
                                    KernelPos = 0;
                                    _state.uState++;
                                    break;
                                }
                                ErrMsg("H8 Connection failed..");
                                break;
                            }
                        case 3:
                            {
                                // Each reply's first byte must equal the byte sent last; the next
                                // kernel byte is then sent and becomes LastSent. The status text
                                // changes every 16 bytes: at KernelPos 0x010 it shows 'Kernel
                                // upload 010'.
                                if (rxdata[0] == LastSent)
                                {
                                    if ((KernelPos & 0x0f) == 0x00)
                                        stateStr = "Kernel upload " + KernelPos.ToString("X3");
                                    LastSent = BootKernel[KernelPos++];
                                    sp.Write(new byte[1] { LastSent });
                                    // After byte 0x3FF has been sent, KernelPos is 0x400 and the
                                    // next reply is handled by step 4.
                                    if (KernelPos >= 0x400)
                                        _state.uState++;
                                    break;
                                }
                                else
                                {
                                    ErrMsg("boot program upload failed.");
                                    break;
                                }
                            }
                        case 4:
                            {
                                if (rxdata[0] == LastSent)
                                {
                                    stateStr = "Kernel upload OK";
                                    // The reply may already carry 0xAA after the echo. If so, the
                                    // machine goes straight to Program; otherwise 0x55 is sent and
                                    // step 5 waits for 0xAA.
                                    if (rxdata.Length > 1 && rxdata[rxdata.Length - 1] == 0xaa)
                                    {
                                        _state.Main = PrgrmState.stmain.Program;
                                        sp.BaudRate = 115200;
                                        t1 = 5;
                                        break;
                                    }
                                    sp.Write(new byte[1] { 0x55 });
                                    _state.uState++;
                                    break;
                                }
                                else
                                {
                                    ErrMsg("boot program upload failed.");
                                    break;
                                }
                            }
                        case 5:
                            {
                                if (rxdata[0] == 0xaa)
                                {
                                    _state.Main = PrgrmState.stmain.Program;
                                    sp.BaudRate = 115200;
                                    t1 = 5;
                                    break;
                                }
                                ErrMsg("boot program upload failed..");
                                break;
                            }
                    }
                    return;

                case PrgrmState.stmain.Program:
                    switch (_state.Sub)
                    {
                        // Entering Program sends 0x20 and takes the address range to write from
                        // the source's program data.
                        case PrgrmState.stsub.prepare:
                            sp.Write(new byte[1] { 0x20 });
                            memPos = Source.ProgramData.StartAddr;
                            memEnd = Source.ProgramData.EndAddr;
                            _state.Sub = PrgrmState.stsub.Program;
                            t1 = 2;
                            return;
                        case PrgrmState.stsub.Program:
                            // Only the last reply byte is tested, so a timeout's FF FF counts as a
                            // rejected reply and uses up a retry.
                            byte rx = rxdata[rxdata.Length - 1];
                            if (rx == 0x06 || rx == 0x2E)
                            {
                                // uState counts the records sent: the reply to the 0x20 command
                                // asks for the first record, at StartAddr, and each later reply
                                // moves on one chunk.
                                if (_state.uState > 0)
                                    memPos += (uint)tdescr.ChunkSize;
                                _state.Retries = 0;
                                // Once MemPos reaches MemEnd, the end record is sent instead of
                                // data, and the next call runs Cleanup whatever its reply.
                                if (MemPos < MemEnd)
                                {
                                    stateStr = "Programming " + MemPos.ToString("X4");
                                    cmd = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                                }
                                else
                                {
                                    stateStr = "Programming DONE";
                                    cmd = Source.GetHexRecordEnd();
                                    _state.Sub = PrgrmState.stsub.Cleanup;
                                }
                            }
                            else
                            {
                                // A reply other than 0x06 or 0x2E resends the same record; after
                                // five retries in a row the error path is taken and nothing is
                                // sent.
                                if (_state.Retries++ < 5)
                                    cmd = Source.GetHexRecord(MemPos, tdescr.ChunkSize);
                                else
                                {
                                    ErrMsg("Programming failed.");
                                    return;
                                }
                            }
                            // Every record ends with a carriage return, and a three-tick timeout
                            // then guards the reply.
                            sp.Write(cmd + "\r");
                            _state.uState++;
                            t1 = 3;
                            return;
                        // Sends 'G' and breaks out of both switches to the end-of-download code
                        // below.
                        case PrgrmState.stsub.Cleanup:
                            sp.Write("G\r");
                            break;
                        default:
                            return;
                    }
                    break;

                case PrgrmState.stmain.Verify:
                    ErrMsg("Internal error.");
                    return;

                case PrgrmState.stmain.Error:
                    ErrMsg("Internal error..");
                    return;
            }
            // Reached when Cleanup has run or when Main matches none of the cases: memPos is
            // rewound and ProgramEnd subscribers are notified.
            memPos = memStart;
            if (ProgramEnd != null) ProgramEnd(this, new EventArgs());
        }
        public override string ToString()
        {
            // Status text for display, for example 'h83664Prgrm:Programming 1000'.
            StringBuilder s = new StringBuilder("h83664Prgrm:");
            s.Append(stateStr);
            return s.ToString();
        }
    }
}
