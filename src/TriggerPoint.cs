using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// A level on a variable that queues Command when the value crosses it in a chosen direction.
    /// With hysteresis the trigger disarms once fired until the value crosses ResetLevel.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class TriggerPoint
    {
        internal readonly float Level;
        internal readonly string Command;
        internal readonly bool OnRise;
        internal readonly bool OnFall;
        internal readonly bool AutoReset;
        internal readonly bool DoHysteresis;
        internal readonly float ResetLevel;
        internal bool Armed;

        public TriggerPoint(float level, string command, bool onRise, bool onFall, bool autoReset, bool doHysteresis, float resetLevel)
        {
            Level = level;
            Command = command;
            OnRise = onRise;
            OnFall = onFall;
            AutoReset = autoReset;
            DoHysteresis = doHysteresis;
            ResetLevel = resetLevel;
            Armed = true;
        }

        public string GetString()
        {
            string s = Level.ToString() + (OnRise ? " rise" : "") + (OnFall ? " fall" : "");
            if (AutoReset) s += " auto-reset";
            if (DoHysteresis) s += " reset at " + ResetLevel.ToString() + (Armed ? "" : " (disarmed)");
            return s + " : " + Command;
        }
    }
}
