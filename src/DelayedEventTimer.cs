/*
 * A timer that carries the command it should queue when it fires.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class DelayedEventTimer : System.Timers.Timer
	{
		public BaseUDPCommand Command;
		public DelayedEventTimer()
		{
		}
	}
}
