/*
 * Holds type full names and "Type::Name" method names as two string sets, answers exact membership
 * queries, and wraps itself with a supported flag so SupportListGroup can read the same names as
 * either a whitelist or a blacklist.
 */
using System.Collections.Generic;

namespace Gendarme.Flash.Framework.SupportList
{
    /// <summary>
    /// A set of type names and a set of method names ("Type::Name", any overload).
    /// </summary>
    public class Structure : IStructure
    {
        private readonly HashSet<string> _types;
        private readonly HashSet<string> _methods;

        public Structure(IEnumerable<string> types, IEnumerable<string> methods)
        {
            // Duplicate names collapse, and lookups use the default ordinal, case-sensitive string
            // comparison.
            _types = new HashSet<string>(types);
            _methods = new HashSet<string>(methods);
        }

        public bool HasType(string name)
        {
            return _types.Contains(name);
        }

        public bool HasMethod(string name)
        {
            return _methods.Contains(name);
        }

        public ListedStructure WhiteList()
        {
            return new ListedStructure(this, true);
        }

        public ListedStructure BlackList()
        {
            return new ListedStructure(this, false);
        }
    }
}
