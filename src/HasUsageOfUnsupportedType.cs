/*
 * Defines a Gendarme rule that reports types and methods which use types or methods a support list
 * marks as unavailable when targeting Flash. The rule's configuration properties (integer flags
 * and comma-separated strings) become filters and white or black list structures on one shared
 * SupportListGroup, which ReloadSupportList rebuilds and Initialize calls before the base
 * initialization. Type checks look at supertypes, then field types, then nested types. Method
 * checks look at the return type, the parameters and each instruction's constructor or call
 * target. Every report goes to the runner with Critical severity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gendarme.Flash.Framework.SupportList;
using Gendarme.Framework;
using Gendarme.Framework.Rocks;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Gendarme.Rules.UnityFlash
{
    [Solution("Dont use this type or method when targeting Flash")]
    [Problem("Usage of a type or method not supported by Unity Flash.")]
    public class HasUsageOfUnsupportedType : Rule, ITypeRule, IMethodRule
    {
        /// <summary>
        /// Shared by every check below. It is emptied and refilled only by ReloadSupportList, so
        /// setting properties after Initialize has no effect until that method runs again.
        /// </summary>
        private readonly SupportListGroup _supportList = new SupportListGroup();

        public SupportListGroup SupportList { get { return _supportList; } }
        /// <summary>
        /// Any nonzero value adds a white list of primitive types.
        /// </summary>
        public int IncludePrimitiveTypes { get; set; }
        /// <summary>
        /// Any nonzero value adds a filter that excludes types deriving from System.Attribute.
        /// </summary>
        public int AutomaticallyWhitelistAttributes { get; set; }
        /// <summary>
        /// Comma-separated full type names. Each entry is trimmed and must match a type's FullName
        /// exactly.
        /// </summary>
        public string WhiteListTypes { get; set; }
        /// <summary>
        /// Comma-separated namespace prefixes. A type passes the filter only if its namespace
        /// starts with one of them.
        /// </summary>
        public string LimitToNamespaces { get; set; }
        /// <summary>
        /// These four hold comma-separated paths. Files are read as text, and assemblies are loaded
        /// with Cecil.
        /// </summary>
        public string WhiteListFiles { get; set; }
        public string BlackListFiles { get; set; }
        public string WhiteListAssemblies { get; set; }
        public string BlackListAssemblies { get; set; }
        
        public override void Initialize(IRunner runner)
        {
            // Rebuilding here, before the base call, applies properties set by the runner's
            // configuration.
            ReloadSupportList();
            base.Initialize(runner);
        }

        public void ReloadSupportList()
        {
            // Clearing first stops repeated reloads from stacking duplicate filters and
            // structures.
            _supportList.Clear();
            LimitNamespacesIfNeeded();
            WhitelistAttributesIfNeeded();
            IncludeWhiteListTypes();
            IncludePrimitiveTypesIfNeeded();
            IncludeWhiteListFiles();
            IncludeBlackListFiles();
            IncludeWhiteListAssemblies();
            IncludeBlackListAssemblies();            
        }
        
        void IncludeWhiteListTypes()
        {
            if (string.IsNullOrEmpty(WhiteListTypes))
                return;
            
            // Split runs now, so the filter keeps the value the property had at reload time. For
            // "A.B, C.D" the skipped names are "A.B" and "C.D".
            var skippedTypes = WhiteListTypes.Split(',').Select(s => s.Trim());
            // The filter returns false for a listed type, which excludes it from inclusion.
            SupportList.AddTypeInclusionFilter(t => !skippedTypes.Any(s => t.FullName == s));
        }

        void WhitelistAttributesIfNeeded() 
        {
            if(AutomaticallyWhitelistAttributes == 0)
                return;
            
            // Attribute types then fail the inclusion filter.
            SupportList.AddTypeInclusionFilter(IsNotAttributeSubType);
        }

        static bool IsNotAttributeSubType(TypeDefinition typeDefinition)
        {
            // True when no type in the supertype chain has the full name System.Attribute.
            return typeDefinition.AllSuperTypes().All(t => t.FullName != "System.Attribute");
        }

        void LimitNamespacesIfNeeded()
        {
            if (string.IsNullOrEmpty(LimitToNamespaces))
                return;

            var namespacesToInclude = LimitToNamespaces.Split(',').Select(s => s.Trim());
            // This is a plain prefix test, so "Game" admits both "Game.Ai" and "GameTools". An
            // empty entry, as in "A,,B", matches every namespace.
            SupportList.AddTypeInclusionFilter(t => namespacesToInclude.Any(t.Namespace.StartsWith));
        }

        void IncludePrimitiveTypesIfNeeded()
        {
            if (IncludePrimitiveTypes != 0)
                SupportList.Add(StructureFactory.ForPrimitiveTypes().WhiteList());
        }

        void IncludeWhiteListFiles()
        {
            SupportList.Add(StructureFromFiles(WhiteListFiles).Select(t => t.WhiteList()));
        }

        void IncludeBlackListFiles()
        {
            SupportList.Add(StructureFromFiles(BlackListFiles).Select(t => t.BlackList()));
        }
        
        void IncludeWhiteListAssemblies()
        {
            SupportList.Add(StructureFromAssemblies(WhiteListAssemblies).Select(t => t.WhiteList()));
        }
        void IncludeBlackListAssemblies()
        {
            SupportList.Add(StructureFromAssemblies(BlackListAssemblies).Select(t => t.BlackList()));
        }

        /// <summary>
        /// A lazy iterator. Each reader stays open until the consumer moves past the structure
        /// built from it, and is then disposed. A missing file throws only when enumeration reaches
        /// it.
        /// </summary>
        static IEnumerable<IStructure> StructureFromFiles(string paths)
        {
            if(string.IsNullOrEmpty(paths))
                yield break;
            
            foreach(var file in paths.Split(',').Select(p => p.Trim()))
                using(var stream = new StreamReader(file))
                    yield return StructureFactory.From(stream);
        }

        /// <summary>
        /// Each assembly is read by Cecil when enumeration reaches its path. A null or empty list
        /// yields nothing.
        /// </summary>
        static IEnumerable<IStructure> StructureFromAssemblies(string paths)
        {
            if (string.IsNullOrEmpty(paths))
                yield break;

            foreach(var file in paths.Split(',').Select(p => p.Trim()))
                yield return StructureFactory.From(AssemblyDefinition.ReadAssembly(file));
        }
        
        /// <summary>
        /// Returns Success for skipped types rather than DoesNotApply. Each unsupported supertype
        /// hit and each unsupported field is reported separately.
        /// </summary>
        RuleResult ITypeRule.CheckType(TypeDefinition type)
        {
            RuleResult valid = RuleResult.Success;
            if (ShouldSkipValidation(type))
                return valid;

            if (IsBaseClassNotSupported(type))
            {
                valid = RuleResult.Failure;
                // Only the first unsupported supertype is named. It is never null here, because
                // IsBaseClassNotSupported has just found one.
                ReportUnsupportedTypeUsage(type, GetUnsupportedBaseType(type), "Extends");
            }
            foreach (var fieldDefinition in type.Fields.Where(IsNotSupported))
            {   
                valid = RuleResult.Failure;
                ReportUnsupportedTypeUsage(type, fieldDefinition, "Field of");
            }
            // Nested types are checked only when this type itself passed. A failing outer type
            // therefore hides its nested types' problems.
            if (valid == RuleResult.Success)
                valid = CheckNestedTypesRecursive(type);
            return valid;
        }

        RuleResult CheckNestedTypesRecursive(TypeDefinition type)
        {
            RuleResult valid = RuleResult.Success;
            foreach (TypeDefinition nestedType in type.NestedTypes)
            {
                // Calling through the interface recurses to any depth. Every nested type is
                // visited even after one fails, and each failure is reported.
                RuleResult report = ((ITypeRule)this).CheckType(nestedType);
                if (report == RuleResult.Failure)
                    valid = RuleResult.Failure;
            }
            return valid;
        }

        bool ShouldSkipValidation(IMemberDefinition member)
        {
            // Walks outward through the declaring types. For example, a method of Outer/Inner is
            // skipped when Outer carries either marker attribute.
            for (var t = member; t != null; t = t.DeclaringType)
            {
                if (CanSkipValidationFor(t))
                    return true;
            }
            return false;
        }
        
        bool CanSkipValidationFor(ICustomAttributeProvider member)
        {
            // Either attribute in the UnityEngine namespace exempts the member.
            return HasNotConvertedAttribute(member) || HasNotFlashValidatedAttribute(member);
        }

        bool HasNotFlashValidatedAttribute(ICustomAttributeProvider member)
        {
            return member.HasAttribute("UnityEngine", "NotFlashValidatedAttribute");
        }

        static bool HasNotConvertedAttribute(ICustomAttributeProvider member)
        {
            return member.HasAttribute("UnityEngine", "NotConvertedAttribute");
        }

        TypeDefinition GetUnsupportedBaseType(TypeDefinition typeDefinition)
        {
            // Returns null when every supertype is supported.
            return typeDefinition.AllSuperTypes().Where(IsNotSupported).FirstOrDefault();
        }

        RuleResult IMethodRule.CheckMethod(MethodDefinition method)
        {
            if (ShouldSkipValidation(method) || ShouldSkipValidation(method.DeclaringType))
                return RuleResult.DoesNotApply;

            // Methods without a body, such as abstract or extern ones, have even their signatures
            // left unchecked.
            if (!method.HasBody)
                return RuleResult.DoesNotApply;

            var invalid = false;
            // Using |= instead of || makes both helpers run, so both the return type and the
            // parameters get reported.
            invalid |= IsReturnTypeNotSupported(method);
            invalid |= AreParameterTypesNotSupported(method);

            foreach (var instruction in method.Body.Instructions)
            {
                // Newobj also has Call flow control. The else keeps an unsupported instantiation
                // from being reported a second time as an invocation. When the constructor's type
                // is supported, the constructor itself is still checked as a call.
                if (IsInstanciationOfUnsupportedType(instruction, method))
                    invalid = true;
                else if (IsInvocationOfUnsupportedMethod(instruction, method))
                    invalid = true;
            }
            return invalid ? RuleResult.Failure : RuleResult.Success;
        }

        bool AreParameterTypesNotSupported(MethodDefinition method)
        {
            bool invalid = false;
            // Each unsupported parameter produces its own report.
            foreach (ParameterDefinition parameterDef in method.Parameters.Where(parameter => IsNotSupported(parameter.ParameterType)))
            {
                invalid = true;
                ReportUnsupportedTypeUsage(method, parameterDef.ParameterType, "Parameter of");
            }
            return invalid;
        }

        bool IsReturnTypeNotSupported(MethodDefinition method)
        {
            if (IsSupported(method.ReturnType))
                return false;

            ReportUnsupportedTypeUsage(method, method.ReturnType, "Return type of");
            return true;
        }

        bool IsBaseClassNotSupported(TypeReference typeDefinition)
        {
            return typeDefinition.AllSuperTypes().Any(IsNotSupported);
        }

        bool IsInstanciationOfUnsupportedType(Instruction instruction, MethodDefinition methodDefinition)
        {
            if (!instruction.OpCode.Equals(OpCodes.Newobj))
                return false;

            // Operands that are not a MethodReference are ignored rather than reported.
            var methodReference = instruction.Operand as MethodReference;
            if (methodReference != null && 
                IsNotSupported(methodReference.DeclaringType))
            {
                ReportUnsupportedTypeUsage(methodDefinition, instruction, methodReference, " Instantiation of ");
                return true;
            }
            return false;
        }

        bool IsInvocationOfUnsupportedMethod(Instruction instruction, MethodDefinition methodDefinition)
        {
            // Call, callvirt and newobj pass this test. Calli passes too, but its operand is not a
            // MethodReference, so it returns false below.
            if (instruction.OpCode.FlowControl != FlowControl.Call)
                return false;

            var methodReference = instruction.Operand as MethodReference;
            if (methodReference == null)
                return false;

            if (IsSupported(methodReference))
                return false;

            // Reported with High confidence, unlike the Total confidence used for type reports.
            Runner.Report(methodDefinition, instruction, Severity.Critical, Confidence.High, string.Format(" Invokes an unsupported method {0} on type {1}", methodReference.FullName, methodReference.DeclaringType.FullName));
            return true;
        }

        /// <summary>
        /// Attaches the report to the instruction and names the declaring type of the member, not
        /// the member itself. For example, " Instantiation of " with System.Foo gives "
        /// Instantiation of  unsupported type System.Foo".
        /// </summary>
        void ReportUnsupportedTypeUsage(MethodDefinition methodDefinition, Instruction instruction, MemberReference methodReference, string reason)
        {
            string err = string.Format(reason + " unsupported type {0}", methodReference.DeclaringType.FullName);

            Runner.Report(methodDefinition, instruction, Severity.Critical, Confidence.Total, err);
        }

        /// <summary>
        /// Attaches the report to the type or method and names the referenced member's own
        /// FullName.
        /// </summary>
        void ReportUnsupportedTypeUsage(IMetadataTokenProvider target, MemberReference memberReference, string reason)
        {
            string err = string.Format(reason + " unsupported type {0}", memberReference.FullName);

            Runner.Report(target, Severity.Critical, Confidence.Total, err);
        }

        /// <summary>
        /// These wrappers negate or forward the group's answer. The field overload tests the
        /// field's declared type.
        /// </summary>
        bool IsNotSupported(TypeReference typeReference)
        {
            return !_supportList.IsSupported(typeReference);
        }
        bool IsNotSupported(FieldDefinition fieldDefinition)
        {
            return !_supportList.IsSupported(fieldDefinition.FieldType);
        }

        bool IsSupported(MethodReference methodReference)
        {
            return _supportList.IsSupported(methodReference);
        }

        bool IsSupported(TypeReference typeReference)
        {
            return _supportList.IsSupported(typeReference);
        }
    }
}
