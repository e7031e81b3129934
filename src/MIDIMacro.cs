/*
 * A Macro bound to a MidiTrigger, whose Descriptor serves as its trigger text and as its display
 * name whenever that name is empty.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class MIDIMacro : Macro
    {
        internal readonly MidiTrigger Trigger;

        public MIDIMacro(MidiTrigger trigger, string displayname) : base(displayname)
        {
            Trigger = trigger;
        }

        internal override string GetTriggerText() { return Trigger.Descriptor; }
    }

}
