/*
 * Holds one remote button, fixed at construction, and formats it as the text command sent to a
 * remote. For example, a cue button on page 0, position 3, with text "Go", colour "red" and
 * command "x" gives "remote_buttoncue: 0 | 3 | Go | red | %%x".
 */
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class NodeButton
    {
        public NodeButton(int page, int position, string command, string text, string colour, bool isCue, bool rehearsalOnly)
        {
            Page = page;
            Position = position;
            Text = text;
            Command = command;
            Colour = colour;
            IsCue = isCue;
            RehearsalOnly = rehearsalOnly;
        }

        public int Page { get; private set; }
        public int Position { get; private set; }
        public string Text { get; private set; }
        public string Command { get; private set; }
        public string Colour { get; private set; }
        public bool IsCue { get; private set; }
        public bool RehearsalOnly { get; private set; }

        public string GetUDP()
        {
            string result;
            if (IsCue)
            {
                result = "remote_buttoncue: ";
            }
            else
            {
                result = "remote_buttoncommand: ";
            }

            result += Page.ToString() + " | " + Position.ToString() + " | " + Text + " | " + Colour;
            
            // Cue buttons separate the command with " | ", and command buttons with " :: ".
            if (IsCue)
            {
                result += " | ";
            }
            else
            {
                result += " :: ";
            }

            // The "%%" prefix is added unless the button is rehearsal-only.
            if (!RehearsalOnly)
            {
                result += "%%" + Command;
            }
            else
            {
                result += Command;
            }

            return result;
        }
    }
}
