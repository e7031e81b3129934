/*
 * Maps status strings to a background colour and an alert flag for display. InitLookup fills a
 * shared dictionary keyed by lower-cased text, so a lookup must lower-case the status first.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class UIStatusColour
    {
        internal static ConcurrentDictionary<string, UIStatusColour> Lookup = new ConcurrentDictionary<string, UIStatusColour>();
        internal readonly bool IsAlert;
        internal readonly string Text;
        internal readonly Color BGColour;

        public UIStatusColour(string text, Color colour, bool isAlert)
        {
            Text = text;
            BGColour = colour;
            IsAlert = isAlert;
        }

        public static void AddToGlobalLookup(string text, Color colour, bool isAlert)
        {
            UIStatusColour s = new UIStatusColour(text, colour, isAlert);
            // TryAdd keeps the first entry for a text, so a later call with the same text in any
            // letter case is ignored.
            Lookup.TryAdd(s.Text.ToLower(), s);
        }

        public static void InitLookup()
        {
            // The five failure states are alerts shown in red; the other four are not alerts.
            AddToGlobalLookup("Bad Socket",         Color.Red,              true);
            AddToGlobalLookup("Connection Failed",  Color.Red,              true);
            AddToGlobalLookup("Ping Timeout",       Color.Red,              true);
            AddToGlobalLookup("Command Timeout",    Color.Red,              true);
            AddToGlobalLookup("Error",              Color.Red,              true);
            AddToGlobalLookup("Good",               Color.LightGreen,       false);
            AddToGlobalLookup("Connected",          Color.LightGreen,       false);
            AddToGlobalLookup("Disconnected",       Color.LightGray,        false);
            AddToGlobalLookup("Connecting...",      Color.LightYellow,      false);
        }
    }
}
