/*
 * A Macro bound to a UDP trigger string, which serves as its trigger text and as its display name
 * when none is given.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class UDPMacro : Macro
    {
        internal string UdpTrigger;

        public UDPMacro(string udpTrigger, string displayname) : base(displayname)
        {
            UdpTrigger = udpTrigger;
        }

        internal override string GetTriggerText() { return UdpTrigger; }

    }
}
