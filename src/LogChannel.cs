/*
 * Keeps bounded in-memory logs: each LogChannel holds lines with a level, counts unread lines and
 * sets NewData when it changes. A '#' tag in a line updates the owning ExperienceObject's tags,
 * and a channel can push its recent text to the remote beacon as a remote_chat command. The static
 * SysLog takes system messages, FindChat resolves a channel name or "#index" group reference, and
 * channels created for chat are queued in NewChannels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class LogLine
    {
        public string Text;
        /// <summary>
        /// GetText includes a line only when its Level is at or below the requested maximum.
        /// </summary>
        public int Level;
    }

    [SupportedOSPlatform("windows")]
    class LogChannel : IComparable<LogChannel>
    {
        readonly int _maxLogLines;
        internal readonly ExperienceObject Parent;
        private string _name;
        readonly StringBuilder sb;
        readonly List<LogLine> log;

        internal bool NewData = false;

        internal bool MarkedForDeletion = false;
        internal static LogChannel SysLog = new("System", 20000, false, null);
        internal static System.Collections.Concurrent.ConcurrentQueue<LogChannel> NewChannels = new();
        internal static BindingList<LogChannel> ChatChannels = new();
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NewData = true;
                }
            }
        }

        public int CompareTo(LogChannel other)
        {
            return NewLogs.CompareTo(other.NewLogs);
        }

        public string Alias => Parent?.Alias ?? "";

        public string Size
        {
            get
            {
                // Only a Group parent has a size; any other parent, or none, gives an empty
                // string.
                if (Parent?.GetType() == typeof(Group)) return ((Group)Parent).Size.ToString();
                else return "";
            }
        }

        public int NewLogs { get; private set; }

        public LogChannel(string name, int maxLogLines, bool addToChat, ExperienceObject parent)
        {
            log = new();
            sb = new(10000);
            _name = name;
            _maxLogLines = maxLogLines;
            Parent = parent;
            // Reset writes the "Start:" line, so a new channel begins with one line and, when a
            // remote beacon exists, is broadcast at once.
            Reset();
            if (addToChat) NewChannels.Enqueue(this);
        }

        public void Add(string text, int level, bool doBroadcast, bool incCounter)
        {
            log.Add(new LogLine() { Text = text, Level = level });

            // Only the first '#' is read: the tag runs to the next space or line end, so "go #cue5
            // now" adds "cue5", while "#ClearTags" in any case empties the parent's tags instead.
            if (Parent is not null && text.Contains('#', StringComparison.CurrentCulture)) // Parse tags
            {
                int ip = text.IndexOf("#");
                int t = text.IndexOf(" ", ip);
                if (t <= ip) t = text.Length;
                string tag = text[(ip + 1)..t];
                if (tag.ToLower() == "cleartags") Parent.Tags.Clear();
                else Parent.Tags.Add(tag);
            }

            if (incCounter) NewLogs++;
            // One line is added per call, so removing the single oldest line keeps the count at
            // _maxLogLines.
            if (log.Count > _maxLogLines) log.RemoveAt(0);
            if (doBroadcast) Broadcast();
            NewData = true;
        }

        public void Reset()
        {
            log.Clear();
            NewLogs = 0;
            Add("Start: " + _name, 0, true, false);
        }

        public string GetText(int maxLines, int maxLevel, bool resetCounter)
        {
            sb.Clear();
            // Walks from newest to oldest, counting only lines that pass the level filter, and
            // inserts each at the front so the text reads oldest first; with lines A(0), B(3),
            // C(1), maxLines 2 and maxLevel 1 it returns A then C.
            for (int i = log.Count - 1, j = 0; i >= 0 && j < maxLines; i--)
            {
                if (log[i].Level <= maxLevel)
                {
                    sb.Insert(0, log[i].Text + Environment.NewLine);
                    j++;
                }
            }
            if (resetCounter) NewLogs = 0;
            return sb.ToString();
        }

        public void Broadcast()
        {
            if (NetworkNode.RemoteBeacon is not null)
            {
                string command = "remote_chat:" + _name + "|";

                if (Alias != "") command += "<alias=" + Alias + ">";

                // The payload is the newest 100 lines at level 5 or below, read without clearing
                // the unread count.
                command += GetText(100, 5, false);
                UdpSender.QueueCommand(new NodeCommand(NetworkNode.RemoteBeacon, command, false, 0, false));
            }
        }

        public void ToFile()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/";
            // Colons are removed from the name, and colons, slashes and spaces are removed or
            // replaced in the timestamp to form a file name; every line is written regardless of
            // level.
            string file = "Wintermute Log [" + Name.Replace(":", "") + "] " + DateTime.Now.ToString().Replace(":", "").Replace("/", "").Replace(" ", "_") + ".txt";
            StreamWriter Log = new StreamWriter(path + file);
            foreach (LogLine line in log) { Log.WriteLine(line.Text); }
            Log.Close();
        }

        public static LogChannel FindChat(string channel)
        {
            try
            {
                // "#" followed by a number is tried as a group index once flow setup is complete;
                // if no group is found it falls through to the name lookup.
                if (Flow.FlowSetupComplete && channel.StartsWith("#"))
                {
                    int i;

                    if (int.TryParse(channel[1..], out i))
                    {
                        if (Flow.FindGroupByIndex(i, out Group g))
                        {
                            return g.Chat;
                        }
                    }
                }
                // The name match ignores case; Single throws when no channel or more than one
                // matches, and the catch turns both into a logged null.
                return ChatChannels.Single(l => l.Name.ToLower() == channel.ToLower());
            }
            catch (Exception e)
            {
                AddSystemLog("Chat channel " + channel + " not found: " + e.Message, 0, "Sys");
                return null;
            }
        }

        public static void AddChatLog(string sender, string channel, string text, int level)
        {
            LogChannel c = FindChat(channel);
            // Chat lines get the sender and local time as a prefix, are broadcast and raise the
            // unread count; a channel that is not found drops the line.
            if (c is not null) c.Add(sender + " [" + DateTime.Now.ToLongTimeString() + "] : " + text, level, true, true);
        }

        public static void AddSystemLog(string text, int level, string source)
        {
            // System lines raise the unread count but are not broadcast.
            SysLog.Add("[" + source + ": " + DateTime.Now.ToLongTimeString() + "] " + text, level, false, true);
        }

        public static void AddSystemLog(ParseResult result, string source)
        {
            SysLog.Add("[" + source + ": " + DateTime.Now.ToLongTimeString() + "] " + result.Message, result.Level, false, true);
        }
    }
}
