/*
 * Builds an ASCII text packet for a node. It can expand placeholders with live flow and timer data
 * and add CR LF line endings. Command keeps the text as passed in, and only Packet holds the
 * expanded, terminated form.
 */
using System.Text;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class NodeCommand : BaseUDPCommand
    {
        public NodeCommand(NetworkNode node, string command, bool tcp, int addcr, bool parseWildcards = false)
        {
            this.Node = node;

            Command = command;
            Tcp = tcp;
            AddCr = addcr;
            WellFormatted = true;
            if (parseWildcards)
            {
                if (command.Contains("[time]"))
                {
                    string r;
                    // The placeholder becomes the flow timer's time, or "not running" when that
                    // timer is stopped.
                    if (Flow.FlowTimer.Running)
                    {
                        r = Flow.FlowTimer.GetTime();
                    }
                    else r = "not running";
                    command = command.Replace("[time]", r);
                }
                if (command.Contains("[timers]"))
                {
                    // Produces "timers" followed by one "|name,time" per running timer; with none
                    // running it is just "timers".
                    string r = "timers";
                    foreach (WMTimer t in WMTimer.AllTimers)
                    {
                        if (t.Running) r += "|" + t.Name + "," + t.GetTime();
                    }
                    command = command.Replace("[timers]", r);
                }
                if (command.Contains("[flow]"))
                {
                    command = command.Replace("[flow]", Flow.FlowString);
                }
                if (command.Contains("[interval]"))
                {
                    command = command.Replace("[interval]", Flow.Interval.ToString());
                }
                if (command.Contains("[colours]"))
                {
                    command = command.Replace("[colours]", Flow.FlowColours);
                }
            }
            // An addcr of 1 appends CR LF; 2 or more also prepends one, giving CR LF + text + CR
            // LF.
            if (addcr > 0)
            {
                command = command + Encoding.ASCII.GetString(new byte[] { 13, 10 });  // Command + CR LF
            }
            if (addcr > 1)
            {
                command = Encoding.ASCII.GetString(new byte[] { 13, 10 }) + command;  // CR LF + Command
            }
            Packet = Encoding.ASCII.GetBytes(command);
        }
    }
}
