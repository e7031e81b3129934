/*
 * LoggedVariable is a fixed snapshot of a variable. Name and Value are copied once in the
 * constructor, so they never change. Set only writes a log line, and the condition, log and
 * trigger collections start empty.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// A copy of a variable's name, value and zone, taken when it was set with "log".
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class LoggedVariable : Variable
    {
        readonly string _name;
        readonly string _value;

        internal readonly DateTime SetTime;

        public LoggedVariable(Variable source)
        {
            _name = source.Name;
            _value = source.Value;
            ParentZone = source.ParentZone;
            SetTime = DateTime.Now;
            // These are new empty collections rather than the source's, so no conditions or
            // triggers are carried over from the source variable.
            ConditionOf = new List<FlowCondition>();
            LoggedVariables = new List<LoggedVariable>();
            Triggers = new ConcurrentDictionary<string, TriggerPoint>();
        }

        public override string Name => _name;

        public override string Value => _value;

        public override void Set(string status, bool logstatus)
        {
            LogChannel.AddSystemLog("Cannot set a logged variable", 0, "Sys");
        }

        public override bool Contains(string value)
        {
            return _value.Contains(value);
        }
    }
}
