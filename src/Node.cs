/*
 * Base for every tree node: it holds a name, a type, a status, a bag of macros and a redraw flag.
 * Setting a changed status raises the flag, and UIUpdateDue reports and clears it, so two reads in
 * a row give true and then false.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal abstract class Node : UINode
    {
        internal readonly string Name;
        internal readonly string Type;

        private string _status = "";
        internal string StatusHeader;
        
        internal ConcurrentBag<Macro> Macros; 

        internal static ConcurrentDictionary<string, Node> ShowNodes = new ConcurrentDictionary<string, Node>();

        internal static ConcurrentDictionary<string, Color> ColourAliases = new ConcurrentDictionary<string, Color>();

        /// <summary>
        /// Set by subclasses whenever something shown in the tree changes.
        /// </summary>
        protected bool _newData;

        protected Node(string name, string type)
        {
            Name = name;
            Type = type;
            Macros = new ConcurrentBag<Macro>();
        }


        public string Status
        {
            get { return _status; }
            set
            {
                // Assigning the same status again does not trigger a redraw.
                if (_status != value)
                {
                    _status = value;
                    _newData = true;
                }
            }
        }

        public override bool UIUpdateDue
        { 
            get
            {
                if (_newData)
                {
                    _newData = false;
                    return true;
                }
                return false;
            }

            set 
            { 
                _newData = value;
            }
        }
    }
}
