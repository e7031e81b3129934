/*
 * Represents a device on the network whose health is tracked through Ping and Response counters
 * that set Status, and which can also take outgoing TCP data and act as a remote control surface.
 * TCP traffic goes through a queue. SendTCP enqueues and opens a connection if none is running,
 * the connect callback sends the first item and starts reading replies, and the send callback
 * keeps sending until the queue stays empty for two seconds, then closes. Replies either start a
 * matching UDP macro or are logged. As a remote, the node stores buttons, pages and images and
 * sends them as text commands through UdpSender once SetupAsRemote and ResetRemote have run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class NetworkNode : Node
    {
        internal static NetworkNode? RemoteBeacon;

        internal static bool RemoteActive;
        internal static bool RemoteButtonsLive;

        /// <summary>
        /// Response values from this count upward put a responding node into "Command Timeout".
        /// </summary>
        private const int responseLimit = 20;
        
        private int p_ping;

        private int p_response;

        private int button_pages;

        private int button_x;
        
        private int button_y;

        /// <summary>
        /// True from the start of a connection attempt until its socket is closed.
        /// </summary>
        private bool tcpRunning;

        internal readonly List<NodeButton> buttons;
        
        private readonly List<NodePage> pages;

        private readonly List<NodeImage> images;

        internal bool KeepAlive;

        internal bool SilentKeepAlive;

        internal bool Tcp;

        internal bool Responds;

        internal bool IsRemote;

        internal bool RemoteIsInit;

        internal bool IsSecondaryMaster;

        internal IPAddress Ip;

        internal int Port;

        private readonly bool IsVirtual;

        /// <summary>
        /// Outgoing TCP payloads waiting to be sent; it is shared between SendTCP callers and the
        /// socket callbacks, hence the concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> tcpMessageQueue;

        public NetworkNode(string name, string type, IPAddress ip, int port, bool keepalive, bool tcp, bool responds, bool silent, bool secondary) : base(name, type)
        {
            Ip = ip;
            p_ping = 0;
            p_response = 0;
            Port = port;
            KeepAlive = keepalive;
            SilentKeepAlive = silent;
            Tcp = tcp;
            Responds = responds;
            IsRemote = false;
            IsVirtual = false;
            RemoteIsInit = false;
            tcpRunning = false;
            IsSecondaryMaster = secondary;
            // Secondary masters are registered with UdpListener by their IP text.
            if (secondary)
            {
                UdpListener.SecondaryMasters.Add(Ip.ToString());
            }
            // SetupAsRemote replaces this with "tock_".
            StatusHeader = "pong_";
            buttons = new List<NodeButton>();
            pages = new List<NodePage>();
            images = new List<NodeImage>();
            tcpMessageQueue = new ConcurrentQueue<byte[]>();
            // TCP nodes start as "Disconnected"; UDP nodes start with an empty status, which
            // UINodeText shows with no status suffix.
            if (Tcp)
            {
                Status = "Disconnected";
            }
            else
            {
                Status = "";
            }
            _newData = true;
        }

        /// <summary>
        /// Only a remote node accepts buttons, and the position must fit the page grid set by
        /// SetupAsRemote.
        /// </summary>
        public bool AddButton(int page, int postion, string command, string text, string colour, bool isCue, bool rehearsalOnly)
        {
            if (IsVirtual || !IsRemote)
            {
                return false;
            }
            // Valid positions run 0 to x*y-1. Example: 3x2 accepts 0..5.
            if (page < button_pages && postion < button_x*button_y)
            {
                NodeButton newButton = new NodeButton(page, postion, command, text, colour, isCue, rehearsalOnly);
                buttons.Add(newButton);

                // The button is sent at once, whether or not ResetRemote has run; SetupRemote
                // later resends the full list.
                UdpSender.QueueCommand(new NodeCommand(this, newButton.GetUDP(), Tcp, 0, false));
                return true;
            }
            return false;
        }

        public bool AddPage(string name, string layout, List<string> objects)
        {
            if (IsVirtual || !IsRemote)
            {
                return false;
            }
            if (!IsRemote)
            {
                return false;
            }
            // Only healthy pages are stored. They are sent straight away only after ResetRemote;
            // otherwise SetupRemote sends them later. The command reads "remote_addpage: Title |
            // layout | obj1 | obj2 ...".
            NodePage newPage = new NodePage(name, layout, objects);
            if (newPage.Healthy)
            {
                pages.Add(newPage);
                if (RemoteIsInit)
                {
                    string udpString = "remote_addpage: " + newPage.Title + " | " + newPage.Layout;
                    foreach (string s in newPage.Objects)
                    {
                        udpString += " | " + s;
                    }
                    UdpSender.QueueCommand(new NodeCommand(this, udpString, Tcp, 0, false));
                }
            }
            return newPage.Healthy;
        }

        public bool AddImage(string name, string path, List<string> blobs)
        {
            if (IsVirtual || !IsRemote)
            {
                return false;
            }
            // Images follow the same rule as pages: they are stored when healthy and sent now only
            // if the remote is initialised, with each blob appended after the path.
            NodeImage newImage = new NodeImage(name, path, blobs);
            if (newImage.Healthy)
            {
                images.Add(newImage);
                if (RemoteIsInit)
                {
                    string udpString = "remote_addimage: " + newImage.Name + " | " + newImage.Path;
                    foreach (string s in newImage.Blobs)
                    {
                        udpString += " | " + s;
                    }
                    UdpSender.QueueCommand(new NodeCommand(this, udpString, Tcp, 0, false));
                }
            }

            return newImage.Healthy;
        }

        /// <summary>
        /// Switches the node into remote mode with buttonPages pages of x by y buttons; all three
        /// values must be positive.
        /// </summary>
        public bool SetupAsRemote(int buttonPages, int x, int y)
        {
            if (IsVirtual)
            {
                return false;
            }

            if (x > 0 && y > 0 && buttonPages > 0)
            {
                // Buttons and pages from an earlier setup are discarded, images are kept, and
                // keep-alive is forced on; RemoteIsInit stays false until ResetRemote.
                buttons.Clear();
                pages.Clear();
                button_pages = buttonPages;
                button_x = x;
                button_y = y;
                IsRemote = true;
                KeepAlive = true;
                RemoteIsInit = false;
                StatusHeader = "tock_";
                return true;
            }

            return false;
        }

        public bool ResetRemote()
        {
            if(IsRemote)
            {
                // For example, 2 pages of 4 by 3 on a node named Desk gives "remote_reset: Desk |
                // 2 | 4 | 3".
                string newData = "remote_reset: " + Name + " | " +  button_pages.ToString() + " | " + button_x.ToString() + " | " + button_y.ToString();
                UdpSender.QueueCommand(new NodeCommand(this, newData, Tcp, 0, false));

                // From here on, new pages and images are sent as they are added.
                RemoteIsInit = true;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Replays every stored button, page and image to the remote, in that order; it does
        /// nothing until ResetRemote has marked the remote initialised.
        /// </summary>
        public bool SetupRemote()
        {
            if (IsRemote && RemoteIsInit)
            {
                foreach (NodeButton b in buttons)
                {
                    UdpSender.QueueCommand(new NodeCommand(this, b.GetUDP(), Tcp, 0, false));
                }
                foreach (NodePage p in pages)
                {
                    if (p.Healthy)
                    {
                        string udpString = "remote_addpage: " + p.Title + " | " + p.Layout;
                        foreach (string s in p.Objects)
                        {
                            udpString += " | " + s;
                        }
                        UdpSender.QueueCommand(new NodeCommand(this, udpString, Tcp, 0, false));
                    }
                }
                foreach (NodeImage i in images)
                {
                    if (i.Healthy)
                    {
                        string udpString = "remote_addimage: " + i.Name + " | " + i.Path;
                        foreach (string s in i.Blobs)
                        {
                            udpString += " | " + s;
                        }
                        UdpSender.QueueCommand(new NodeCommand(this, udpString, Tcp, 0, false));
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts an asynchronous TCP connect; UDP nodes and virtual nodes return false without
        /// opening anything.
        /// </summary>
        internal bool PortOpen()
        {
            Socket? socket = null;

            if (IsVirtual)
            {
                return false;
            }

            if (Tcp)
            {
                // Set before connecting so that concurrent SendTCP calls only enqueue instead of
                // starting another connection.
                tcpRunning = true;

                try
                {
                    socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // ConnectionCallback completes the connect on another thread; the socket
                    // travels as the async state.
                    socket.BeginConnect(new IPEndPoint(Ip, Port), ConnectionCallback, socket);
                    Status = "Connecting...";
                }
                catch
                {
                    Status = "Bad Socket";
                    socket?.Close();
                    tcpRunning = false;
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        private void ConnectionCallback(IAsyncResult ar)
        {
            Socket? socket = (Socket?)ar.AsyncState;
            
            try
            {
                socket.EndConnect(ar);
                if (socket.Connected)
                {
                    Status = "Connected";
                    StateObject state = new();
                    state.workSocket = socket;

                    // The first queued payload is sent here and the receive loop starts alongside
                    // it; further payloads are sent from SendCallback.
                    if (tcpMessageQueue.TryDequeue(out byte[]? data))
                    {
                        socket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(Read_Callback), state);
                        socket.BeginSend(data, 0, data.Length, 0, SendCallback, socket);
                    }
                    else
                    {
                        // Nothing was queued, so the connection is closed straight away.
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        Status = "Disconnected";
                        tcpRunning = false;
                        // A message queued while this connection closed opens the next one.
                        if (!tcpMessageQueue.IsEmpty) _ = PortOpen();
                    }
                }
                else
                {
                    Status = "Connection Failed";
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    tcpRunning = false;
                }
            }
            catch (Exception e)
            {
                // Any failure leaves queued payloads in place, and tcpRunning is cleared so the
                // next SendTCP tries again.
                Status = "Connection Errored Out";
                LogChannel.AddSystemLog("Error opening socket: " + e.Message, 0, Name);
                socket.Close();
                tcpRunning = false;
            }
        }

  
        private void Read_Callback(IAsyncResult ar)
        {
            try
            {
                bool isMacro;
                // Retrieve the state object and the client socket
                // from the asynchronous state object.  
                StateObject? state = (StateObject?)ar.AsyncState;
                Socket? handler = state.workSocket;

                // Read data from the client socket.
                int bytesRead = handler.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // Macro matching uses the raw chunk, trimmed. A read returns at most 256
                    // bytes, so each read is compared on its own.
                    string msg = Encoding.ASCII.GetString(state.buffer, 0, bytesRead).Trim();
                    isMacro = false;
                    // search for macro
                    foreach (Macro macro in Macros)
                    {
                        if ((macro is UDPMacro udpMacro) && udpMacro.UdpTrigger == msg)
                        {
                            if (macro.Start(0))
                            {
                                LogChannel.AddSystemLog("Macro Triggered: " + msg, 4, Name);
                            }
                            isMacro = true;
                            break;
                        }
                    }

                    //Clean up binary choff for display
                    for (int i = 0; i < bytesRead; i++)
                    {
                        if (state.buffer[i] < 32 || state.buffer[i] > 127)
                        {
                            state.buffer[i] = 32;
                        }
                    }

                    string cleanmsg = Encoding.ASCII.GetString(state.buffer, 0, bytesRead).Trim();


                    if (!isMacro)
                    {
                        LogChannel.AddSystemLog("ECHO " + cleanmsg, 4, Name);
                    }
                    // Any reply counts as a sign of life: zeroing both counters sets Status back
                    // to "Good" or "Communication Resumed" where those setters apply.
                    Ping = 0;
                    Response = 0;

                    // Re-arms the receive on the same buffer. A zero-byte read skips this, which
                    // ends the loop.
                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(Read_Callback), state);
                }

            }
            catch
            {
                // Any error ends the receive loop without logging.
                return;
            }
            
        }

        private async void SendCallback(IAsyncResult ar)
        {
            Socket? client = (Socket?)ar.AsyncState;
            try
            {
                client.EndSend(ar);

                // Sends chain one after another until the queue is empty.
                if (tcpMessageQueue.TryDequeue(out byte[]? data))
                {
                    client.BeginSend(data, 0, data.Length, 0, SendCallback, client);
                }
                else
                {
                    // Waits two seconds for more data before closing, so bursts of messages share
                    // one connection.
                    await Task.Delay(2000);
                    if (tcpMessageQueue.TryDequeue(out byte[]? data1))
                    {
                        client.BeginSend(data1, 0, data1.Length, 0, SendCallback, client);
                    }
                    else
                    {
                        client.Shutdown(SocketShutdown.Both);
                        client.Close();
                        Status = "Disconnected";
                        tcpRunning = false;
                        // A message queued while this connection closed opens the next one.
                        if (!tcpMessageQueue.IsEmpty) _ = PortOpen();
                    }
                }
            }
            catch
            {
                // The peer reset or closed the connection; the next SendTCP reconnects.
                Status = "Connection Errored Out";
                client.Close();
                tcpRunning = false;
            }
        }   


        /// <summary>
        /// Returns true once the payload is queued, not when it is delivered; it returns false only
        /// for non-TCP nodes.
        /// </summary>
        public bool SendTCP(byte[] byteData)
        {
            if (!Tcp)
            {
                return false;
            }
            tcpMessageQueue.Enqueue(byteData);
            if (!tcpRunning)
            {
                _=PortOpen();
            }
            return true;
        }

        /// <summary>
        /// Refuses a second macro with the same trigger text.
        /// </summary>
        public bool MacroCreate(string nodeUdp, string displayName)
        {
            foreach (Macro macro in Macros)
            {
                if (macro.GetTriggerText() == nodeUdp)
                {
                    return false;
                }

            }

            UDPMacro newMacro = new UDPMacro(nodeUdp, displayName);

            Macros.Add(newMacro);
            return true;
        }
        public bool MacroAdd(string nodeUdp, string command, int delay)
        {
            foreach (Macro macro in Macros)
            {
                // Matches either the trigger text or the display name. If nothing matches, a new
                // UDP macro with that trigger and an empty display name is created, so the method
                // always returns true.
                if (macro.GetTriggerText() == nodeUdp || macro.DisplayName == nodeUdp)
                {
                    macro.AddEvent(command, delay);
                    return true;
                }
            }

            UDPMacro newMacro = new UDPMacro(nodeUdp, "");
            newMacro.AddEvent(command, delay);

            Macros.Add(newMacro);

            return true;

        }

        public void MacroClear(string nodeUdp)
        {
            foreach (Macro macro in Macros)
            {
                // Clears only the first macro found; no match is silently ignored.
                if (macro.GetTriggerText() == nodeUdp || macro.DisplayName == nodeUdp)
                {
                    macro.Clear();
                    return;
                }

            }

            return;

        }

        public void MacroClear()
        {
            foreach (Macro macro in Macros)
            {
                macro.Clear();
            }
        }

        public string IP
        {
            get { return Ip.ToString(); }
        }

        public int Response
        {
            get { return p_response; }
            set
            {
                p_response = value;
                // Only responding nodes track timeouts: at responseLimit or above the status
                // becomes "Command Timeout", and a reset to 0 changes it to "Communication
                // Resumed". Nodes that neither respond nor keep alive get an empty status on every
                // set.
                if (Responds)
                {
                    if (value >= responseLimit && Status != "Command Timeout")
                    {
                        Status = "Command Timeout";
                    }

                    if (value == 0 && Status == "Command Timeout")
                    {
                        Status = "Communication Resumed";
                    }
                }
                else
                {
                    if (!KeepAlive)
                    {
                        Status = "";
                    }
                }
            }
        }

        public int Ping
        {
            get { return p_ping; }
            set
            {
                p_ping = value;
                // Silent keep-alive records the count without touching Status. Otherwise, 0 sets
                // "Good", UdpListener.PingTimeoutCount or more sets "Ping Timeout", and values in
                // between leave Status as it is.
                if (KeepAlive)
                {
                    if (!SilentKeepAlive)
                    {
                        if (value == 0 && Status != "Good")
                        {
                            Status = "Good";
                        }

                        if (value >= UdpListener.PingTimeoutCount && Status != "Ping Timeout")
                        {
                            Status = "Ping Timeout";
                        }
                    }
                }
            }
        }

        // Overides

        public override string UINodeText
        {
            get
            {
                // Shows the IP in braces before the name, with " - Status" appended unless the
                // status is empty.
                if (Status == "")
                {
                    return "{" + IP + "} " + Name;
                }
                else
                {
                    return "{" + IP + "} " + Name + " - " + Status;
                }
            }
        }
        public override Color UIBackColour
        {
            get
            {
                // Status is looked up in lower case; an alert colour also expands the parent tree
                // node, and an unknown status shows white.
                if (UIStatusColour.Lookup.TryGetValue(Status.ToLower(), out UIStatusColour cs))
                {
                    if (cs.IsAlert)
                    {
                        UITreeNode.Parent.Expand();
                    }
                    return cs.BGColour;
                }
                else
                {
                    return Color.White;
                }

            }
        }
        public override string UITooltipText => "";
    }
}
