/*
 * Sends commands to nodes through one shared queue. Callers queue a command at once or after a
 * delay using a one-shot timer. Queueing starts a task that drains the queue under a shared lock.
 * TCP goes out through the node, and UDP through a single shared client.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal static class UdpSender
	{
		readonly static ConcurrentQueue<BaseUDPCommand> CommandQueue = new ConcurrentQueue<BaseUDPCommand>();
		readonly static object lockSender = new object();
		readonly static UdpClient sender = new UdpClient();

		public static void QueueDelayedCommand(BaseUDPCommand c, int delayMS)
		{
			// A zero delay bypasses the timer. The timer fires only once because AutoReset is off.
			if (delayMS == 0)
			{
				QueueCommand(c);
			}
			else
			{
				DelayedEventTimer dtimer = new DelayedEventTimer(){ AutoReset = false, Command = c, Interval = delayMS};
				dtimer.Elapsed += DoDelayedCommand;
				dtimer.Start();
			}
		}

		private static void DoDelayedCommand(Object? source, System.Timers.ElapsedEventArgs e)
		{
			// The timer is disposed after handing over its command, since it will not fire again.
			QueueCommand(((DelayedEventTimer?)source).Command);
			((DelayedEventTimer)source).Dispose();
		}

		public static void QueueCommand(BaseUDPCommand c)
		{
			CommandQueue.Enqueue(c);
			lock(lockSender)
			{
				if (!CommandQueue.IsEmpty)
				{
					// One task sends at a time, so packets leave in the order they were queued.
					Task.Run(() =>
					{
						// A task may find the queue already emptied by an earlier task, and then
						// does nothing.
						lock (lockSender) while (CommandQueue.TryDequeue(out BaseUDPCommand? packet))
						{
							// Commands that failed to encode are dropped without a log entry.
							if (packet.WellFormatted)
							{
								if (packet.Tcp)
								{
									if (packet.Node.SendTCP(packet.Packet))
									{
										// Response is set to 1 only for nodes that respond and
										// commands longer than two characters.
										if (packet.Node.Responds && packet.Command.Length > 2)
										{
											packet.Node.Response = 1;
										}
									}
									else
									{
										LogChannel.AddSystemLog("TCP Port not open", 0, packet.Node.Name);
									}
								}
								else
								{
									sender.Send(packet.Packet, packet.Packet.Length, new IPEndPoint(packet.Node.Ip, packet.Node.Port));
								}
							}
						}
					});
				}
			}
		}
	}
}
