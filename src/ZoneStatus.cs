using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// A zone's "status" variable; a change also flags the zone for a redraw.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class ZoneStatus : DefaultVariable
    {
        public ZoneStatus(Zone parentZone) : base("status", "", parentZone, false)
        {
        }

        public override void Set(string status, bool logstatus)
        {
            bool changed = Value != status;
            base.Set(status, logstatus);
            if (changed)
            {
                ParentZone.UIUpdateDue = true;
            }
        }
    }
}
