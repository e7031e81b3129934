/*
 * Opens a MIDI input port matched by part of its device name, registers itself under a lowercased
 * alias, and starts any MIDI macro whose trigger matches an incoming message. Each message sets an
 * activity counter that is counted down as it is read, so the tree shows "{<}" briefly after
 * input. Macros are created, extended and cleared by display name.
 */
using Commons.Music.Midi;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class MidiInNode : Node
    {
        private readonly IMidiInput? ip;
        private int activity;
        internal readonly string Alias;
        internal readonly string DeviceName;

        /// <summary>
        /// Holds only nodes whose port opened; TryAdd keeps the first node registered under an
        /// alias and ignores later ones with the same alias.
        /// </summary>
        public static readonly ConcurrentDictionary<string, MidiInNode> PortCollection = new ConcurrentDictionary<string, MidiInNode>();

        public static bool List()
        {
            try
            {
                LogChannel.AddSystemLog("Inputs:", 0, "MIDI");

                foreach (IMidiPortDetails e in MidiAccessManager.Default.Inputs)
                {
                    LogChannel.AddSystemLog(e.Id + " - " + e.Name, 0, "MIDI");
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public MidiInNode(string alias, string devicename) : base(alias, "MIDI In")
        {
            IMidiAccess access = MidiAccessManager.Default;
            IMidiPortDetails? details = null;
            Alias = alias;

            // Takes the first input whose name contains the requested text, compared in lower
            // case; later matches are ignored.
            foreach (IMidiPortDetails e in access.Inputs)
            {
                if (e.Name.ToLower().Contains(devicename.ToLower()) && details == null)
                {
                    details = e;
                }
            }

            try
            {
                if (details != null)
                {
                    // Blocks until the open completes. If no port matched, ip stays null, IsOpen
                    // is false and the node is neither subscribed nor registered.
                    ip = access.OpenInputAsync(details.Id).Result;
                    if (IsOpen)
                    {
                        DeviceName = details.Name;
                        ip.MessageReceived += MidiReceived;
                        PortCollection.TryAdd(alias.ToLower(), this);
                    }
                }
            }
            catch
            {
                // The open may have thrown before ip was assigned, hence the null-conditional
                // dispose.
                ip?.Dispose();
            }

            _newData = true;
            return;
        }

        private void MidiReceived(object? sender, MidiReceivedEventArgs e)
        {
            // Five reads of Activity count it back to zero, so the activity marker lasts for five
            // reads.
            Activity = 5;

            foreach (Macro macro in Macros)
            {
                // Every matching macro is considered, not only the first; the log line appears
                // only when Start reports true.
                if ((macro is MIDIMacro midiMacro) && midiMacro.Trigger.Equals(e.Data) && macro.Start(0))
                {
                    LogChannel.AddSystemLog("MIDI Macro Triggered: " + macro.DisplayName, 4, DeviceName);
                }
            }
        }

        public bool IsOpen => ip?.Connection == MidiPortConnectionState.Open;

        public int Activity
        {
            get
            {
                // Reading has a side effect: each read above zero decrements the count and flags
                // the node for redraw, so UINodeText drives the countdown.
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

        /// <summary>
        /// Starts closing and returns without waiting, since the method is async void.
        /// </summary>
        public async void Close()
        {
            if (ip != null)
            {
                await ip.CloseAsync();
            }
        }

        /// <summary>
        /// Refuses a display name already in use or a trigger that failed to parse; otherwise it
        /// appends a new MIDI macro.
        /// </summary>
        public bool MacroCreate(MidiTrigger trigger, string displayName)
        {
            foreach (Macro macro in Macros)
            {
                if (macro.DisplayName == displayName)
                {
                    return false;
                }
            }

            if (!trigger.Healthy)
            {
                return false;
            }

            MIDIMacro newMacro = new MIDIMacro(trigger, displayName);

            Macros.Add(newMacro);

            return true;
        }

        /// <summary>
        /// Appends the event to the first macro with that display name, and returns false if none
        /// has it.
        /// </summary>
        public bool MacroAdd(string displayName, string command, int delay)
        {
            foreach (Macro macro in Macros)
            {
                if (macro.DisplayName == displayName)
                {
                    macro.AddEvent(command, delay);
                    return true;
                }
            }
            return false;
        }

        public bool MacroClear(string displayName)
        {
            foreach (Macro macro in Macros)
            {
                if (macro.DisplayName == displayName)
                {
                    macro.Clear();
                    return true;
                }
            }
            return false;
        }

        public bool MacroClear()
        {
            foreach (Macro macro in Macros)
            {
                macro.Clear();
            }

            return true;
        }

        public override string UINodeText
        {
            get
            {
                if (Activity > 0)
                {
                    return "{<} " + Name;
                }
                else
                {
                    return "{ } " + Name;
                }
            }
        }
        public override Color UIBackColour
        {
            get
            {
                // Status is looked up in lower case. An alert colour also expands the parent tree
                // node so the entry is visible, and an unknown status shows white.
                if (UIStatusColour.Lookup.TryGetValue(Status.ToLower(), out UIStatusColour cs))
                {
                    if (cs.IsAlert)
                    {
                        UITreeNode.Parent.Expand();
                    }
                    return cs.BGColour;
                }
                else
                {
                    return Color.White;
                }
            }
        }
        public override string UITooltipText => "Device: " + DeviceName;
    }
}
