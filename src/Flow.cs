using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;

namespace Wintermute
{
    /// <summary>
    /// Static holder for the show flow: every in-flow zone's group slots, walked in sort order as
    /// one chain from the first zone's slot 0 to the last zone's final slot.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class Flow
    {
        /// <summary>
        /// Set elsewhere to request a full advance; DoFullAdvance clears it before cycling.
        /// </summary>
        internal static bool DoFlowAdvance = false;
        internal static int AdvanceDebounce = 0;

        /// <summary>
        /// Flow tags waiting to enter the flow; each cycle step takes one, and a generated group is
        /// used when the queue is empty or the tag fails to parse.
        /// </summary>
        internal static ConcurrentQueue<string> GroupQueue = new();
        internal static WMTimer FlowTimer = new("flow");
        internal static WMTimer ClockTimer = new("clock");
        /// <summary>
        /// Tick 0 default, so until a reference group sets it, each full advance only steps it
        /// forward by Interval minutes.
        /// </summary>
        internal static DateTime ClockTimerStart = new(0);

        private static DateTime startTime;

        // Full list of colours
        private static List<string> ColourNames;
        internal static int Count; // In this instance 'count' refers to the total number of groups in the flow
        public static string FlowString { get; private set; }
        public static string FlowColours { get; private set; }
        public static int Interval { get; private set; }
        internal static Group ClockTimerRefGroup;
        /// <summary>
        /// Position along the whole flow chain (counting slots across zones) whose occupant after a
        /// cycle becomes ClockTimerRefGroup.
        /// </summary>
        internal static int ClockTimerRefPoint = 0;

        // List of show flow zones, ordered by flow priority
        internal static ConcurrentQueue<KeyValuePair<string, Zone>> SortedFlowZones;

        internal static bool FlowSetupComplete = false;

        /// <summary>
        /// Initialize the flow positions
        /// </summary>
        /// <param name="start">Start time of the first group</param>
        /// <param name="interval">Group interval in minutes</param>
        /// <param name="colourlist">Comma- or space-separated combination of colours to attempt to be cyclical</param>
        /// <returns>False if fewer than two valid colours were given</returns>
        public static bool Init(DateTime start, int interval, string colourlist)
        {
            List<string> list = Utils.DivideCommand(colourlist, ",", false);
            List<string> names = new List<string>();
            foreach (string item in list)
            {
                // Unknown names give an all-zero colour, which is skipped; GetColorName then
                // normalises spelling and case to the Color property name.
                Color col = Color.FromName(item);
                if (col.ToArgb() != 0)
                {
                    names.Add(GetColorName(col));
                }
            }
            // At least two colours are needed so consecutive groups differ; the flow is left
            // untouched on failure.
            if (names.Count < 2)
            {
                return false;
            }
            Interval = interval;
            FlowColours = colourlist;
            startTime = start;
            ColourNames = names;

            Count = 0;

            // Snapshot of in-flow zones at Init time; zones added or re-flagged later are not
            // picked up until Init runs again.
            SortedFlowZones = new ConcurrentQueue<KeyValuePair<string, Zone>>(
                Zone.ShowZones
                .Where(pair => pair.Value.InShowFlow)
                .OrderBy(pair => pair.Value.GetSortValue()));

            // Delete all existing groups
            foreach (var pair in SortedFlowZones)
            {
                for (int i = 0; i < pair.Value.Depth; i++)
                {
                    if (pair.Value.Groups[i] != null)
                    {
                        // Flags the group's chat for removal before the slot is cleared, so
                        // nothing keeps showing a group that left the flow.
                        pair.Value.Groups[i].Chat.MarkedForDeletion = true;
                        pair.Value.Groups[i] = null;
                    }
                }
            }
            // Need to fill the flow zones with groups.
            // The *easiest* way to do that is to advance the flow a number of times equal to the group count.
            // To ensure that the flow is being set up on session start, we call the private cycle method N times where N is the depth of the first zone.
            CycleGroups(SortedFlowZones.First().Value.Depth);
            FlowSetupComplete = true;

            return true;
        }

        /// <summary>
        /// Returns the name of the provided colour from it's A, R, G and B colour values.
        /// The names can be found at https://learn.microsoft.com/en-us/dotnet/api/system.drawing.color?view=net-6.0
        /// </summary>   
        /// <param name="color">Colour (ARGB) of value to get it's string name</param>
        /// <returns>The string name of the colour which was provided</returns>
        internal static string GetColorName(Color color)
        {
            // Compares by ARGB value, so aliases with the same value (such as Aqua and Cyan)
            // resolve to whichever property comes first.
            var colours = typeof(Color)
                    .GetProperties(BindingFlags.Static | BindingFlags.Public)
                    .Where(p => ((Color)p.GetValue(null)).ToArgb() == color.ToArgb())
                    .Select(p => (Color)p.GetValue(null));
            if (colours.Any())
            {
                return colours.First().Name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Cycle the groups throughout the flow until we're back to where we started, adding more as we go
        /// </summary>
        private static void CycleGroups(int steps)
        {
            ClockTimerRefGroup = null;
            for (int step = 0; step < steps; step++)
            {
                // Start with the next colour along the chain
                int col = -1;
                // Starts one interval before startTime, so a flow with no existing groups gets its
                // first group exactly at startTime.
                DateTime nextTime = startTime.Subtract(TimeSpan.FromMinutes(Interval));
                Zone zone = SortedFlowZones.First().Value;
                int i = 0;
                // Finds the first non-empty group in the first zone; the new group takes the next
                // colour and a time one interval later. With colours Red,Blue,Green and a Blue
                // group at 10:00 with a 5-minute interval, the next is Green at 10:05.
                do
                {
                    if (zone.Groups[i] != null && !zone.Groups[i].IsEmpty)
                    {
                        col = ColourNames.IndexOf(zone.Groups[i].ColourText);
                        nextTime = zone.Groups[i].Time;
                    }
                    ++i;
                }
                while (col == -1 && i < zone.Depth);
                // When nothing is found, col goes from -1 to 0, so the first colour is used.
                col = (col + 1) % ColourNames.Count;
                nextTime = nextTime.Add(TimeSpan.FromMinutes(Interval));

                // Cycle a new group into the show flow
                Group carryGroup;
                int groupCount = 0;
                if (GroupQueue.TryDequeue(out string tag) && Group.TryParseFlowTag(tag, out Group g))
                {
                    carryGroup = g;
                }
                else
                {
                    carryGroup = new Group(ColourNames[col], nextTime, 0, false);
                }

                // Shifts every slot one place along the whole chain; the group in the final slot
                // of the last zone drops out of the flow.
                foreach (var pair in Zone.ShowZones.OrderBy(pair => pair.Value.GetSortValue()))
                {
                    if (pair.Value.InShowFlow)
                    {
                        for (int j = 0; j < pair.Value.Depth; ++j)
                        {
                            Group carry = pair.Value.Groups[j];
                            pair.Value.Groups[j] = carryGroup;
                            if (groupCount == ClockTimerRefPoint)
                            {
                                ClockTimerRefGroup = pair.Value.Groups[j];
                            }
                            carryGroup = carry;
                            ++groupCount;
                        }
                        pair.Value.WaitingToAdvance = false;
                    }
                }
                // Count is the total slot count, which changes only if zone depths changed.
                if (Count != groupCount)
                {
                    LogChannel.AddSystemLog("New flow position count: " + groupCount, 1, "Flow");
                }
                Count = groupCount;
                RebuildFlowstring();
            }
        }

        /// <summary>
        /// Update the masterFlowString with the contents of the current show flow
        /// </summary>
        public static void RebuildFlowstring()
        {
            // Set up the flow string for saving
            string rebuildFlowString = String.Empty;

            bool first = true;
            foreach (var pair in SortedFlowZones)
            {
                for (int i = 0; i < pair.Value.Depth; ++i)
                {
                    if (!first) { rebuildFlowString += ","; }
                    first = false;
                    if (pair.Value.Groups[i] == null || pair.Value.Groups[i].IsEmpty)
                    {
                        rebuildFlowString += "empty";
                    }
                    else
                    {
                        rebuildFlowString += pair.Value.Groups[i].GetFlowTag();
                    }
                }
                // Every zone and its group row are flagged for a redraw, including zones with
                // nothing new in them.
                pair.Value.UIUpdateDue = true;
                pair.Value.Variables["group"].UIUpdateDue = true;
            }
            FlowString = rebuildFlowString;
        }

        /// <summary>
        /// Cycles all the screens in the show flow, regardless of whether their advance command conditions were met
        /// </summary>
        public static void DoFullAdvance()
        {
            DoFlowAdvance = false;
            // Moves the flow on one slot whether or not the zones' conditions are met.
            CycleGroups(1);

            if (ClockTimerRefGroup != null && !ClockTimerRefGroup.IsEmpty)
            {
                ClockTimerStart = ClockTimerRefGroup.Time;
            }
            else
            {
                // With no reference group, the clock simply moves on one interval from its last
                // start.
                ClockTimerStart = ClockTimerStart.AddMinutes(Interval);
            }
            ClockTimer.StartAtWithTimeout(ClockTimerStart, ClockTimerStart.AddMinutes(Interval));

            FlowTimer.Start();
        }

        public static void DoSingleAdvance(int index)
        {
            // Advances just one zone; a group leaving its last slot goes into slot 0 of the next
            // zone and overwrites what is there, so callers must check first that slot is free.
            Zone z = SortedFlowZones.ElementAt(index).Value;
            Group carryGroup;

            // Determine what the next colour in the sequence will be
            if (index == 0)
            {
                int col = -1;
                DateTime nextTime = startTime.Subtract(TimeSpan.FromMinutes(Interval));
                int i = 0;
                do
                {

                    // Unlike CycleGroups, empty-flagged groups count here, so their colour and
                    // time can set the next group.
                    if (z.Groups[i] != null)
                    {
                        col = ColourNames.IndexOf(z.Groups[i].ColourText);
                        nextTime = z.Groups[i].Time;
                    }
                    ++i;
                }
                while (col == -1 && i < z.Depth);
                col = (col + 1) % ColourNames.Count;
                nextTime = nextTime.Add(TimeSpan.FromMinutes(Interval));

                carryGroup = new Group(ColourNames[col], nextTime, 0, false);
            }
            else
            {
                carryGroup = null;
            }

            // Cycle a new group into this zone
            for (int j = 0; j < z.Depth; ++j)
            {
                Group carry = z.Groups[j];
                z.Groups[j] = carryGroup;
                carryGroup = carry;
            }

            // The zone's advance command is queued only if the zone was waiting; the flag is then
            // cleared.
            if (z.WaitingToAdvance)
            {
                LocalCommandParser.QueueCommand(z.CommandAdvance);
            }
            z.WaitingToAdvance = false;

            // Cycle the last group into the next zone
            if (index < Flow.SortedFlowZones.Count - 1)
            {
                z = Flow.SortedFlowZones.ElementAt(index + 1).Value;
                z.Groups[0] = carryGroup;
                z.UIUpdateDue = true;
            }

            RebuildFlowstring();

            // Maybe look back to see if we can advance the previous zone
            if (index > 0)
            {
                if (Flow.SortedFlowZones.ElementAt(index - 1).Value.WaitingToAdvance && QueryAdvanceByIndex(index - 1))
                {
                    DoSingleAdvance(index - 1);
                }
            }
        }

        /// <summary>
        /// Cycles all the screens in the show flow if (and only if) the advance command conditions were all met
        /// </summary>
        public static bool QueryFullAdvance()
        {
            bool adv = true;
            // The loop stops scanning further zones once a zone fails, but the rest of that zone's
            // conditions are still read.
            for (int zoneNumber = 0; adv && zoneNumber < SortedFlowZones.Count; ++zoneNumber)
            {
                foreach (var flowCon in SortedFlowZones.ElementAt(zoneNumber).Value.FlowConditions)
                {
                    adv &= flowCon.IsMet;
                }
            }

            return adv;
        }

        /// <summary>
        /// Determines whether a single zone is eligible to advance
        /// </summary>
        /// <param name="z">The zone to check for advancement</param>
        /// <returns>True if the zone is eligible</returns>
        public static bool QuerySingleAdvance(Zone z, out int index)
        {
            // Get a list of this zone's show flow index
            int i = 0;
            index = -1;
            while (index == -1 && i < SortedFlowZones.Count)
            {
                if (SortedFlowZones.ElementAt(i).Value == z)
                {
                    index = i;
                }
                ++i;
            }

            // Index is worked out first so the out value is set even when the zone is not in the
            // flow.
            if (!z.InShowFlow)
            {
                return false;
            }

            bool adv = true;

            foreach (var flowCon in z.FlowConditions)
            {
                adv &= flowCon.IsMet;
            }

            if (!adv)
            {
                return false;
            }

            // Monitor: This statement should never evaluate if we call the query function on empty zones
            if (z.Groups[z.Groups.Length - 1] == null || z.Groups[z.Groups.Length - 1].IsEmpty)
            {
                return true;
            }

            // If the next zone along can be cycled into, we should advance first
            if (index == -1)
            {
                return false;
            }
            // Trivially, the last zone can be advanced if we get this far
            if (index == SortedFlowZones.Count - 1)
            {
                return true;
            }
            // Otherwise it may advance only if the next zone's first slot is null or holds an
            // empty group.
            if (SortedFlowZones.ElementAt(index + 1).Value.Groups[0] != null)
            {
                return SortedFlowZones.ElementAt(index + 1).Value.Groups[0].IsEmpty;
            }
            return true;
        }

        /// <summary>
        /// Same rules as QuerySingleAdvance with the index already known, skipping the show-flow
        /// and lookup checks.
        /// </summary>
        private static bool QueryAdvanceByIndex(int index)
        {
            Zone z = SortedFlowZones.ElementAt(index).Value;
            bool adv = true;

            foreach (var flowCon in z.FlowConditions)
            {
                adv &= flowCon.IsMet;
            }

            if (!adv)
            {
                return false;
            }

            if (z.Groups[z.Groups.Length - 1] == null || z.Groups[z.Groups.Length - 1].IsEmpty)
            {
                return true;
            }

            // If the next zone along can be cycled into, we should advance first
            if (index == SortedFlowZones.Count - 1)
            {
                return true;
            }
            if (SortedFlowZones.ElementAt(index + 1).Value.Groups[0] != null)
            {
                return SortedFlowZones.ElementAt(index + 1).Value.Groups[0].IsEmpty;
            }
            return true;
        }

        /// <summary>
        /// Locates a group in the show flow by unique identifier. 
        /// <para>Note - this is really slow</para>
        /// </summary>
        /// <param name="groupID">The UID to search in the show flow</param>
        /// <param name="inZone">Returns a reference to the owning zone</param>
        /// <returns>A reference to the group if found, null otherwise</returns>
        public static Group FindGroup(string groupID, out Zone inZone)
        {
            foreach (var pair in Zone.ShowZones.Where(pair => pair.Value.InShowFlow))
            {
                for (int i = 0; i < pair.Value.Depth; ++i)
                {
                    if (pair.Value.Groups[i] != null && pair.Value.Groups[i].GetID() == groupID)
                    {
                        inZone = pair.Value;
                        return pair.Value.Groups[i];
                    }
                }
            }
            inZone = null;
            return null;
        }

        /// <summary>
        /// Grabs a reference to the group at the specified 0-n index in the flow order
        /// </summary>
        /// <param name="index">Position in the flow order</param>
        /// <returns>True if a group was found at the index, false otherwise</returns>
        public static bool FindGroupByIndex(int index, out Group grp)
        {
            grp = null;
            // Count is zero until setup, so this also rejects every index before Init.
            if (!FlowSetupComplete || index < 0 || index >= Flow.Count)
            {
                return false;
            }
            // Subtracts each zone's depth until the index falls inside a zone. With depths 3 and
            // 2, index 4 becomes 1 in the second zone. An empty slot there also returns false.
            int i = 0;
            do
            {
                if(SortedFlowZones.ElementAt(i).Value.Depth > index)
                {
                    grp = SortedFlowZones.ElementAt(i).Value.Groups[index];
                }
                index -= SortedFlowZones.ElementAt(i).Value.Depth;
                ++i;
            }
            while (grp == null && index >= 0);

            return grp != null;
        }
    }
}
