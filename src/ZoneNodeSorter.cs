using System;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    public class ZoneNodeSorter : System.Collections.IComparer
    {
        public int Compare(object x, object y)
        {
            // Both arguments must be TreeNodes with tags, since the as-casts are not null-checked.
            TreeNode tx = x as TreeNode;
            TreeNode ty = y as TreeNode;

            if (tx.Tag is Zone xr && ty.Tag is Zone yr) // Both Zones, sort by index
            {
                return xr.Index - yr.Index;
            }

            if (tx.Tag is Node xn && ty.Tag is Node yn) // Both Nodes, sort by name
            {
                return xn.Name.CompareTo(yn.Name);
            }

            if (tx.Tag is Macro mx && ty.Tag is Macro my) // Both Macros, sort by name
            {
                return mx.DisplayName.CompareTo(my.DisplayName);
            }

            // At level 1, "Show Flow" sorts first and other pairs compare equal. Mixed tag types
            // fall through to here or to text order.
            if (tx.Level == 1) // One of Show Flow or Macros
            {
                if (tx.Text == "Show Flow") { return -1; }
                if (ty.Text == "Show Flow") { return 1; }
                return 0;
            }

            else return String.Compare(tx.Text, ty.Text);
        }
    }
}
