using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// A statement in Utils.ParseStatement's syntax that a zone needs met to advance. It registers
    /// with the variable it names, so a change of that variable can advance a waiting zone.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class FlowCondition
    {
        private readonly string statement;
        private readonly Variable? variable;

        internal readonly Zone ConditionOfZone;

        public FlowCondition(string statement, Zone zone)
        {
            this.statement = statement;
            ConditionOfZone = zone;
            // The variable is the text before the first operator, as ParseStatement splits it.
            int op = statement.IndexOfAny(new[] { '^', '!', '<', '>', '=' });
            if (op > 0 && Utils.TryParseVariable(statement[..op].Trim(), out variable))
            {
                variable.ConditionOf.Add(this);
            }
        }

        public bool IsFunctional => variable != null;

        public bool IsMet => Utils.ParseStatement(statement);

        public void Deactivate()
        {
            variable?.ConditionOf.Remove(this);
        }

        public override string ToString() => statement;
    }
}
