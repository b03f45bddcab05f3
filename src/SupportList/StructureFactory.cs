/*
 * Builds Structure instances from a text list, from all types and methods of a Cecil assembly, or
 * from a fixed primitive list. TypeName and MethodName define the name format that
 * SupportListGroup also uses for its lookups, so names stored here match names queried there.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Gendarme.Flash.Framework.SupportList
{
    public static class StructureFactory
    {
        static readonly string[] PrimitiveTypes =
        {
            "System.Void", "System.Boolean", "System.Char", "System.SByte", "System.Byte", "System.Int16",
            "System.UInt16", "System.Int32", "System.UInt32", "System.Int64", "System.UInt64", "System.IntPtr",
            "System.UIntPtr", "System.Single", "System.Double"
        };

        /// <summary>
        /// One name a line; blank lines and lines starting with '#' are skipped, and a line holding
        /// "::" names a method.
        /// </summary>
        public static IStructure From(TextReader reader)
        {
            // Trimming also drops a trailing '\r', so CRLF files work; for example "  System.Void
            // \r" becomes "System.Void".
            var names = reader.ReadToEnd().Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            return new Structure(names.Where(n => !n.Contains("::")), names.Where(n => n.Contains("::")));
        }

        public static IStructure From(AssemblyDefinition assembly)
        {
            var types = assembly.Modules.SelectMany(m => m.GetTypes()).ToList();
            // GetTypes includes nested types, and overloads of one method yield the same name,
            // stored once.
            return new Structure(types.Select(TypeName), types.SelectMany(t => t.Methods).Select(MethodName));
        }

        public static IStructure ForPrimitiveTypes()
        {
            return new Structure(PrimitiveTypes, Enumerable.Empty<string>());
        }

        internal static string TypeName(TypeReference type)
        {
            // GetElementType strips arrays, pointers and generic instantiations, so List`1<Int32>
            // maps to System.Collections.Generic.List`1; nested types keep Cecil's '/' separator,
            // as in Api.Widget/Part.
            return type.GetElementType().FullName;
        }

        internal static string MethodName(MethodReference method)
        {
            return string.Format("{0}::{1}", TypeName(method.DeclaringType), method.Name);
        }
    }
}
