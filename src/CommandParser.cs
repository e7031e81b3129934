using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// Routes "name:params" text to handlers by name, and several names share one handler as
    /// aliases. Each handler returns a ParseResult carrying a success flag, a message and a level.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class CommandParser
    {
        //Dictionary of functions that can be called by name
        public readonly Dictionary<string, Func<String,ParseResult>> CommandDictionary;
        /// <summary>
        /// ParseRemoteCommand looks only in this table. Its handlers also receive the node the
        /// message came from.
        /// </summary>
        public readonly Dictionary<string, Func<NetworkNode,String,ParseResult>> RemoteDictionary;

        /// <summary>
        /// Prefixed to every log source this parser writes, as "Name : source".
        /// </summary>
        private readonly string Name;

        public CommandParser( string name )
        {
            Name = name;

            //Definition of dictionary calling functions by name
            CommandDictionary = new Dictionary<string, Func<String, ParseResult>>
            {
                //Command dictionary
                { "new_master", NewMaster },                    //Add IP addres for master Qlab (dedicated re-boot details)
                { "new_backup", NewBackup },                    //Add IP addres for backup Qlab (dedicated re-boot details)
                { "setup_start", SetupStart },                  //Start dumping console commands made to file
                { "setup_end", SetupEnd },                      //Write and close file for setup
                { "setup_read", SetupRead },                    //Read back setupfile
                { "debug_start", DebugStart },                  //Start debug log
                { "debug_end", DebugEnd },                      //End debug log
                { "timer_start", TimerStart },                  //Start the show flow timer
                { "timer_pause", TimerPause },                  //Pause the show flow timer
                { "timer_resume", TimerResume },                //Resume a paused show flow timer
                { "timer_stop", TimerStop },                    //Stop and reset the show flow timer
                { "flow_clockref", FlowClockRef },              //Set the reference group for the flow clock
                { "flow_init", FlowInit },                      //Set up the flow of the groups in the show
                { "flow_advance", FlowAdvance },                //Parse conditions and advance the show flow
                { "flow_tryadvance", FlowTryAdvance },          //Evaluate conditions and advance the show flow if possible and trigger cues (comma sep list accepted)
                { "flow_trysingle", FlowTrySingle },            //Evaluate conditions and advance the zone if possible and trigger cues (comma sep list accepted)
                { "flow_overview", FlowOverview },              //Output an overview of the flow internal vars to the log
                { "flow_pause", TimerPause },                   //Alias for Timer pause
                { "flow_resume", TimerResume },                 //Alias for Timer resume
                { "flow_stop", TimerStop },                     //Alias for timer stop
                { "flow_enqueue", FlowEnqueue },                //Add groups to the flow queue - a ordered list of priority groups that have been unexpectedly turned on
                { "flow_dequeue", FlowDequeue },                //dequeue all enqueued groups
                { "flow_displayqueue", FlowDisplayQueue },      //output list of current queue to log
                { "do_reset", DoReset },                        //Call reset condition to go back to first groups
                { "message", Message },                         //Output a message to the log
                { "new_listenport", NewListenPort },            //Add port for UDP listener
                { "new_pingtarget", NewPingTarget },            //Add IP address to ping
                { "ping_ignore", PingIgnore },                  //Add IP address to ping ignore list
                { "ping_timeout", PingTimeout },                //Set the amount of pings to fail before lockout
                { "new_node", NewNode },                        //Add a new node
                { "node_command", NodeCommand },                //Send a raw command to the target node (pipe to add CR to end if needed)
                { "node_sendhex", NodeSendHex },                //Send a hexadecimal command to the target node
                { "node_retarget", NodeRetarget },              //Change the target IP for a node
                { "node_setheader", NodeSetHeader },            //Set header characters for node status
                { "node_cue", NodeCue },                        //Trigger a Qlab cue via OSC to a node
                { "node_osc", NodeOsc },                        //Any other OSC command to a node
                { "node_statuscolour", NodeStatusColour },      //Set the colour and alert for status
                { "return_cue", ReturnCue },                    //Trigger a Qlab cue via OSC if it's the return journey
                { "node_socket", NodeSocket },                  //Deprecated tcp send socket
                { "zone_timerstart", ZoneTimerStart },          //Start a zone countdown timer
                { "zone_timerpause", ZoneTimerPause },          //Pause a zone countdown timer
                { "zone_timerresume", ZoneTimerResume },        //Resume a zone countdown timer
                { "zone_timerstop", ZoneTimerStop },            //End a zone countdown timer
                { "new_zone", NewZone },                        //Add a custom zone
                { "new_showzone", NewShowZone },                //Add a new normal zone
                { "zone_status", VariableSet },                 //Set the status message displayed on a zone
                { "zone_set", VariableSet },                    //alias of set variable
                { "variable_set", VariableSet },                //Set a variable
                { "variable_increment", VariableIncrement },    //Increment a variable (int type only)
                { "set", VariableSet },                         //alias of set variable
                { "increment", VariableIncrement },             //alias of variable increment
                { "zone_test", ZoneTest },                      //Write a variable flag to a cue ID
                { "zone_history", VaribleHistory},              //Output the value of a zone/variable to the log
                { "history", VaribleHistory},                   //Output the value of a zone/variable to the log
                { "new_variable", NewVariable },                //Add a new Variable
                { "trigger_add", VariableAddTrigger},           //Add a trigger function for a variable
                { "trigger_clear", VariableClearTrigger},       //Clear triggers for a variable
                { "zone_flowcondition", ZoneFlowCondition},     //Add conditions to the zone that determines whether the flow can advance
                { "zone_resetconditions", ZoneResetCondition},  //Reset the zone conditions
                { "midi_open", MidiOpen },                      //Open a midi out port (with name) for macros and attach
                { "midi_openin", MidiOpenIn },                  //Open a midi in port (with name) for macros
                { "midi_macroclear", MidiMacroClear },          //Clears a midi in parnet node of macros
                { "midi_macrocreate", MidiMacroCreate},         //Creates a midi listener macro
                { "midi_macroadd", MidiMacroAdd},               //Adds a command to a midi listner macro
                { "midi_list" , MidiList },                     //List available midi ports
                { "midi_lxmsc" , MidiLXMSC },                   //Send a LX console ID MSC command
                { "midi_noteon" , MidiNoteOn },                 //Send a midi note on
                { "midi_noteoff" , MidiNoteOff },               //Send a midi note off
                { "midi_sysex" , MidiSysex },                   //Send any arbitrary sysex
                { "midi_attachtimer" , MidiAttachTimer },       //Attach MTC output to a timer
                { "deck_setkey" , DeckSetKey },                 //Add a command to the deck for a button
                { "deck_makekey", DeckMakeKey},                 //Alias a key to a toggled zone state
                { "deck_macroclear", DeckMacroClear},           //Clear macro attached to deck key
                { "deck_macroadd", DeckMacroAdd},               //Add a command to a deck macro
                { "init_remotes", InitRemotes},                 //Set up remote system and available zones
                { "reset_remotes", ResetRemotes},               //send a reset to all remotes already registered
                { "node_remotesetup", NodeRemoteSetup},         //Set a network node up as a remote slave
                { "node_setuifonts", NodeSetUIFonts},           //Set UI fonts for a remote panel that has been parsed
                { "node_setuiheights", NodeSetUIHeights},       //Set UI Heights for remotes
                { "node_currenttimer", NodeCurrentTimer},       //Set remote time display
                { "node_buttoncue", NodeButtonCue},             //Add a button for the remote
                { "node_buttoncommand", NodeButtonCommand},     //Add a button with command
                { "node_addpage", NodeAddPage},                 //Add a new page to the remote panel with background colour
                { "node_setpage", NodeSetPage},                 //Change page on the remote
                { "node_lockout", NodeLockOut},                 //Lockout a remote
                { "node_addimage", NodeAddImage},               //Add an image to a remote panel
                { "iocore_gpo", IocoreGpo},                     //Turn ON/OFF or pulse a GPO on an Iocore device
                { "iocore_dmx", IocoreDmx},                     //Set a DMX level on an Iocore device
                { "iocore_colour", IocoreColour},               //Aliased DMX colour (RGB) with options to override a specific colour hex
                { "iocore_alias", IocoreAlias},                 //Create aliased colour
                { "node_macroadd", NodeMacroAdd},               //Add keyboard key to remote node
                { "node_macrorun", NodeMacroRun},               //Run a macro by name
                { "node_macroclear", NodeMacroClear},           //Clear macro attached to node key
                { "node_macrostop", NodeMacroStop},             //Stop any macro with this name
                { "node_macrocreate", NodeMacroCreate},         //Attach a macro to a node
                { "new_chat", NewChat},                         //Create a new chat channel for display on the remote UIs
                { "reset_chat", ResetChat},                     //Clear and reset all chat channels
                { "message_chat", MessageChat},                 //Message a local chat channel
                { "write_chat", WriteChat},                     //Write out a chat to a text file
            };
            //Dictionary entries for remote commands - command/prms
            RemoteDictionary = new Dictionary<string, Func<NetworkNode, String, ParseResult>>
            {
                { "@wm_requestreset" , WMRequestReset },
                { "@wm_requestsetup" , WMRequestSetup },
                { "@wm_sendcue" , WMSendCue },
                { "@wm_runcommand", WMRunCommand },
                { "@wm_chat", WMChat },
                { "@wm_requestchat", WMRequestChat},
                { "@wm_changegroup", WMChangeGroup},
                { "@wm_emptygroup", WMEmptyGroup},
                { "@wm_echo", WMEcho},
            };
        }

        //Parses a command string into lower command and parametre before looking up command in tables and executing it
        public void ParseCommand(string payload, string source)
        {
            List<string> CommandSplit;
            List<string> FlowConditions;
            string Prms;
            Func<String, ParseResult> OutVal;
            //Parse first level syntax for (input)
            if (payload.StartsWith("("))
            {
                // Only the first ")" divides the text, so brackets later in the command are left
                // alone. Any result other than two parts is logged and nothing runs.
                CommandSplit = Utils.DivideCommand(payload, ")", true);
                //Should always be two after split - only matches first close brace         
                if (CommandSplit.Count != 2)
                {
                    LogChannel.AddSystemLog("Conditional Syntax Error: " + payload, 0, Name + " : " + source);
                    return;
                }
                //First evaluate the conditions
                bool ExecuteCommand = true;
                string ConditionsString = CommandSplit[0];
                // Substring(1, …) drops only the leading "(". The rest is split on "|", and each
                // piece becomes a separate condition.
                FlowConditions = Utils.DivideCommand(ConditionsString.Substring(1, ConditionsString.Length - 1), "|", false);
                for (int i = 0; i < FlowConditions.Count; i++)
                {
                    // &= does not short-circuit, so every condition's ParseStatement runs even
                    // after one has failed. All of them must be true for the command to run, and
                    // an empty condition list leaves the flag true.
                    ExecuteCommand &= Utils.ParseStatement(FlowConditions[i]);
                }
                // On success the bracketed prefix is discarded and the remainder is parsed below
                // as an ordinary command. A failed condition is logged at level 5 and the command
                // is dropped.
                if (ExecuteCommand) { payload = CommandSplit[1]; } else { LogChannel.AddSystemLog("Condition not met for: " + CommandSplit[1], 5, Name + " : " + source); return; }
            }

            //Parse main command th command and parametres if present
            CommandSplit = Utils.DivideCommand(payload, ":", true);
            Prms = "";
            // Without a ":" the handler receives an empty string. Many handlers require exactly
            // that and reject any parameter text.
            if (CommandSplit.Count > 1) Prms = CommandSplit[1];
            // Only the command name is lowercased, to match the all-lowercase keys. Parameters
            // reach the handler with their case intact.
            if (CommandDictionary.TryGetValue(CommandSplit[0].ToLower(), out OutVal))
            {
                // The handler's whole ParseResult goes to the log, with the source tagged as "Name
                // : source".
                LogChannel.AddSystemLog(OutVal(Prms), Name + " : " + source);
            }
            else
            {
                //Not acommand we know about
                LogChannel.AddSystemLog("Unidentified command: " + CommandSplit[0], 0, Name + " : " + source);
            }
        }

        //Pasrses a remote command from a node - node is passed as parameter to add to sender
        public void ParseRemoteCommand(string payload, NetworkNode _node, string source)
        {
            //Parse main command th command and parametres if present
            List<string> CommandSplit = Utils.DivideCommand(payload, ":", true);
            string Prms = "";
            if (CommandSplit.Count > 1) Prms = CommandSplit[1];
            // Remote names are matched exactly as received, with no lowercasing. They must arrive
            // in the lowercase "@wm_" form of the keys.
            if (RemoteDictionary.TryGetValue(CommandSplit[0], out Func<NetworkNode,String,ParseResult>? OutVal))
            {
                ParseResult res = OutVal(_node, Prms);
                LogChannel.AddSystemLog(res.Message,res.Level,Name + " : " + source);
            }
            else
            {
                //Not acommand we know about
                LogChannel.AddSystemLog("Unidetified command - " + CommandSplit[0],0,_node.Name);
            }
        }

        //Command set definitions
        //=======================

        //Alter the main master qlab unit for re-boot commands
        private ParseResult NewMaster(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 1 && IPAddress.TryParse(SplitParms[0], out IPAddress parsedIP))
            {
                // The port is fixed at 53000. Each call replaces the master outright, and
                // ReturnCue, ZoneTest and WMSendCue send to whichever node is current.
                UdpListener.MasterNode = new NetworkNode("Master", "Master", parsedIP, 53000, false, false,false, false, false);
                return new ParseResult(true, "Qlab Master IP set to " + UdpListener.MasterNode.Ip.ToString(), 1);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Alter the backup qlab unit for rebbot commands
        private ParseResult NewBackup(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 1 && IPAddress.TryParse(SplitParms[0], out IPAddress parsedIP))
            {
                // The backup uses the same fixed port 53000 and replaces any earlier backup.
                UdpListener.BackupNode = new NetworkNode("Backup", "Backup", parsedIP, 53000, false, false, false, false, false);
                return new ParseResult(true, "Qlab Backup IP set to " + UdpListener.BackupNode.Ip.ToString(), 1);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Dump console commands to setup.txt - if file is being written, ignore
        private ParseResult SetupStart(String prms)
        {
            UdpListener.StartWritingSetupCommands();
            return new ParseResult(true, "Started wrting setup file", 1);
        }

        //End setup file writing
        private ParseResult SetupEnd(String prms)
        {
            // With no parameter the default base name is "wintermute"; setup_read uses the same
            // default.
            string nameString = "wintermute";
            if (prms != "")
            {
                nameString = prms;
            }
            UdpListener.EndWritingSetupCommands(nameString);
            return new ParseResult(true, "Finished wrting setup file", 1);
        }
        //Trigger the file's contents to be re-parsed in order
        private ParseResult SetupRead(String prms)
        {
            string nameString = "wintermute";
            if (prms != "")
            {
                nameString = prms;
            }
            UdpListener.ReadSetupCommands(nameString);
            return new ParseResult(true, "Executed contents of setup file", 1);
        }

        //Set up a debug log file
        private ParseResult DebugStart(String prms)
        {
            UdpListener.StartDebug();
            return new ParseResult(true, "Debug Started", 0);
        }

        //End debug log file and close 
        private ParseResult DebugEnd(String prms)
        {
            UdpListener.EndDebug();
            return new ParseResult(true, "Debug Ended", 0);
        }

        //Start the global stop/resume live flow timer
        private ParseResult TimerStart(String prms)
        {
            if (prms == "")
            {
                // Only FlowTimer starts here. Pause, resume and stop act on ClockTimer as well.
                Flow.FlowTimer.Start();
                return new ParseResult(true, "Timer Started" + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Pause the global live flow timer (net time ticking elapses from this point insteasd of stopped time)
        private ParseResult TimerPause(String prms)
        {
            // Any parameter text is refused. The flow_pause, flow_resume and flow_stop aliases
            // share these handlers.
            if (prms == "")
            {
                Flow.FlowTimer.Pause();
                Flow.ClockTimer.Pause();
                return new ParseResult(true, "Timer Paused" + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Resume the live flow timer with elapsed pause time (moves ticker forwards by the time paused)
        private ParseResult TimerResume(String prms)
        {
            if (prms == "")
            {
                Flow.FlowTimer.Resume();
                Flow.ClockTimer.Resume();
                return new ParseResult(true, "Timer Resumed" + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Stop the live flow timer and reset it
        private ParseResult TimerStop(String prms)
        {
            if (prms == "")
            {
                Flow.FlowTimer.Stop();
                Flow.ClockTimer.Stop();
                return new ParseResult(true, "Timer Stopped" + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Set the flow clock reference point (initialisation order of each group) - ignores bad commands
        private ParseResult FlowClockRef(String prms)
        {
            if (int.TryParse(prms, out int RefIndex))
            {
                // The index must satisfy 0 ≤ index < Flow.Count.
                if (RefIndex >= 0 && RefIndex < Flow.Count)
                {
                    Flow.ClockTimerRefPoint = RefIndex;
                    return new ParseResult(true, "Flow Clock Ref set to " + RefIndex, 3);
                }
                else
                {
                    return new ParseResult(false, "Cannot set flow clock ref outside bounds of flow", 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error setting clock ref - " + prms, 0);
            }
        }

        //Set up the show flow from three parameters - start, interval, delimted list    
        private ParseResult FlowInit(String prms)
        {
            // The format is start|interval|flow list. The start is parsed with the current
            // culture's date format, and the list goes whole to Flow.Init, whose result decides
            // success.
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that the start date, interval and flow can be parsed and are of the right amount
            if (SplitParms.Count == 3 && DateTime.TryParse(SplitParms[0], out DateTime StartTime) && int.TryParse(SplitParms[1], out int Interval))
            {
                //Then attempt to son the initate the shiw flow and return the outcome
                if (Flow.Init(StartTime, Interval, SplitParms[2]))
                {
                    return new ParseResult(true, "Flow Initialised - " + prms, 1);
                }
                else
                {
                    return new ParseResult(false, "Flow Init Failed - " + prms, 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Enqueue groups to the to be queued 
        private ParseResult FlowEnqueue(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            foreach (String s in SplitParms)
            {
                // Groups are queued in the order given. Names are not checked against the flow,
                // and duplicates are kept.
                Flow.GroupQueue.Enqueue(s);
            }
            return new ParseResult(true, "Enqueued " + SplitParms.Count + " groups", 2);
        }

        //deueue all pending groups
        private ParseResult FlowDequeue(String prms)
        {
            Flow.GroupQueue.Clear();
            return new ParseResult(true, "Dequeued all groups", 2);

        }

        //Display queue to log
        private ParseResult FlowDisplayQueue(String prms)
        {
            int i = 0;
            foreach (string s in Flow.GroupQueue)
            {
                i++;
                LogChannel.AddSystemLog(i.ToString() + " : " + s, 0, "Sys");
            }
            return new ParseResult(true, "Displayed all groups to log", 5);
        }

        //Evaluate the state of each zone against expected and then advance the flow if valid
        private ParseResult FlowAdvance(String prms)
        {
            //Check that command is in correct format with no missing params
            if (prms == "")
            {
                //Next check that show has been set up
                if (!Flow.FlowSetupComplete)
                {
                    return new ParseResult(false, "Show flow not initialized for advance", 0);
                }
                else
                {
                    //If that's comple then check debouce is not recent
                    if (Flow.AdvanceDebounce == 0)
                    {
                        Flow.AdvanceDebounce = 50;
                        Flow.DoFlowAdvance = true;
                        return new ParseResult(true, "Flow Full Advance triggered", 3);
                    }
                    else
                    {
                        return new ParseResult(false, "Flow Full Advance not triggered - debounce!", 0);
                    }
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Evaluate the state of each zone against expected and then trigger specified command
        private ParseResult FlowTryAdvance(String prms)
        {
            //Check that show has been set up
            if (!Flow.FlowSetupComplete)
            {
                return new ParseResult(false, "Show flow not initialized for advance", 0);
            }

            //If a condition doesn't hold, queue the else command if there is one
            List<String> SplitParms = Utils.DivideCommand(prms, "::", false);
            if (SplitParms.Count == 2 || SplitParms.Count == 3)
            {
                //Check conditions for full advance then start it if OK
                if (Flow.QueryFullAdvance())
                {
                    //If result needs to be fed back to system, do this, then add else command if on
                    if (SplitParms[0].ToLower() == "live")
                    {
                        // The command is queued before the debounce check. It still runs when the
                        // advance itself is refused, so the log can say "not triggered" while the
                        // command has already been queued.
                        LocalCommandParser.QueueCommand(SplitParms[1]);
                        //Start the Flow Advance - unless in debounce period
                        if (Flow.AdvanceDebounce == 0)
                        {
                            // This is the same debounce as FlowAdvance. While AdvanceDebounce is
                            // non-zero a further advance is refused; a successful trigger sets it
                            // back to 50.
                            Flow.AdvanceDebounce = 50;
                            Flow.DoFlowAdvance = true;
                            return new ParseResult(true, "Flow Full Advance triggered", 3);
                        }
                        else
                        {
                            return new ParseResult(false, "Flow Full Advance not triggered - debounce!", 0);
                        }
                    }
                    else
                    {
                        //If result does not feed ti live flow, just run as if condition met
                        LocalCommandParser.QueueCommand(SplitParms[1]);
                        return new ParseResult(true, "Conditions met for full advance", 3);
                    }
                }
                else
                {
                    //Condition has not been met for advance
                    if (SplitParms.Count == 3)
                    {
                        LocalCommandParser.QueueCommand(SplitParms[2]);
                    }
                    return new ParseResult(true, "Conditions NOT met for full advance", 3);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Evaluate the state of a zone against expected and then trigger specified command    
        private ParseResult FlowTrySingle(String prms)
        {
            //Check that show has been set up
            if (!Flow.FlowSetupComplete)
            {
                return new ParseResult(false, "Show flow not initialized for advance", 0);
            }

            //If a condition doesn't hold, queue the else command if there is one
            List<String> SplitParms = Utils.DivideCommand(prms, "::", false);
            if (SplitParms.Count == 2 || SplitParms.Count == 3)
            {
                //Two possible parameters here - if a single command name there is no wait - if there is a second flag of "wait" then zone stops on time and awaits moving on until the advance trigger
                List<String> ZoneToAdvance = Utils.DivideCommand(SplitParms[0], "|", false);
                if (ZoneToAdvance.Count == 2 && Zone.ShowZones.TryGetValue(ZoneToAdvance[0].ToLower(), out Zone? TestZone))
                {
                    //Check conditions for full advance then start it if OK
                    if (Flow.QuerySingleAdvance(TestZone, out int FromGroup))
                    {
                        //If result needs to be fed back to system, do this, then add else command if on
                        if (ZoneToAdvance[1].ToLower() == "wait" || ZoneToAdvance[1].ToLower() == "live")
                        {
                            LocalCommandParser.QueueCommand(SplitParms[1]);
                            //Start the Flow Advance - if this zone is in Wait mode, this will trigger the group cue, otherwise it will trigger the over advance command
                            Flow.DoSingleAdvance(FromGroup);
                            return new ParseResult(true, "Flow single Advance triggered @ " + TestZone.Name, 4);
                        }
                        else
                        {
                            //If not waiting just move on
                            LocalCommandParser.QueueCommand(SplitParms[1]);
                            return new ParseResult(true, "Conditions met for single Advance @ " + TestZone.Name, 4);
                        }
                    }
                    else
                    {
                        //Condition has not been met for advance
                        if (SplitParms.Count == 3)
                        {
                            LocalCommandParser.QueueCommand(SplitParms[2]);
                        }
                        // The else command, if any, has already been queued above. A wait-mode
                        // zone can therefore both run the else command and hold the success
                        // command for later.
                        if (ZoneToAdvance[1].ToLower() == "wait")
                        {
                            //If we need to wait for advance, set a remote trigger ( into zone )
                            TestZone.CommandAdvance = SplitParms[1];
                            return new ParseResult(true, "Zone " + TestZone.Name + " is now waiting to advance" + TestZone.Name, 4);
                        }
                        else
                        {
                            return new ParseResult(true, "Conditions NOT met for single Advance @ " + TestZone.Name, 4);
                        }
                    }
                }
                else
                {
                    return new ParseResult(false, "Syntax error - " + prms, 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Display the current flow overview total order/channel indices for debugging 
        private ParseResult FlowOverview(String prms)
        {
            //Check that command is in correct format with no missing params
            if (prms == "")
            {
                //Build cue string from overall groups
                int index = 0;
                // SortedFlowZones stays null until the flow is set up.
                if (Flow.SortedFlowZones == null)
                {
                    return new ParseResult(false, "Flow not set up for overview", 0);
                }
                // The index counts every group slot across zones in SortedFlowZones order. Zones
                // of depth 3 and 2 log indices 0–4.
                foreach (KeyValuePair<string, Zone> z in Flow.SortedFlowZones)
                {
                    for (int j = 0; j < z.Value.Depth; j++)
                    {
                        // Null or empty slots are still logged and counted, just without a group
                        // id.
                        if (z.Value.Groups[j] != null && !z.Value.Groups[j].IsEmpty)
                        {
                            LogChannel.AddSystemLog(index + ": " + z.Value.Name + " (index " + z.Value.Index + ") - " + z.Value.Groups[j].GetID(), 0, "Sys");
                        }
                        else
                        {
                            LogChannel.AddSystemLog(index + ": " + z.Value.Name + " (index " + z.Value.Index + ")", 0, "Sys");
                        }
                        index++;
                    }
                }
                return new ParseResult(true, "Flow Overview output to log", 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Sets the global reset flag for all zones
        private ParseResult DoReset(String prms)
        {
            //Check that command is in correct format with no missing params
            if (prms == "")
            {
                // This only raises the flag; the reset happens wherever Form1 reads it.
                Form1.DoReset = true;
                return new ParseResult(true, "-- RESET TRIGGERED --", 1);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Output a user message to the log
        private ParseResult Message(String prms)
        {
            //Check that command is in correct format with no missing params
            if (prms != "")
            {
                return new ParseResult(true, "User Message : " + prms, 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new UDP Listen Port - works at any point but not currently removable
        private ParseResult NewListenPort(String prms)
        {
            //First check that candidate is a valid parameter
            if (int.TryParse(prms, out int CandidatePort))
            {
                //Don't allow add if already in listeners
                foreach (UdpListener l in UdpListener.Listeners)
                {
                    // Duplicates are rejected before the range check, so an existing port is
                    // reported as already listening.
                    if (CandidatePort == l.ListenPort)
                    {
                        return new ParseResult(false, "Port " + CandidatePort + " already listening", 0);
                    }
                }
                // Ports below 1024 are refused; there is no upper check here. Listeners added this
                // way are never removed.
                if (CandidatePort >= 1024)
                {
                    UdpListener.Listeners.Add(new UdpListener(CandidatePort, false));
                    return new ParseResult(true, "Port " + CandidatePort + " listener added", 1);
                }
                else
                {
                    return new ParseResult(false, "Not able to add listen port: " + CandidatePort, 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new target to ping
        private ParseResult NewPingTarget(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that ping interval, options and ip are valid
            if (SplitParms.Count == 4 && IPAddress.TryParse(SplitParms[0], out IPAddress parsedIP) && int.TryParse(SplitParms[1], out int parsedInt) && int.TryParse(SplitParms[3], out int fireCount))
            {
                // The order is ip|interval|options|count. The options text is passed on unchecked.
                UdpListener.PingTargets.Add(new PingTarget(parsedIP, parsedInt, SplitParms[2], fireCount, false));
                return new ParseResult(true, "Ping target added : " + parsedIP.ToString(), 2);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new IP address to exclude from manual pingsweep ping targets
        private ParseResult PingIgnore(String prms)
        {
            //Check that the IP address is valid and then add to the sweep ignore addresses
            if (IPAddress.TryParse(prms, out IPAddress parsedIP))
            {
                UdpListener.PingIgnores.Add(parsedIP);
                return new ParseResult(true, "Ping ignore added : " + parsedIP.ToString(), 2);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Set the ping timeouts for manual pingsweep
        private ParseResult PingTimeout(String prms)
        {
            //Check the timeout is valid and then set it
            if (int.TryParse(prms, out int timeoutCount))
            {
                // Any int is accepted, including zero and negatives.
                UdpListener.PingTimeoutCount = timeoutCount;
                return new ParseResult(true, "Ping timeout set to " + timeoutCount, 2);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new device to the Nodes list
        private ParseResult NewNode(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params
            if (SplitParms.Count >= 4 && SplitParms.Count <= 8 && IPAddress.TryParse(SplitParms[2], out IPAddress NodeIp) && int.TryParse(SplitParms[3], out int NodePort))
            {
                // The format is name|field|ip|port followed by up to four flag words. Flags must
                // match exactly in lowercase; unknown words are ignored and repeats do nothing.
                int i;
                Boolean tcp = false;
                Boolean keepAlive = false;
                Boolean secondary = false;
                Boolean respond = false;
                Boolean quiet = false;

                for (i = 4; i < SplitParms.Count; i++)
                {
                    if (SplitParms[i] == "keepalive")
                    {
                        keepAlive = true;
                    }
                    if (SplitParms[i] == "silentkeepalive")
                    {
                        // silentkeepalive implies keepalive, so either word turns keep-alive on.
                        quiet = true;
                        keepAlive = true;
                    }
                    if (SplitParms[i] == "responds")
                    {
                        respond = true;
                    }
                    if (SplitParms[i] == "tcp")
                    {
                        tcp = true;
                    }
                    if (SplitParms[i] == "secondary")
                    {
                        secondary = true;
                    }
                }
                // The key is lowercased, so names that differ only in case collide. The
                // constructor's flag order is keepAlive, tcp, respond, quiet, secondary.
                if (Node.ShowNodes.TryAdd(SplitParms[0].ToLower(), new NetworkNode(SplitParms[0], SplitParms[1], NodeIp, NodePort, keepAlive, tcp , respond, quiet, secondary)))
                {
                    return new ParseResult(true, "Node " + SplitParms[0] + " added", 2);
                }
                else
                {
                    return new ParseResult(true, "Node " + SplitParms[0] + " failed to add", 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Send command (addjustable ) to node    
        private ParseResult NodeCommand(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params
            if (SplitParms.Count == 2 || SplitParms.Count == 3)
            {
                // 0 means no terminator, 1 means "addcr" and 2 means "doublecr". Any other third
                // word quietly leaves it at 0.
                int crFlag = 0;
                if (SplitParms.Count == 3)
                {
                    if (SplitParms[2].ToLower() == "addcr") { crFlag = 1; }
                    if (SplitParms[2].ToLower() == "doublecr") { crFlag = 2; }
                }
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        // The transport follows the node's own Tcp flag, fixed when new_node
                        // created it.
                        UdpSender.QueueCommand(new NodeCommand(nn, SplitParms[1] , nn.Tcp, crFlag));
                        return new ParseResult(true, "Node " + TargetNode.Name + " sent command " + SplitParms[1], 4);
                    }
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found for command", 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }


        //Send a hexadecimal command to a node   
        private ParseResult NodeSendHex(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        UdpSender.QueueCommand(new HexCommand(SplitParms[1], nn));
                        return new ParseResult(true, "Node " + TargetNode.Name + " sent command " + SplitParms[1], 4);
                    }
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found for command", 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Re-target node to new ip
        private ParseResult NodeRetarget(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params
            if (SplitParms.Count == 2 && IPAddress.TryParse(SplitParms[1], out IPAddress NodeIp))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        // Only a NetworkNode has an address. Any other node type with that name is
                        // reported as not found.
                        nn.Ip = NodeIp;
                        TargetNode.UIUpdateDue = true;
                        return new ParseResult(true, "Node " + TargetNode.Name + " retargeted to " + NodeIp.ToString(), 2);
                    }
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found for retarget", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Update node status header for node
        private ParseResult NodeSetHeader(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check this node exists and update header as a string
            if (SplitParms.Count == 2 && SplitParms[1].Length > 1)
            {
                // The header must be at least two characters, because Length > 1 was checked
                // above. This works on any node type, not only network nodes.
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    TargetNode.StatusHeader = SplitParms[1];
                    return new ParseResult(true, "Node " + TargetNode.Name + " Status Header set to " + SplitParms[1], 2);
                }
                else
                {
                    return new ParseResult(false, "Node " + SplitParms[0] + " not found to set header", 0);
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Triggers a Qlab cue id via OSC sender command
        private ParseResult NodeCue(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Two flavours of this command - one directed cue - /cue/target_id/start or cue number and loadAt time
            if (SplitParms.Count == 2)
            {
                //Send directed cue command by id
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                   if( TargetNode is NetworkNode nn)
                    {
                        UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[1] + "/start", nn));
                        return new ParseResult(true, "Node " + SplitParms[0] + " sent OSC Cue " + SplitParms[1], 5);
                    }
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found to for OSC Cue", 0);
            }
            else
            {
                //Send a cue osc command to a particular cue in the node (index 0 main display)
                if (SplitParms.Count == 3 && double.TryParse(SplitParms[2], out double time))
                {
                    if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                    {
                        if (TargetNode is NetworkNode nn)
                        {
                            // The time is parsed only to check it is numeric; the text is sent
                            // exactly as typed. The start message is delayed by 100 so it follows
                            // the loadAt.
                            UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[1] + "/loadAt " + SplitParms[2], nn));
                            UdpSender.QueueDelayedCommand(new OscCommand("/cue/" + SplitParms[1] + "/start", nn), 100);
                            return new ParseResult(true, "Node " + SplitParms[0] + " sent OSC Cue to time " + SplitParms[1], 5);
                        }
                    }
                    return new ParseResult(false, "Node " + SplitParms[0] + " not found to for OSC Cue", 0);
                }
                else
                {
                    return new ParseResult(false, "Syntax error - " + prms, 0);
                }
            }
        }

        //Sends generic OSC message
        private ParseResult NodeOsc(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Send an arbitrary OSC command to a node
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        OscCommand newCmd = new OscCommand(SplitParms[1], nn);
                        // Text that OscCommand cannot format is reported and never queued.
                        if (newCmd.WellFormatted)
                        {
                            UdpSender.QueueCommand(newCmd);
                            return new ParseResult(true, "Node " + SplitParms[0] + " sent OSC Command " + SplitParms[1], 5);
                        }
                        else
                        {
                            return new ParseResult(false, "Unable to parse " + SplitParms[1] + " as OSC Command", 0);
                        }
                    }           
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found to for OSC command", 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Set the colour and alert for status header
        private ParseResult NodeStatusColour(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Need to check that valid colour can be made from string - if it can be made, and it matches a colour, it's added and will override
            if(SplitParms.Count == 2)
            {
                // Color.FromName does not reject unknown names; it returns a colour whose ARGB
                // value is zero. A third part other than "alert" falls through to the syntax
                // error.
                UIStatusColour.AddToGlobalLookup(SplitParms[0], Color.FromName(SplitParms[1]), false);
                return new ParseResult(true, "Node status colour added: " + SplitParms[0], 4);
            }
            if (SplitParms.Count == 3 && SplitParms[2].ToLower() == "alert")
            {
                UIStatusColour.AddToGlobalLookup(SplitParms[0], Color.FromName(SplitParms[1]), true);
                return new ParseResult(true, "Node status colour (with alert) added: " + SplitParms[0], 4);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Send OSC command to master and backup nodes
        private ParseResult ReturnCue(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Two flavours of this command - one directed cue - /cue/target_id/start or cue number and loadAt time
            //For retrun journey - two cues sent, one for master, another for backup
            if (SplitParms.Count == 1)
            {
                //Send directed cue command by id
                if (UdpListener.MasterNode != null)
                {
                    UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "/start",UdpListener.MasterNode));
                }
                if( UdpListener.BackupNode != null)
                {
                    UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "/start", UdpListener.BackupNode));
                }
                return new ParseResult(true, "Cue " + SplitParms[0] + " sent to Master/Backup (if registered)", 4);
            }
            else
            {
                //Send a cue osc command to a particular cue in the node (index 0 main display)
                if (SplitParms.Count == 2 && double.TryParse(SplitParms[1],out double time))
                {
                    if (UdpListener.MasterNode != null)
                    {
                        // This is the same loadAt-then-delayed-start pair as NodeCue, repeated for
                        // each of master and backup that is registered.
                        UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "/loadAt " + SplitParms[1], UdpListener.MasterNode));
                        UdpSender.QueueDelayedCommand(new OscCommand("/cue/" + SplitParms[0] + "/start", UdpListener.MasterNode), 100);
                    }
                    if (UdpListener.BackupNode != null)
                    {
                        UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "/loadAt " + SplitParms[1], UdpListener.BackupNode));
                        UdpSender.QueueDelayedCommand(new OscCommand("/cue/" + SplitParms[0] + "/start", UdpListener.BackupNode), 100);
                    }
                    return new ParseResult(true, "Cue " + SplitParms[0] + " sent to Master/Backup (if registered)", 4);
                }
                else
                {
                    return new ParseResult(false, "Syntax error - " + prms, 0);
                }
            }
        }

        //Add new tcp port to node
        //node_socket  : node_id | send_port | split_writes
        private ParseResult NodeSocket(String prms)
        {
            // The name stays registered so it is logged as deprecated at level 5 rather than as an
            // unidentified command.
            return new ParseResult(false, "Node Socket is deprecated", 5);
        }

        //Start a timer on a zone
        private ParseResult ZoneTimerStart(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Start at zero no count
            if (SplitParms.Count == 1 )
            {
                // Zones not in the show flow are reported as not found.
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone) && TargetZone.InShowFlow)
                {
                    TargetZone.ZoneTimer.Start();                
                    return new ParseResult(true, "Show Zone " + SplitParms[0] + " timer started", 4);
                }
                return new ParseResult(false, "Show Zone " + SplitParms[0] + " not found to start timer", 0);
            }
            
            // The five-part form is zone|hours|minutes|seconds|frames.
            if (SplitParms.Count == 5 && int.TryParse(SplitParms[1],out int Hr) && int.TryParse(SplitParms[2], out int Mn) && int.TryParse(SplitParms[3], out int Sec) && int.TryParse(SplitParms[4], out int Fr))
            {
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone) && TargetZone.InShowFlow)
                {
                    TargetZone.ZoneTimer.StartAt(Hr, Mn, Sec, Fr);
                    return new ParseResult(true, "Show Zone " + SplitParms[0] + " timer started", 4);
                }
                return new ParseResult(false, "Show Zone " + SplitParms[0] + " not found to start timer", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Pause a timer on a zone
        private ParseResult ZoneTimerPause(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);


            if (SplitParms.Count == 1)
            {
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone) && TargetZone.InShowFlow)
                {
                    TargetZone.ZoneTimer.Pause();
                    // Pause and stop flag the zone for a UI refresh; start and resume do not.
                    TargetZone.UIUpdateDue = true;
                    return new ParseResult(true, "Show Zone " + SplitParms[0] + " timer paused", 4);
                }
                return new ParseResult(false, "Show Zone " + SplitParms[0] + " not found to pause timer", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Resume current zone timer paused
        private ParseResult ZoneTimerResume(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 1)
            {
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone) && TargetZone.InShowFlow)
                {
                    TargetZone.ZoneTimer.Resume();
                    return new ParseResult(true, "Show Zone " + SplitParms[0] + " timer resumed", 4);
                }
                return new ParseResult(false, "Show Zone " + SplitParms[0] + " not found to resume timer", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Reset current zone timer
        private ParseResult ZoneTimerStop(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 1)
            {
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone) && TargetZone.InShowFlow)
                {
                    TargetZone.ZoneTimer.Stop();
                    TargetZone.UIUpdateDue = true;
                    return new ParseResult(true, "Show Zone " + SplitParms[0] + " timer stopped", 4);
                }
                return new ParseResult(false, "Show Zone " + SplitParms[0] + " not found to stop timer", 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new custom zone
        private ParseResult NewZone(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params
            if (SplitParms.Count == 2)
            {
                if (Zone.ShowZones.TryAdd(SplitParms[0].ToLower(), new Zone(SplitParms[0], SplitParms[1])))
                {
                    return new ParseResult(true, "Zone added - " + SplitParms[0], 3);
                }
                else
                {
                    return new ParseResult(false, "Failed to add Zone - " + SplitParms[0], 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a new show flow zone
        private ParseResult NewShowZone(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params and padding is a valid number
            if (SplitParms.Count == 3 && int.TryParse(SplitParms[1], out int top) && int.TryParse(SplitParms[2], out int bottom))
            {
                // New show zones share ShowZones with NewZone under a lowercased key, so one name
                // cannot be used for both.
                if (Zone.ShowZones.TryAdd(SplitParms[0].ToLower(), new Zone(SplitParms[0], top, bottom)))
                {
                    return new ParseResult(true, "Show Zone added - " + SplitParms[0], 3);
                }
                else
                {
                    return new ParseResult(false, "Failed to add Show Zone - " + SplitParms[0], 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Set a condition to a zone that can halt the show flow
        private ParseResult ZoneFlowCondition(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            //First check that command is in correct format with no missing params and padding is a valid number
            if (SplitParms.Count >= 2)
            {
                if (Zone.ShowZones.TryGetValue(SplitParms[0].ToLower(), out Zone? TargetZone))
                {
                    Boolean parsedOK = true;
                    // The first pass builds throwaway conditions only to check that every one
                    // parses. Each probe is deactivated straight away, and nothing is added unless
                    // all of them pass, so one bad entry adds none.
                    for (int i = 1; i < SplitParms.Count; i++)
                    {
                        FlowCondition probe = new FlowCondition(SplitParms[i],TargetZone);
                        parsedOK &= probe.IsFunctional;
                        probe.Deactivate();
                    }
                    if (parsedOK)
                    { 
                        for (int i = 1; i < SplitParms.Count; i++)
                        {
                            // The second pass builds fresh instances for the zone; the deactivated
                            // probes are never reused. New conditions are appended to any the zone
                            // already has.
                            FlowCondition newFc = new FlowCondition(SplitParms[i],TargetZone);

                            TargetZone.FlowConditions.Add(newFc);
                        }
                        TargetZone.UIUpdateDue = true;
                        return new ParseResult(true, "Processed flow conditions for Zone " + SplitParms[0], 3);
                    }
                    else
                    {
                        return new ParseResult(false, "Some flow conditions for Zone " + SplitParms[0] + "not valid", 0);
                    }
                }
                return new ParseResult(false, "Zone " + SplitParms[0] + " not found to add conditions", 0);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Clear all the zone flow conditions 
        private ParseResult ZoneResetCondition(String prms)
        {
            //Check that zone exists and then clear the conditions  
            if (Zone.ShowZones.TryGetValue(prms.ToLower(), out Zone? TargetZone))
            {
                // The parameter is the whole zone name, with no "|" split. Each condition is
                // deactivated before the list is emptied, the same way the probes above are
                // released.
                foreach (FlowCondition fc in TargetZone.FlowConditions)
                {
                    fc.Deactivate();
                }
                TargetZone.FlowConditions.Clear();
                TargetZone.UIUpdateDue = true;
                return new ParseResult(true, "Zone " + prms + " flow conditions reset", 4);
            }
            else
            {
                return new ParseResult(false, "Zone " + prms + " not found to reset conditions", 0);
            }
        }

        //Test a variable condition and prefix a cue with _true or _false
        private ParseResult ZoneTest(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that command is in correct format with no missing params and padding is a valid number
            if (SplitParms.Count >= 2)
            {
                Boolean parsedOK = true;
                // Every part after the cue id is a statement that must hold. &= evaluates all of
                // them even after one fails.
                for (int i = 1; i < SplitParms.Count; i++)
                {
                    parsedOK &= Utils.ParseStatement(SplitParms[i]);
                }
                if (parsedOK)
                {
                    // The cue id gets a suffix: "intro" sends /cue/intro_true/start here, or
                    // /cue/intro_false/start below. The backup only gets the cue when it is
                    // registered.
                    UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "_true/start", UdpListener.MasterNode));

                    //Send the backup test if backup exists
                    if (UdpListener.BackupNode != null)
                    {
                        UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "_true/start", UdpListener.BackupNode));
                    }
                    return new ParseResult(true, "Test " + SplitParms[0] + " returned true", 4);
                }
                else
                {
                    UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "_false/start", UdpListener.MasterNode));

                    //Send the backup test if backup exists
                    if (UdpListener.BackupNode != null)
                    {
                        UdpSender.QueueCommand(new OscCommand("/cue/" + SplitParms[0] + "_false/start", UdpListener.BackupNode));
                    }
                    // Both outcomes return success. The ParseResult flag reflects only whether the
                    // syntax was valid, not the test result.
                    return new ParseResult(true, "Test " + SplitParms[0] + " returned false", 4);
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Output log history for a given variable - either for zone named or a variable
        private ParseResult VaribleHistory(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that zone name variable exists
            if (SplitParms.Count == 1)
            {
                // The whole parameter is parsed as the variable. A variable with no
                // LoggedVariables list is reported as not found rather than as having an empty
                // history.
                if (Utils.TryParseVariable(prms, out Variable? TestVariable) && TestVariable.LoggedVariables != null)
                {
                    foreach(LoggedVariable lv in TestVariable.LoggedVariables)
                    {
                        LogChannel.AddSystemLog(TestVariable.ParentZone.Name + "." + TestVariable.Name + " set to: " + lv.Value + " at: " + lv.SetTime.ToLongTimeString(), 0, "Sys");
                    }
                    return new ParseResult(true, "Zone or Variable " + SplitParms[0] + " history output", 5);
                }
                else
                {
                    return new ParseResult(false, "Zone or Variable " + SplitParms[0] + " history not found", 0);
                }
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Add a variable
        private ParseResult NewVariable(String prms)
        {
            bool filter = false;
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //First check that variable as name + zone name with rest as parameters
            if (SplitParms.Count == 1 || SplitParms.Count == 2)
            {
                if (SplitParms.Count == 2 && SplitParms[1].Trim().ToLower() == "filter")
                {
                    filter = true;
                    //This a special creation for filtereed variables - these are ints but can only send -1 or 1 and these will increment or decrement the int by 1
                }
                // The name must be "zone.var" with exactly one dot. Names with no dot or extra
                // dots fall through to the syntax error.
                List<String> ZoneAndVar = Utils.DivideCommand(SplitParms[0], ".", false);
                if (ZoneAndVar.Count == 2)
                {
                    if (Zone.ShowZones.TryGetValue(ZoneAndVar[0].ToLower(), out Zone? TargetZone))
                    {

                        if (filter)
                        {
                            // Filter variables start at "0" so increments work at once; other
                            // variables start at "not set". The key is lowercased, and a duplicate
                            // name in the same zone fails.
                            if (TargetZone.Variables.TryAdd(ZoneAndVar[1].ToLower(), new DefaultVariable(ZoneAndVar[1], "0", TargetZone, true)))
                            {
                                return new ParseResult(true, "Variable added: " + SplitParms[0], 3);
                            }
                            return new ParseResult(false, "Variable failed to add: " + SplitParms[0], 3);
                        }
                        else
                        {
                            if (TargetZone.Variables.TryAdd(ZoneAndVar[1].ToLower(), new DefaultVariable(ZoneAndVar[1], "not set", TargetZone, false)))
                            {
                                return new ParseResult(true, "Variable added: " + SplitParms[0], 3);
                            }
                            return new ParseResult(false, "Variable failed to add: " + SplitParms[0], 3);
                        }
                        
                    }
                    else
                    {
                        return new ParseResult(false, "Zone " + ZoneAndVar[0] + " not found to add variable " + ZoneAndVar[1], 0);
                    }
                }
                else
                {
                    return new ParseResult(false, "Syntax error - " + prms, 0);
                }

            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Set a variable status string
        private ParseResult VariableSet(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then set it
            if (SplitParms.Count == 2 || SplitParms.Count == 3)
            {
                if (Utils.TryParseVariable(SplitParms[0],out Variable? TestVariable))
                {
                    // Logging is requested only when the third part is exactly "log",
                    // case-sensitive. The zone_status, zone_set and set aliases all arrive here.
                    TestVariable.Set(SplitParms[1], (SplitParms.Count == 3 && SplitParms[2] == "log"));
                    return new ParseResult(true, "Varible " + SplitParms[0] + " set to " + SplitParms[1], 4);
                }
                return new ParseResult(false, "Varible " + SplitParms[0] + " not found to set", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Trigger(s) for when a variable reaches a level and triggers a command
        private ParseResult VariableAddTrigger(String prms)
        {
            // The command goes after "::" so it may contain "|". The format is
            // zone.var|threshold|edge, an optional |reset part, then ::command.
            List<String> SplitParms = Utils.DivideCommand(prms, "::", false);

            //Check that valid and least one trigger
            if (SplitParms.Count == 2)
            {
                List<String> MinMaxAndVar = Utils.DivideCommand(SplitParms[0], "|", false);

                //Check that valid and can be found and then set it
                if (MinMaxAndVar.Count == 3 || MinMaxAndVar.Count == 4)
                {
                    // The threshold is parsed as a float using the current culture's number
                    // format.
                    if (float.TryParse(MinMaxAndVar[1], out float minMax))
                    {
                        if (Utils.TryParseVariable(MinMaxAndVar[0], out Variable? TestVariable))
                        {
                            Boolean Rising = false, Falling = false, ResetsValue = false, ResetU = false;
                            float unResetValue = 0;

                            //Get rising/falling/reset/unreset
                            if (MinMaxAndVar[2].ToLower().Contains("rise")) { Rising = true; }
                            // Edge words are matched as substrings, so "rising" and "falling" also
                            // work and "both" sets both flags. A word with none of them leaves
                            // both false.
                            if (MinMaxAndVar[2].ToLower().Contains("fall")) { Falling = true; }
                            if (MinMaxAndVar[2].ToLower().Contains("both")) { Rising = true; Falling = true; }
                            if (MinMaxAndVar.Count == 4)
                            {
                                // A fourth part containing "reset" sets ResetsValue. A number
                                // there sets ResetU as well and becomes unResetValue, so
                                // "…|both|3.5" resets to 3.5.
                                if (MinMaxAndVar[3].ToLower().Contains("reset")) { ResetsValue = true;  }
                                if (float.TryParse(MinMaxAndVar[3], out unResetValue)) { ResetU = true; ResetsValue = true; }
                            }
                            if (TestVariable.AddTrigger(new TriggerPoint(minMax, SplitParms[1], Rising, Falling, ResetsValue, ResetU, unResetValue)))
                            {
                                return new ParseResult(true, "Variable " + MinMaxAndVar[0] + " added trigger", 4);
                            }
                            return new ParseResult(false, "Variable " + MinMaxAndVar[0] + " failed to add trigger", 0);
                        }
                        return new ParseResult(false, "Variable " + MinMaxAndVar[0] + " not found to add trigger", 0);
                    }
                }
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Clear any trigger associated with a variables 
        private ParseResult VariableClearTrigger(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it        
            if (SplitParms.Count == 1)
            {
                if (Utils.TryParseVariable(SplitParms[0],out Variable? TestVariable))
                {
                    TestVariable.ClearTrigger();
                    return new ParseResult(true, "Variable " + SplitParms[0] + " cleared trigger", 4);
                }
                return new ParseResult(false, "Varible " + SplitParms[0] + " not found to clear trigger", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Increment (or decrement) a variable with no return or condition
        private ParseResult VariableIncrement(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then increment it
            if (SplitParms.Count == 2 || SplitParms.Count == 3)
            {
                if(int.TryParse(SplitParms[1],out int step))
                {
                    if (Utils.TryParseVariable(SplitParms[0], out Variable? TestVariable))
                    {
                        // The current value must parse as an int. A variable still at
                        // NewVariable's "not set" default cannot be incremented until it holds a
                        // number.
                        if (int.TryParse(TestVariable.Value, out int locVal))
                        {
                            // The step may be negative: "5" with a step of -2 gives "3". A third
                            // part of exactly "log", case-sensitive, asks Set to record the
                            // change.
                            TestVariable.Set((locVal + step).ToString(), (SplitParms.Count == 3 && SplitParms[2] == "log"));
                            return new ParseResult(true, "Varible " + SplitParms[0] + " incremented by " + SplitParms[1], 4);
                        }
                        return new ParseResult(false, "Variable " + SplitParms[0] + " is not an integer", 0);
                    }
                    return new ParseResult(false, "Varible " + SplitParms[0] + " not found to increment", 0);
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Sets up a midi out port with a particular driver name
        private ParseResult MidiOpen(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it        
            if (SplitParms.Count == 2)
            {
                // The two-part form is name|port. The one-part form uses the name wm_default,
                // which the MIDI send commands look up in MidiOutNode.PortCollection when no port
                // is named.
                MidiOutNode NewOut = new MidiOutNode(SplitParms[0], SplitParms[1]);
                if (NewOut.IsOpen)
                {
                    // The node is registered under its lowercased name.
                    Node.ShowNodes.TryAdd(NewOut.Name.ToLower(), NewOut);
                    return new ParseResult(true, "Midi Out Port " + SplitParms[0] + " opened - " + SplitParms[1], 3);
                }
                return new ParseResult(false, "Midi Out Port failed to open - " + SplitParms[1], 0);
            }
            if(SplitParms.Count == 1)
            {
                MidiOutNode NewOut = new MidiOutNode("wm_default", SplitParms[0]);
                if (NewOut.IsOpen)
                {
                    Node.ShowNodes.TryAdd(NewOut.Name.ToLower(), NewOut);
                    return new ParseResult(true, "Midi Out Port opened - " + SplitParms[0], 3);
                }
                return new ParseResult(false, "Midi Out Port failed to open - " + SplitParms[0], 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Opens a midi in port for macros
        private ParseResult MidiOpenIn(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it
            if (SplitParms.Count == 2)
            {
                // The two-part form is name|port, and the one-part form is named wm_default, as
                // for output ports.
                MidiInNode NewIn = new MidiInNode(SplitParms[0], SplitParms[1]);
                if (NewIn.IsOpen)
                {                
                    Node.ShowNodes.TryAdd(NewIn.Name.ToLower(), NewIn);
                    return new ParseResult(true, "Midi In Port " + SplitParms[0] + " opened - " + SplitParms[1], 3);
                }
                return new ParseResult(false, "Midi In Port failed to open - " + SplitParms[1], 0);
            }
            if (SplitParms.Count == 1)
            {
                MidiInNode NewIn = new MidiInNode("wm_default", SplitParms[0]);
                if (NewIn.IsOpen)
                {
                    Node.ShowNodes.TryAdd(NewIn.Name.ToLower(), NewIn);
                    return new ParseResult(true, "Midi In Port opened - " + SplitParms[0], 3);
                }
                return new ParseResult(false, "Midi In Port failed to open - " + SplitParms[0], 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Clears macros associated with a midi in node
        private ParseResult MidiMacroClear(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it
            if ( SplitParms.Count == 1)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is MidiInNode min)
                    {
                        min.MacroClear();
                        return new ParseResult(true, "Node " + TargetNode.Name + " cleared Macros", 3);
                    }
                }
                return new ParseResult(false, "MIDI In node " + SplitParms[0] + " not found to clear Macros"  , 0);         
            }
            if(SplitParms.Count == 2)
            {
                if(Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if(TargetNode is MidiInNode min)
                    {
                        // The bool reports whether a macro with that name was found to clear.
                        if (min.MacroClear(SplitParms[1]))
                        {
                            return new ParseResult(true, "Node " + TargetNode.Name + " cleared Macro " + SplitParms[1], 3);
                        }
                        return new ParseResult(false, "Node " + TargetNode.Name + " does not contain Macro " + SplitParms[1], 0);
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to clear Macro", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a command to a midi in macro trigger - triggers can have more than one command that issue at the same time or with a delay
        private ParseResult MidiMacroAdd(String prms)
        {
            // "::" separates node|trigger|delay from the command, so the command may contain "|".
            // Without a delay part the delay is 0.
            List<String> SplitParms = Utils.DivideCommand(prms, "::",true);

            if (SplitParms.Count != 2)
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }

            List<String> NodeTriggerAndDelay = Utils.DivideCommand(SplitParms[0], "|", false);

            //Check that valid and can be found and then clear it
            if (NodeTriggerAndDelay.Count == 3 && int.TryParse(NodeTriggerAndDelay[2], out int delay))
            {
                if (Node.ShowNodes.TryGetValue(NodeTriggerAndDelay[0].ToLower(), out Node? TargetNode))
                {
                    // A node that is not a MIDI input, or a MacroAdd that returns false, gives the
                    // same failure message.
                    if (TargetNode is MidiInNode min && min.MacroAdd(NodeTriggerAndDelay[1], SplitParms[1], delay))
                    {
                        return new ParseResult(false, "Node " + TargetNode.Name + " added Macro command", 3);
                    }
                }
                return new ParseResult(false, "Failed to add Macro to node " + NodeTriggerAndDelay[0], 0);
            }
            if (NodeTriggerAndDelay.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(NodeTriggerAndDelay[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is MidiInNode min && min.MacroAdd(NodeTriggerAndDelay[1], SplitParms[1], 0))
                    {
                        return new ParseResult(false, "Node " + TargetNode.Name + " added Macro command", 3);
                    }
                }
                return new ParseResult(false, "Failed to add Macro to node " + NodeTriggerAndDelay[0], 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a new listener macro to the Midi In node
        private ParseResult MidiMacroCreate(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count != 3)
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
            if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
            {
                if (TargetNode is MidiInNode min)
                {
                    // The trigger is built from the third part. An unhealthy trigger is rejected
                    // before the node is touched.
                    MidiTrigger newTrig = new MidiTrigger(SplitParms[2]);

                    if (newTrig.Healthy)
                    {
                        // BitConverter.ToString writes hyphen-separated hex pairs.
                        LogChannel.AddSystemLog("Data: " + BitConverter.ToString(newTrig.Data), 4, "const");
                        LogChannel.AddSystemLog("Mask: " + BitConverter.ToString(newTrig.Bitmask), 4, "const");
                        if (min.MacroCreate(newTrig, SplitParms[1]))
                        {
                            return new ParseResult(true, "Midi macro added to node - " + SplitParms[0], 3);
                        }
                        return new ParseResult(false, "Can't add macro to node - " + SplitParms[0], 0);
                    }
                    return new ParseResult(false, "Bad midi trigger constructor - " + SplitParms[2], 0);
                }
            }
            return new ParseResult(false, "Couldn't find Midi in node to create Macro", 0);
        }

        //List midi ports to logfile
        private ParseResult MidiList(String prms)
        {
            // Any text containing "in" lists inputs. Everything else, including an empty
            // parameter, lists outputs.
            if (prms.Contains("in"))
            {
                if (MidiInNode.List())
                {
                    return new ParseResult(true, "Ports Listed", 5);
                }
            }
            else
            {
                if (MidiOutNode.List())
                {
                    return new ParseResult(true, "Ports Listed", 5);
                }
            }
            return new ParseResult(false, "Failed to access MIDI ports", 0);
        }

        //Send LX format MSC - BeatNumber, MscCommandFormat, target
        private ParseResult MidiLXMSC(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Three paras after port name - correct Number, device and 
            if (SplitParms.Count == 3)
            {
                // If wm_default is missing, the three-part form falls through to the syntax error.
                if (MidiOutNode.PortCollection.TryGetValue("wm_default", out MidiOutNode? TargetPort))
                {
                    if (TargetPort.SendLXMSC(SplitParms[0], SplitParms[1], SplitParms[2]))
                    {
                        return new ParseResult(true, "LX Formatted MSC Sent: " + prms, 4);
                    }
                    return new ParseResult(false, "Error in LX MSC command - " + prms, 0);
                }
            }
            if (SplitParms.Count == 4 && MidiOutNode.PortCollection.TryGetValue(SplitParms[0].ToLower(), out MidiOutNode? TargetPort2))
            {
                if (TargetPort2.SendLXMSC(SplitParms[1], SplitParms[2], SplitParms[3]))
                {
                    return new ParseResult(true, "LX Formatted MSC Sent: " + prms, 4);
                }
                return new ParseResult(false, "Error in LX MSC command - " + prms, 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Send Note On <channel, note, velocity>
        private ParseResult MidiNoteOn(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Send command at a whim via the default output
            if (SplitParms.Count == 3 && MidiOutNode.PortCollection.TryGetValue("wm_default", out MidiOutNode? TargetPort) && int.TryParse(SplitParms[0],out int Channel) && int.TryParse(SplitParms[1], out int Note) && int.TryParse(SplitParms[2], out int Velocity))
            {
                // The channel is 1–16, and note and velocity are 0–127. A missing port or a
                // non-numeric part fails the outer condition and reports a syntax error.
                if (Channel > 0 && Channel <= 16 && Note >= 0 && Note < 128 && Velocity >= 0 && Velocity < 128 && TargetPort.SendNoteOn(Channel,Note,Velocity))
                {
                    return new ParseResult(true, "Midi Note On Sent", 4);
                }
                return new ParseResult(false, "Error in Note on command - " + prms, 0);
            }
            if (SplitParms.Count == 4 && MidiOutNode.PortCollection.TryGetValue(SplitParms[0].ToLower(), out MidiOutNode? TargetPort2) && int.TryParse(SplitParms[1], out int Channel2) && int.TryParse(SplitParms[2], out int Note1) && int.TryParse(SplitParms[3], out int Velocity2))
            {
                if (Channel2 > 0 && Channel2 <= 16 && Note1 >= 0 && Note1 < 128 && Velocity2 >= 0 && Velocity2 < 128 && TargetPort2.SendNoteOn(Channel2, Note1, Velocity2))
                {
                    return new ParseResult(true, "Midi Note On Sent", 4);
                }
                return new ParseResult(false, "Error in Note on command - " + prms, 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Send Note Off <channel, note, velocity>
        private ParseResult MidiNoteOff(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Send command at a whim via the default output
            if (SplitParms.Count == 3 && MidiOutNode.PortCollection.TryGetValue("wm_default", out MidiOutNode? TargetPort) && int.TryParse(SplitParms[0], out int Channel) && int.TryParse(SplitParms[1], out int Note) && int.TryParse(SplitParms[2], out int Velocity))
            {
                // These are the same ranges and port rules as MidiNoteOn.
                if (Channel > 0 && Channel <= 16 && Note >= 0 && Note < 128 && Velocity >= 0 && Velocity < 128 && TargetPort.SendNoteOff(Channel, Note, Velocity))
                {
                    return new ParseResult(true, "Midi Note Off Sent", 4);
                }
                return new ParseResult(false, "Error in Note off command - " + prms, 0);
            }
            if (SplitParms.Count == 4 && MidiOutNode.PortCollection.TryGetValue(SplitParms[0].ToLower(), out MidiOutNode? TargetPort2) && int.TryParse(SplitParms[1], out int Channel2) && int.TryParse(SplitParms[2], out int Note1) && int.TryParse(SplitParms[3], out int Velocity2))
            {
                if (Channel2 > 0 && Channel2 <= 16 && Note1 >= 0 && Note1 < 128 && Velocity2 >= 0 && Velocity2 < 128 && TargetPort2.SendNoteOff(Channel2, Note1, Velocity2))
                {
                    return new ParseResult(true, "Midi Note Off Sent", 4);
                }
                return new ParseResult(false, "Error in Note off command - " + prms, 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Sends any sysex properly formatted
        private ParseResult MidiSysex(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Send command at a whim via the default output
            if (SplitParms.Count == 1 && MidiOutNode.PortCollection.TryGetValue("wm_default", out MidiOutNode? TargetPort))
            {
                byte[] DataString = MidiOutNode.ParseSysex(SplitParms[0]);
                // The parsed sysex must be longer than three bytes before it is sent.
                if (DataString.Length > 3 && TargetPort.SendSysEx(DataString))
                {
                    return new ParseResult(true, "Midi SYSEX Sent", 4);
                }
                return new ParseResult(false, "Error in SYSEX command - " + prms, 0);
            }
            if (SplitParms.Count == 2 && MidiOutNode.PortCollection.TryGetValue(SplitParms[0].ToLower(), out MidiOutNode? TargetPort2))
            {
                byte[] DataString = MidiOutNode.ParseSysex(SplitParms[1]);
                if (DataString.Length > 3 && TargetPort2.SendSysEx(DataString))
                {
                    return new ParseResult(true, "Midi SYSEX Sent", 4);
                }
                return new ParseResult(false, "Error in SYSEX command - " + prms, 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Set a midi out to attack to a wm timer
        private ParseResult MidiAttachTimer(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Setup values for default port and target timer
            string PortName = "";
            string TimerName = "";

            if(SplitParms.Count < 1 || SplitParms.Count > 2)
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
            if(SplitParms.Count == 2)
            {
                PortName = SplitParms[0];
                TimerName = SplitParms[1];
            }
            // The one-part form is taken as a timer name on the wm_default port. The two-part form
            // is port|timer, and the port name is lowercased for the lookup below.
            if(SplitParms.Count == 1)
            {
                PortName = "wm_default";
                TimerName = SplitParms[0];
            }
            if (!MidiOutNode.PortCollection.TryGetValue(PortName.ToLower(), out MidiOutNode? TargetPort))
            {
                return new ParseResult(false, "MIDI Port not found: " + PortName, 0);
            }
            // A port drives at most one timer. If a port already carries one, the request is
            // refused rather than moving the port to the new timer.
            if(TargetPort.AtttachedTimer != null)
            {
                return new ParseResult(false, "MIDI Port already in use: " + PortName, 0);
            }
            
           
            // Order matters here: a show zone is tried first, then the names "flow" and "clock"
            // overwrite the result. A zone called flow or clock can therefore never be attached by
            // this command; the global timers always win.
            WMTimer? AttachTimer = null;
            if(Zone.ShowZones.TryGetValue(TimerName.ToLower(),out Zone? newZone) && newZone.InShowFlow)
            {
                AttachTimer = newZone.ZoneTimer;
            }
            if(TimerName.ToLower() == "flow")
            {
                AttachTimer = Flow.FlowTimer;
            }
            if(TimerName.ToLower() == "clock")
            {
                AttachTimer = Flow.ClockTimer;
            }
            if (AttachTimer != null)
            {
                // The link is stored on the timer side, as its MTC output port. This method does
                // not touch the port object beyond the lookup and the check above.
                AttachTimer.MTCPort = TargetPort;
                return new ParseResult(true, TimerName + " will output MTC to " + PortName, 2);
            }
            return new ParseResult(false, "Can't finder timer to attach - " + TimerName, 0);
        }

        //Add a command to a deck button
        private ParseResult DeckSetKey(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            
            // The format is key|value|value, passed straight to Deck.SetKey. The key is not
            // range-checked here.
            if (SplitParms.Count == 3 && int.TryParse(SplitParms[0], out int KeyCode))
            {
                if (Deck.SetKey(KeyCode, SplitParms[1], SplitParms[2]))
                {
                    return new ParseResult(true, "Set deck key " + SplitParms[0], 4);
                }
                return new ParseResult(false, "Failed to set deck key " + SplitParms[0], 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Clear all the associated commands for the deck button macro
        private ParseResult DeckMacroClear(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Set one key if specified
            if (SplitParms.Count == 2)
            {
                if (int.TryParse(SplitParms[0], out int KeyCode))
                {
                    if (Deck.Attached)
                    {
                        // Valid keys are 0 to StreamdeckNodes.Length − 1.
                        if (KeyCode < 0 || KeyCode >= Deck.StreamdeckNodes.Length)
                        {
                            return new ParseResult(false, "Deck key not in range to clear", 0);
                        }
                        else
                        {
                            // The flag is true when the second part contains "down" and false
                            // otherwise.
                            Deck.StreamdeckNodes[KeyCode].MacroClear((SplitParms[1].ToLower().Contains("down")));
                            return new ParseResult(true, "Cleared macro on deck key " + SplitParms[0], 3);
                        }
                    }
                    else
                    {
                        return new ParseResult(false, "Deck not attached to clear macro", 0);
                    }
                }
            }
            // An empty parameter clears both macros on every key. A two-part call with a
            // non-numeric key reaches the syntax error.
            if (prms == "")
            {
                //Clear all
                if (Deck.Attached)
                {
                    for (int i = 0; i < Deck.StreamdeckNodes.Length; i++)
                    {
                        Deck.StreamdeckNodes[i].MacroClear(true);
                        Deck.StreamdeckNodes[i].MacroClear(false);
                    }
                    return new ParseResult(true, "Cleared all macros on deck keys", 3);
                }
                else
                {
                    return new ParseResult(false, "Deck not attached to clear macros", 0);
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a command to deck macro
        private ParseResult DeckMacroAdd(String prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "::", true);
            if (SplitParms.Count != 2) { return new ParseResult(false, "Syntax error - " + prms, 0); }
            // Attachment is checked before any parsing, so a detached deck reports that even for
            // malformed input.
            if (Deck.Attached == false) { return new ParseResult(false, "Deck not attached to add macro", 0); }


            List<string> TriggerAndDelay = Utils.DivideCommand(SplitParms[0], "|", false);

            //Set one key if specified
            if (TriggerAndDelay.Count == 3)
            {
                if (int.TryParse(TriggerAndDelay[2], out int delay) && int.TryParse(TriggerAndDelay[0], out int KeyCode))
                {
                    if (KeyCode < 0 || KeyCode >= Deck.StreamdeckNodes.Length)
                    {
                        return new ParseResult(false, "Deck key not in range to add to macro", 0);
                    }
                    else
                    {
                        // The same "down" rule as DeckMacroClear decides which macro gets the
                        // command.
                        Deck.StreamdeckNodes[KeyCode].MacroAdd((TriggerAndDelay[1].ToLower().Contains("down")), SplitParms[1], delay);
                        return new ParseResult(false, "Added Macro command to Deck key", 3);
                    }
                }
            }
            if (TriggerAndDelay.Count == 2)
            {
                if (int.TryParse(TriggerAndDelay[0], out int KeyCode))
                {
                    if (KeyCode < 0 || KeyCode >= Deck.StreamdeckNodes.Length)
                    {
                        return new ParseResult(false, "Deck key not in range to add to macro", 0);
                    }
                    else
                    {
                        Deck.StreamdeckNodes[KeyCode].MacroAdd((TriggerAndDelay[1].ToLower().Contains("down")), SplitParms[1], 0);
                        return new ParseResult(false, "Added Macro command to Deck key", 3);
                    }
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Provide easy assignable toggle to key colour on keypress
        private ParseResult DeckMakeKey(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            //<name>|color
            if (SplitParms.Count == 2 && Deck.AliasedKeys.ContainsKey(SplitParms[0]) == false)
            {
                // The name is stored case-sensitively, and an existing alias is refused.
                Deck.AliasedKeys.Add(SplitParms[0], SplitParms[1]);
                return new ParseResult(true, "Aliased deck key " + SplitParms[0], 4);
            }
            return new ParseResult(false, "Failed to Alias deck key " + SplitParms[0], 0);
        }

        //Set up remote node and zones for configuration broadcast
        private ParseResult InitRemotes( String prms)
        {
            //Check remotes are not already set up
            if (NetworkNode.RemoteActive == true)
            {
                return new ParseResult(false, "remote broadcast beacon already configured", 0);
            }

            //Check Flow is initialized
            if (Flow.FlowSetupComplete == false)
            {
                // flow_init must have succeeded before init_remotes, so setup order matters.
                return new ParseResult(false, "Show flow must be configured before configuring remotes", 0);
            }

            //Set up remotes - parse parameters
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);
            // The format is port|address. The port becomes a listen port unless one already uses
            // it, without the 1024 floor that NewListenPort enforces.
            if (SplitParms.Count == 2 && int.TryParse(SplitParms[0], out int TargetPort) && IPAddress.TryParse(SplitParms[1], out IPAddress? TargetAddress) )
            {
                //Create target port if not done alrerady
                if (!UdpListener.Listeners.Any(l => l.ListenPort == TargetPort)) UdpListener.Listeners.Add(new UdpListener(TargetPort, false));

                //Add a remote node for the remote unit and do the callout for available zones
                NetworkNode.RemoteBeacon = new NetworkNode("Remote", "Beacon", TargetAddress, TargetPort, false ,false, false, false, false);

                //Add pings for info + remote beacon every 20s for overview colour data 
                UdpListener.PingTargets.Add(new PingTarget(TargetAddress, TargetPort, "remote_overview:[interval]|[colours]|[flow]" ,20, true));
                //Add pings for info + remote beacon for timers
                UdpListener.PingTargets.Add(new PingTarget(TargetAddress, TargetPort,"remote_tick:[timers]", 3, true));

                //Set active flag to avoid duplication and stop
                NetworkNode.RemoteActive = true;
                // RemoteActive is set only after everything above has succeeded. A syntax error
                // can be retried, but a second successful call is refused.
                return new ParseResult(true, "remote broadcast beacon set up", 1);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Reset all available remotes
        private ParseResult ResetRemotes(String prms)
        {
            //Check command syntax - meh just ignore any parametres as they should just be blank
            if(prms != "")
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }

            //Itterate through and send reset to anything marked as a remote
            foreach (KeyValuePair<string, Node> n in Node.ShowNodes)
            {
                // Only network nodes with IsRemote get the reset; other nodes are skipped.
                if (n.Value is NetworkNode nn && nn.IsRemote)
                {
                    nn.ResetRemote();
                }
            }
            return new ParseResult(true, "General Reset sent to all remote stations", 1);
        }

        //Set a network node up as a remote UI slave
        private ParseResult NodeRemoteSetup(String prms)
        {
            //Set up remotes - parse parameters
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);
            // The format is node|pages|x|y, all three numbers as ints. SetupAsRemote decides
            // whether the node accepts them.
            if (SplitParms.Count == 4 && int.TryParse(SplitParms[1], out int buttonPages) && int.TryParse(SplitParms[2], out int buttonX) && int.TryParse(SplitParms[3], out int buttonY))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //As long as the node has been set up as a remote.....
                        if (nn.SetupAsRemote( buttonPages, buttonX, buttonY))
                        {
                            //Trigger request setup for the node and return success
                            return new ParseResult(true, "Node " + targetNode.Name + " set as remote ", 2);
                        }
                        else
                        {
                            return new ParseResult(false, "Error setting " + targetNode.Name + " as remote", 0);

                        }
                        
                    }
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found for remote setup", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Set the fonts of a remote panel - only affects text labels and timers not buttons
        private ParseResult NodeSetUIFonts(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);
            if (SplitParms.Count == 5 && int.TryParse(SplitParms[1], out int timeFont) && int.TryParse(SplitParms[2], out int labelFont) && int.TryParse(SplitParms[3], out int zoneFont) && int.TryParse(SplitParms[4], out int messageFont))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                                // Sizes are validated as ints but forwarded as typed, in the order
                                // time|label|zone|message. Only nodes with IsRemote set receive
                                // this.
                                UdpSender.QueueCommand(new NodeCommand(nn, "remote_setuifonts: " + SplitParms[1] + "|" + SplitParms[2] + "|" + SplitParms[3] + "|" + SplitParms[4], nn.Tcp, 0));
                                return new ParseResult(true, "Remote node " + SplitParms[0] + " sent font set command", 3);
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set fonts", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Set the heights of buttons and messages on a remote panel - defaults are a bit big for multiple buttons, messages are whole size sub text field
        private ParseResult NodeSetUIHeights(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);
            if (SplitParms.Count == 3 && int.TryParse(SplitParms[1], out int buttonHeight) && int.TryParse(SplitParms[2], out int messageHeight))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // As with fonts, the two heights are validated as ints and then
                            // forwarded as typed.
                            UdpSender.QueueCommand(new NodeCommand(nn, "remote_setuiheights: " + SplitParms[1] + "|" + SplitParms[2], nn.Tcp, 0));
                            return new ParseResult(true, "Remote node " + SplitParms[0] + " sent height set command", 3);
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set heights", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Toggle the current zone flow timer on or off for a panel (if it's in)
        private ParseResult NodeCurrentTimer(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // The second part is forwarded unchecked, so the remote decides what
                            // it accepts.
                            UdpSender.QueueCommand(new NodeCommand(nn, "remote_currenttimer:" + SplitParms[1], nn.Tcp, 0));                           
                            return new ParseResult(true, "Remote node " + SplitParms[0] + " current timer set to: " + SplitParms[1], 3);
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set timer", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a button to a remote UI with a command response (aka @wm_sendcue)
        //Resultant button will override cue position pair if colour is different
        //Live setting ignores buttons commands unless a full advance has been triggered
        private ParseResult NodeButtonCue(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 6 && int.TryParse(SplitParms[1], out int posX) && int.TryParse(SplitParms[2], out int posY))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // The plain form has six parts. The "live" form below puts "live" at
                            // index 5 and moves the command to index 6, and it passes false
                            // instead of true as the last flag.
                            if (nn.AddButton(posX, posY, SplitParms[5], SplitParms[3], SplitParms[4], true, true)){
                                return new ParseResult(true, "Button cue " + SplitParms[3] + " added to node " + targetNode.Name, 3);
                            }
                            else
                            {
                                return new ParseResult(false, "Error adding button to " + targetNode.Name, 0);
                            }
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add button", 0);
            }
            if (SplitParms.Count == 7 && SplitParms[5].ToLower() == "live" && int.TryParse(SplitParms[1], out int posx) && int.TryParse(SplitParms[2], out int posy))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            if (nn.AddButton(posx, posy, SplitParms[6], SplitParms[3], SplitParms[4], true, false))
                            {
                                return new ParseResult(true, "Button cue " + SplitParms[3] + " added to node " + targetNode.Name, 3);
                            }
                            else
                            {
                                return new ParseResult(false, "Error adding button to " + targetNode.Name, 0);
                            }
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add button", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a button to a remore UI with a command response (aka @wm_runcommand)
        //Resultant button will override cue position pair if colour is different
        //Live setting ignores buttons commands unless a full advance has been triggered
        private ParseResult NodeButtonCommand(string prms)
        {

            // "::" separates the command so it may contain "|" and ":". Everything after the first
            // "::" is the button's command.
            List<string> CommandBits = Utils.DivideCommand(prms, "::", true);
            if (CommandBits.Count == 2)
            {
                List<string> SplitParms = Utils.DivideCommand(CommandBits[0], "|", false);

                if (SplitParms.Count == 5 && int.TryParse(SplitParms[1], out int posX) && int.TryParse(SplitParms[2], out int posY))
                {
                    if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                    {
                        if (targetNode is NetworkNode nn)
                        {
                            //Only works on remote nodes
                            if (nn.IsRemote)
                            {
                                // Command buttons pass false where NodeButtonCue passes true.
                                // WMRunCommand only accepts buttons whose IsCue is false.
                                if (nn.AddButton(posX, posY, CommandBits[1], SplitParms[3], SplitParms[4], false, true))
                                {
                                    return new ParseResult(true, "Button command " + SplitParms[3] + " added to node " + targetNode.Name, 3);
                                }
                                else
                                {
                                    return new ParseResult(false, "Error adding button to " + targetNode.Name, 0);
                                }
                            }
                        }
                    }
                    return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add button", 0);
                }
                if (SplitParms.Count == 6 && SplitParms[5].ToLower() == "live" && int.TryParse(SplitParms[1], out int posx) && int.TryParse(SplitParms[2], out int posy))
                {
                    if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                    {
                        if (targetNode is NetworkNode nn)
                        {
                            //Only works on remote nodes
                            if (nn.IsRemote)
                            {
                                if (nn.AddButton(posx, posy, CommandBits[1], SplitParms[3], SplitParms[4], false, false))
                                {
                                    return new ParseResult(true, "Button command " + SplitParms[3] + " added to node " + targetNode.Name, 3);
                                }
                                else
                                {
                                    return new ParseResult(false, "Error adding button to " + targetNode.Name, 0);
                                }
                            }
                        }
                    }
                    return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add button", 0);
                }
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a new page to the remote panel
        private ParseResult NodeAddPage(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count >= 3 )
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // Parts from index 3 onward become the button list. Exactly three
                            // parts gives an empty list.
                            List<string> ButtonArray = new List<string>();
                            if (SplitParms.Count >= 4)
                            {
                                for (int i = 3; i < SplitParms.Count; i++) 
                                {
                                    ButtonArray.Add(SplitParms[i]);
                                }
                            }
                            if (nn.AddPage(SplitParms[1], SplitParms[2], ButtonArray)){
                                return new ParseResult(true, "Added page " + SplitParms[1] + " to Remote node " + SplitParms[0], 3);
                            }
                            else
                            {
                                return new ParseResult(false, "Cannot add page " + SplitParms[1] + " to Remote node " + SplitParms[0], 0);
                            }
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add page", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a new image to the remote panel
        private ParseResult NodeAddImage(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count >= 3)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // Parts from index 3 onward become the image list. Exactly three parts
                            // gives an empty list.
                            List<string> ImageArray = new List<string>();
                            if (SplitParms.Count >= 4)
                            {
                                for (int i = 3; i < SplitParms.Count; i++)
                                {
                                    ImageArray.Add(SplitParms[i]);
                                }
                            }
                            if (nn.AddImage(SplitParms[1], SplitParms[2], ImageArray))
                            {
                                return new ParseResult(true, "Added image " + SplitParms[1] + " to Remote node " + SplitParms[0], 3);
                            }
                            else
                            {
                                return new ParseResult(false, "Cannot add image " + SplitParms[1] + " to Remote node " + SplitParms[0], 0);
                            }
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to add image", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Set the visible page on the remote panel
        private ParseResult NodeSetPage(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 2 )
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // The page text is forwarded unchecked; only nodes with IsRemote
                            // receive it.
                            UdpSender.QueueCommand(new NodeCommand(nn, "remote_setpage: " + SplitParms[1], nn.Tcp, 0));
                            return new ParseResult(true, "Node " + targetNode.Name + " set to page " + SplitParms[1], 3);                     
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set page", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Lock out a remote UI
        private ParseResult NodeLockOut(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        //Only works on remote nodes
                        if (nn.IsRemote)
                        {
                            // The lockout value is forwarded unchecked to nodes with IsRemote.
                            UdpSender.QueueCommand(new NodeCommand(nn, "remote_lockout: " + SplitParms[1], nn.Tcp, 0));
                            return new ParseResult(true, "Node " + targetNode.Name + " lockout set to: " + SplitParms[1], 3);
                        }
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set lockout", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add new chat log channel
        private ParseResult NewChat(String prms)
        {
            if (prms != "")
            {
                // The whole parameter becomes the channel name.
                LogChannel l = new LogChannel(prms, 200, true, null);
                return new ParseResult(true, "Added chat channel  " + l.Name, 3);
            }
            return new ParseResult(false, "Syntax error - " + prms     , 0);
        }

        //Send Iocore commands - GPO output ON or OFF
        private ParseResult IocoreGpo(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 3 && int.TryParse(SplitParms[1], out int targetGpio))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode) && targetNode is NetworkNode nn)
                {
                    // Only "on", in any case, switches on. Every other word, including a
                    // misspelling, is treated as off.
                    if (SplitParms[2].ToLower() == "on")
                    {
                        UdpSender.QueueCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=1", nn.Tcp, 0));
                        return new ParseResult(true, "Node " + targetNode.Name + " GPO " + SplitParms[1] + " set ON", 4);
                    }
                    else
                    {
                        UdpSender.QueueCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=0", nn.Tcp, 0));
                        return new ParseResult(true, "Node " + targetNode.Name + " GPO " + SplitParms[1] + " set OFF", 4);
                    }
                    
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set GPO", 0);
            }
            // This is the pulse form: a fourth part gives the delay before the state is reversed.
            // targetGpio is reused from the three-part check, which failed on count.
            if (SplitParms.Count == 4 && int.TryParse(SplitParms[1], out targetGpio) && int.TryParse(SplitParms[3],out int pulseMils))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode) && targetNode is NetworkNode nn)
                {
                    if (SplitParms[2].ToLower() == "on")
                    {
                        UdpSender.QueueCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=1", nn.Tcp, 0));
                        // A pulse sends the requested state now and queues the opposite state
                        // after pulseMils. For example "io|3|on|500" sends core-gpo-3=1, then
                        // core-gpo-3=0 after the 500 delay.
                        UdpSender.QueueDelayedCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=0", nn.Tcp, 0), pulseMils);
                        return new ParseResult(true, "Node " + targetNode.Name + " GPO " + SplitParms[1] + " pulsed ON", 4);
                    }
                    else
                    {
                        UdpSender.QueueCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=0", nn.Tcp, 0));
                        UdpSender.QueueDelayedCommand(new NodeCommand(nn, "core-gpo-" + SplitParms[1] + "=1", nn.Tcp, 0), pulseMils);
                        return new ParseResult(true, "Node " + targetNode.Name + " GPO " + SplitParms[1] + " pulsed OFF", 4);
                    }

                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set GPO", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Send Iocore dmx command
        private ParseResult IocoreDmx(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            // The level must be 0–255. The channel only has to parse as an int and is forwarded as
            // typed.
            if (SplitParms.Count == 3 && int.TryParse(SplitParms[1], out int targetChannel) && int.TryParse(SplitParms[2], out int levelSet) && levelSet >=0 && levelSet < 256)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode) && targetNode is NetworkNode nn)
                {
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + SplitParms[1] + "=" + SplitParms[2], nn.Tcp, 0));
                    return new ParseResult(true, "Node " + targetNode.Name + " DMX channel" + SplitParms[1] + " set to " + SplitParms[2], 4);

                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set DMX", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Set an aliased colour using RGB
        private ParseResult IocoreAlias(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            //name | r | g | b
            if (SplitParms.Count == 4 && byte.TryParse(SplitParms[1], out byte r) && byte.TryParse(SplitParms[2], out byte g) && byte.TryParse(SplitParms[3], out byte b))
            {

                // byte.TryParse above already limits each component to 0–255. The name is stored
                // lowercased, and an existing alias is never overwritten because TryAdd returns
                // false.
                if (Node.ColourAliases.TryAdd(SplitParms[0].ToLower(), Color.FromArgb(r,g,b)))
                {
                    return new ParseResult(true, "Added colour alias", 5);
                }
                return new ParseResult(false, "failed to add colour alias", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Send Iocore colour 
        private ParseResult IocoreColour(string prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            //node | dmxOffset | name overrides the alias
            if (SplitParms.Count == 3 && int.TryParse(SplitParms[1], out int targetChannel))
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode) && targetNode is NetworkNode nn)
                {
                    // Aliases set with iocore_alias take precedence over .NET colour names. The
                    // alias lookup is lowercased, but FromName below receives the text as typed.
                    if (!Node.ColourAliases.TryGetValue(SplitParms[2].ToLower(), out Color ColourValue))
                    {
                        //Try toiget teh colour from .NET colour names if it's not been aliased
                        ColourValue = Color.FromName(SplitParms[2]);
                    }
                    // R, G and B go to three consecutive channels starting at the offset; offset
                    // 10 writes channels 10, 11 and 12. FromName does not fail on an unknown name;
                    // it yields all-zero channels. The offset is not range-checked.
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + targetChannel + "=" + ColourValue.R, nn.Tcp, 0));
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + (targetChannel+1) + "=" + ColourValue.G, nn.Tcp, 0));
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + (targetChannel+2) + "=" + ColourValue.B, nn.Tcp, 0));
                    return new ParseResult(true, "Node " + targetNode.Name + " DMX offset" + SplitParms[1] + " set to " + SplitParms[2], 4);
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set DMX colour", 0);
            }

            //node | dmxOffset | name or hex overrides the alias | intensity
            if (SplitParms.Count == 4 && int.TryParse(SplitParms[1], out targetChannel) && double.TryParse(SplitParms[3],out double intensity) && intensity >=0 && intensity <= 1)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode) && targetNode is NetworkNode nn)
                {
                    if (!Node.ColourAliases.TryGetValue(SplitParms[2].ToLower(), out Color ColourValue))
                    {
                        //Try to get the colour from .NET colour names if it's not been aliased
                        ColourValue = Color.FromName(SplitParms[2]);
                    }
                    // Scaling truncates toward zero, so 255 at intensity 0.5 gives 127, not 128.
                    // Intensity was limited to 0–1 above, so each result stays within 0–255.
                    int r = (int)(ColourValue.R * intensity);
                    int g = (int)(ColourValue.G * intensity);
                    int b = (int)(ColourValue.B * intensity);

                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + targetChannel + "=" + r, nn.Tcp, 0));
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + (targetChannel + 1) + "=" + g, nn.Tcp, 0));
                    UdpSender.QueueCommand(new NodeCommand(nn, "core-dmx-" + (targetChannel + 2) + "=" + b, nn.Tcp, 0));
                    return new ParseResult(true, "Node " + targetNode.Name + " DMX offset" + SplitParms[1] + " set to " + SplitParms[2] + " at intensity " + intensity, 4);
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to set DMX colour", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a command to a remote node compound command (aka macro - only triggered via button press on whitelist buttons)
        private ParseResult NodeMacroAdd(String prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "::", true);

            if (SplitParms.Count != 2)
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }

            List<string> NodeTriggerAndDelay = Utils.DivideCommand(SplitParms[0], "|", false);

            //Check that valid and can be found and then clear it
            if (NodeTriggerAndDelay.Count == 3 && int.TryParse(NodeTriggerAndDelay[2], out int delay))
            {
                if (Node.ShowNodes.TryGetValue(NodeTriggerAndDelay[0].ToLower(), out Node? TargetNode))
                {
                    if(TargetNode is NetworkNode nn && nn.MacroAdd(NodeTriggerAndDelay[1], SplitParms[1],delay))
                    {
                        return new ParseResult(false, "Node " + TargetNode.Name + " added Macro command", 3);
                    }
                }
                return new ParseResult(false, "Failed to add Macro to node " + NodeTriggerAndDelay[0], 0);
            }
            if (NodeTriggerAndDelay.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(NodeTriggerAndDelay[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn && nn.MacroAdd(NodeTriggerAndDelay[1], SplitParms[1],0))
                    {
                        return new ParseResult(false, "Node " + TargetNode.Name + " added Macro command", 3);
                    }
                }
                return new ParseResult(false, "Failed to add Macro to node " + NodeTriggerAndDelay[0], 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Add a new keyboard macro to a net node
        private ParseResult NodeMacroCreate(String prms)
        {
            List<string> SplitParms = Utils.DivideCommand(prms, "|", false);

            if (SplitParms.Count == 3)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? targetNode))
                {
                    if (targetNode is NetworkNode nn)
                    {
                        if (nn.MacroCreate(SplitParms[1], SplitParms[2] ))
                        {
                            return new ParseResult(true, "Node " + targetNode.Name + " created Macro " + SplitParms[2], 3);
                        }
                        else
                        {
                            return new ParseResult(false, "Node " + targetNode.Name + " already contains Macro " + SplitParms[2], 0);
                        }
                    }
                }
                return new ParseResult(false, "Net node " + SplitParms[0] + " not found to create Macro", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Clears macros associated with a net node
        private ParseResult NodeMacroClear(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it
            if (SplitParms.Count == 1)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        nn.MacroClear();
                        return new ParseResult(true, "Node " + TargetNode.Name + " cleared Macros", 3);
                    }
                }
                return new ParseResult(false, "Net node " + SplitParms[0] + " not found to clear Macros", 0);
            }
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    if (TargetNode is NetworkNode nn)
                    {
                        nn.MacroClear(SplitParms[1]);
                        return new ParseResult(true, "Node " + TargetNode.Name + " cleared Macro " + SplitParms[1], 3);
                    }
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to clear Macro", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Stops keyboard macros from running and cleans up
        private ParseResult NodeMacroStop(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it
            if (SplitParms.Count == 1)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    // This aborts every macro on any node type with that name.
                    foreach(Macro m in TargetNode.Macros)
                    {
                        m.Abort();
                    }
                    
                    return new ParseResult(true, "Node " + TargetNode.Name + " Macros stopped", 3);
                }
                return new ParseResult(false, "Remote node " + SplitParms[0] + " not found to stop Macros", 0);
            }
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    foreach(Macro m in TargetNode.Macros)
                    {
                        // Only the first macro whose trigger text matches exactly is aborted.
                        if(m.GetTriggerText() == SplitParms[1])
                        {
                            m.Abort();
                            return new ParseResult(true, "Node " + TargetNode.Name + " stopped Macro " + SplitParms[1], 3);
                        }
                    }
                    return new ParseResult(false, "Macro " + SplitParms[1] + " not found to stop", 0);
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found to stop", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Runs a macro if not running already
        private ParseResult NodeMacroRun(String prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);

            //Check that valid and can be found and then clear it
            if (SplitParms.Count == 2)
            {
                if (Node.ShowNodes.TryGetValue(SplitParms[0].ToLower(), out Node? TargetNode))
                {
                    foreach (Macro m in TargetNode.Macros)
                    {
                        // A macro matches on trigger text or display name, and only the first
                        // match runs. Start returning false means it was already running.
                        if (m.GetTriggerText() == SplitParms[1] || m.DisplayName == SplitParms[1])
                        {
                            if (m.Start(0))
                            {
                                return new ParseResult(true, "Node " + TargetNode.Name + " ran Macro " + SplitParms[1], 3);
                            }
                            return new ParseResult(true, "Node " + TargetNode.Name + " Macro " + SplitParms[1] + " already running", 3);
                        }
                    }
                    return new ParseResult(false, "Node " + TargetNode.Name + " Macro " + SplitParms[1] + " not found to run",0);
                }
                return new ParseResult(false, "Node " + SplitParms[0] + " not found to run Macro", 0);
            }
            return new ParseResult(false, "Syntax error - " + prms, 0);
        }

        //Reset all chat channels
        private ParseResult ResetChat(string prms)
        {
            //Check command syntax
            if (prms == "")
            {
                foreach(LogChannel l in LogChannel.ChatChannels)
                {
                    l.Reset();
                }
                return new ParseResult(true, "All Chat Channels Reset", 3);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Message a local chat channel
        private ParseResult MessageChat(string prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            if (SplitParms.Count == 2)
            {
                // The format is channel|message, and the log source is "Sys".
                LogChannel.AddChatLog("Sys", SplitParms[0], SplitParms[1], 0);
                return new ParseResult(false, "Wrote to channel " + SplitParms[0], 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Write out a chat logfile
        private ParseResult WriteChat(string prms)
        {
            LogChannel? chatChannel = LogChannel.FindChat(prms);
            if (chatChannel == null)
            {
                return new ParseResult(false, "Couldn't find chat to write out - " + prms, 0);
            }
            chatChannel.ToFile();
            return new ParseResult(false, "Chat " + prms + " written to text file", 2);

        }

        //**********************************************
        //remote command functions
        //********************************************

        //Send a request to the remote node to set up the UI
        private ParseResult WMRequestSetup(NetworkNode node, string prms)
        {
            if (node.SetupRemote() == true)
            {
                return new ParseResult(true, node.Name + "setup requested", 5);
            }
            return new ParseResult(false, "not set up to be a remote or has not been init'd", 0);
        }

        //Send a request to reset a remote node
        private ParseResult WMRequestReset(NetworkNode node, string prms)
        {
            if (node.ResetRemote() == true)
            {
                return new ParseResult(true, "reset requeseted", 5);
            }
            return new ParseResult(false, "has not set up to be a remote so cannot be reset", 0);
        }

        //Echo wm message
        private ParseResult WMEcho(NetworkNode node, string prms)
        {
           return new ParseResult(true, "ECHO: "+prms,2);
        }

        //Send an OSC message to the master or backup qlabs - replicate return cue command
        private ParseResult WMSendCue(NetworkNode node, string prms)
        {
            //Filter requests when not ready - show mode engaged
            if (!NetworkNode.RemoteButtonsLive && !prms.StartsWith("%%"))
            {
                return new ParseResult(true, "Show mode - button press ignored", 5);
            }

            //Do masters and backups as far as they are initialized
            if (prms != "")
            {
                //Remote cues may be prefixed with %% - if so, drop the prefix
                if (prms.StartsWith("%%")) { prms = prms.Substring(2, prms.Length - 2); }

                // Master and backup are each optional. With neither registered nothing is sent,
                // but the cue is still reported as triggered.
                if (UdpListener.MasterNode != null)
                {
                    UdpSender.QueueCommand(new OscCommand("/cue/" + prms + "/start", UdpListener.MasterNode));
                }
                if (UdpListener.BackupNode != null)
                {
                    UdpSender.QueueCommand(new OscCommand("/cue/" + prms + "/start", UdpListener.BackupNode));
                }
                return new ParseResult(false, "cue triggered - " + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Send a whitelisted command to a remote node - match command name exactly as it appears in whitelist (the node's command buttons)
        private ParseResult WMRunCommand(NetworkNode node, string prms)
        {

            //Filter requests when not ready - show mode engaged
            if (!NetworkNode.RemoteButtonsLive && !prms.StartsWith("%%"))
            {
                return new ParseResult(true, "Show mode - button press ignored", 5);
            }

            //For a command match, we need to manually call the command via the command parser
            if (prms != "")
            {
                //Remote commands may be prefixed with %% - if so, drop the prefix
                if (prms.StartsWith("%%")) { prms = prms.Substring(2, prms.Length - 2); }
                // The stripped text must equal the command of a non-cue button on this sending
                // node, exactly and with case. A cue button with the same text does not count, and
                // neither do other nodes' buttons.
                if (!node.buttons.Exists(b => !b.IsCue && b.Command == prms)) return new ParseResult(false, "Command not whitelisted - " + prms, 0);

                // The command is queued rather than run here. This whitelist is the only path by
                // which a remote sender reaches the local command table.
                LocalCommandParser.QueueCommand(prms); 
                return new ParseResult(false, "command triggered - " + prms, 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Send a string to a chat UI channel
        private ParseResult WMChat(NetworkNode node, string prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            if (SplitParms.Count == 2)
            {
                LogChannel.AddChatLog(node.Name, SplitParms[0], SplitParms[1],0);
                return new ParseResult(false, "chat updated - " + SplitParms[0], 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Request an update for a given chat channel
        private ParseResult WMRequestChat(NetworkNode node, string prms)
        {
            Boolean broadcasted = false;
            // Names are compared case-insensitively, and every matching channel is broadcast.
            IEnumerable<LogChannel> chats = LogChannel.ChatChannels.Where(l=>l.Name.ToLower()== prms.ToLower());
            foreach (LogChannel c in chats)
            {
                c.Broadcast();
                broadcasted = true;
            }
            if (broadcasted)
            {
                return new ParseResult(false, "chat broadcast", 10);
            }
            return new ParseResult(false, "chat not found to broadcast - " + prms, 0);
        }

        //Send a group definition change - id | color | time | priority
        private ParseResult WMChangeGroup(NetworkNode node, string prms)
        {
            List<String> SplitParms = Utils.DivideCommand(prms, "|", false);
            // The format is id|colour|time|priority. The time is parsed with the current culture,
            // and the colour goes through Color.FromName.
            if (SplitParms.Count == 4 && int.TryParse(SplitParms[3], out int priority) && DateTime.TryParse(SplitParms[2], out DateTime newTime))
            {
                //Find group, include zone to refresh
                Group? newGroup = Flow.FindGroup(SplitParms[0], out Zone? Updatezone);

                if (newGroup == null)
                {
                    return new ParseResult(false, "Group " + SplitParms[0] + " not found to set params", 0);
                }

                newGroup.SetAllParams(Color.FromName(SplitParms[1]), newTime, priority, Updatezone);
                return new ParseResult(true, "Group " + SplitParms[0] + " params set", 5);
            }
            else
            {
                return new ParseResult(false, "Syntax error - " + prms, 0);
            }
        }

        //Mark a group as blank - not taking part int flow as empty group
        private ParseResult WMEmptyGroup(NetworkNode node, string prms)
        {
            //Find group, include zone to refresh
            Group? newGroup = Flow.FindGroup(prms.Trim(), out Zone? Updatezone);

            if (newGroup != null)
            {
                // The group is marked empty before RebuildFlowstring, so the rebuilt string
                // reflects the change.
                newGroup.IsEmpty = true;

                //Rebuild the string and render the zone readonly
                Flow.RebuildFlowstring();
                Updatezone.UIUpdateDue = true;
                return new ParseResult(true, "Group " + prms + " set empty", 5);
            }
            else
            {
                return new ParseResult(false, "Group " + prms + " not found to set empty", 0);
            }
        }
    }
}
