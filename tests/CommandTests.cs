/*
 * Runs the program's command set end to end. App.Run hands each line to the local parser, and the
 * tests read the results back from zone and variable values, the flow and timer statics, the
 * system log, and UDP packets that a Peer catches on the master's port. All tests share one window
 * and its statics, so several start with App.Reset and pick zone and variable names of their own.
 * Logged polls the log until a text appears, which covers output written later. A plain
 * Log.Contains is used once an earlier wait has passed.
 */
using System.Windows.Forms;
using Xunit;

namespace Wintermute.Tests
{
    /// <summary>Zones, variables, the show flow, timers, setup files and the rest of the command set.</summary>
    public class CommandTests
    {
        [Fact]
        public void ZonesAndVariablesAreSetAndTested()
        {
            using Peer master = new(53000);
            App.Run("new_master: 127.0.0.1");
            App.Run("new_zone: lobby|Rooms");
            App.Run("new_showzone: stage|5|2");
            App.Run("new_variable: lobby.door");
            // This variable is declared with filter, and after being set to 10 the test expects it
            // to read 1, not 10.
            App.Run("new_variable: lobby.noise|filter");
            App.Run("new_variable: lobby.count");

            App.Run("set: lobby.door|open");
            // zone_status sets the zone's own value, which App.Variable("lobby") reads back as
            // busy. With log, it also writes the lobby.status line asserted below.
            App.Run("zone_status: lobby|busy|log");
            App.Run("set: lobby.count|5");
            // Worked: 5 plus 2 gives the 7 asserted below, and 7 also makes countcue's
            // lobby.count>7 false.
            App.Run("increment: lobby.count|2|log");
            App.Run("set: lobby.noise|10");
            App.Run("history: lobby");
            // A statement in brackets guards the command after it. Here the statement holds and
            // the message runs; on the next line it fails and only a Condition not met line is
            // logged.
            App.Run("(lobby.door=open) message: door is open");
            App.Run("(lobby.door=closed) message: door is closed");
            // zone_test sends the master /cue/<name>_true/start or /cue/<name>_false/start, as the
            // statement holds or fails: doorcue_true and countcue_false below.
            App.Run("zone_test: doorcue|lobby.door=open");
            App.Run("zone_test: countcue|lobby.count>7");

            Assert.Equal("busy", App.Variable("lobby").Value);
            Assert.Equal("7", App.Variable("lobby.count").Value);
            Assert.Equal("1", App.Variable("lobby.noise").Value);
            // new_showzone places the zone in the show flow.
            Assert.True(Zone.ShowZones["stage"].InShowFlow);
            Assert.Contains("lobby.status set to: busy at:", App.Log);
            Assert.True(App.Logged("User Message : door is open"));
            Assert.Contains("Condition not met for: message: door is closed", App.Log);
            Assert.Contains("/cue/doorcue_true/start", master.ReceiveContaining("doorcue"));
            Assert.Contains("/cue/countcue_false/start", master.ReceiveContaining("countcue"));
        }

        [Fact]
        public void StatementsCompareAsWritten()
        {
            App.Run("new_zone: rules|Test");
            App.Run("new_variable: rules.level");
            App.Run("new_variable: rules.tags");
            // Level 3 and the list red,blue are the values every statement below is tested
            // against.
            App.Run("set: rules.level|3");
            App.Run("set: rules.tags|red,blue");
            // Each statement maps to its expected outcome. < and > compare numbers strictly; !=
            // and =! both mean not equal; names ignore case; a word compared with > is false; ^
            // tests list membership, with !^ and ^! as its negations; a bar joins statements that
            // must all hold. Indexes, unknown zones and empty right sides are false.
            Dictionary<string, bool> statements = new()
            {
                { "rules.level<3", false }, { "rules.level<4", true }, { "rules.level>3", false }, { "rules.level>2", true },
                { "rules.level!=3", false }, { "rules.level=!4", true }, { "RULES.LEVEL=3", true }, { "rules.level>high", false },
                { "rules.tags^blue", true }, { "rules.tags!^blue", false }, { "rules.tags^!green", true },
                { "rules.level[0]=3", false }, { "nozone.level=3", false }, { "rules=", false }, { "rules.level>", false }, { "rules.tags^", false },
                { "rules.level=3|rules.tags^red", true }, { "rules.level=3|rules.tags^green", false },
            };

            // Each statement guards a message that quotes it, so the log shows which ones ran. The
            // trailing full stop keeps statement rules.level>. from matching inside statement
            // rules.level>3.
            foreach (string s in statements.Keys) App.Run("(" + s + ") message: statement " + s + ".");
            // Without its closing bracket the line is not run, and a Conditional Syntax Error is
            // logged instead.
            App.Run("(unclosed message: never");

            // This is awaited first; the loop below then reads the log once per statement.
            Assert.True(App.Logged("Conditional Syntax Error: (unclosed message: never"));
            foreach (KeyValuePair<string, bool> s in statements)
            {
                Assert.True(s.Value == App.Log.Contains("User Message : statement " + s.Key + "."), s.Key);
            }
        }

        [Fact]
        public void ShowFlowAdvancesAndReports()
        {
            // Clears the show left by other tests before this flow is built.
            App.Reset();
            // This runs before flow_init, so it only logs that the flow is not initialized.
            App.Run("flow_advance:");
            App.Run("new_showzone: foyer|1|1");
            App.Run("new_showzone: hall|2|2");
            App.Run("new_variable: hall.ready");
            App.Run("set: hall.ready|no");
            // flow_init takes a start time, a step in minutes and the group colours. Red at 10:00
            // with #0 fills the first slot and the rest read empty.
            App.Run("flow_init: 10:00|5|Red,Blue,Green");
            Assert.Equal("Red-10:00#0,empty,empty", Flow.FlowString);

            // Queues two tagged groups. flow_displayqueue then logs them as 1 : Purple-11:00#3 and
            // 2 : Orange-11:05@vip.
            App.Run("flow_enqueue: Purple-11:00#3|Orange-11:05@vip");
            App.Run("flow_displayqueue:");
            // AdvanceDebounce must be back at zero before an advance; the flow tests wait for this
            // each time.
            Assert.True(App.WaitFor(() => Flow.AdvanceDebounce == 0, 10000));
            // The queued Purple group enters ahead of the next colour, Red moves to the second
            // slot, and the command after :: runs.
            App.Run("flow_tryadvance: live::message: went live");
            Assert.True(App.WaitFor(() => Flow.FlowString == "Purple-11:00#3,Red-10:00#0,empty"));
            App.Run("flow_tryadvance: check::message: checked ok");

            // hall.ready is still no, so this condition holds hall back.
            App.Run("zone_flowcondition: hall|hall.ready=yes");
            // With hall's condition unmet, the command after the second :: runs instead of the
            // first: else ran is logged and never is not.
            App.Run("flow_tryadvance: check::message: never::message: else ran");
            // In wait mode hall is left waiting. Setting hall.ready to yes on the next line
            // releases it, which runs the message and moves Red from the second slot to the third.
            App.Run("flow_trysingle: hall|wait::message: hall moved");
            Assert.True(Zone.ShowZones["hall"].WaitingToAdvance);
            App.Run("set: hall.ready|yes");
            Assert.True(App.Logged("User Message : hall moved"));
            Assert.Equal("Purple-11:00#3,empty,Red-10:00#0", Flow.FlowString);

            // Orange is still queued at this point; GroupQueue is asserted empty afterwards.
            App.Run("flow_dequeue:");
            // Logs one line per show zone with its index and group, such as 0: foyer (index 1) -
            // Purple-11:00.
            App.Run("flow_overview:");
            // The flow string has three slots, so 2 is accepted and 3 is refused as outside the
            // flow.
            App.Run("flow_clockref: 2");
            App.Run("flow_clockref: 3");
            App.Run("zone_resetconditions: hall");

            Assert.Empty(Flow.GroupQueue);
            // A tag whose colour is Nocolour is expected not to parse.
            Assert.False(Group.TryParseFlowTag("Nocolour-11:10#2", out _));
            Assert.Empty(Zone.ShowZones["hall"].FlowConditions);
            Assert.True(App.Logged("User Message : else ran"));
            foreach (string line in new[]
            {
                "Show flow not initialized for advance", "1 : Purple-11:00#3", "2 : Orange-11:05@vip", "User Message : went live",
                "User Message : checked ok", "0: foyer (index 1) - Purple-11:00", "1: hall (index 2)", "Flow Clock Ref set to 2",
                "Cannot set flow clock ref outside bounds of flow",
            })
            {
                Assert.True(App.Logged(line), line);
            }
            Assert.DoesNotContain("User Message : never", App.Log);
        }

        [Fact]
        public void TimersRunPauseAndStop()
        {
            // Reset and timer_stop come first so the flow timer starts from a stopped zero
            // reading.
            App.Reset();
            App.Run("timer_stop:");
            App.Run("new_showzone: clockzone|1|1");
            // This node is only used to run text through NodeCommand. Tags such as [time] and
            // [timers] are expanded into its Packet, and Time returns that text.
            NetworkNode node = new("timers", "Test", System.Net.IPAddress.Loopback, 47020, false, false, false, false, false);
            string Time(string text) => System.Text.Encoding.ASCII.GetString(new NodeCommand(node, text, false, 0, true).Packet);
            // A stopped flow timer expands [time] to not running.
            Assert.Equal("not running", Time("[time]"));

            App.Run("timer_start:");
            // The timer starts from zero, so any other reading shows it is running.
            Assert.True(App.WaitFor(() => Flow.FlowTimer.GetTime() != "00:00:00:00"));
            // While paused, two readings taken 200 ms apart must match.
            App.Run("flow_pause:");
            string paused = Flow.FlowTimer.GetTime();
            Thread.Sleep(200);
            Assert.Equal(paused, Flow.FlowTimer.GetTime());
            App.Run("timer_resume:");
            Assert.True(App.WaitFor(() => Flow.FlowTimer.GetTime() != paused));
            // timer_pause followed by flow_resume leaves the timer unpaused, so both commands act
            // on FlowTimer.
            App.Run("timer_pause:");
            App.Run("flow_resume:");
            Assert.False(Flow.FlowTimer.Paused);
            Assert.StartsWith("00:00:0", Time("[time]"));
            // [timers] expands to the node's name followed by name,time entries, here with flow
            // first.
            Assert.StartsWith("timers|flow,00:00:0", Time("[timers]"));
            // Stopping resets the reading to zero, which pausing does not.
            App.Run("flow_stop:");
            Assert.Equal("00:00:00:00", Flow.FlowTimer.GetTime());
            // An argument the command cannot read is logged as Syntax error - now.
            App.Run("timer_start: now");

            Zone zone = Zone.ShowZones["clockzone"];
            // These four numbers start the zone timer at a reading that begins 00:01:30.
            App.Run("zone_timerstart: clockzone|0|1|30|0");
            Assert.StartsWith("00:01:30", zone.ZoneTimer.GetTime());
            App.Run("zone_timerpause: clockzone");
            Assert.True(zone.ZoneTimer.Paused);
            App.Run("zone_timerresume: clockzone");
            Assert.False(zone.ZoneTimer.Paused);
            TreeView tree = App.Control<TreeView>("showTree");
            // The zone's tree node text shows its timer in braces; it is read on the UI thread
            // while the timer runs.
            Assert.True(App.WaitFor(() => App.OnUi(() => zone.UITreeNode?.Text.StartsWith("( ) {00:01:3") == true)));
            App.Run("zone_timerstop: clockzone");
            Assert.False(zone.ZoneTimer.Running);
            // With no time given, the command restarts the zone timer.
            App.Run("zone_timerstart: clockzone");
            Assert.True(zone.ZoneTimer.Running);
            App.Run("zone_timerstart: nozone");
            // Worked: with a 23:45 start and 10-minute steps, clock ref 0 and one advance, the
            // clock entry is expected to read 23:55, the start plus one step.
            App.Run("flow_init: 23:45|10|Teal,Olive");
            App.Run("flow_clockref: 0");
            Assert.True(App.WaitFor(() => Flow.AdvanceDebounce == 0, 10000));
            App.Run("flow_advance:");
            Assert.True(App.WaitFor(() => Time("[timers]").Contains("clock,23:55:0")), Time("[timers]"));

            Assert.True(App.Logged("Syntax error - now"));
            Assert.Contains("Show Zone nozone not found to start timer", App.Log);
        }

        [Fact]
        public void SetupFilesAreRecordedAndReplayed()
        {
            // App.Run sets the good licence. The test then waits for a listener on 53001, since
            // the setup commands are sent there.
            App.Run("message: licence on");
            Assert.True(App.WaitFor(() => UdpListener.Listeners.Any(l => l.ListenPort == 53001)));
            string path = Application.UserAppDataPath + "/showsetup.txt";
            // Removes the file left by an earlier run so the content check sees only this run's
            // lines.
            File.Delete(path);
            using Peer qlab = new(0);
            // A Peer on port 0 gets a free port from the system. setup_start switches the listener
            // to recording and is resent until WritingSetupCommands is seen.
            qlab.SendUntil("setup_start:", 53001, () => UdpListener.WritingSetupCommands);

            // One packet carries the commands, split by newlines. The lines before setup_end go
            // into the file it names, showsetup.txt; setup_end itself is not written.
            qlab.Send("do_reset:\nnew_zone: setupzone|Rooms\nnew_variable: setupzone.v\nsetup_end: showsetup", 53001);

            Assert.True(App.WaitFor(() => !UdpListener.WritingSetupCommands && !Form1.DoReset));
            Assert.Equal(new[] { "do_reset:", "new_zone: setupzone|Rooms", "new_variable: setupzone.v" }, File.ReadAllLines(path));
            // The file is replayed twice, and each replay removes strayzone and leaves setupzone.v
            // reading not set, so replays repeat.
            for (int read = 0; read < 2; read++)
            {
                App.Run("new_zone: strayzone|Rooms");
                App.Run("set: setupzone.v|changed");
                App.Run("setup_read: showsetup");
                Assert.False(Zone.ShowZones.ContainsKey("strayzone"));
                Assert.Equal("not set", App.Variable("setupzone.v").Value);
            }
        }

        [Fact]
        public void DebugFileHoldsQlabPackets()
        {
            App.Run("message: licence on");
            using Peer qlab = new(0);
            // Resent until the message is logged, so the packets below are not lost to a port that
            // is still binding.
            qlab.SendUntil("message: listener up", 53001, () => App.Log.Contains("User Message : listener up"));

            // Recording starts here; the debug_end sent from the Peer ends it and logs Debug
            // Ended.
            App.Run("debug_start:");
            qlab.Send("message: packet one", 53001);
            qlab.Send("debug_end:", 53001);

            Assert.True(App.Logged("Debug Ended"));
            // The recorded line carries the packet's length: message: packet one is 19 characters.
            Assert.Contains("19 : message: packet one : parsed  1", File.ReadAllText(Application.UserAppDataPath + "/debug.txt"));
        }

        [Fact]
        public void OtherCommandsAnswerInTheLog()
        {
            App.Run("message: plain note");
            // node_socket is answered only with a deprecation line.
            App.Run("node_socket: lamp|9000|split");
            App.Run("no_such_command: 1");

            foreach (string line in new[] { "User Message : plain note", "Node Socket is deprecated", "Unidentified command: no_such_command" })
            {
                Assert.True(App.Logged(line), line);
            }
        }

        [Fact]
        public void RefusedFlowInitLeavesTheFlow()
        {
            App.Reset();
            App.Run("new_showzone: keepzone|1|1");
            // Accepted: one show zone, a start at 18:00 and 5-minute steps.
            App.Run("flow_init: 18:00|5|Red,Lime,Blue");
            // Refused while the flow above stands, so the advance below still follows the 18:00
            // flow.
            App.Run("flow_init: 06:00|1|Red");
            Assert.True(App.WaitFor(() => Flow.AdvanceDebounce == 0, 10000));

            App.Run("flow_advance:");

            // Worked: 18:00 plus one 5-minute step gives Lime-18:05#0.
            Assert.True(App.WaitFor(() => Flow.FlowString != "Red-18:00#0"));
            Assert.Equal("Lime-18:05#0", Flow.FlowString);
            Assert.True(App.Logged("Flow Init Failed - 06:00|1|Red"));
        }

        [Fact]
        public void BadParametersAndMissingTargetsAreLogged()
        {
            App.Run("new_zone: errzone|Test");
            App.Run("new_variable: errzone.word");
            // The value abc makes the increment in the table fail as not an integer.
            App.Run("set: errzone.word|abc");
            App.Run("new_node: errnode|Test|127.0.0.1|47021");
            // Creates macro T on errnode, so the same command in the table fails as a duplicate.
            App.Run("node_macrocreate: errnode|t|T");
            // Each command maps to the log text it must produce, matched exactly as the program
            // writes it.
            Dictionary<string, string> answers = new()
            {
                { "message:", "Syntax error - " },
                { "new_zone: onlyname", "Syntax error - onlyname" },
                { "new_showzone: deep|one|2", "Syntax error - deep|one|2" },
                { "new_zone: errzone|Test", "Failed to add Zone - errzone" },
                { "new_variable: ghostzone.v", "Zone ghostzone not found to add variable v" },
                { "new_variable: nodot", "Syntax error - nodot" },
                { "set: ghostzone.v|1", "Varible ghostzone.v not found to set" },
                { "increment: errzone.word|1", "Variable errzone.word is not an integer" },
                { "trigger_add: ghostzone.v|5|rise::message: x", "Variable ghostzone.v not found to add trigger" },
                { "trigger_clear: ghostzone.v", "Varible ghostzone.v not found to clear trigger" },
                { "zone_flowcondition: ghostzone|a=b", "Zone ghostzone not found to add conditions" },
                { "zone_flowcondition: errzone|ghostzone.v=b", "Some flow conditions for Zone errzone" },
                { "zone_resetconditions: ghostzone", "Zone ghostzone not found to reset conditions" },
                { "history: ghostzone", "Zone or Variable ghostzone history not found" },
                { "zone_timerpause: errzone", "Show Zone errzone not found to pause timer" },
                { "flow_init: 10:00|5|Red,Nocolour", "Flow Init Failed - 10:00|5|Red,Nocolour" },
                { "flow_init: soon|5|Red,Blue", "Syntax error - soon|5|Red,Blue" },
                { "new_node: n|t|not-an-ip|1", "Syntax error - n|t|not-an-ip|1" },
                { "node_command: ghost|hi", "Node ghost not found for command" },
                { "node_cue: ghost|5", "Node ghost not found to for OSC Cue" },
                { "node_osc: errnode|noslash", "Unable to parse noslash as OSC Command" },
                { "node_setheader: errnode|x", "Syntax error - errnode|x" },
                { "node_macrocreate: errnode|t|T", "Node errnode already contains Macro T" },
                { "node_macrorun: errnode|none", "Node errnode Macro none not found to run" },
                { "node_macrostop: ghost", "Remote node ghost not found to stop Macros" },
                { "new_pingtarget: 127.0.0.1|x|msg|1", "Syntax error - 127.0.0.1|x|msg|1" },
                { "midi_attachtimer: noport|flow", "MIDI Port not found: noport" },
                { "deck_setkey: 1|GO|NotAColour", "Failed to set deck key 1" },
            };

            // All commands run before any check, so each check needs only a short 100 ms wait.
            foreach (string command in answers.Keys) App.Run(command);

            foreach (KeyValuePair<string, string> a in answers) Assert.True(App.Logged(a.Value, 100), a.Key);
        }
    }
}
