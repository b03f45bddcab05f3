/*
 * End-to-end tests of the unsupported-type rule. Each test compiles a small sample, writes support
 * lists to its own temp folder and asserts on gendarme's report text; the last test instead drives
 * the rule object directly against corlib. The Check helper supplies default settings only when a
 * test passes none, so a test that passes settings must list every one it needs.
 */
using System.IO;
using Mono.Cecil;
using Xunit;

namespace Gendarme.Rules.UnityFlash.Tests
{
    public class HasUsageOfUnsupportedTypeTests
    {
        /// <summary>
        /// Every sample class extends System.Object and its constructors call Object's .ctor, so
        /// each list needs both names to keep them from being reported.
        /// </summary>
        const string ObjectList = "System.Object\nSystem.Object::.ctor\n";
        /// <summary>
        /// Declares the UnityEngine marker attributes that the samples put on the parts the tests
        /// expect to go unreported.
        /// </summary>
        const string SkipAttributes = "namespace UnityEngine { public class NotConvertedAttribute : System.Attribute {} "
            + "public class NotFlashValidatedAttribute : System.Attribute {} } ";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _folder = GendarmeConsole.NewFolder();

        string List { get { return Path.Combine(_folder, "list.txt"); } }

        /// <summary>
        /// Checks the source with the settings given, or by default with only System types checked,
        /// primitive types supported and a whitelist of System.Object and the names in list.
        /// </summary>
        string Check(string source, string list, params string[] settings)
        {
            var assembly = GendarmeConsole.Compile(_folder, "sample", source);
            // list.txt is rewritten on every call, so one test can reuse List with different
            // contents.
            GendarmeConsole.Write(_folder, "list.txt", ObjectList + list);
            // Passing any setting replaces all three defaults.
            return GendarmeConsole.Check(assembly, settings.Length > 0
                ? settings
                : new[] { "LimitToNamespaces=System", "IncludePrimitiveTypes=1", "WhiteListFiles=" + List });
        }

        [Fact]
        public void StartReportsOnlyWhatTheListLeavesOut()
        {
            // Only System.Object is used here, and the default list holds it.
            Assert.Contains("No defect found", Check("namespace Game { public class Listed { public object Thing; } }", ""));

            var output = Check("namespace Game { public class Unlisted { public System.Collections.Hashtable Thing; } }", "");
            // Hashtable is in the checked System namespace but on no list.
            Assert.Contains("Field of unsupported type System.Collections.Hashtable Game.Unlisted::Thing", output);
        }

        [Fact]
        public void TypeCheckReportsBaseTypesInterfacesAndFieldsOfNestedTypesUnlessSkipped()
        {
            // System.Attribute and its .ctor are listed because the marker attributes extend it.
            var output = Check(SkipAttributes + @"namespace Game {
                public class Listy : System.Collections.ArrayList {}
                public class Disposer : System.IDisposable { public void Dispose() {} }
                public class Outer { public class Inner { public System.Collections.Hashtable Table; } }
                [UnityEngine.NotConverted] public class Converted
                {
                    public System.Collections.Stack Held;
                    public class Inside { public System.Collections.Stack Held; }
                }
                [UnityEngine.NotFlashValidated] public class Unvalidated { public System.Collections.Stack Held; }
            }", "System.Attribute\nSystem.Attribute::.ctor\n");

            Assert.Contains("Extends unsupported type System.Collections.ArrayList", output);
            Assert.Contains("Extends unsupported type System.IDisposable", output);
            // Cecil writes nested types with '/', which is why the name reads Outer/Inner.
            Assert.Contains("Field of unsupported type System.Collections.Hashtable Game.Outer/Inner::Table", output);
            // Stack appears only inside marked classes, including the nested class Inside, so no
            // line may mention it.
            Assert.DoesNotContain("Stack", output);
        }

        [Fact]
        public void MethodCheckReportsSignaturesInstantiationsAndCallsUnlessSkipped()
        {
            // System.String is listed for ToString's return type, and the open List`1 is listed so
            // that only its ArrayList argument makes Closes fail.
            var output = Check(SkipAttributes + @"namespace Game {
                public abstract class Uses
                {
                    public System.Collections.Hashtable Returns() { return null; }
                    public void Takes(System.Collections.Queue queue) {}
                    public object Creates() { return new System.Collections.Stack(); }
                    public string Names(object thing) { return thing.ToString(); }
                    public System.Collections.Generic.List<System.Collections.ArrayList> Closes() { return null; }
                    public T Open<T>(T[] items) { return items[0]; }
                    public abstract System.Collections.BitArray NoBody();
                    [UnityEngine.NotConverted] public object Converted() { return new System.Collections.SortedList(); }
                }
                [UnityEngine.NotFlashValidated] public class Unvalidated
                {
                    public object Make() { return new System.Collections.SortedList(); }
                }
            }", "System.Attribute\nSystem.Attribute::.ctor\nSystem.String\nSystem.Collections.Generic.List`1\n");

            Assert.Contains("Return type of unsupported type System.Collections.Hashtable", output);
            Assert.Contains("Parameter of unsupported type System.Collections.Queue", output);
            Assert.Contains("unsupported type System.Collections.Stack", output);
            // The Stack creation is expected to be reported through its type, not its constructor.
            Assert.DoesNotContain("Stack::.ctor", output);
            // Object is listed, but among its methods only .ctor is listed, so ToString is
            // unsupported.
            Assert.Contains("Invokes an unsupported method System.String System.Object::ToString()", output);
            Assert.Contains("unsupported type System.Collections.Generic.List`1<System.Collections.ArrayList>", output);
            // T and T[] both reduce to a generic parameter, which is always supported.
            Assert.DoesNotContain("Open", output);
            Assert.DoesNotContain("BitArray", output);
            // Both SortedList uses sit under a marker attribute.
            Assert.DoesNotContain("SortedList", output);
        }

        [Fact]
        public void ListsFromFilesAndAssembliesWhereBlackWinsOverWhite()
        {
            // Whitelisting this assembly lists Widget, Widget/Part and Gadget together with all
            // their methods, including Spin, Stop and the constructors.
            var api = GendarmeConsole.Compile(_folder, "api", "namespace Api { public class Widget "
                + "{ public void Spin() {} public void Stop() {} public class Part {} } public class Gadget {} }");
            // Lists Api.Gadget again, this time as a blacklist entry; only names are compared, so
            // it matches the Gadget in api.
            var banned = GendarmeConsole.Compile(_folder, "banned", "namespace Api { public class Gadget {} }");
            var user = GendarmeConsole.Compile(_folder, "user", "namespace Game { public class User "
                + "{ public void Use(Api.Widget w, Api.Widget.Part p, Api.Gadget g) { w.Spin(); w.Stop(); } } }", api);
            var objects = GendarmeConsole.Write(_folder, "objects.txt", ObjectList);
            // Exercises the parser with a comment, a blank line and padding around System.Void,
            // which Spin, Stop and Use all return.
            var primitives = GendarmeConsole.Write(_folder, "void.txt", "# primitives\n\n  System.Void  \n");
            var spin = GendarmeConsole.Write(_folder, "spin.txt", "Api.Widget::Spin\n");

            // Game matches neither filtered namespace, so only System and Api names can be
            // reported.
            var output = GendarmeConsole.Check(user, "LimitToNamespaces=System, Api",
                string.Format("WhiteListFiles={0}, {1}", objects, primitives), "BlackListFiles=" + spin,
                "WhiteListAssemblies=" + api, "BlackListAssemblies=" + banned);

            // Spin is held by the assembly whitelist and by the spin.txt blacklist, so the
            // blacklist wins.
            Assert.Contains("Invokes an unsupported method System.Void Api.Widget::Spin()", output);
            // Gadget is held by one whitelisted and one blacklisted assembly, so it is rejected.
            Assert.Contains("Parameter of unsupported type Api.Gadget", output);
            Assert.DoesNotContain("unsupported type Api.Widget", output);
            Assert.DoesNotContain("Stop", output);
        }

        [Fact]
        public void FiltersAndPrimitiveTypesMakeTypesSupported()
        {
            const string source = "namespace Lib { public class Base {} } namespace Game { public class Holder : Lib.Base "
                + "{ public int Number; public System.Collections.Hashtable Table; public System.ObsoleteAttribute Note; } }";

            // Lib matches neither namespace, so Lib.Base and its .ctor pass the filter; Int32,
            // Hashtable and ObsoleteAttribute are covered by the primitives, WhiteListTypes and
            // the attribute setting.
            Assert.Contains("No defect found", Check(source, "", "LimitToNamespaces=Nothing, System",
                "WhiteListFiles=" + List,
                "WhiteListTypes=System.Collections.Queue, System.Collections.Hashtable",
                "AutomaticallyWhitelistAttributes=1", "IncludePrimitiveTypes=1"));

            // With only the list file set there are no namespace filters and no primitives, so
            // each of these names is reported.
            var output = Check(source, "", "WhiteListFiles=" + List);
            Assert.Contains("Invokes an unsupported method System.Void Lib.Base::.ctor()", output);
            Assert.Contains("Field of unsupported type System.Int32", output);
            Assert.Contains("Field of unsupported type System.Collections.Hashtable", output);
            Assert.Contains("Field of unsupported type System.ObsoleteAttribute", output);
        }

        [Fact]
        public void ReloadSupportListKeepsNothingOfTheEarlierLoad()
        {
            // Reads the runtime's own core library with Cecil to get real type definitions to
            // query.
            var corlib = AssemblyDefinition.ReadAssembly(typeof(object).Assembly.Location).MainModule;
            var table = corlib.GetType("System.Collections.Hashtable");
            var number = corlib.GetType("System.Int32");
            var rule = new HasUsageOfUnsupportedType { WhiteListTypes = "System.Collections.Hashtable", IncludePrimitiveTypes = 1 };
            // ReloadSupportList is expected to rebuild SupportList from the current property
            // values.
            rule.ReloadSupportList();
            Assert.True(rule.SupportList.IsSupported(table));
            Assert.True(rule.SupportList.IsSupported(number));

            rule.WhiteListTypes = null;
            rule.IncludePrimitiveTypes = 0;
            // If the earlier lists survived the reload, both lookups would still succeed, because
            // SupportListGroup.Add only appends.
            rule.ReloadSupportList();
            Assert.False(rule.SupportList.IsSupported(table));
            Assert.False(rule.SupportList.IsSupported(number));
        }
    }
}
