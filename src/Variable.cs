/*
 * Abstract base for named zone values shown as UI nodes. Subclasses store the value, while this
 * class manages threshold triggers that queue a local command when a numeric value crosses a
 * level. It also re-checks flow conditions that depend on the variable, and keeps a dirty flag the
 * UI reads to know when to redraw. DefaultVariable calls CheckTriggers before storing a new value
 * and CheckDependentFlowConditions after.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal abstract class Variable : UINode
    {
        /// <summary>
        /// Snapshots added on logged sets, which TryParseVariable indexes from the newest.
        /// </summary>
        internal List<LoggedVariable> LoggedVariables;

        /// <summary>
        /// Flow conditions that read this variable and are re-checked after it changes.
        /// </summary>
        internal List<FlowCondition> ConditionOf;

        /// <summary>
        /// Keyed by each trigger's hash code as text, so adding the same trigger twice fails.
        /// </summary>
        internal ConcurrentDictionary<string, TriggerPoint> Triggers;

        /// <summary>
        /// Dirty flag for the UI, cleared when UIUpdateDue is read.
        /// </summary>
        protected bool _newData;
        protected bool _doFilter;

        public abstract string Name { get; }

        public abstract string Value { get; }
        public abstract void Set(string status, bool logstatus);
        public abstract bool Contains(string value);

        /// <summary>
        /// Returns false if the key is already present. The UI is flagged either way, and for a
        /// ZoneStatus its zone is flagged as well.
        /// </summary>
        public bool AddTrigger(TriggerPoint t)
        {
            bool r = Triggers.TryAdd(t.GetHashCode().ToString(), t);
            _newData = true;
            if (this is ZoneStatus vs)
            {
                vs.ParentZone.UIUpdateDue = true;
			}
            return r;
        }

        public void ClearTrigger()
        {
            Triggers.Clear();
            _newData = true;
            if (this is ZoneStatus vs)
            {
                vs.ParentZone.UIUpdateDue = true;
            }
        }

		public Zone? ParentZone
		{
			get;
			protected set;
		}

		/// <summary>
		/// For each functional, met condition whose zone is waiting to advance, asks Flow for the
		/// next step and takes it if there is one.
		/// </summary>
		protected void CheckDependentFlowConditions()
        {
            if (ConditionOf != null)
            {
                foreach (FlowCondition f in ConditionOf)
                {
                    if (f.IsFunctional)
                    {
                        if (f.IsMet)
                        {
                            //only need to check conditions on waiting zones
                            if (f.ConditionOfZone.WaitingToAdvance && Flow.QuerySingleAdvance(f.ConditionOfZone, out int next))
                            {
                                Flow.DoSingleAdvance(next);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs numeric triggers only when both the current Value and the new text parse as floats;
        /// text values skip triggers.
        /// </summary>
        protected void CheckTriggers(string newVal)
        {
            float oldF, newF;
            if (float.TryParse(Value, out oldF) && float.TryParse(newVal, out newF))
            {
                CheckTriggers(oldF, newF);
            }
        }
        /// <summary>
        /// A crossing means the old and new values lie strictly on opposite sides of a level, so
        /// the product of their distances is negative. For level 5, old 4 and new 6, that is 1 × -1
        /// = -1. Landing exactly on a level gives 0 and does not count.
        /// </summary>
        protected void CheckTriggers(float oldF, float newF)
        {
            if (Triggers != null && !Triggers.IsEmpty)
            {
                foreach (KeyValuePair<string, TriggerPoint> t in Triggers)
                {
                    // Crossing the reset level re-arms the trigger. This check runs first, so one
                    // jump across both levels re-arms and then fires.
                    if ((t.Value.ResetLevel - oldF) * (t.Value.ResetLevel - newF) < 0)
                    {
                        t.Value.Armed = true;
                    }
                    if ((t.Value.Level - oldF) * (t.Value.Level - newF) < 0 && t.Value.Armed)
                    {
                        // The direction comes from the old value: starting below the level is a
                        // rise, starting above it is a fall.
                        if ((t.Value.OnRise && oldF < t.Value.Level) || (t.Value.OnFall && oldF > t.Value.Level))
                        {
                            LocalCommandParser.QueueCommand(t.Value.Command);
                            // With hysteresis, the trigger stays disarmed until the value crosses
                            // ResetLevel again.
                            if (t.Value.DoHysteresis)
                            {
                                t.Value.Armed = false;
                            }
                            LogChannel.AddSystemLog("Trigger point on variable: " + Name, 5, "Sys");
                            // Triggers without AutoReset fire once and are removed.
                            // ConcurrentDictionary allows removal while it is being enumerated.
                            if (!t.Value.AutoReset)
                            {
                                Triggers.TryRemove(t.Key, out _);
                                _newData = true;
                                if (this is ZoneStatus vs)
                                {
                                    vs.ParentZone.UIUpdateDue = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        public override string UINodeText => Name + " = " + Value;
		public override Color UIBackColour => Color.White;
		public override string UITooltipText
		{
			get
			{
                string tt = "Triggers:";
                foreach (KeyValuePair<string, TriggerPoint> t in Triggers)
                {
                    tt += Environment.NewLine + t.Value.GetString();
                }
                return tt;
            }
		}
		/// <summary>
		/// Reading true clears the flag, so each change is reported to only one reader.
		/// </summary>
		public override bool UIUpdateDue
		{
			get
			{
				if (_newData)
				{
					_newData = false;
					return true;
				}
				return false;
			}
			set => _newData = value;
		}
	}
}
