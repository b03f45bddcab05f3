/*
 * Decides whether a Cecil type or method reference is supported by combining inclusion filters
 * with any number of listed structures. Types are broken down recursively into element types and
 * generic arguments before a name lookup, and methods go through their declaring type first. Both
 * add methods only append, so Clear must run before a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Gendarme.Flash.Framework.SupportList
{
    /// <summary>
    /// Decides what is supported from type inclusion filters and white and black lists. A blacklist
    /// wins over a whitelist, and a name that no list holds is not supported.
    /// </summary>
    public class SupportListGroup
    {
        private readonly List<Func<TypeDefinition, bool>> _filters = new List<Func<TypeDefinition, bool>>();
        private readonly List<ListedStructure> _lists = new List<ListedStructure>();

        public void Clear()
        {
            _filters.Clear();
            _lists.Clear();
        }

        public void AddTypeInclusionFilter(Func<TypeDefinition, bool> filter)
        {
            _filters.Add(filter);
        }

        public void Add(ListedStructure list)
        {
            _lists.Add(list);
        }

        public void Add(IEnumerable<ListedStructure> lists)
        {
            _lists.AddRange(lists.ToList());
        }

        public bool IsSupported(TypeReference type)
        {
            // Open generic parameters such as T always count as supported.
            if (type is GenericParameter)
                return true;

            var instance = type as GenericInstanceType;
            if (instance != null)
                return IsSupported(instance.ElementType) && instance.GenericArguments.All(IsSupported);

            var specification = type as TypeSpecification;
            // Arrays, pointers and by-ref types are judged by their element type.
            if (specification != null)
                return IsSupported(specification.ElementType);

            var name = StructureFactory.TypeName(type);
            // Types a filter excludes count as supported, so only filtered-in types can be
            // reported.
            return IsRejectedByFilter(type) || IsListedAsSupported(s => s.HasType(name));
        }

        public bool IsSupported(MethodReference method)
        {
            if (IsRejectedByFilter(method.DeclaringType))
                return true;
            if (!IsSupported(method.DeclaringType))
                return false;

            var name = StructureFactory.MethodName(method);
            return IsListedAsSupported(s => s.HasMethod(name));
        }

        bool IsRejectedByFilter(TypeReference type)
        {
            var definition = type.GetElementType().Resolve();
            // With no filters All returns true, so nothing is rejected; a type that does not
            // resolve is never rejected and falls through to the lists.
            return definition != null && !_filters.All(f => f(definition));
        }

        bool IsListedAsSupported(Func<Structure, bool> holdsName)
        {
            var listing = _lists.Where(l => holdsName(l.Structure)).ToList();
            // For example, a name held by one whitelist and one blacklist gives flags [true,
            // false], so All fails and the name is unsupported.
            return listing.Any() && listing.All(l => l.Supported);
        }
    }
}
