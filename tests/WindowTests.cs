/*
 * Exercises the main window end to end: the licence prompt at startup, the command box, the show
 * tree, the chat grid, the loop's flow advance, the show reset, and UDP traffic with Qlab
 * machines, remote panels, ping targets and keepalive devices. Controls are found by name with
 * App.Control and are read or changed only inside App.OnUi, which runs the code on the UI thread
 * and returns its result. Peer objects stand in for remote hosts on loopback addresses, either
 * sending to the application's listen ports or receiving what it sends. Because the application
 * does its work on other threads, the tests poll with App.WaitFor and sleep briefly before they
 * check that something did not happen.
 */
using System.Windows.Forms;
using Xunit;

namespace Wintermute.Tests
{
    /// <summary>The main window, its start and its loop.</summary>
    public class WindowTests
    {
        [Fact]
        public void StartsBehindTheLicence()
        {
            _ = App.Window;
            Assert.True(App.Logged("A licence name is needed"));
            // With the flag off, the next typed line is taken as a licence name instead of being
            // parsed as a command.
            LicenceServer.GoodLicence = false;
            // Appending the current ticks makes the line unique, so log text from an earlier run
            // cannot satisfy the checks.
            string line = "message: typed without a licence " + DateTime.Now.Ticks;

            App.Type(line);

            Assert.True(App.Logged("Server Checking Licence Name: " + line));
            Thread.Sleep(300);
            Assert.DoesNotContain("User Message : typed without a licence", App.Log);
            Assert.False(LicenceServer.GoodLicence);
            // The typed text is saved as the licence name setting, while the licence stays bad and
            // the message never runs.
            Assert.Equal(line, Properties.Settings.Default.LicenceName);
        }

        [Fact]
        public void TypedCommandReachesTheParser()
        {
            App.Run("message: licence on");

            App.Type("message: typed in the box");

            Assert.True(App.Logged("User Message : typed in the box"));
            // The box is emptied after its text is handed on; the text is read on the UI thread
            // through OnUi.
            Assert.Equal("", App.OnUi(() => App.Control<TextBox>("commandBox").Text));
        }

        [Fact]
        public void CommandBoxRunsOnAfterACommandThrows()
        {
            App.Run("message: licence on");

            // The empty line is the input expected to throw; the command typed next still being
            // logged shows that the box keeps working.
            App.Type("");
            Thread.Sleep(300);
            App.Type("message: after the empty line");

            Assert.True(App.Logged("User Message : after the empty line"));
        }

        [Fact]
        public void BackupQlabIsIgnoredWhileTheMasterIsLive()
        {
            App.Run("new_master: 127.0.0.71");
            App.Run("new_backup: 127.0.0.72");
            using Peer master = new(0, "127.0.0.71"), backup = new(0, "127.0.0.72");

            // SendUntil keeps resending until the message shows, so the master is known to be live
            // before the backup sends.
            master.SendUntil("message: from the live master", 53001, () => App.Log.Contains("User Message : from the live master"));
            backup.Send("message: from the backup", 53001);

            Assert.True(App.Logged("Command ignored from non-live Qlab"));
            Thread.Sleep(300);
            Assert.DoesNotContain("User Message : from the backup", App.Log);
            // Clears the backup so that later tests do not see traffic rejected.
            UdpListener.BackupNode = null;
        }

        [Fact]
        public void QlabCommandsArriveOnTheListenPort()
        {
            App.Run("message: licence on");
            // Waits until a listener is on port 53001 so that the first packet is not lost.
            Assert.True(App.WaitFor(() => UdpListener.Listeners.Any(l => l.ListenPort == 53001)));
            using Peer qlab = new(0);

            // One packet carries two commands separated by a newline; the test waits for the
            // second and then checks that the first also ran.
            qlab.SendUntil("message: first from qlab\nmessage: second from qlab", 53001, () => App.Log.Contains("User Message : second from qlab"));
            Assert.Contains("User Message : first from qlab", App.Log);
        }

        /// <summary>
        /// Depth-first search that matches Tag by reference (== on object) and returns the first
        /// match, or null if no node in the subtree matches.
        /// </summary>
        private static TreeNode? Find(TreeNodeCollection nodes, object tag)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Tag == tag) return n;
                TreeNode? inner = Find(n.Nodes, tag);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void NewItemsAppearInTheTree()
        {
            App.Run("new_zone: treezone|Rooms");
            App.Run("new_variable: treezone.level");
            App.Run("set: treezone.level|7");
            App.Run("new_node: treenode|Lights|127.0.0.1|47010");
            App.Run("node_macrocreate: treenode|go|Go Macro");
            Zone zone = Zone.ShowZones["treezone"];
            Node node = Node.ShowNodes["treenode"];
            TreeView tree = App.Control<TreeView>("showTree");

            Assert.True(App.WaitFor(() => App.OnUi(() =>
            {
                TreeNode? z = Find(tree.Nodes, zone), v = Find(tree.Nodes, zone.Variables["level"]);
                TreeNode? n = Find(tree.Nodes, node), m = Find(tree.Nodes, node.Macros.First());
                // The zone sits under its type "Rooms" under "Zones" and shows its variable as
                // "name = value"; the node sits under "Lights" under "Nodes", with its macro
                // beneath it.
                return z?.Parent.Text == "Rooms" && z.Parent.Parent.Text == "Zones" && v?.Parent == z && v.Text == "level = 7"
                    && n?.Parent.Text == "Lights" && n.Parent.Parent.Text == "Nodes" && m?.Parent == n && m.Text.Contains("Go Macro");
            })));
        }

        [Fact]
        public void GroupRowShowsTheZonesGroup()
        {
            App.Reset();
            App.Run("new_showzone: grouprow|1|1");
            Variable group = Zone.ShowZones["grouprow"].Variables["group"];
            // Until the flow is set up the zone's group variable reads Empty; after flow_init with
            // Red,Blue this zone shows Red.
            Assert.True(App.WaitFor(() => App.OnUi(() => group.UITreeNode?.Text == "group = Empty")));

            App.Run("flow_init: 10:00|5|Red,Blue");

            Assert.True(App.WaitFor(() => App.OnUi(() => group.UITreeNode.Text == "group = Red")));
        }

        [Fact]
        public void ChatChannelsShowInTheGrid()
        {
            App.Run("new_chat: crew");
            DataGridView grid = App.Control<DataGridView>("chatGrid");
            Assert.True(App.WaitFor(() => App.OnUi(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (r.DataBoundItem as LogChannel)?.Name == "crew"))));

            App.OnUi(() =>
            {
                DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(r => ((LogChannel)r.DataBoundItem).Name == "crew");
                // Selecting the crew row makes chatText show that channel, where the message
                // appears with "Sys" as its sender.
                grid.CurrentCell = row.Cells[0];
            });
            App.Run("message_chat: crew|hello crew");

            TextBox text = App.Control<TextBox>("chatText");
            Assert.True(App.WaitFor(() => App.OnUi(() => text.Text.Contains("Sys") && text.Text.Contains("hello crew"))));
        }

        [Fact]
        public void TheLoopDoesTheFullAdvance()
        {
            App.Reset();
            App.Run("new_showzone: loopzone|1|2");
            App.Run("flow_init: 10:00|5|Red,Blue");
            // Waits up to 10 s for the debounce to reach zero so the advance is not held back.
            Assert.True(App.WaitFor(() => Flow.AdvanceDebounce == 0, 10000));
            string before = Flow.FlowString;

            App.Run("flow_advance:");

            // The loop carries out the requested advance and then clears DoFlowAdvance.
            Assert.True(App.WaitFor(() => !Flow.DoFlowAdvance && Flow.FlowString != before));
            Assert.Equal("Red-10:10#0,Blue-10:05#0", Flow.FlowString);
            int debounce = Flow.AdvanceDebounce;
            // The advance sets a debounce that then counts down, which shows the loop is still
            // running.
            Assert.True(App.WaitFor(() => Flow.AdvanceDebounce < debounce));
        }

        [Fact]
        public void DoResetClearsTheShow()
        {
            App.Run("new_zone: gone|Rooms");
            App.Run("new_node: gonenode|Lights|127.0.0.1|47011");
            App.Run("new_master: 127.0.0.1");
            App.Run("new_pingtarget: 127.0.0.1|47012|gone|100");
            App.Run("new_chat: gonechat");
            TreeView tree = App.Control<TreeView>("showTree");
            Assert.True(App.WaitFor(() => App.OnUi(() => tree.Nodes["Zones"].Nodes.Count > 0)));

            App.Reset();

            Assert.Empty(Zone.ShowZones);
            // After the reset only the Stream Deck nodes remain, 15 of them, under a single
            // "Stream Deck" tree entry.
            Assert.All(Node.ShowNodes.Values, n => Assert.IsType<StreamdeckNode>(n));
            Assert.Equal(15, Node.ShowNodes.Count);
            Assert.Null(UdpListener.MasterNode);
            Assert.Empty(UdpListener.PingTargets);
            Assert.False(Flow.FlowSetupComplete);
            Assert.DoesNotContain(LogChannel.ChatChannels, c => c.Name == "gonechat");
            Assert.Equal(0, App.OnUi(() => tree.Nodes["Zones"].Nodes.Count));
            Assert.Equal(new[] { "Stream Deck" }, App.OnUi(() => tree.Nodes["Nodes"].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
        }

        [Fact]
        public void PingTargetsAreSentTheirMessage()
        {
            using Peer target = new(47013);

            App.Run("new_pingtarget: 127.0.0.1|47013|are you there|1");

            // ReceiveContaining returns the datagram the target received.
            Assert.Equal("are you there", target.ReceiveContaining("are you there"));
        }

        [Fact]
        public void SilentKeepAliveNodeTimesOut()
        {
            using Peer device = new(47014);
            // A two-second timeout lets the silent peer time out within the 10 s wait; the last
            // line sets it back to 20.
            App.Run("ping_timeout: 2");
            App.Run("new_node: quietdevice|Device|127.0.0.1|47014|keepalive");
            NetworkNode node = (NetworkNode)Node.ShowNodes["quietdevice"];

            // The device is sent "ping" but never answers, which leads to the timeout status.
            Assert.Equal("ping", device.ReceiveContaining("ping"));
            Assert.True(App.WaitFor(() => node.Status == "Ping Timeout", 10000));
            App.Run("ping_timeout: 20");
        }

        [Fact]
        public void RehearsalBoxLetsRehearsalButtonsRun()
        {
            App.Run("new_listenport: 47015");
            App.Run("new_node: panel|Remote|127.0.0.1|47015");
            App.Run("node_remotesetup: panel|2|3|2");
            App.Run("node_buttoncommand: panel|0|1|Go|Red::message: rehearsal button");
            using Peer panel = new(0);

            // In show mode the button command is refused, so its message must not appear.
            panel.SendUntil("@wm_runcommand:message: rehearsal button", 47015, () => App.Log.Contains("Show mode - button press ignored"));
            Assert.DoesNotContain("User Message : rehearsal button", App.Log);

            CheckBox rehearsal = App.Control<CheckBox>("rehearsalCheck");
            App.OnUi(() => rehearsal.Checked = true);
            panel.Send("@wm_runcommand:message: rehearsal button", 47015);
            // The result is stored before the box is unchecked, so the box is cleared even if the
            // assertion fails.
            bool ran = App.Logged("User Message : rehearsal button");
            App.OnUi(() => rehearsal.Checked = false);
            Assert.True(ran);
        }
    }
}
