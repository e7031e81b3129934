/*
 * Form1 is the window that runs the show loop and shows its state. On load it sets up the tree
 * roots and the chat grid's binding, initialises the shared subsystems, checks the licence and
 * starts loopTimer. Each 100 ms tick then does four things in order: it opens the UDP listener
 * once the licence is good, it runs flow advance, resets and pings, and it redraws the tree, log
 * and chat from the static show state. The command box sends a typed line to the licence check or
 * to the command queue. Closing the window stops the timer before ports and listeners are shut.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;
using Wintermute.Properties;

namespace Wintermute
{
    /// <summary>
    /// The main window: the tree of zones and nodes, the system log, the command box and the chat
    /// channels. Its timer runs the program's 100 ms loop.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set by do_reset; the loop clears the show and then clears the flag.
        /// </summary>
        internal static bool DoReset = false;

        private const int QlabListenPort = 53001;
        private const int LogLines = 500;
        private const int ChatLines = 200;

        /// <summary>
        /// Stays null until a tick sees a good licence. After that it is made only once, and it is
        /// added to UdpListener.Listeners so that FormClosing shuts it down with the rest.
        /// </summary>
        private UdpListener? qlabListener;
        private TreeNode zonesRoot;
        private TreeNode nodesRoot;
        /// <summary>
        /// Counts loop ticks. With the designer's 100 ms interval, tick % 10 == 0 comes true once a
        /// second.
        /// </summary>
        private int tick;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            showTree.TreeViewNodeSorter = new ZoneNodeSorter();
            // The two roots are made once here. UpdateTree files items under category children of
            // these roots, looked up by key.
            zonesRoot = showTree.Nodes.Add("Zones", "Zones");
            nodesRoot = showTree.Nodes.Add("Nodes", "Nodes");
            chatGrid.DataSource = LogChannel.ChatChannels;

            // These setup calls run before loopTimer.Start, so no tick can run before they return.
            UIStatusColour.InitLookup();
            WMTimer.InitMasterClock(1, 10);
            UdpListener.IgnoreLocal();
            Deck.Init();

            TestLicence();
            loopTimer.Start();
        }

        /// <summary>
        /// Asks the licence server about the saved licence name; until it says yes, commands wait.
        /// </summary>
        private static void TestLicence()
        {
            // The result is kept in the static GoodLicence. CommandBox_KeyDown reads it on each
            // line and LoopTimer_Tick reads it on each tick.
            LicenceServer.GoodLicence = LicenceServer.TestName(Settings.Default.LicenceName);
            if (!LicenceServer.GoodLicence)
            {
                LogChannel.AddSystemLog("A licence name is needed: type it into the command box", 0, "Sys");
            }
        }

        private void CommandBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // This keeps the Enter from being passed on to the text box as a key press.
            e.SuppressKeyPress = true;
            string line = commandBox.Text;
            // The box is cleared before the line is handled, so it empties whether the line is a
            // command or a licence name.
            commandBox.Clear();
            if (LicenceServer.GoodLicence)
            {
                // The line is only queued here and is not run inside this key handler.
                LocalCommandParser.QueueCommand(line);
            }
            else
            {
                // Until the licence is good, the line is taken as a licence name.
                LicenceServer.SetName(line);
                // The licence is tested again at once. If the name is good, the next Enter goes to
                // the command queue and the next tick opens the listener.
                TestLicence();
            }
        }

        private void LoopTimer_Tick(object sender, EventArgs e)
        {
            tick++;
            if (LicenceServer.GoodLicence && qlabListener == null)
            {
                qlabListener = new UdpListener(QlabListenPort, true);
                UdpListener.Listeners.Add(qlabListener);
            }

            // The advance runs before the reset in the same tick. AdvanceDebounce counts down once
            // per tick, so a value of 3 reaches 0 after three ticks, about 300 ms.
            if (Flow.DoFlowAdvance) Flow.DoFullAdvance();
            if (Flow.AdvanceDebounce > 0) Flow.AdvanceDebounce--;
            if (DoReset) ResetShow();

            // Each target's Register counts seconds. With Interval 5 it reaches 5 on the fifth
            // second, the ping is queued and Register goes back to 0. An Interval of 1 or less
            // sends on every second.
            if (tick % 10 == 0)
            {
                foreach (PingTarget target in UdpListener.PingTargets)
                {
                    if (++target.Register >= target.Interval)
                    {
                        target.Register = 0;
                        UdpSender.QueueCommand(new NodeCommand(target.PingNode, target.Message, target.PingNode.Tcp, 0, target.ParseWildcards));
                    }
                }
            }

            foreach (Node node in Node.ShowNodes.Values)
            {
                // Only NetworkNodes get keep-alive pings and response counting.
                if (node is not NetworkNode nn) continue;
                // A keep-alive ping goes out on each tick that is a multiple of
                // PingKeepAliveInterval, and Ping counts how many have been sent.
                if (nn.KeepAlive && tick % UdpListener.PingKeepAliveInterval == 0)
                {
                    UdpSender.QueueCommand(new NodeCommand(nn, "ping", nn.Tcp, 0));
                    nn.Ping++;
                }
                // A device that should answer and does not counts up to "Command Timeout".
                if (nn.Response > 0) nn.Response++;
            }

            // The UI is redrawn on every tick, after the show state has been updated for that
            // tick.
            UpdateTree();
            UpdateLog(false);
            UpdateChat();
        }

        /// <summary>
        /// Clears the show so that a setup can be read again; the Stream Deck keys stay.
        /// </summary>
        private void ResetShow()
        {
            Zone.ShowZones.Clear();
            // Entries can be removed during this loop because ShowNodes is a ConcurrentDictionary,
            // whose enumerator does not throw when it changes.
            foreach (KeyValuePair<string, Node> node in Node.ShowNodes)
            {
                if (node.Value is not StreamdeckNode) Node.ShowNodes.TryRemove(node.Key, out _);
            }
            Flow.FlowSetupComplete = false;
            Flow.SortedFlowZones = null;
            Flow.Count = 0;
            Flow.GroupQueue.Clear();
            UdpListener.PingTargets.Clear();
            UdpListener.MasterNode = null;
            UdpListener.BackupNode = null;
            NetworkNode.RemoteBeacon = null;
            NetworkNode.RemoteActive = false;
            LogChannel.NewChannels.Clear();
            LogChannel.ChatChannels.Clear();
            chatText.Clear();

            // Zone items lose their TreeNodes along with the zones. Under Nodes only the category
            // whose Text is "Stream Deck" is kept, and a copy of the list is walked because
            // type.Remove changes nodesRoot.Nodes.
            zonesRoot.Nodes.Clear();
            foreach (TreeNode type in nodesRoot.Nodes.Cast<TreeNode>().ToList())
            {
                if (type.Text != "Stream Deck") type.Remove();
            }
            // The flag is cleared after everything has been cleared, so the next tick does not
            // reset again.
            DoReset = false;
        }

        private void UpdateTree()
        {
            // This is true only if an item got a new TreeNode on this tick, so showTree.Sort does
            // not run on every tick.
            bool added = false;
            foreach (Zone zone in Zone.ShowZones.Values)
            {
                added |= ShowItem(Category(zonesRoot, zone.Category), zone);
                // This must come after the zone's own ShowItem, which has just given the zone the
                // UITreeNode used as the parent here.
                foreach (Variable variable in zone.Variables.Values) added |= ShowItem(zone.UITreeNode, variable);
            }
            foreach (Node node in Node.ShowNodes.Values)
            {
                added |= ShowItem(Category(nodesRoot, node.Type), node);
                // Macros are filed under their node's TreeNode, which the line before has made.
                foreach (Macro macro in node.Macros) added |= ShowItem(node.UITreeNode, macro);
            }
            if (added) showTree.Sort();
        }

        private static TreeNode Category(TreeNode root, string name)
        {
            // The first call with a name creates the category with that name as both key and text.
            // Later calls find it by key.
            return root.Nodes[name] ?? root.Nodes.Add(name, name);
        }

        /// <summary>
        /// Gives a new item its TreeNode, and draws an item again when it asks for it.
        /// </summary>
        private static bool ShowItem(TreeNode parent, UINode item)
        {
            // An item is new when it has no TreeNode yet. Setting UIUpdateDue makes a new node get
            // its text, colour and tooltip on the same call.
            bool added = item.UITreeNode == null;
            if (added)
            {
                item.UITreeNode = new TreeNode { Tag = item };
                parent.Nodes.Add(item.UITreeNode);
                item.UIUpdateDue = true;
            }
            if (item.UIUpdateDue)
            {
                item.UITreeNode.Text = item.UINodeText;
                item.UITreeNode.BackColor = item.UIBackColour;
                item.UITreeNode.ToolTipText = item.UITooltipText;
            }
            return added;
        }

        private void UpdateLog(bool levelChanged)
        {
            // NewData is cleared before the text is read. The log box is rebuilt only when there
            // is new data or the level has changed.
            if (LogChannel.SysLog.NewData || levelChanged)
            {
                LogChannel.SysLog.NewData = false;
                // The level comes from logLevel, which runs from 0 to 5 and starts at 3.
                logBox.Text = LogChannel.SysLog.GetText(LogLines, (int)logLevel.Value, true);
                // Moving the caret to the end and scrolling there keeps the latest lines in view.
                logBox.SelectionStart = logBox.TextLength;
                logBox.ScrollToCaret();
            }
        }

        private void UpdateChat()
        {
            while (LogChannel.NewChannels.TryDequeue(out LogChannel? channel)) LogChannel.ChatChannels.Add(channel);
            // A copy is walked because removing from ChatChannels while iterating it would break
            // the loop.
            foreach (LogChannel channel in LogChannel.ChatChannels.Where(c => c.MarkedForDeletion).ToList())
            {
                LogChannel.ChatChannels.Remove(channel);
            }
            bool changed = false;
            // The loop clears every channel's NewData, not only those up to the first that
            // changed.
            foreach (LogChannel channel in LogChannel.ChatChannels)
            {
                changed |= channel.NewData;
                channel.NewData = false;
            }
            if (changed)
            {
                ShowSelectedChat();
                chatGrid.Invalidate();
            }
        }

        private void ShowSelectedChat()
        {
            // With no current row, or a row that is not a LogChannel, chatText keeps what it
            // shows.
            if (chatGrid.CurrentRow?.DataBoundItem is LogChannel channel)
            {
                chatText.Text = channel.GetText(ChatLines, 5, true);
            }
        }

        private void ChatGrid_SelectionChanged(object sender, EventArgs e)
        {
            ShowSelectedChat();
        }

        private void LogLevel_ValueChanged(object sender, EventArgs e)
        {
            UpdateLog(true);
        }

        private void RehearsalCheck_CheckedChanged(object sender, EventArgs e)
        {
            NetworkNode.RemoteButtonsLive = rehearsalCheck.Checked;
        }

        private void BackupCheck_CheckedChanged(object sender, EventArgs e)
        {
            UdpListener.UseBackup = backupCheck.Checked;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so that no tick runs while the listeners, MIDI ports and
            // deck are being closed.
            loopTimer.Stop();
            foreach (UdpListener listener in UdpListener.Listeners) listener.Shutdown();
            foreach (MidiOutNode port in MidiOutNode.PortCollection.Values) port.Close();
            foreach (MidiInNode port in MidiInNode.PortCollection.Values) port.Close();
            Deck.Dispose();
        }
    }
}
