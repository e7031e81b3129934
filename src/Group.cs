using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class Group : ExperienceObject
    {
        Color _colour;
        DateTime _time;
        bool _newData;
        const int groupMaxLogLines = 200;
        /// <summary>
        /// Accepts "empty", "Colour-time#size" or "Colour-time@alias". Anything else returns false.
        /// </summary>
        internal static bool TryParseFlowTag(string flowTag, out Group? g)
        {
            g = null; int size; DateTime time;
            string alias = "";

            // Catch special case "empty"
            if (flowTag.Trim().ToLower() == "empty") { g = new("Grey", DateTime.Now, 0, true); return true; }

            List<string> args = Utils.DivideCommand(flowTag, "-", false);
            // The tag must split on '-' into exactly a colour and a remainder.
            if (args.Count != 2) return false;
            Color c = Color.FromName(args[0]);
            // Unrecognised colour names come back as all-zero ARGB and are rejected.
            if (c.ToArgb() == 0) return false;

            // Look for an alias
            List<string> separated = Utils.DivideCommand(args[1], "#", false);
            // The '#' form carries a size and no alias. Otherwise the '@' form carries an alias
            // and the size is 0.
            if (separated.Count == 2)
            {
                if (!int.TryParse(separated[1], out size)) return false;   // For zone to know how many HTP Lights to set
                if (!DateTime.TryParse(separated[0], out time)) return false;   // Different times give unique groups
            }
            else
            {
                size = 0;
                separated = Utils.DivideCommand(args[1], "@", false);
                if (separated.Count != 2) return false;
                if (!DateTime.TryParse(separated[0], out time)) return false;   // Different times give unique groups
                alias = separated[1];
            }
            g = new Group(args[0], time, size, false);
            g.Alias = alias;
            return true;
        }
        public Group(string colour, DateTime time, int size, bool isEmpty)
        {
            _colour = Color.FromName(colour);                   // Carrier of a colour value, "Orange"/"Green" etc
            _time = time;                                       // Time is a scene identifier
            Size = size;                                        // Size is used in Zones to calculate HTP Backlight size
            ColourText = _colour.Name;                          // Colour for the tag, e.g. "Orange"
            // Each channel is halved and then raised by 127, which keeps the result within
            // 127-254. For example, 255 becomes 254 and 0 becomes 127.
            int r = Colour.R; int g = Colour.G; int b = Colour.B; r = (r >> 1) + 127; g = (g >> 1) + 127; b = (b >> 1) + 127;
            DisplayColour = Color.FromArgb(r, g, b);            // Lightened colour for display in GUI
            IsEmpty = isEmpty;                                  // This represents a group where lighting should be turned off
            Chat = new LogChannel(GetID(), groupMaxLogLines, !isEmpty, this); // Does not track if group is empty
            Tags = new();
        }
        public DateTime Time // This is the identifier of a scene, not inlcuded in the UI
        {
            get { return _time; }
            // The chat name and flowstring only change when a different time is assigned.
            set { if (_time != value) { _time = value; Chat.Name = GetID(); Flow.RebuildFlowstring(); } } // Rename chat if (and only if) there is a change to the group, and update flowstring
        }
        public Color Colour
        {
            get { return _colour; }
            set
            {
                if (_colour != value)
                {
                    _colour = value;
                    ColourText = _colour.Name;
                    int r = Colour.R; int g = Colour.G; int b = Colour.B; r = (r >> 1) + 127; g = (g >> 1) + 127; b = (b >> 1) + 127;
                    DisplayColour = Color.FromArgb(r, g, b); // Lightened colour for display in GUI
                    Chat.Name = GetID();
                    Flow.RebuildFlowstring();
                }
            } // Rename chat if (and only if) there is a change to the group
        }
        /// <summary>
        /// Applies several changes with at most one chat rename, flowstring rebuild, zone redraw
        /// request and broadcast.
        /// </summary>
        public void SetAllParams(Color newColour, DateTime newTime, int newSize, Zone containingZone) // Avoid rebuilding flowstrings too often
        {
            bool dirty = false;
            if (Size != newSize) { Size = newSize; dirty = true; }
            if (_colour != newColour)
            {
                _colour = newColour;
                ColourText = _colour.Name;
                int r = Colour.R; int g = Colour.G; int b = Colour.B; r = (r >> 1) + 127; g = (g >> 1) + 127; b = (b >> 1) + 127;
                DisplayColour = Color.FromArgb(r, g, b); // Lightened colour for display in GUI
                dirty = true;
            }
            if (_time != newTime) { _time = newTime; dirty = true; }
            if (dirty)
            {
                Chat.Name = GetID();
                Flow.RebuildFlowstring();
                containingZone.UIUpdateDue = true;
                Chat.Broadcast();
            }
        }
        public string ColourText { get; private set; }
        public Color DisplayColour { get; private set; } // Lightened colour used as a highlight in the GUI
        public bool IsEmpty { get; set; } // This is a very cheap boolean check vs. having to check for 0 size, or "empty" colour name
        public int Size { get; private set; }

        // |Override Methods|

        // This is used for sorting
        public override int GetSortValue() { return Time.Minute + (Time.Hour * 60); } // Index for Groups for ordering, in minutes of the day
        // Identifier of this group
        public override string GetID() { return ColourText + "-" + Time.ToString("HH:mm"); }
        // This is used for the group flowstring
        public string GetFlowTag() { return ColourText + "-" + Time.ToString("HH:mm") + "#" + Size.ToString(); }
        // These are for literal display functions
        public override string UINodeText { get { return GetID(); } }
        public override Color UIBackColour { get { return Colour; } }
        public override string UITooltipText { get { return "null"; } }
        public override bool UIUpdateDue
        {
            get
            {
                // Reading this flag clears it, so each change produces a single redraw.
                if (_newData) { _newData = false; return true; } // Prevent wasting time redrawing trees if no changes to be displayed
                return false;
            }
            set
            {
                _newData = value;
            }
        }
    }
}
