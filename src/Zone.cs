/*
 * A named zone holding variables, flow conditions and, for show-flow zones, a timer and a fixed
 * array of group slots. "status" and "group" variables are always added, and the UI tooltip reads
 * the status variable's triggers. The category constructor makes a zone outside the show flow,
 * with Depth 0, no timer and no group array. The index constructor makes a show-flow zone with
 * Depth group slots. The UI properties build tree text, background colour and tooltip from this
 * state, and UIUpdateDue reports and clears a pending-change flag.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class Zone : ExperienceObject
    {
        /// <summary>
        /// Shared registry of zones keyed by name.
        /// </summary>
        internal static ConcurrentDictionary<string, Zone> ShowZones = new();

        public ConcurrentDictionary<string, Variable> Variables;
        public ConcurrentBag<FlowCondition> FlowConditions;
        public Group[] Groups;
        public WMTimer ZoneTimer;
        const int zoneMaxLogLines = 200;
        bool _waitingToAdvance;
        string? _commandAdvance;
        bool _newData;
        public Zone(string name, string category)
        {
            Name = name; Category = category;
            Variables = new();
            Variables.TryAdd("status", new ZoneStatus(this));
            Variables.TryAdd("group", new ZoneGroup(this));
            FlowConditions = new();
            InShowFlow = false;
            // A large index, so by GetSortValue this zone sorts after zones with smaller indexes.
            Index = 1000000;
            Depth = 0;
            Chat = new LogChannel(GetID(), zoneMaxLogLines, true, this);
            Tags = new();
            _waitingToAdvance = false;
            _newData = true;
        }
        public Zone(string name, int index, int depth)
        {
            Name = name;
            Category = "Show Flow";
            Variables = new();
            Variables.TryAdd("status", new ZoneStatus(this));
            Variables.TryAdd("group", new ZoneGroup(this));
            FlowConditions = new();
            ZoneTimer = new WMTimer(name);
            InShowFlow = true;
            Index = index;
            Depth = depth;
            // Slots start null. UINodeText shows a null slot as empty, and UIBackColour falls back
            // to white for it.
            Groups = new Group[Depth];
            Chat = new LogChannel(GetID(), zoneMaxLogLines, true, this);
            Tags = new();
            _waitingToAdvance = false;
            _newData = true;
        }
        public override int GetSortValue() { return Index; }
        public override string GetID() { return Name; }
        public string Name { get; private set; }
        public bool InShowFlow { get; }
        public string Category { get; private set; }
        public string? CommandAdvance { get { return _commandAdvance; }
            // Setting a command also marks the zone as waiting and flags a redraw.
            set { _commandAdvance = value; _waitingToAdvance = true; _newData = true; } }
        public bool WaitingToAdvance { get { return _waitingToAdvance; } 
            set { _waitingToAdvance = value; _newData = true; } }
        public int Index { get; private set; }
        public int Depth { get; private set; }
        public override string UINodeText
        {
            get
            {
                string output = "";
                if (InShowFlow) output = WaitingToAdvance ? "(w)  " : "( ) ";
                // The timer reading is shown only while it runs, and UIUpdateDue keeps the tree
                // redrawing meanwhile so the time stays current.
                if (InShowFlow && ZoneTimer.Running) output += "{" + ZoneTimer.GetTime() + "} ";
                output += Name + " : ";
                if (Variables.TryGetValue("status", out var variable)) output += variable.Value;

                if (InShowFlow)
                {
                    // Shows at most the last two slots. With Depth 5, the start is 3, so the text
                    // gets "[& 3 more]" and then slots 3 and 4. With Depth 2, both slots are shown
                    // with no prefix.
                    int startDisplayIndex = Math.Max(Depth - 2, 0);
                    if (startDisplayIndex > 0) output += " [& " + startDisplayIndex.ToString() + " more] ";
                    for (int i = startDisplayIndex; i < Depth; i++)
                    {
                        // Empty or unset slots read "[empty]". Other groups show their alias, or
                        // their colour-time ID if the alias is blank.
                        if (Groups[i] == null || Groups[i].IsEmpty) output += " [empty]";
                        else if (Groups[i].Alias == "") output += " [" + Groups[i].GetID() + "]"; else output += " [" + Groups[i].Alias + "]";
                    }
                }
                return output;
            }
        }
        public override Color UIBackColour
        {
            get
            {
                if (!InShowFlow) return Color.White;
                // Only the deepest slot sets the background: its lightened colour at alpha 100, or
                // white when it is unset or empty.
                if (Groups.Last() == null || Groups.Last().IsEmpty) return Color.White;
                return Color.FromArgb(100, Groups.Last().DisplayColour);
            }
        }
        public override string UITooltipText
        {
            get
            {
                string output = "";
                // Triggers are listed only when the status variable exists and has at least one
                // trigger.
                if ((Variables.TryGetValue("status", out var variable) && !variable.Triggers.IsEmpty))
                {
                    output += "Triggers:" + Environment.NewLine;
                    foreach (KeyValuePair<string, TriggerPoint> kvp in variable.Triggers) output += kvp.Value.GetString() + Environment.NewLine;
                }
                if (!FlowConditions.IsEmpty)
                {
                    output += "Flow Conditions" + Environment.NewLine;
                    foreach (FlowCondition flowCondition in FlowConditions) output += flowCondition.ToString() + Environment.NewLine;
                }
                if (WaitingToAdvance) output += "Waiting; will trigger:" + Environment.NewLine + CommandAdvance;
                return output;
            }
        }
        public override bool UIUpdateDue
        {
            get
            {
                // While the timer runs, this returns true on every read. Otherwise it returns true
                // once after a change, then false until the next change.
                if (_newData || (ZoneTimer != null && ZoneTimer.Running)) { _newData = false; return true; } // Prevent wasting time redrawing trees if no changes to be displayed
                return false;
            }
            set
            {
                _newData = value;
            }
        }
    }
}
