/*
 * Receives UDP on one port per instance and routes each datagram by its source and shape. A
 * listener with IsQlab set splits the text into newline-separated commands for its CommandParser.
 * On other ports, a datagram that starts with '/' and whose length is a multiple of four is read
 * as OSC that sets a variable. Anything else is matched to a network node by sender IP and this
 * port. Static members hold the master and backup nodes, the addresses to accept silently, and two
 * capture features: setup commands saved to and replayed from a file, and a debug dump of IsQlab
 * packets.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;

namespace Wintermute
{
	/// <summary>
	/// Listens for incoming UDP, parses it and triggers appropriate macros.
	/// </summary>
	[SupportedOSPlatform("windows")]
	internal class UdpListener
	{
		internal static ConcurrentBag<UdpListener> Listeners = new ConcurrentBag<UdpListener>();

		/// <summary>
		/// While this is true, each line received on an IsQlab port is also queued into
		/// SetupCommands for saving.
		/// </summary>
		internal static bool WritingSetupCommands = false;

		static bool WritingDebug = false;
		static FileStream dfs;
		static readonly ConcurrentQueue<string> SetupCommands = new ConcurrentQueue<string>();
		/// <summary>
		/// UseBackup picks which of these two nodes may send commands, and both receive generic
		/// node payloads as OSC cues.
		/// </summary>
		internal static NetworkNode? MasterNode;
		internal static NetworkNode? BackupNode;
		internal static ConcurrentBag<PingTarget> PingTargets = new ConcurrentBag<PingTarget>();
		/// <summary>
		/// Senders in this list are accepted silently when they match no node.
		/// </summary>
		internal static List<IPAddress> PingIgnores = new List<IPAddress>();
		internal static int PingTimeoutCount = 20;
		internal static int PingKeepAliveInterval = 25;
		internal static bool UseBackup = false;
		internal static List<string> SecondaryMasters = new List<string>();

		internal readonly int ListenPort;
		BackgroundWorker responder;
		readonly bool IsQlab;
		private const char NewLine = (char)10;

		readonly CommandParser parser;

		/// <summary>
		/// The receive worker starts at once, so the port is bound as soon as the listener exists.
		/// </summary>
		public UdpListener(int listenport, bool isQlab)
		{
			ListenPort = listenport;
			IsQlab = isQlab;
			parser = new CommandParser("Port " + listenport);
			responder = new BackgroundWorker() { WorkerSupportsCancellation = true };
			responder.DoWork += ResponderAsync;
			responder.RunWorkerAsync();
		}

		UdpClient? udp_receiver = null;

		/// <summary>
		/// Binds the port, then awaits datagrams until cancellation. If binding fails, the error is
		/// logged and the listener stops without retrying. Any later error logs and calls Reboot to
		/// bind afresh, unless cancellation is pending.
		/// </summary>
		private async void ResponderAsync(object? sender, DoWorkEventArgs e)
		{
			try
			{
				udp_receiver = new UdpClient(ListenPort);
			}
			catch (Exception ex)
			{
				LogChannel.AddSystemLog("UDP port errored out: " + ex.Message, 0, "Sys");
				return;
			}
			try
			{
				do
				{
					UdpReceiveResult receive = await udp_receiver.ReceiveAsync();
					// IsQlab ports treat all traffic as text. Other ports treat a datagram
					// starting with '/' with a length divisible by four as OSC, and anything else
					// as a node message.
					if (IsQlab)
					{
						int ncom = ParseQlabCommand(Encoding.UTF8.GetString(receive.Buffer).Trim(), receive.RemoteEndPoint.Address);
						if (WritingDebug) WriteDebug(receive.Buffer, ncom);
					}
					else if (receive.Buffer[0] == '/' && receive.Buffer.Length % 4 == 0)
					{
						if (!ParseIncomingOSC(receive.Buffer, receive.RemoteEndPoint.Address))
						{
							LogChannel.AddSystemLog("Bad or unexpected OSC detected", 5, "Sys");
						}
					}
					else if (!ParseSlaveUdp(Encoding.UTF8.GetString(receive.Buffer).Trim(), receive.RemoteEndPoint.Address))
					{
						LogChannel.AddSystemLog("UDP received from unknown node: " + (receive.RemoteEndPoint.Address.ToString()), 5, "Sys");
					}
				} while (!responder.CancellationPending);
			}
			catch (Exception ex)
			{
				// Shutdown sets cancellation before closing the socket, so the exception that
				// follows lands here and is ignored instead of triggering Reboot.
				if (!responder.CancellationPending)
				{
					LogChannel.AddSystemLog("UDP port errored out: " + ex.Message, 0, "Sys");
					Reboot();
				}
			}
		}

		public void Reboot()
		{
			// The old client is closed first, so its port is free when the new worker binds it.
			if (udp_receiver != null)
			{
				udp_receiver.Close();
				udp_receiver.Dispose();
			}
			responder = new BackgroundWorker() { WorkerSupportsCancellation = true };
			responder.DoWork += ResponderAsync;
			responder.RunWorkerAsync();
		}

		/// <summary>
		/// Polling receive loop: it checks for waiting data, sleeps 20 ms when there is none, and
		/// decodes text as ASCII rather than UTF-8.
		/// </summary>
		private void ResponderLoop(object? sender, DoWorkEventArgs e)
		{
			udp_receiver = new UdpClient(ListenPort);
			IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, ListenPort);
			byte[] receive;
			do
			{
				if (udp_receiver.Available > 0)
				{
					receive = udp_receiver.Receive(ref remoteEP);
					if (IsQlab)
					{
						int ncom = ParseQlabCommand(Encoding.ASCII.GetString(receive).Trim(), remoteEP.Address);
						if (WritingDebug) WriteDebug(receive, ncom);
					}
					else if (receive[0] == '/' && receive.Length % 4 == 0)
					{
						if(!ParseIncomingOSC(receive, remoteEP.Address))
						{
							LogChannel.AddSystemLog("Bad or unexpected OSC detected", 5, "Sys");
						}
					}
					else if (!ParseSlaveUdp(Encoding.ASCII.GetString(receive).Trim(), remoteEP.Address))
					{
						LogChannel.AddSystemLog("UDP received from unknown node: " + remoteEP.ToString(), 5, "Sys");
					}
				}
				else
				{
					Thread.Sleep(20);
				}
			} while (!responder.CancellationPending);
		}

		/// <summary>
		/// Writes one QLab packet to the debug file: its length, its bytes and how many commands it held.
		/// </summary>
		private static void WriteDebug(byte[] receive, int ncom)
		{
			// dfs must already have been opened by StartDebug; callers check WritingDebug before
			// calling.
			dfs.Write(Encoding.ASCII.GetBytes(receive.Length + " : "));
			dfs.Write(receive);
			dfs.Write(Encoding.ASCII.GetBytes(" : parsed  " + ncom));
			dfs.Write(Encoding.ASCII.GetBytes(Environment.NewLine));
		}

		/// <summary>
		/// Accepts a single-argument OSC message from a known node, addressed
		/// /wintermute/&lt;zone&gt;/&lt;variable&gt; or /wintermute/&lt;zone&gt; for the zone's
		/// status. It sets that variable without logging. It returns false for unknown senders, bad
		/// padding, other addresses, unknown variables or unsupported type tags.
		/// </summary>
		private bool ParseIncomingOSC(byte[] b, IPAddress ip)
		{
			NetworkNode? inNode = null;
			// The loop has no break, so the last matching node in ShowNodes wins.
			foreach (KeyValuePair<string, Node> n in Node.ShowNodes)
			{
				if (n.Value is NetworkNode nn && nn.Ip.Equals(ip) && nn.Port == ListenPort)
				{
					inNode = nn;
				}
			}
			if (inNode != null)
			{
				// The type tag starts at the first comma. With no comma, IndexOf returns -1, which
				// fails the alignment test.
				int i = Array.IndexOf(b, (byte)',');
				if (i % 4 != 0) return false;//failed padding
				// Only a one-letter tag like ",s" followed by two zeros is accepted, so the
				// argument always begins at i + 4.
				if (b[i+2] != 0 || b[i+3] != 0) return false;
				int addressLength = i;
				// Trailing padding is trimmed so the address text carries no zeros.
				while (b[addressLength - 1] == 0) { addressLength--; }
				// Skipping the leading '/' and splitting once turns "/wintermute/stage/level" into
				// "wintermute" and "stage/level", which becomes "stage.level".
				List<string> addressParts = Utils.DivideCommand(Encoding.UTF8.GetString(b, 1, addressLength - 1), "/", true);
				if (addressParts[0].ToLower() != "wintermute" || addressParts.Count != 2) return false;
				if (Utils.TryParseVariable(addressParts[1].Replace('/', '.'), out Variable? v))
				{
					if (b[i + 1] == 's')
					{
						//strip the trailing padding
						int max = b.Length;
						while (max > i + 4 && b[max - 1] == 0) { max--; }
						v.Set(Encoding.UTF8.GetString(b, i + 4, max - (i + 4)), false);
					}
					else if (b[i + 1] == 'i')
					{
						// Ints and floats are read big-endian, as OSC encodes them, and stored in
						// their string form.
						v.Set(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan()[(i+4)..]).ToString(), false);
					}
					else if (b[i + 1] == 'f')
					{
						v.Set(BinaryPrimitives.ReadSingleBigEndian(b.AsSpan()[(i + 4)..]).ToString(), false);
					}
					else
					{
						return false;
					}
				}
				else
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns -1 when the sender is whichever of master or backup is not live. Otherwise it
		/// returns the number of newline-separated commands parsed.
		/// </summary>
		private int ParseQlabCommand(string commands, IPAddress ip)
		{
			//If it's from a secondary, ok.
			//If it's from the primary, then fail if the secondary is being used
			//If it's from the secondary, then fail if the primary is being used
			bool fail = false;
			if (MasterNode != null)
			{
				fail = ip.Equals(MasterNode.Ip) && UseBackup;
				if (!fail && BackupNode != null)
				{
					fail = ip.Equals(BackupNode.Ip) && !UseBackup;
				}
				if (!fail)
				{
					fail &= !SecondaryMasters.Contains(ip.ToString());
				}
			}
			if (fail)
			{
				LogChannel.AddSystemLog("Command ignored from non-live Qlab", 5, "Sys");
				return -1;
			}
			List<string> q_commands = Utils.DivideCommand(commands, NewLine.ToString(), false);
			foreach (string q in q_commands)
			{
				// The line is queued before parsing, so the capture keeps the order received.
				if (WritingSetupCommands)
				{
					SetupCommands.Enqueue(q);
				}
				parser.ParseCommand(q, "Qlab");
			}
			return q_commands.Count;
		}

		private bool ParseSlaveUdp(string payload, IPAddress ip)
		{
			NetworkNode? inNode = null;
			// This stays true only when no branch below consumed the payload, and then it selects
			// the generic forward.
			bool handled = true;
			// find the last network node with the same IP and port
			foreach (KeyValuePair<string, Node> n in Node.ShowNodes)
			{
				if (n.Value is NetworkNode nn && nn.Ip.Equals(ip) && nn.Port == ListenPort)
				{
					inNode = nn;
				}
			}
			if (inNode != null)
			{
				if (payload.StartsWith(inNode.StatusHeader))
				{
					int h = inNode.StatusHeader.Length;
					// A payload equal to the header alone leaves Status unchanged.
					if (h < payload.Length)
					{
						inNode.Status = payload[h..];
					}
					handled = false;
				}
				else if (payload.StartsWith("@wm"))
				{
					parser.ParseRemoteCommand(payload, inNode, inNode.Name);
					handled = false;
				}
				else
				{
					//If we get a valid needle
					//we set the first macro with a matching needle
					//then break
					//so there's always one target for a needle, defined in order of definition
					//Macros with needles should be unqiue, but just in case
					foreach (Macro m in inNode.Macros)
					{
						if (m is UDPMacro u && u.UdpTrigger == payload)//only local, no @ or #
						{
							if (u.Start(0))
							{
								LogChannel.AddSystemLog("Macro Triggered: " + payload, 4, inNode.Name);
							}//still handled
							handled = false;
							break;
						}
					}
				}
				if(handled)
				{
					//for debugging mostly
					LogChannel.AddSystemLog("Generic Payload: " + payload, 4, inNode.Name);
					string outCommand;
					if (MasterNode != null)// could be nulled in setup
					{
						// For node "door" and payload "open", this gives "/cue/door_open/start".
						outCommand = "/cue/" + inNode.Name + "_" + payload + "/start";
						UdpSender.QueueCommand(new OscCommand(outCommand, MasterNode));
					}
					if (BackupNode != null)
					{
						outCommand = "/cue/" + inNode.Name + "_" + payload + "/start";
						UdpSender.QueueCommand(new OscCommand(outCommand, BackupNode));
					}
				}
				// Any packet from the node resets both counters, whether or not it was handled.
				inNode.Ping = 0;
				inNode.Response = 0;//should be rare not to get a response, but if the node is ignoring pings and reporting normal status, chicken and egg to fix the UI otherwise.
				return true;
			}
			else
			{
				return PingIgnores.Contains(ip);
			}
		}

		/// <summary>
		/// CancelAsync must come before Close so the receive loop treats the resulting error as a
		/// shutdown.
		/// </summary>
		internal void Shutdown()
		{
			responder.CancelAsync();
			udp_receiver.Close();
			udp_receiver.Dispose();
		}

		/// <summary>
		/// Adds this machine's IPv4 addresses to PingIgnores, so its own packets are not logged as
		/// coming from an unknown node.
		/// </summary>
		internal static void IgnoreLocal()
		{
			IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (IPAddress ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)//this is filtering IPv6 currently
				{
					PingIgnores.Add(ip);
				}
			}
		}

		/// <summary>
		/// Clearing first means a capture holds only commands received after this call.
		/// </summary>
		internal static void StartWritingSetupCommands()
		{
			SetupCommands.Clear();
			WritingSetupCommands = true;
		}
		internal static void StartDebug()
		{
			// Overwrites any earlier debug.txt in the user's application data folder.
			dfs = new FileStream(Application.UserAppDataPath + "\\debug.txt", FileMode.Create);
			WritingDebug = true;
		}

		internal static void EndDebug()
		{
			if (WritingDebug)
			{
				dfs.Close();
				WritingDebug = false;
			} 
		}

		/// <summary>
		/// Stops capture and writes the queued commands to a lower-cased file in application data,
		/// replacing it, and leaves out any "setup_end:" line. For example, " Show1 " becomes
		/// "\show1.txt".
		/// </summary>
		internal static void EndWritingSetupCommands(string name)
		{
			WritingSetupCommands = false;
			name = "\\" + name.Trim().ToLower() + ".txt";
			using StreamWriter sw = new StreamWriter(Application.UserAppDataPath + name, false);
			while (SetupCommands.TryDequeue(out string? com))
			{
				if (!com.Trim().ToLower().StartsWith("setup_end:"))
				{
					sw.WriteLine(com);
				}
			}
			sw.Close();
		}

		/// <summary>
		/// Replays a saved setup file line by line, and does nothing if the file is missing. Lines
		/// not starting with '/' run synchronously, except "setup_end:". After a "do_reset:" line
		/// runs, or on any '/' line (which is not run), replay waits in 100 ms steps while
		/// Form1.DoReset is set.
		/// </summary>
		internal static void ReadSetupCommands(string name)
		{
			WritingSetupCommands = false;
			name = "\\" + name.Trim().ToLower() + ".txt";
			string path = Application.UserAppDataPath + name;
			if (File.Exists(path))
			{
				foreach (string com in File.ReadLines(path))
				{
					if (!com.StartsWith('/') && com.Trim().ToLower() != "setup_end:")
					{
						LocalCommandParser.RunCommandSync(com);
					}
					if (com.Trim().ToLower() == "do_reset:" || com.StartsWith('/'))
					{
						while (Form1.DoReset) Thread.Sleep(100);//pausing to read more UDP setup commands
					}
				}
			}
		}
	}
}
