/*
 * Exercises linker helper utilities one behaviour at a time: loggers, descriptor directory
 * ordering, feature groups by assembly, core-assembly names, RequiredByNativeCode parsing, field
 * enumeration, preserve attributes, field visibility and editor data. Most tests compile a tiny
 * source into a per-instance directory and read it with Cecil. The resolver searches that
 * directory, so references between test assemblies resolve. Tests that depend on LinkerOptions
 * parse them first, because those options are global state read by the code under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;
using AlreTro.EngineStripping;
using AlreTro.Logging;
using AlreTro.StrippingControls;
using Xunit;

namespace AlreTro.Tests.Linker
{
    public class HelperTests
    {
        readonly string _dir = Fixture.NewDirectory();

        ModuleDefinition Read(string name, string source, params string[] references)
        {
            // The search directory lets Cecil resolve assemblies compiled alongside, such as Base
            // for Game or Owner for External.
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(_dir);
            return ModuleDefinition.ReadModule(Fixture.Compile(_dir, name, source, false, references), new ReaderParameters { AssemblyResolver = resolver });
        }

        [Theory]
        [InlineData("console", "", "{x}|a 1|n|")]
        [InlineData("console", "--silent", "")]
        [InlineData("filtered", "", "{x}|a 1|")]
        [InlineData("diagnostic", "", "{x}|a 1|n|")]
        public void LoggersFormatOnlyWithValuesFilterByImportanceAndAppendToTheLog(string kind, string option, string expected)
        {
            // An empty option is dropped rather than passed to the parser. The diagnostics
            // directory is pointed at the test directory, so Messages.log lands there.
            OptionsParser.Parse(typeof(LinkerOptions), new[] { option, "--diagnostics-output-directory=" + _dir }.Where(o => o != "").ToArray());
            var log = Path.Combine(_dir, "Messages.log");
            // Seeding an "old" line shows the diagnostic logger appends to the log, while the
            // other loggers leave it untouched.
            File.WriteAllText(log, "old" + Environment.NewLine);
            // The filtered logger accepts only High and Low, so the Normal message "n" is dropped.
            BaseLogger logger = kind == "console" ? new ConsoleLogger()
                : kind == "filtered" ? new FilteredLogger(new[] { MessageImportance.High, MessageImportance.Low })
                : new DiagnosticLogger(new UnityLinkContext());

            var output = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured and restored before any assertion runs.
            Console.SetOut(output);
            // Passed without values, "{x}" is printed literally rather than treated as a format
            // string. With a value, "a {0}" becomes "a 1".
            logger.LogMessage(MessageImportance.High, "{x}");
            logger.LogMessage(MessageImportance.Low, "a {0}", 1);
            logger.LogMessage(MessageImportance.Normal, "n");
            Console.SetOut(stdout);

            // Newlines become "|"; the console case yields "{x}|a 1|n|". With --silent, the
            // console logger prints nothing.
            Assert.Equal(expected, output.ToString().Replace(Environment.NewLine, "|"));
            Assert.Equal(kind == "diagnostic" ? "old|{x}|a 1|n|" : "old|", File.ReadAllText(log).Replace(Environment.NewLine, "|"));
        }

        [Theory]
        [InlineData("unitytiny", RuleSet.Default, DotnetRuntime.Mono, true, "")]
        [InlineData("unityaot", RuleSet.Aggressive, DotnetRuntime.Mono, false, "Aggressive")]
        [InlineData("unityaot", RuleSet.Default, DotnetRuntime.Mono, true, "Default/mono,Default/45,Default")]
        [InlineData("unityaot", RuleSet.Default, DotnetRuntime.Il2Cpp, true, "Default/45,Default")]
        public void DescriptorDirectoriesGoFromMostSpecificToTheBase(string profile, RuleSet rules, DotnetRuntime runtime, bool layered, string expected)
        {
            // The layered root is four levels above the linker's file (made for the test); the fallback three above that.
            var layeredRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LinkerOptions).Assembly.Location), "../../../LinkerDescriptors"));
            // Non-layered cases expect paths relative to a root three levels further up.
            var root = layered ? layeredRoot : Path.GetFullPath(Path.Combine(layeredRoot, "../../../LinkerDescriptors"));
            // The directory must not already exist, or leftovers would change which layers are
            // found.
            Assert.False(Directory.Exists(layeredRoot));
            // Only layered cases create Default/mono and Default/45.
            foreach (var sub in layered ? new[] { "mono", "45" } : new string[0])
                Directory.CreateDirectory(Path.Combine(layeredRoot, "Default", sub));

            // Paths are made relative to the expected root before comparing. The unitytiny profile
            // yields no directories, which gives the empty string.
            var directories = DescriptorDirectoryUtils.DirectoriesFor(Profile.ForName(profile), runtime, rules).Select(d => Path.GetRelativePath(root, d.ToString())).ToArray();
            // Cleaned up before asserting, so the created tree does not leak into later runs.
            if (layered)
                Directory.Delete(layeredRoot, true);

            Assert.Equal(expected, string.Join(",", directories));
        }

        [Theory]
        [InlineData("Game", false, "user", true)]
        [InlineData("Game", false, "unity", false)]
        [InlineData("Unity.Package", false, "unity", true)]
        [InlineData("UnityEngine", false, "user", false)]
        [InlineData("System.Engine", true, "core", true)]
        [InlineData("System.Engine", true, "unity", false)]
        [InlineData("Mono.Cecil", false, "all", true)]
        public void FeaturesAreEnabledByTheGroupOfTheMethodsAssembly(string assembly, bool engineModule, string group, bool enabled)
        {
            // The module attribute is declared in the same assembly that applies it, which turns
            // that assembly into an engine module.
            var source = (engineModule ? "[assembly: UnityEngine.UnityEngineModuleAssembly] namespace UnityEngine { public class UnityEngineModuleAssembly : System.Attribute { } }" : "") + " class C { void M() { } }";
            var method = Read(assembly, source).GetType("C").Methods.Single(m => m.Name == "M");
            // Only the group under test gets Feature.All; every other group is null.
            Feature[] In(string name) => group == name ? new[] { Feature.All } : null;
            var features = new Features(In("all"), In("core"), In("unity"), In("user"));

            // Game counts as user code and Unity.Package as unity. UnityEngine is not user code.
            // An engine-module assembly named System.Engine counts as core, not unity, and
            // Mono.Cecil falls under all.
            Assert.Equal(enabled, features.IsEnabledFor((Feature)7, method));
            Assert.Equal(enabled, features.AnyEnabledFor(method));
        }

        [Theory]
        [InlineData("Microsoft.Xbox.Services", false)]
        [InlineData("Microsoft.CSharp", true)]
        [InlineData("Mono.Security", true)]
        [InlineData("I18N.West", true)]
        [InlineData("FSharp.Core", true)]
        [InlineData("netstandard", true)]
        public void CoreAssembliesAreKnownByName(string name, bool core)
        {
            // The Microsoft prefix alone is not enough: Microsoft.Xbox.Services is not core, while
            // Microsoft.CSharp is.
            Assert.Equal(core, new AssemblyNameReference(name, null).IsCore());
        }

        [Theory]
        [InlineData("Bare", "True")]
        [InlineData("OptionalArgument", "False")]
        [InlineData("Name", "True")]
        [InlineData("NameOptional", "False")]
        [InlineData("NameAndOptionalProperty", "False")]
        [InlineData("IdAndOptionalProperty", "False")]
        [InlineData("OptionalProperty", "False")]
        [InlineData("None", "False")]
        [InlineData("Id", "throws")]
        [InlineData("NameAndId", "throws")]
        [InlineData("Three", "throws")]
        public void RequiredByNativeIsReadFromEachConstructorForm(string method, string required)
        {
            // Each constructor overload matches one way the attribute can be written in C below.
            // The attribute must live in UnityEngine.Scripting to be recognized.
            var type = Read("Native", @"
using UnityEngine.Scripting;
namespace UnityEngine.Scripting
{
    public class RequiredByNativeCodeAttribute : System.Attribute
    {
        public RequiredByNativeCodeAttribute() { } public RequiredByNativeCodeAttribute(bool o) { }
        public RequiredByNativeCodeAttribute(string n) { } public RequiredByNativeCodeAttribute(int i) { }
        public RequiredByNativeCodeAttribute(string n, bool o) { } public RequiredByNativeCodeAttribute(string n, int i) { }
        public RequiredByNativeCodeAttribute(string a, string b, string c) { }
        public bool Optional { get; set; }
    }
}
class C
{
    [RequiredByNativeCode] void Bare() { }
    [RequiredByNativeCode(true)] void OptionalArgument() { }
    [RequiredByNativeCode(""n"")] void Name() { }
    [RequiredByNativeCode(""n"", true)] void NameOptional() { }
    [RequiredByNativeCode(""n"", Optional = true)] void NameAndOptionalProperty() { }
    [RequiredByNativeCode(1, Optional = true)] void IdAndOptionalProperty() { }
    [RequiredByNativeCode(Optional = true)] void OptionalProperty() { }
    void None() { }
    [RequiredByNativeCode(1)] void Id() { }
    [RequiredByNativeCode(""n"", 1)] void NameAndId() { }
    [RequiredByNativeCode(""a"", ""b"", ""c"")] void Three() { }
}").GetType("C");
            var provider = type.Methods.Single(m => m.Name == method);

            // An int id argument, a name with an id, or three strings make the helper throw. A
            // bool argument or an Optional property makes the method not required.
            if (required == "throws")
                Assert.Throws<InvalidOperationException>(() => Utilities.HasRequiredByNative(provider));
            else
                Assert.Equal(required, Utilities.HasRequiredByNative(provider).ToString());
        }

        [Fact]
        public void AllFieldsOfWalksTheBaseChainOncePerProcessedSet()
        {
            // B derives from A, giving one field on each level.
            var derived = Read("Chain", "class A { int a; } class B : A { int b; }").GetType("B");
            var processed = new HashSet<TypeDefinition>();

            // Fields come derived first, then base. Both types are recorded in the processed set.
            Assert.Equal(new[] { "b", "a" }, Utilities.AllFieldsOf(null, derived, processed).Select(f => f.Name));
            // Reusing the same set skips both already-processed types, so nothing is returned.
            Assert.Empty(Utilities.AllFieldsOf(null, derived, processed));
        }

        // Base is rebuilt without its types after Game was compiled against it.
        [Theory]
        [InlineData(false, "`A`")]
        [InlineData(true, "`Gone`")]
        public void FieldsOfATypeThatDoesNotResolveAreAnError(bool fieldType, string named)
        {
            // Game is compiled against a Base that still defines A and Gone.
            var baseAssembly = Fixture.Compile(_dir, "Base", "public class A { } public class Gone { }");
            var game = Read("Game", "class B : A { Gone g; }", baseAssembly);
            File.Delete(baseAssembly);
            // Base is rebuilt without A and Gone, so B's base type and its field type no longer
            // resolve.
            Fixture.Compile(_dir, "Base", "class Other { }");
            var b = game.GetType("B");

            var error = Assert.Throws<StrippingResolutionException>(() => (fieldType
                ? Utilities.AllFieldsOfPossibleNestedType(null, b.Fields.Single().FieldType)
                : Utilities.AllFieldsOf(null, b)).ToArray());

            // The error message names the unresolved type in backticks.
            Assert.Contains(named, error.Message);
        }

        [Theory]
        [InlineData("PreserveAttribute", true)]
        [InlineData("Derived", true)]
        [InlineData("Other", false)]
        [InlineData("Missing", false)]
        public void PreserveAttributesAreKnownByNameInAnyNamespaceOrByTheirBase(string name, bool preserve)
        {
            var module = Read("Attributes", "namespace Any { public class PreserveAttribute : System.Attribute { } public class Derived : PreserveAttribute { } public class Other : System.Attribute { } }");

            // Missing is not defined, so an unresolvable reference with that name is built
            // instead. It is not treated as preserve. Derived counts through its base.
            Assert.Equal(preserve, AttributeHelpers.IsPreserveAttribute(module.GetType("Any." + name) ?? new TypeReference("Any", name, module, module)));
        }

        [Theory]
        [InlineData("Owner", "priv", true)]
        [InlineData("Owner/Nested/Deeper", "priv", true)]
        [InlineData("Other", "priv", false)]
        [InlineData("Derived", "prot", true)]
        [InlineData("Other", "prot", false)]
        [InlineData("Other", "intern", true)]
        [InlineData("External", "intern", false)]
        public void FieldsAreVisibleByAccessNestingDerivationAndModule(string caller, string field, bool visible)
        {
            var owner = Read("Owner", @"
public class Owner { private int priv; protected int prot; internal int intern; void Read() { } public class Nested { public class Deeper { void Read() { } } } }
public class Derived : Owner { void Read() { } }
public class Other { void Read() { } }").GetType("Owner");
            // External references Owner.dll, so its caller sits in a different module.
            var external = Read("External", "public class External { void Read() { } }", Path.Combine(_dir, "Owner.dll"));

            // Callers are looked up in External first, then in Owner's module. The slash form
            // names nested types.
            var read = (external.GetType(caller) ?? owner.Module.GetType(caller)).Methods.Single(m => m.Name == "Read");

            // Private fields are visible to nested types and protected ones to derived types.
            // Internal fields are visible only within the same module.
            Assert.Equal(visible, owner.Fields.Single(f => f.Name == field).IsVisibleTo(read));
        }

        [Fact]
        public void EditorDataIsReadFromJsonAndClassifiesEachType()
        {
            var path = Path.Combine(_dir, "editor.json");
            // Loading a file that does not exist throws instead of returning empty data.
            Assert.Throws<FileNotFoundException>(() => EditorDataUtils.Load(path.ToNPath()));
            File.WriteAllText(path, @"{ ""typesInScene"": [ { ""managedAssemblyName"": ""Library/Game.dll"", ""fullManagedTypeName"": ""Player"" },
                { ""fullManagedTypeName"": ""UnityEditor.Tool"", ""moduleName"": ""Core"" } ] }");

            var types = EditorDataUtils.Load(path.ToNPath()).typesInScene;

            // "Library/Game.dll" reduces to "Game" by dropping both the directory and the
            // extension.
            Assert.Equal("Game", types[0].AssemblyNameOnly());
            // The first entry has an assembly but no module, so it is only a non-engine-module
            // type. The second has a module but no assembly and sits under UnityEditor, so it is
            // native-only, an editor type and inside an engine module.
            Assert.Equal(new[] { "False,False,True,False", "True,True,False,True" }, types.Select(t =>
                string.Join(",", t.IsNativeOnly(), t.IsEditorType(), t.IsNonEngineModule(), t.IsTypeInEngineModule())));
            // Only the entry that names a managed assembly has managed type information.
            Assert.Equal(new[] { true, false }, types.Select(t => t.HasManagedTypeInformation()));
        }
    }
}
