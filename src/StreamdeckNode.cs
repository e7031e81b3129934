/*
 * Represents one deck key as a node with two macros, one for key down and one for key up. Each
 * macro starts with a "return_cue" event naming the key and its direction, and further commands
 * are appended to the chosen macro. KeyDown marks the node for redraw only when it changes, and
 * the tree shows "{X}" while the key is held.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;

namespace Wintermute

{
    [SupportedOSPlatform("windows")]
    internal class StreamdeckNode : Node
    {
        private bool _keydown;

        internal DeckMacro KeyUpMacro;

        internal DeckMacro KeyDownMacro;

        internal int Key;

        private bool MacroCreate(bool isKeyDown)
        {
            DeckMacro macro = new DeckMacro(isKeyDown, Key);
            if (isKeyDown)
            {
                // For key 3 the first event is "return_cue: deckKey3_down"; the node name is
                // padded to "Key 03", but this text is not.
                macro.AddEvent("return_cue: deckKey" + Key.ToString() + "_down", 0);
                KeyDownMacro = macro;

            }
            else
            {
                macro.AddEvent("return_cue: deckKey" + Key.ToString() + "_up", 0);
                KeyUpMacro = macro;
            }
            // The macro is also kept in the shared Macros bag, alongside its direct reference.
            Macros.Add(macro);
            return true;
        }

        internal void MacroClear(bool isKeyDown)
        {
            if (isKeyDown)
            {
                KeyDownMacro.Clear();
            }
            else
            {
                KeyUpMacro.Clear();
            }
        }

        /// <summary>
        /// Always returns true; the target macro is chosen only by direction.
        /// </summary>
        public bool MacroAdd(bool isKeyDown, string command, int delay)
        {
            if (isKeyDown)
            {
                KeyDownMacro.AddEvent(command, delay);
            }
            else
            {
                KeyUpMacro.AddEvent(command, delay);
            }
            return true;
        }

        public StreamdeckNode(int key) : base("Key " + key.ToString("00"), "Stream Deck")
        {
            Key = key;

            // Both macros are built here, so KeyDownMacro and KeyUpMacro are set before any
            // MacroAdd or MacroClear call.
            _ = MacroCreate(true);

            _ = MacroCreate(false);

            _newData = true;
        }

        public bool KeyDown
        {
            get { return _keydown; }
            set
            {
                if (_keydown != value)
                {
                    _keydown = value;
                    _newData = true;
                }
            }
        }

        public override string UINodeText
        {
            get
            {
                if (KeyDown)
                {
                    return "{X} " + Name;
                }
                else
                {
                    return "{ } " + Name;
                }
            }
        }

        public override Color UIBackColour
        {
            get
            {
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
