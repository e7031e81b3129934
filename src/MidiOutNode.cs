/*
 * Wraps one MIDI output port opened through Commons.Music.Midi and sends channel messages, MIDI
 * time code, raw SysEx and MIDI Show Control cue commands to it. The constructor opens a port
 * whose name contains the given device name and, once open, registers the node in PortCollection
 * under its lower-cased alias. Every send goes through InternalSend, which sets Activity so the
 * tree node shows "{>}" for the next few UI reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Text;
using Midi = Commons.Music.Midi;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class MidiOutNode: Node
    {
        /// <summary>
        /// Open output nodes keyed by lower-cased alias; TryAdd keeps the first node registered for
        /// an alias.
        /// </summary>
        public static readonly ConcurrentDictionary<string, MidiOutNode> PortCollection = new();

        /// <summary>
        /// Header copied to the front of each message SendLXMSC builds; the command byte follows it
        /// at index 5.
        /// </summary>
        private readonly byte[] msc_pattern = { 0xF0, 0x7F, 1, 2, 1 };

        private readonly Midi.IMidiOutput op;

        /// <summary>
        /// UI reads left that show activity; each read of Activity lowers it by one.
        /// </summary>
        private int activity;

        internal readonly string Alias;
        internal readonly string DeviceName;

        internal WMTimer AtttachedTimer;

        public MidiOutNode(string alias, string devicename) : base(alias, "MIDI Out")
        {
            Midi.IMidiAccess Access = Midi.MidiAccessManager.Default;

            Midi.IMidiPortDetails DeviceDetails= null;

            Alias = alias;

            foreach (Midi.IMidiPortDetails D in Access.Outputs)
            {
                // The match is a case-insensitive substring test and the loop keeps overwriting,
                // so the last matching port wins.
                if (D.Name.ToLower().Contains(devicename.ToLower())) DeviceDetails = D;
            }

            try
            {
                if (DeviceDetails is not null)
                {
                    // Blocks until the port opens; if opening throws, op stays null, so IsOpen is
                    // false and the node is not registered.
                    op = Access.OpenOutputAsync(DeviceDetails.Id).Result;
                    if (IsOpen)
                    {
                        DeviceName = DeviceDetails.Name;
                        PortCollection.TryAdd(alias.ToLower(), this);
                    }
                }
            }
            catch 
            {
                if (op is not null) op.Dispose();
            }
            _newData = true;
        }

        public static bool List()
        {
            Midi.IMidiAccess Access = Midi.MidiAccessManager.Default;
            try
            {
                LogChannel.AddSystemLog("Outputs:", 0, "MIDI");
                foreach (Midi.IMidiPortDetails D in Access.Outputs)
                    LogChannel.AddSystemLog(D.Id + " - " + D.Name, 0, "MIDI");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async void Close()
        {
            if (op is not null)
            {
                await op.CloseAsync();
                op.Dispose();
            }
        }

        public bool SendMTC(MTCTime time)
        {
            if (IsOpen)
            {
                try
                {
                    // 0xF1 is the MIDI time code quarter-frame status, followed by the data byte
                    // that time supplies.
                    InternalSend(new byte[] { 0xF1, time.DataByte });
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        public bool SendNoteOn(int Channel, int Note, int Velocity)
        {
            if (IsOpen)
            {
                try
                {
                    // The status byte is 0x90 plus the channel minus one, so channel 1 gives 0x90
                    // and channel 10 gives 0x99; note off, controller and program change below use
                    // the same scheme.
                    InternalSend(new byte[] { (byte)(0x90 + Channel - 1), (byte)Note, (byte)Velocity });
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }
        public bool SendNoteOff(int Channel, int Note, int Velocity)
        {
            if (IsOpen)
            {
                try
                {
                    InternalSend(new byte[] { (byte)(0x80 + Channel - 1), (byte)Note, (byte)Velocity });
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        public bool SendController(int Channel, int Controller, int Value)
        {
            if (IsOpen)
            {
                try
                {
                    InternalSend(new byte[] { (byte)(0xB0 + Channel - 1), (byte)Controller, (byte)Value });
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        public bool SendPgmChange(int Channel, int Value)
        {
            if (IsOpen)
            {
                try
                {
                    InternalSend(new byte[] { (byte)(0xC0 + Channel - 1), (byte)Value });
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        public bool SendSysEx(byte[] Data)
        {
            // A SysEx message is accepted only with at least four bytes, 0xF0 first, 0xF7 last and
            // every byte between them below 0x80.
            if (Data.Length < 4) return false;

            if (Data[0] != 0xF0) return false;

            if (Data[^1] != 0xF7) return false;

            for (int i = 1; i < Data.Length - 1; i++) if ((Data[i] & 0x80) != 0) return false;


            if (IsOpen)
            {
                try
                {
                    InternalSend(Data);
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        public bool SendLXMSC(string command, string q, string qlist)
        {
            byte MSCCommand;
            bool QListValid = (qlist != string.Empty);
            bool QValid = true;

            string c = command.ToUpper().Trim();

            // q must parse as a number even for ALL_OFF, which leaves it out; the
            // non-short-circuit & makes qlist fail only when it is non-empty and not an unsigned
            // integer.
            if (!double.TryParse(q, out double qNumber)) return false;
            if (!uint.TryParse(qlist, out uint qlistNumber) & QListValid) return false;

            switch (c)
            {
                case "GO":
                    MSCCommand = 0x01;
                    break;

                case "STOP":
                    MSCCommand = 0x02;
                    break;

                case "GO_JAM":
                    MSCCommand = 0x10;
                    break;

                case "GO_OFF":
                    MSCCommand = 0x0B;
                    break;

                case "ALL_OFF":
                    MSCCommand = 0x08;
                    QListValid = false;
                    QValid = false;
                    break;

                case "RESTORE":
                    MSCCommand = 0x09;
                    break;

                default:
                    MSCCommand = 0xFF;
                    break;

            }

            // Any command not named in the switch leaves 0xFF and is refused.
            if (MSCCommand == 0xFF) return false;

            // The base length covers the five header bytes, the command byte and the 0xF7
            // terminator; the cue text is added, and for a cue list one zero separator byte plus
            // its text.
            int syslength = 7;
            if (QValid) syslength += q.Length;
            if (QListValid) syslength += qlist.Length + 1;

            byte[] Data = new byte[syslength];

            msc_pattern.CopyTo(Data, 0);
            Data[syslength - 1] = 0xF7;
            Data[5] = MSCCommand;


            if (QValid) Encoding.ASCII.GetBytes(q).CopyTo(Data, 6);
            // For GO with q "1.5" and qlist "2", the 12 bytes are the header, 0x01, "1.5" at 6 to
            // 8, the array's zero at 9, "2" at 10 and 0xF7 at 11.
            if (QListValid) Encoding.ASCII.GetBytes(qlist).CopyTo(Data, 7 + q.Length);

            if (IsOpen)
            {
                try
                {
                    InternalSend(Data);
                    return true;
                }
                catch { return false; }
            }
            else return false;
        }

        private void InternalSend(byte[] data)
        {
            op.Send(data, 0, data.Length, 0);
            Activity = 5;
        }

        public static byte[] ParseSysex(string s)
        {
            List<string> t = Utils.DivideCommand(s, " ");

            bool ok = true;
            byte[] b = new byte[t.Count];
            for (int i= 0; i < t.Count; i++)
            {
                // Each space-separated token must be exactly two hex digits, so "F0 7E 01 F7"
                // gives four bytes.
                if (t[i].Length == 2 && byte.TryParse(t[i], System.Globalization.NumberStyles.HexNumber, null, out b[i])) { }
                else ok = false;
            }

            // Any bad token gives a one-byte zero array, which SendSysEx rejects as too short.
            if(ok) return b;
            else return new byte[1];
        }

        /// <summary>
        /// A node whose port failed to open has a null op and reads as closed.
        /// </summary>
        public bool IsOpen => op?.Connection == Midi.MidiPortConnectionState.Open;

        public int Activity
        {
            get
            {
                // Each read counts activity down by one and flags a UI update until it reaches
                // zero, so a send shows for five reads.
                if (activity > 0)
                {
                    activity--;
                    _newData = true;
                }
                return activity;
            }
            set
            {
                activity = value;
                _newData = true;
            }
        }

        public override string UINodeText
        {
            get
            {
                if (Activity > 0) return "{>} " + Name;
                else return "{ } " + Name;
            }
        }

        public override System.Drawing.Color UIBackColour
        {
            get
            {
                if (UIStatusColour.Lookup.TryGetValue(Status.ToLower(), out UIStatusColour c))
                {
                    // A status whose colour entry is an alert also expands the parent tree node.
                    if (c.IsAlert) UITreeNode.Parent.Expand();
                    return c.BGColour;
                }
                else return Color.White;
            }
        }

        public override string UITooltipText => "Device: " + DeviceName;
    }
}
