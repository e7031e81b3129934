using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Wintermute.Tests
{
    /// <summary>Network nodes, macros, OSC in, pings, remote panels, Iocore devices and chat.</summary>
    public class NetworkTests
    {
        private static byte[] Bytes(string s) => Encoding.ASCII.GetBytes(s);

        /// <summary>An OSC message as a device sends it: padded address, type tag and argument.</summary>
        private static byte[] Osc(string address, char tag, byte[] argument)
        {
            // The do-while always adds at least one zero to end the address. /light/1 has 8 bytes
            // and gets four zeros; /wintermute/oz/text has 19 and gets one.
            List<byte> packet = new(Bytes(address));
            do packet.Add(0); while (packet.Count % 4 != 0);
            // The comma, the tag and two zeros fill one four-byte block.
            packet.AddRange(new byte[] { (byte)',', (byte)tag, 0, 0 });
            // The argument is then padded to a four-byte boundary; hello gets three zeros.
            packet.AddRange(argument);
            while (packet.Count % 4 != 0) packet.Add(0);
            return packet.ToArray();
        }

        /// <summary>
        /// BitConverter returns host order, so on little-endian machines the bytes are reversed
        /// into the big-endian order OSC uses: 42 becomes 00 00 00 2A.
        /// </summary>
        private static byte[] BigEndian(byte[] b) => BitConverter.IsLittleEndian ? b.Reverse().ToArray() : b;

        /// <summary>The next connection a TCP node opens to the listener standing in for its device.</summary>
        private static TcpClient Accept(TcpListener server)
        {
            // A five-second limit makes a node that never connects fail the test instead of
            // hanging it.
            Task<TcpClient> accept = server.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000));
            return accept.Result;
        }

        private static string Read(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            // A single read of at most 64 bytes returns what has arrived, with a five-second
            // timeout.
            stream.ReadTimeout = 5000;
            byte[] buffer = new byte[64];
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
        }

        [Fact]
        public void UdpNodesAreSentCommandsAndCues()
        {
            using Peer device = new(47030);
            // The Peer on 47030 stands in for the device at that port.
            App.Run("new_node: dev|Device|127.0.0.1|47030");

            App.Run("node_command: dev|hello");
            Assert.Equal("hello", device.Receive());
            // addcr appends \r\n, and doublecr also puts one in front.
            App.Run("node_command: dev|hello|addcr");
            Assert.Equal("hello\r\n", device.Receive());
            App.Run("node_command: dev|hello|doublecr");
            Assert.Equal("\r\nhello\r\n", device.Receive());
            // Hex pairs are sent as raw bytes.
            App.Run("node_sendhex: dev|01 FF 7A");
            Assert.Equal(new byte[] { 0x01, 0xFF, 0x7A }, device.ReceiveBytes());
            // Worked: 5 goes as an int, 2.5 as a float whose big-endian bytes are 40 20 00 00, and
            // wo-rd as the string word. The tag string ,ifs lists them in that order.
            App.Run("node_osc: dev|/light/1 5 2.5 wo-rd");
            Assert.Equal(Bytes("/light/1\0\0\0\0,ifs\0\0\0\0").Concat(new byte[] { 0, 0, 0, 5, 0x40, 0x20, 0, 0 }).Concat(Bytes("word\0\0\0\0")), device.ReceiveBytes());
            // Without a time only start is sent, with an empty type tag. /cue/5/start has 12
            // bytes, so four zeros follow.
            App.Run("node_cue: dev|5");
            Assert.Equal(Bytes("/cue/5/start\0\0\0\0,\0\0\0"), device.ReceiveBytes());
            // With a time, a loadAt carrying 10.5 as a float goes first and start follows it.
            // /cue/6/loadAt has 13 bytes and gets three zeros.
            App.Run("node_cue: dev|6|10.5");
            Assert.Equal(Bytes("/cue/6/loadAt\0\0\0,f\0\0").Concat(BigEndian(BitConverter.GetBytes(10.5f))), device.ReceiveBytes());
            Assert.Equal(Bytes("/cue/6/start\0\0\0\0,\0\0\0"), device.ReceiveBytes());
            // Retargeting to the same address keeps commands reaching the Peer and logs the
            // change.
            App.Run("node_retarget: dev|127.0.0.1");
            App.Run("node_command: dev|after retarget");
            Assert.Equal("after retarget", device.Receive());
            Assert.True(App.Logged("Node dev retargeted to 127.0.0.1"));
        }

        [Fact]
        public void ReturnCuesGoToMasterAndBackup()
        {
            using Peer qlab = new(53000);
            App.Run("new_master: 127.0.0.1");
            App.Run("new_backup: 127.0.0.1");

            App.Run("return_cue: q9");
            Assert.Equal(Bytes("/cue/q9/start\0\0\0,\0\0\0"), qlab.ReceiveBytes());
            Assert.Equal(Bytes("/cue/q9/start\0\0\0,\0\0\0"), qlab.ReceiveBytes());
            App.Run("return_cue: q10|2.5");
            // Four packets arrive: loadAt and start for each target. Their order across the
            // targets isn't checked, so they are counted instead.
            string[] cues = Enumerable.Range(0, 4).Select(i => qlab.Receive()).ToArray();
            // nowhere is not an address, so it is refused.
            App.Run("new_backup: nowhere");

            Assert.Equal(2, cues.Count(c => c.StartsWith("/cue/q10/loadAt")));
            Assert.Equal(2, cues.Count(c => c.StartsWith("/cue/q10/start")));
            Assert.True(App.Logged("Syntax error - nowhere"));
            // Cleared directly so later tests' cues are not sent twice.
            UdpListener.BackupNode = null;
        }

        [Fact]
        public void StatusRepliesSetAndColourTheNode()
        {
            App.Run("new_listenport: 47031");
            // With responds and the header stat_, a reply of stat_Overheat sets Status to Overheat
            // with the header removed.
            App.Run("new_node: sensor|Sensors|127.0.0.1|47031|responds");
            App.Run("node_setheader: sensor|stat_");
            // Overheat is drawn in Orange; with alert, the parent tree node is also expanded, as
            // asserted below.
            App.Run("node_statuscolour: Overheat|Orange|alert");
            Node sensor = Node.ShowNodes["sensor"];
            using Peer device = new(0);

            device.SendUntil("stat_Overheat", 47031, () => sensor.Status == "Overheat");
            Assert.True(App.WaitFor(() => App.OnUi(() => sensor.UITreeNode?.BackColor == Color.Orange)), "colour");
            Assert.True(App.OnUi(() => sensor.UITreeNode.Parent.IsExpanded), "expanded");
            // The node text reads {address} name - status.
            Assert.Equal("{127.0.0.1} sensor - Overheat", sensor.UINodeText);
        }

        [Fact]
        public void TcpNodeReplyStartsMacroAndSilenceTimesOut()
        {
            // Stands in for the device; the node connects when it has a command to send.
            TcpListener server = new(IPAddress.Loopback, 47040);
            server.Start();
            try
            {
                App.Run("new_node: tcpdev|Device|127.0.0.1|47040|tcp|responds");
                App.Run("node_macrocreate: tcpdev|ACK|Acknowledged");
                App.Run("node_macroadd: tcpdev|ACK::message: tcp acknowledged");
                NetworkNode node = (NetworkNode)Node.ShowNodes["tcpdev"];

                // The first command makes the node open its connection, which Accept takes.
                App.Run("node_command: tcpdev|hello|addcr");
                using TcpClient client = Accept(server);
                Assert.Equal("hello\r\n", Read(client));
                // The device's ACK reply starts the macro whose step was added under ACK.
                client.GetStream().Write(Bytes("ACK"), 0, 3);
                Assert.True(App.Logged("User Message : tcp acknowledged"));
                Assert.Contains("Macro Triggered: ACK", App.Log);

                // A second command that the device leaves unanswered.
                App.Run("node_command: tcpdev|status");
                Assert.True(App.WaitFor(() => node.Status == "Command Timeout", 8000));
            }
            finally
            {
                // Stopped in finally so the port is released even when an assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void TcpNodeReconnectsAfterThePeerResets()
        {
            TcpListener server = new(IPAddress.Loopback, 47041);
            server.Start();
            try
            {
                App.Run("new_node: resetdev|Device|127.0.0.1|47041|tcp");
                NetworkNode node = (NetworkNode)Node.ShowNodes["resetdev"];

                App.Run("node_command: resetdev|first");
                TcpClient client = Accept(server);
                Assert.Equal("first", Read(client));
                // Linger on with a zero timeout makes Close reset the connection instead of
                // closing it in order.
                client.LingerState = new LingerOption(true, 0);
                client.Close();
                // This command meets the reset connection, so Status reads Connection Errored Out.
                // The next command opens a new connection, which Accept takes.
                App.Run("node_command: resetdev|lost");
                Assert.True(App.WaitFor(() => node.Status == "Connection Errored Out"));
                App.Run("node_command: resetdev|again");
                using TcpClient next = Accept(server);

                Assert.Equal("again", Read(next));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NodeMacrosRunStopAndClear()
        {
            // Nothing listens on 47050; the node only holds macros.
            App.Run("new_node: mac|Device|127.0.0.1|47050");
            App.Run("node_macrocreate: mac|go|Go");
            // Steps are added under Go and under go. One run of Go is expected to yield both, the
            // 0 ms step before the 300 ms step.
            App.Run("node_macroadd: mac|Go|300::message: go late");
            App.Run("node_macroadd: mac|go|0::message: go early");
            App.Run("node_macroadd: mac|slow|1000::message: slow done");
            App.Run("node_macroadd: mac|cleared::message: cleared ran");
            App.Run("node_macroadd: mac|halt::message: before halt");
            // #halt ends the macro, so the step added after it never runs.
            App.Run("node_macroadd: mac|halt::#halt");
            App.Run("node_macroadd: mac|halt::message: after halt");
            // #jump:5 finds no step to land on and is logged as past the last event; the step
            // after it is skipped.
            App.Run("node_macroadd: mac|jump::#jump:5");
            App.Run("node_macroadd: mac|jump::message: after jump");

            App.Run("node_macrorun: mac|Go");
            App.Run("node_macrorun: mac|slow");
            // Stops the 1000 ms step before its time is up.
            App.Run("node_macrostop: mac|slow");
            App.Run("node_macroclear: mac|cleared");
            // The cleared macro is run after the clear and logs nothing.
            App.Run("node_macrorun: mac|cleared");
            App.Run("node_macrorun: mac|halt");
            App.Run("node_macrorun: mac|jump");

            Assert.True(App.Logged("User Message : go late"));
            Assert.True(App.Log.IndexOf("User Message : go early") < App.Log.IndexOf("User Message : go late"));
            // Waits past the slow step's 1000 ms, so its absence shows it was stopped.
            Thread.Sleep(1200);
            Assert.DoesNotContain("User Message : slow done", App.Log);
            Assert.DoesNotContain("User Message : cleared ran", App.Log);
            Assert.Contains("User Message : before halt", App.Log);
            Assert.DoesNotContain("User Message : after halt", App.Log);
            Assert.Contains("Can't start event jumppast last event", App.Log);
            Assert.DoesNotContain("User Message : after jump", App.Log);
            Assert.Contains("Node mac stopped Macro slow", App.Log);
        }

        [Fact]
        public void PayloadsStartMacrosOrGoToTheMaster()
        {
            using Peer master = new(53000);
            App.Run("new_master: 127.0.0.1");
            App.Run("new_listenport: 47051");
            App.Run("new_node: kiosk|Device|127.0.0.1|47051");
            // The payload pressed matches this macro and runs it.
            App.Run("node_macroadd: kiosk|pressed::message: kiosk pressed");
            using Peer kiosk = new(0);

            kiosk.SendUntil("pressed", 47051, () => App.Log.Contains("User Message : kiosk pressed"));
            // An unmatched payload goes to the master as /cue/kiosk_unknown/start, with node name
            // and payload joined by an underscore.
            kiosk.Send("unknown", 47051);

            Assert.Contains("/cue/kiosk_unknown/start", master.ReceiveContaining("kiosk_unknown"));
        }

        [Fact]
        public void MacroDirectivesHaltAndJump()
        {
            App.Run("new_zone: dz|Test");
            App.Run("new_variable: dz.count");
            App.Run("set: dz.count|0");
            App.Run("new_variable: dz.flag");
            App.Run("set: dz.flag|stop");
            App.Run("new_node: dirnode|Device|127.0.0.1|47052");
            // Steps are written as macro|delay::command. #jump: 300 is expected to skip the 200
            // step and land on the 300 one, and #haltif halts while dz.flag=stop holds. Worked for
            // looper: count goes from 0 to 1 and 1<3 jumps back, then 2 jumps back, then at 3 the
            // test 3<3 fails, so count ends at 3.
            foreach (string add in new[]
            {
                "halter|0::message: halt before", "halter|100::#halt", "halter|200::message: halt after",
                "haltifer|0::message: haltif before", "haltifer|100::#haltif: dz.flag=stop", "haltifer|200::message: haltif after",
                "jumper|0::message: jump start", "jumper|100::#jump: 300", "jumper|200::message: jump skipped", "jumper|300::message: jump landed",
                "looper|0::increment: dz.count|1", "looper|200::#jumpif: 0|dz.count<3",
                "bad|0::#jump: soon", "bad|0::#wander",
            })
            {
                App.Run("node_macroadd: dirnode|" + add);
            }

            // The five macros are started one after another.
            foreach (string macro in new[] { "halter", "haltifer", "jumper", "looper", "bad" }) App.Run("node_macrorun: dirnode|" + macro);

            Assert.True(App.Logged("User Message : jump landed"));
            // Waits until none of the node's macros is running, then pauses further before the
            // count is read.
            Assert.True(App.WaitFor(() => !Node.ShowNodes["dirnode"].Macros.Any(m => m.IsRunning)));
            Thread.Sleep(300);
            Assert.Equal("3", App.Variable("dz.count").Value);
            foreach (string line in new[] { "halt before", "haltif before", "jump start" }) Assert.Contains("User Message : " + line, App.Log);
            foreach (string line in new[] { "halt after", "haltif after", "jump skipped" }) Assert.DoesNotContain("User Message : " + line, App.Log);
            // Both bad steps are reported along with the macro's name.
            Assert.Contains("Badly formatted parser directive #jump in macro :bad", App.Log);
            Assert.Contains("Unidentified parser directive #wander in macro :bad", App.Log);
        }

        [Fact]
        public void OscSetsVariables()
        {
            App.Run("new_listenport: 47060");
            App.Run("new_node: oscdev|Device|127.0.0.1|47060");
            App.Run("new_zone: oz|Test");
            App.Run("new_variable: oz.text");
            App.Run("new_variable: oz.whole");
            App.Run("new_variable: oz.real");
            using Peer device = new(0);

            // /wintermute/zone/variable sets that variable from the argument, whether it is s, i
            // or f. The first packet is resent until hello is seen.
            device.SendUntil(Osc("/wintermute/oz/text", 's', Bytes("hello")), 47060, () => App.Variable("oz.text").Value == "hello");
            device.Send(Osc("/wintermute/oz/whole", 'i', BigEndian(BitConverter.GetBytes(42))), 47060);
            device.Send(Osc("/wintermute/oz/real", 'f', BigEndian(BitConverter.GetBytes(1.5f))), 47060);
            // A different address prefix is refused with a Bad or unexpected OSC line, and oz.text
            // keeps hello.
            device.Send(Osc("/elsewhere/oz/text", 's', Bytes("ignored")), 47060);

            // 42 and 1.5 are expected back as the texts 42 and 1.5.
            Assert.True(App.WaitFor(() => App.Variable("oz.whole").Value == "42" && App.Variable("oz.real").Value == "1.5"));
            Assert.True(App.Logged("Bad or unexpected OSC detected"));
            Assert.Equal("hello", App.Variable("oz.text").Value);
        }

        [Fact]
        public void ListenPortsAndPingIgnores()
        {
            App.Run("new_listenport: 47070");
            // Adding the same port a second time is logged as already listening.
            App.Run("new_listenport: 47070");
            App.Run("new_listenport: 80");
            App.Run("ping_timeout: soon");
            // With ExclusiveAddressUse, the socket bound to 47071 keeps the program's listener
            // from binding there, so UDP port errored out is logged.
            using (UdpClient taken = new() { ExclusiveAddressUse = true })
            {
                taken.Client.Bind(new IPEndPoint(IPAddress.Any, 47071));
                App.Run("new_listenport: 47071");
                Assert.True(App.Logged("UDP port errored out"));
            }
            using Peer stranger = new(0);
            // A sender that matches no node is logged with its address.
            stranger.SendUntil("who am i", 47070, () => App.Log.Contains("UDP received from unknown node: 127.0.0.1"));

            App.Run("ping_ignore: 127.0.0.1");
            Thread.Sleep(300);
            // Unknown-node lines are counted before and after one more send, with pauses for
            // output to land; ping_ignore must leave the count unchanged.
            int before = App.Log.Split('\n').Count(l => l.Contains("unknown node"));
            stranger.Send("who am i", 47070);
            Thread.Sleep(500);
            int after = App.Log.Split('\n').Count(l => l.Contains("unknown node"));
            // Removed directly so later tests see unknown senders logged again.
            UdpListener.PingIgnores.Remove(IPAddress.Parse("127.0.0.1"));

            Assert.Equal(before, after);
            Assert.Contains("Port 47070 already listening", App.Log);
            Assert.Contains("Not able to add listen port: 80", App.Log);
            Assert.Contains("Syntax error - soon", App.Log);
        }

        [Fact]
        public void RemotePanelIsSetUp()
        {
            using Peer panel = new(47080);
            // The Peer at 47080 stands in for the panel. setpage before remotesetup is refused, as
            // asserted below.
            App.Run("new_node: rpanel|Remote|127.0.0.1|47080");
            App.Run("node_setpage: rpanel|1");
            App.Run("node_remotesetup: rpanel|2|3|2");
            // Each command maps to the one packet the panel receives. Fields are joined by " | ",
            // and the live flag turns the cue into %%cue6.
            Dictionary<string, string> sent = new()
            {
                { "node_buttoncue: rpanel|0|1|Go|Red|cue5", "remote_buttoncue: 0 | 1 | Go | Red | cue5" },
                { "node_buttoncue: rpanel|1|2|Live|Green|live|cue6", "remote_buttoncue: 1 | 2 | Live | Green | %%cue6" },
                { "node_buttoncommand: rpanel|0|2|Msg|Blue::message: from button", "remote_buttoncommand: 0 | 2 | Msg | Blue :: message: from button" },
                { "reset_remotes:", "remote_reset: rpanel | 2 | 3 | 2" },
                { "node_addpage: rpanel|Main|double|zoneA|zoneB", "remote_addpage: Main | double | zoneA | zoneB" },
                { "node_addimage: rpanel|logo|/img/logo.png|0,0,10,10", "remote_addimage: logo | /img/logo.png | 0,0,10,10" },
                { "node_setpage: rpanel|1", "remote_setpage: 1" },
                { "node_lockout: rpanel|on", "remote_lockout: on" },
                { "node_setuifonts: rpanel|20|12|14|10", "remote_setuifonts: 20|12|14|10" },
                { "node_setuiheights: rpanel|40|80", "remote_setuiheights: 40|80" },
                { "node_currenttimer: rpanel|foyer", "remote_currenttimer:foyer" },
                { "node_buttoncue: rpanel|0|5|Five|Blue|cue7", "remote_buttoncue: 0 | 5 | Five | Blue | cue7" },
            };

            foreach (KeyValuePair<string, string> s in sent)
            {
                App.Run(s.Key);
                // Each reply is awaited before the next command, and other packets are passed
                // over.
                Assert.Equal(s.Value, panel.ReceiveContaining("remote_"));
            }
            // A double page with one zone, an image with three numbers and button 6 are refused,
            // while button 5 went through above.
            App.Run("node_addpage: rpanel|Bad|double|zoneA");
            App.Run("node_addimage: rpanel|bad|/img/bad.png|0,0,10");
            App.Run("node_buttoncue: rpanel|0|6|Six|Blue|cue8");

            Assert.True(App.Logged("Remote node rpanel not found to set page"));
            Assert.Contains("Cannot add page Bad to Remote node rpanel", App.Log);
            Assert.Contains("Cannot add image bad to Remote node rpanel", App.Log);
            Assert.Contains("Error adding button to rpanel", App.Log);
        }

        [Fact]
        public void RemotePanelCommandsAreRun()
        {
            // Reset so the flow holds only the group from flow_init, which changegroup and
            // emptygroup alter below.
            App.Reset();
            using Peer master = new(53000);
            App.Run("new_master: 127.0.0.1");
            App.Run("new_showzone: gz|1|1");
            App.Run("flow_init: 10:00|5|Red,Blue");
            App.Run("new_chat: panelchat");
            App.Run("new_listenport: 47082");
            App.Run("new_node: rp2|Remote|127.0.0.1|47082");
            using Peer panel = new(0);
            // Commands go to 47082 as a panel's @wm_ packets.
            void Send(string command) => panel.Send(command, 47082);

            panel.SendUntil("@wm_echo:hello there", 47082, () => App.Log.Contains("ECHO: hello there"));
            // Before node_remotesetup the node is refused setup.
            Send("@wm_requestsetup:");
            Assert.True(App.Logged("not set up to be a remote or has not been init'd"));
            App.Run("node_remotesetup: rp2|1|2|2");
            // @wm_runcommand runs only commands placed on a button. This one runs, and not on a
            // button is refused as not whitelisted.
            App.Run("node_buttoncommand: rp2|0|1|Msg|Blue|live::message: panel command");
            Send("@wm_requestreset:");
            Assert.True(App.Logged("reset requeseted"));
            Send("@wm_requestsetup:");
            Assert.True(App.Logged("rp2setup requested"));
            // %%cue8 reaches the master as cue8.
            Send("@wm_sendcue:%%cue8");
            Assert.Contains("/cue/cue8/start", master.ReceiveContaining("cue8"));
            Send("@wm_runcommand:%%message: panel command");
            Assert.True(App.Logged("User Message : panel command"));
            Send("@wm_runcommand:%%message: not on a button");
            Assert.True(App.Logged("Command not whitelisted - message: not on a button"));
            // The chat line lands in panelchat, tagged with rp2 [.
            Send("@wm_chat:panelchat|hi from panel");
            Assert.True(App.WaitFor(() => LogChannel.FindChat("panelchat")?.GetText(10, 5, false).Contains("hi from panel") == true));
            // Red-10:00 becomes Green at 10:30 with #4. emptygroup names the group by colour and
            // time, and the flow then reads empty.
            Send("@wm_changegroup:Red-10:00|Green|10:30|4");
            Assert.True(App.WaitFor(() => Flow.FlowString == "Green-10:30#4"));
            Send("@wm_emptygroup:Green-10:30");
            Assert.True(App.WaitFor(() => Flow.FlowString == "empty"));
            Send("@wm_changegroup:Nope-1|Green|10:30|4");
            Send("@wm_bogus");

            Assert.True(App.Logged("Group Nope-1 not found to set params"));
            Assert.True(App.Logged("Unidetified command - @wm_bogus"));
            Assert.Contains("rp2 [", LogChannel.FindChat("panelchat").GetText(10, 5, false));
        }

        [Fact]
        public void RemoteBeaconBroadcastsFlowTimersAndChat()
        {
            App.Reset();
            App.Run("new_showzone: bz|1|2");
            App.Run("flow_init: 10:00|5|Red,Blue");
            App.Run("init_remotes: 47081|127.0.0.1");
            using Peer beacon = new(47081);
            App.Run("timer_start:");
            App.Run("new_chat: beaconchat");
            App.Run("new_listenport: 47083");
            App.Run("new_node: rp3|Remote|127.0.0.1|47083");

            Assert.True(App.WaitFor(() => LogChannel.ChatChannels.Any(c => c.Name == "beaconchat")));

            App.Run("message_chat: beaconchat|to the beacon");
            // message_chat sends the channel's whole text to the beacon, from its Start line
            // onward.
            Assert.StartsWith("remote_chat:beaconchat|Start: beaconchat", beacon.ReceiveContaining("to the beacon"));
            using Peer panel = new(0);
            // A panel's request for a chat makes the beacon resend that channel.
            panel.Send("@wm_requestchat:beaconchat", 47083);
            Assert.Contains("to the beacon", beacon.ReceiveContaining("remote_chat:beaconchat"));
            // A second init is refused as already configured.
            App.Run("init_remotes: 47081|127.0.0.1");

            Assert.Matches(@"^remote_tick:timers\|(.*\|)?flow,00:00:", beacon.ReceiveContaining("remote_tick"));
            // The overview carries the init's step and colours, followed by the flow string.
            Assert.Equal("remote_overview:5|Red,Blue|Blue-10:05#0,Red-10:00#0", beacon.ReceiveContaining("remote_overview"));
            Assert.True(App.Logged("remote broadcast beacon already configured"));
            // Stopped so the flow timer doesn't run on into later tests.
            App.Run("timer_stop:");
        }

        [Fact]
        public void IocoreCommandsReachTheDevice()
        {
            using Peer io = new(47090);
            App.Run("new_node: io|Iocore|127.0.0.1|47090");
            // Packets are sorted, since the order of a colour's three channel writes isn't
            // checked.
            string[] Receive(int n) => Enumerable.Range(0, n).Select(i => io.Receive()).OrderBy(s => s).ToArray();

            // on and off go out as gpo=1 and gpo=0.
            App.Run("iocore_gpo: io|3|on");
            Assert.Equal("core-gpo-3=1", io.Receive());
            App.Run("iocore_gpo: io|3|off");
            Assert.Equal("core-gpo-3=0", io.Receive());
            // With a time, the output goes on and then off.
            App.Run("iocore_gpo: io|4|on|200");
            Assert.Equal(new[] { "core-gpo-4=1", "core-gpo-4=0" }, new[] { io.Receive(), io.Receive() });
            App.Run("iocore_dmx: io|10|255");
            Assert.Equal("core-dmx-10=255", io.Receive());
            // warm spreads 255, 180 and 100 over three channels starting at channel 1.
            App.Run("iocore_alias: warm|255|180|100");
            App.Run("iocore_colour: io|1|warm");
            Assert.Equal(new[] { "core-dmx-1=255", "core-dmx-2=180", "core-dmx-3=100" }, Receive(3));
            // Alias names ignore case. 0.5 scales each value and drops the fraction: 255 gives
            // 127, 180 gives 90 and 100 gives 50.
            App.Run("iocore_colour: io|1|WARM|0.5");
            Assert.Equal(new[] { "core-dmx-1=127", "core-dmx-2=90", "core-dmx-3=50" }, Receive(3));
            // Red writes 255, 0 and 0 starting at channel 4.
            App.Run("iocore_colour: io|4|Red");
            Assert.Equal(new[] { "core-dmx-4=255", "core-dmx-5=0", "core-dmx-6=0" }, Receive(3));
            // 256 is above DMX's 255 and is refused.
            App.Run("iocore_dmx: io|10|256");
            App.Run("iocore_gpo: ghost|1|on");

            Assert.True(App.Logged("Syntax error - io|10|256"));
            Assert.Contains("Remote node ghost not found to set GPO", App.Log);
        }

        [Fact]
        public void ChatChannelsAreWrittenResetAndFiled()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desktop);
            // Files land on the desktop named Wintermute Log [name], and old ones are deleted so
            // Single counts only this run's.
            foreach (string old in Directory.GetFiles(desktop, "Wintermute Log [stagechat]*").Concat(Directory.GetFiles(desktop, "Wintermute Log [Red-10*"))) File.Delete(old);
            App.Reset();
            App.Run("new_showzone: cz|1|1");
            App.Run("flow_init: 10:00|5|Red,Blue");
            // Each flow group gets a chat channel named after it.
            Assert.True(App.WaitFor(() => LogChannel.ChatChannels.Any(c => c.Name == "Red-10:00")));
            App.Run("write_chat: Red-10:00");
            // The colon is dropped in the file name: Red-10:00 becomes [Red-1000].
            Assert.Single(Directory.GetFiles(desktop, "Wintermute Log [Red-1000]*.txt"));
            App.Run("new_chat: stagechat");
            Assert.True(App.WaitFor(() => LogChannel.ChatChannels.Any(c => c.Name == "stagechat")));
            LogChannel chat = LogChannel.FindChat("stagechat");

            App.Run("message_chat: stagechat|places please");
            App.Run("write_chat: stagechat");
            // Listed before reset_chat runs.
            string[] files = Directory.GetFiles(desktop, "Wintermute Log [stagechat]*.txt");
            App.Run("reset_chat:");
            App.Run("message_chat: nochat|lost");
            App.Run("write_chat: nochat");

            Assert.Single(files);
            Assert.Contains("places please", File.ReadAllText(files[0]));
            // After reset_chat only the Start line remains.
            Assert.Equal("Start: stagechat" + Environment.NewLine, chat.GetText(10, 5, false));
            Assert.True(App.Logged("Chat channel nochat not found"));
            Assert.Contains("Couldn't find chat to write out - nochat", App.Log);
        }
    }
}
