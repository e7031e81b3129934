/*
 * Pairs a message, an interval and a wildcard flag with a NetworkNode named "ping" built for the
 * given address and port.
 */
using System.Net;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class PingTarget
	{
		public string Message;
		public int Interval;
		public int Register;
		public NetworkNode PingNode;
		public bool ParseWildcards;
		public PingTarget(IPAddress ip, int port, string msg, int time, bool parseWildcards)
		{
			Message = msg;
			ParseWildcards = parseWildcards;
			PingNode = new NetworkNode("ping", "ping", ip, port, false, false, false, false, false);
			Interval = time;
			Register = 0;
		}
	}
}
