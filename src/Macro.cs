/*
 * Runs a list of commands, each with a delay in milliseconds: plain commands are queued to
 * LocalCommandParser, and lines starting with '#' are directives that can halt the macro or jump
 * to a time position. If every event has zero delay, Start fires them all in one pass on the
 * calling thread. Otherwise DoNextEvents fires each due event and arms a one-shot timer for the
 * next one, then carries on from the timer's thread. IsRunning, nextEvent, nextTime and doRestart
 * are shared by these paths, and _newData tells the UI to redraw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Timers;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class MacroEvent : IComparable<MacroEvent>
    {
        public readonly int Delay;
        public readonly string Command;

        public MacroEvent(string command, int delay)
        {
            Command = command;
            Delay = delay;
        }

        public int CompareTo(MacroEvent other)
        {
            // Events sort by Delay ascending, so list order is play order.
            return Delay.CompareTo(other.Delay);
        }
    }

    [SupportedOSPlatform("windows")]
    abstract class Macro : UINode
    {
        private readonly List<MacroEvent> Events;

        /// <summary>
        /// True until an event with a positive delay is added and reset by Clear; it selects the
        /// single-pass path in Start.
        /// </summary>
        private bool isInstant;

        /// <summary>
        /// -1 means no jump is pending; otherwise it holds the time position in milliseconds that
        /// Start resumes from.
        /// </summary>
        private int doRestart;

        private readonly System.Timers.Timer timer;

        private bool _newData;

        private readonly string _displayName;

        abstract internal string GetTriggerText();

        internal Macro(string displayname)
        {
            Events = new List<MacroEvent>();
            _displayName = displayname;
            isInstant = true;
            IsRunning = false;
            _newData = true;

            timer = new()
            {
                AutoReset = false,
            };
            // AutoReset is off, so each interval raises Elapsed once and DoNextEvents rearms the
            // timer itself.
            timer.Elapsed += DoNextEvents;

            DirectiveDictionary = new Dictionary<string, Func<string, bool>>
                {
                { "#halt", DirectiveHalt },
                { "#haltif", DirectiveHaltIf },
                { "#jump", DirectiveJump },
                { "#jumpif", DirectiveJumpIf }
                };
        }
        private readonly Dictionary<string, Func<string, bool>> DirectiveDictionary;

        private bool DirectiveHalt(string prms)
        {
            Abort();
            return true;
        }

        private bool DirectiveJump(string prms)
        {
            // "#jump:2000" restarts play at 2000 ms after the current event; a non-numeric target
            // reports the directive as badly formatted.
            if (!int.TryParse(prms, out int i)) return false;
            doRestart = i;
            return true;
        }

        private bool DirectiveJumpIf(string prms)
        {
            List<string> c = Utils.DivideCommand(prms, "|");

            if (c.Count >= 2)
            {
                if (int.TryParse(c[0], out int i))
                {
                    bool result = true;
                    // The target comes first and each later part is a condition; &= evaluates all
                    // of them and the jump is taken only when all are true, so "#jumpif:0|a|b"
                    // needs both a and b.
                    for (int j = 1; j < c.Count; j++) result &= Utils.ParseStatement(c[j]);
                    if (result) doRestart = i;
                    return true;
                }
            }
            return false;
        }

        private bool DirectiveHaltIf(string prms)
        {
            List<string> c = Utils.DivideCommand(prms, "|");

            if (c.Count >= 1)
            {
                bool result = true;
                // Every part is a condition, and the macro aborts only when all of them evaluate
                // true.
                for (int j = 0; j < c.Count; j++) result &= Utils.ParseStatement(c[j]);
                if (result) Abort();
                return true;
            }

            return false;
        }

        public void AddEvent(string command, int delay)
        {
            // Negative delays are dropped; a positive one turns off the single-pass path for this
            // macro.
            if (delay < 0) return;
            Events.Add(new MacroEvent(command, delay));
            Events.Sort();
            if (delay > 0) isInstant = false;
            _newData = true;
        }

        public void AddEvent(string command)
        {
            Abort();
            Events.Add(new MacroEvent(command, 0));    // to allow for running delays before macro is started
            Events.Sort();
            _newData = true;
        }

        public void Clear()
        {
            Abort();
            Events.Clear();
            _newData = true;
            isInstant = true;
        }

        private bool ParseEvent(MacroEvent e)
        {
            if (e.Command.StartsWith("#"))
            {
                // "#jump:2000" splits into the name "#jump" and the parameter "2000"; names are
                // matched in lower case and a missing parameter is passed as an empty string.
                List<string> s = Utils.DivideCommand(e.Command, ":", true);
                string p = "";
                if (s.Count > 1) p = s[1];
                if (DirectiveDictionary.TryGetValue(s[0].ToLower(), out Func<string, bool> d))
                {
                    if (d(p) == false) LogChannel.AddSystemLog("Badly formatted parser directive " + s[0] + " in macro :" + DisplayName, 0, "Sys");
                }
                else LogChannel.AddSystemLog("Unidentified parser directive " + s[0] + " in macro :" + DisplayName, 0, "Sys");
                // A directive queues nothing and returns false; plain commands return true.
                return false;
            }

            LocalCommandParser.QueueCommand(e.Command);
            return true;
        }

        public bool Start(int startAt = 0)
        {
            if (IsRunning) return false;

            doRestart = -1;

            if (isInstant && startAt == 0)
            {
                IsRunning = true;
                foreach (MacroEvent e in Events) if (IsRunning && doRestart < 0) ParseEvent(e);     // fire all commands immediately, up to a halt or a jump
                // After a pass with no halt, IsRunning is cleared and a pending jump restarts the
                // macro through Start, which resets doRestart.
                if (IsRunning) { IsRunning = false; if (doRestart >= 0) Start(doRestart); }
                return true;
            }

            else
            {
                if (startAt == 0)
                {
                    nextEvent = 0;  // Index of next event
                    nextTime = 0;   // current play position
                    IsRunning = true;
                    _newData = true;
                    DoNextEvents(null, null);
                    return true;
                }
                else
                {
                    int index = -1;
                    // Picks the first event at or after startAt; with events at 0, 1000 and 3000,
                    // Start(1500) selects index 2 at play position 1500, so nothing fires now and
                    // the timer waits 1500 ms.
                    for (int i = 0; index == -1 && i < Events.Count; i++) if (Events[i].Delay >= startAt) index = i;
                    if (index > -1)
                    {
                        nextEvent = index;  // Index of next event
                        nextTime = startAt;   // current play position
                        IsRunning = true;
                        _newData = true;
                        DoNextEvents(null, null);
                        return true;
                    }
                    else LogChannel.AddSystemLog("Can't start event " + DisplayName + "past last event", 1, "Sys");
                    return false;
                }
            }
        }

        int nextEvent;
        int nextTime;
        private void DoNextEvents(object source, ElapsedEventArgs e)
        {
            // Fires every event due at the current play position; after a jump directive nextEvent
            // is not advanced and the loop stops, leaving the restart below to take over.
            while (IsRunning && nextEvent < Events.Count && Events[nextEvent].Delay <= nextTime && doRestart < 0)
            {
                ParseEvent(Events[nextEvent]);
                if (doRestart < 0) nextEvent++;
            }

            if (IsRunning)
            {
                if (doRestart < 0)
                {
                    if (nextEvent < Events.Count)
                    {
                        // Everything up to nextTime has fired and the list is sorted, so this gap
                        // is positive; events at 0, 0, 500 and 2000 fire two at once, then wait
                        // 500, then 1500.
                        int lastTime = nextTime;
                        nextTime = Events[nextEvent].Delay;
                        // find time to next event at current innterval
                        timer.Interval = (nextTime - lastTime);
                        timer.Enabled = true;
                    }
                    else
                    {
                        IsRunning = false;
                        _newData = true;
                    }
                }

                else
                {
                    // IsRunning is cleared first because Start refuses a macro that is still
                    // running.
                    IsRunning = false;
                    Start(doRestart);
                }
            }
        }

        public void Abort()
        {
            // Only a running macro is stopped; a timer callback already in progress sees IsRunning
            // false and leaves its loop at the next check.
            if (IsRunning)
            {
                timer.Enabled = false;  // If active
                IsRunning = false;
                _newData = true;
            }
        }

        public double Duration
        {
            get
            {
                if (Events.Count > 0)
                {
                    // Events are sorted, so the last delay is the total length in milliseconds.
                    return Events[Events.Count - 1].Delay;
                }
                else return 0;
            }
        }

        public bool IsRunning
        {
            get;
            private set;
        }

        #region User Interface
        public override bool UIUpdateDue
        {
            get
            {
                // Reading returns the flag and clears it, so each change is reported to the UI
                // once.
                if (_newData)
                {
                    _newData = false;
                    return true;
                }
                return false;
            }
            set
            {
                _newData = value;
            }
        }

        public string DisplayName
        {
            get
            {
                if (_displayName != "") return _displayName;
                else return GetTriggerText();
            }
        }

        public string Text
        {
            get
            {
                if (IsRunning) return "[>>] " + DisplayName + " (" + Events.Count.ToString() + " cues)";
                else return "[  ] " + DisplayName + " (" + Events.Count.ToString() + " cues)";
            }
        }

        public override string UITooltipText
        {
            get
            {
                string s = "";
                // The trigger line is added only when a display name hides it; each event follows
                // in seconds with two decimals, so 1500 ms shows as "1.50".
                if (_displayName != "") s = "Trigger: " + GetTriggerText() + Environment.NewLine;
                foreach (MacroEvent e in Events) s += (e.Delay / 1000.0).ToString("f2") + " : " + e.Command + Environment.NewLine;
                return s;
            }
        }

        public override string UINodeText
        {
            get
            {
                if (IsRunning) return "[>>] " + DisplayName + " (" + Events.Count.ToString() + " cues)";
                else return "[  ] " + DisplayName + " (" + Events.Count.ToString() + " cues)";
            }
        }

        public override System.Drawing.Color UIBackColour => System.Drawing.Color.White;
        #endregion User Interface
    }
}
