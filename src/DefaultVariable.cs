/*
 * A plain zone variable holding a string value, which can be smoothed as a number. Set runs
 * trigger checks against the old and new values before storing the new one. It then re-checks flow
 * conditions that depend on this variable, and adds a logged snapshot when asked.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class DefaultVariable : Variable
    {
        readonly string _name;
        string _value;
        float y1, x1;

        public DefaultVariable(string name, string value, Zone parentZone, bool doFilter)
        {
            _name = name;
            _value = value;
            _doFilter = doFilter;
            y1 = 0;
            x1 = 0;
            ParentZone = parentZone;
            ConditionOf = new List<FlowCondition>();
            LoggedVariables = new List<LoggedVariable>();
            Triggers = new ConcurrentDictionary<string, TriggerPoint>();
            _newData = true;
        }

        public override string Value => _value;
		public override void Set(string status, bool logstatus)
        {
            if (_value != status)
            {
                if (_doFilter)
                {
                    // When filtering, non-numeric input is dropped and the stored value stays as
                    // it was.
                    if (float.TryParse(status, out float x))
                    {
                        // Low-pass filter over the previous output y1 and the previous input x1:
                        // starting from zero, inputs 10 then 10 give 1 and then 2.8.
                        float y = 0.8f * y1 + 0.1f * x + 0.1f * x1;
                        CheckTriggers(y1, y);
                        _value = y.ToString();
                        y1 = y; x1 = x;
                        _newData = true;
                    }
                }
                else
                {
                    // Triggers read the old value through Value, so they must run before _value is
                    // replaced.
                    CheckTriggers(status);
                    _value = status;
                    _newData = true;
                }

                CheckDependentFlowConditions();
            }
            // A snapshot is logged even when the value did not change.
            if (logstatus)
            {
                LoggedVariables.Add(new LoggedVariable(this));
            }
        }

        public override bool Contains(string v)
        {
            return _value.Contains(v);
        }

		public override string Name => _name;
	}
}
