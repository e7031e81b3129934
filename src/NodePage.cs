/*
 * Describes one page of a remote by title, layout and object list, and marks it unhealthy unless
 * the object count matches what the layout requires.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class NodePage
    {
        public readonly bool Healthy;

        public readonly List<string>? Objects;

        public readonly string Title;

        public readonly string Layout;

        /// <summary>
        /// Number of objects each layout requires; for example, "triple" needs exactly three and
        /// "test" needs none.
        /// </summary>
        private static readonly Dictionary<string, int> layoutsize = new() { { "test", 0 }, { "single", 1 }, { "double", 2 }, { "triple", 3 }, { "room", 5 } };

        public NodePage(string title, string layout, List<string>? objects)
        {
            Title = title;
            // Lower-cased so that layout names match in any case.
            Layout = layout.ToLower();
            Objects = objects;
            Healthy = true;
            // A null list is accepted only for layout "test", in any case.
            if (Objects == null)
            {
                if (Layout != "test")
                {
                    Healthy = false;
                    return;
                }
            }
            else
            {
                // An unknown layout name makes the page unhealthy, as does a count that differs
                // from the table.
                if (layoutsize.TryGetValue(Layout, out int cellnum))
                {
                    if (Objects.Count != cellnum)
                    {
                        Healthy = false;
                        return;
                    }
                }
                else
                {
                    Healthy = false;
                    return;
                }
            }
        }

    }
}
