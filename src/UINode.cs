using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Wintermute
{
    /// <summary>
    /// An item shown in the main window's tree; UITreeNode is the TreeNode that shows it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal abstract class UINode
    {
        internal TreeNode? UITreeNode;

        public abstract string UINodeText { get; }
        public abstract Color UIBackColour { get; }
        public abstract string UITooltipText { get; }
        public abstract bool UIUpdateDue { get; set; }
    }
}
