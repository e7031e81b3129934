/*
 * A read-only variable named "group" that reports the parent zone's group at index Depth - 1.
 * Value gives that group's ColourText and Contains checks its tags. Setting it only logs an error.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class ZoneGroup : Variable
    {
        public ZoneGroup(Zone parentZone)
        {
            ParentZone = parentZone;
            ConditionOf = new List<FlowCondition>();
            Triggers = new ConcurrentDictionary<string, TriggerPoint>();
            _newData = true;
        }

        public override void Set(string status, bool logstatus)
        {
            LogChannel.AddSystemLog("Cannot access group variable directly", 0, "Sys");
        }

        public override bool Contains(string value)
        {
            if (ParentZone != null)
            {
                if (!ParentZone.InShowFlow) return false;
                if (ParentZone.Groups[ParentZone.Depth - 1] == null) return false;
                return ParentZone.Groups[ParentZone.Depth - 1].Tags.Contains(value);
            }
            return false;
        }

		public override string Value
        {
            get
            {
                if (ParentZone != null)
                {
                    // Outside the show flow the value is "Not In Show", and an empty slot gives
                    // "Empty"; Contains returns false in both cases.
                    if (!ParentZone.InShowFlow) return "Not In Show";
                    if (ParentZone.Groups[ParentZone.Depth - 1] == null) return "Empty";
                    return ParentZone.Groups[ParentZone.Depth - 1].ColourText;
                }
                return "null zone";
            }
        }

		public override string Name => "group";
	}
}
