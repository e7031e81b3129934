/*
 * Base for objects shown as UI nodes that carry an alias, a log channel and tags. Subclasses
 * supply an ID and a sort value, and CompareTo orders objects by that value ascending.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    abstract class ExperienceObject : UINode, IComparable<ExperienceObject>
    {
        public string Alias = "";
        public LogChannel Chat;
        public ConcurrentBag<string> Tags;

        public abstract string GetID();
        public abstract int GetSortValue();
        public int CompareTo(ExperienceObject? other)       // This is used for sorting
        {
            return GetSortValue().CompareTo(other.GetSortValue());
        }
    }
}
