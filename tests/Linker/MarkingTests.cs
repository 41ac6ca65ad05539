/*
 * Runs the linker's mark step over small assemblies compiled from C# source text, then checks
 * which types, members, interface implementations and attributes end up marked or instantiated.
 * Each test compiles an engine assembly and a game assembly into its own directory. Mark then
 * parses options into the static LinkerOptions, loads the inputs, roots a method and processes a
 * pipeline that holds only the mark step. Results are read from the context's annotations rather
 * than from written files. The exception is one end-to-end test, which calls Program.Main and
 * reads the linked assembly back.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Options;
using UnityEditor;
using AlreTro.Logging;
using AlreTro.Steps;
using AlreTro.StrippingControls;
using Xunit;

namespace AlreTro.Tests.Linker
{
    // Runs the real mark step over small compiled assemblies and looks at what it kept.
    public class MarkingTests
    {
        /// <summary>
        /// Declares only the engine types and attributes that the game sources refer to. The
        /// optional bool on RequiredByNativeCodeAttribute is what lets [RequiredByNativeCode(true)]
        /// compile in the engine stripping test.
        /// </summary>
        const string EngineSource = @"
namespace UnityEngine
{
    public class Object { } public class MonoBehaviour : Object { }
    public class SerializeField : System.Attribute { } public class UnityEngineModuleAssembly : System.Attribute { }
    public class RuntimeInitializeOnLoadMethodAttribute : System.Attribute { }
}
namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute { }
    public class RequiredByNativeCodeAttribute : System.Attribute { public RequiredByNativeCodeAttribute(bool optional = false) { } }
}";

        /// <summary>
        /// Set once per instance, and xUnit creates a new instance for every test, so each test
        /// compiles into the directory obtained for it.
        /// </summary>
        readonly string _dir = Fixture.NewDirectory();

        /// <summary>
        /// Compiles the engine source again on every call and passes its path as a reference, so
        /// every game source can use UnityEngine types.
        /// </summary>
        string Game(string source) => Fixture.Compile(_dir, "Game", source, false, Fixture.Compile(_dir, "UnityEngine", EngineSource));

        // Marks like the start does, rooting Root.Use of the first input unless told otherwise.
        static UnityLinkContext Mark(string[] options, string[] inputs, Action<UnityLinkContext, AssemblyDefinition[]> roots = null)
        {
            // The parsed options are stored in the static LinkerOptions, so this has to happen
            // before anything below reads them, such as the EnableEngineModuleStripping check.
            // --silent is always appended.
            OptionsParser.Parse(typeof(LinkerOptions), options.Append("--silent").ToArray());
            var context = new UnityLinkContext { Logger = new ConsoleLogger() };
            var assemblies = inputs.Select(context.Load).ToArray();
            // Every input gets the Link action before any root is marked, so each assembly is
            // handled by marking instead of keeping whatever action Load gave it.
            foreach (var assembly in assemblies)
                context.Annotations.SetAction(assembly, AssemblyAction.Link);
            (roots ?? ((c, a) => c.Annotations.Mark(Method(Type(a[0], "Root"), "Use"))))(context, assemblies);
            // Engine stripping is initialized after the roots are marked, and only when the parsed
            // option enables it.
            if (LinkerOptions.EnableEngineModuleStripping)
                context.EngineStripping.Initialize(context);
            // The pipeline holds only UnityMarkStep, so nothing is removed or written, and the
            // returned context's annotations are the whole result.
            var pipeline = new Pipeline();
            pipeline.AppendStep(new UnityMarkStep());
            pipeline.Process(context);
            return context;
        }

        /// <summary>
        /// Single throws when no loaded assembly, or more than one, has the name, so a missing or
        /// duplicate input fails the test immediately.
        /// </summary>
        static AssemblyDefinition Asm(UnityLinkContext context, string name = "Game") => context.GetAssemblies().Single(a => a.Name.Name == name);
        static TypeDefinition Type(AssemblyDefinition assembly, string name) => assembly.MainModule.GetType(name);
        /// <summary>
        /// Single throws on overloads, which is why tests that check a type with two constructors
        /// filter Methods directly instead of calling this helper.
        /// </summary>
        static MethodDefinition Method(TypeDefinition type, string name) => type.Methods.Single(m => m.Name == name);
        static FieldDefinition Field(TypeDefinition type, string name) => type.Fields.Single(f => f.Name == name);

        [Fact]
        public void EngineObjectsAreInstantiatedAndSerializedTypesKeepTheirCtorAndSerializedFields()
        {
            // Player derives from MonoBehaviour and Data carries [System.Serializable], while
            // Plain has neither. All three are reached only as parameter types of Root.Use.
            var game = Game(@"
using UnityEngine;
public class Player : MonoBehaviour
{
    public int speed;
    [SerializeField] int hidden;
    int notSerialized;
    public static int shared;
    public Player() { }
    public Player(int s) { }
}
[System.Serializable] public class Data { public int a; int b; public Data() { } }
public class Plain { public int x; public Plain() { } }
public static class Root { public static void Use(Player p, Data d, Plain q) { } }");

            var context = Mark(new string[0], new[] { game });
            var asm = Asm(context);
            var player = Type(asm, "Player");
            var data = Type(asm, "Data");
            var plain = Type(asm, "Plain");

            Assert.True(context.Annotations.IsInstantiated(player));
            Assert.False(context.Annotations.IsInstantiated(plain));
            // Of Player's four fields, only the public instance field and the [SerializeField] one
            // are kept. The private unattributed field and the static field are not. The expected
            // order is declaration order.
            Assert.Equal(new[] { "speed", "hidden" }, player.Fields.Where(context.Annotations.IsMarked).Select(f => f.Name));
            Assert.Equal(new[] { "a" }, data.Fields.Where(context.Annotations.IsMarked).Select(f => f.Name));
            // Player has two constructors, so the Method helper would throw here. Counting the
            // parameters of the marked methods shows that only the parameterless constructor is
            // kept.
            Assert.Equal(new[] { 0 }, player.Methods.Where(context.Annotations.IsMarked).Select(m => m.Parameters.Count));
            Assert.True(context.Annotations.IsMarked(Method(data, ".ctor")));
            // Plain is reached only as a parameter type, so neither its constructor nor its public
            // field is marked, and it is not instantiated.
            Assert.False(context.Annotations.IsMarked(Method(plain, ".ctor")) || context.Annotations.IsMarked(Field(plain, "x")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LinkTimeAttributesAreKeptOnlyWhenAsked(bool keep)
        {
            // Use carries two link-time attributes plus ObsoleteAttribute, and the assembly
            // carries Preserve plus UnityEngineModuleAssembly.
            var game = Game(@"
[assembly: UnityEngine.Scripting.Preserve]
[assembly: UnityEngine.UnityEngineModuleAssembly]
public static class Root
{
    [UnityEngine.Scripting.Preserve, UnityEngine.RuntimeInitializeOnLoadMethod, System.Obsolete]
    public static void Use() { }
}");

            var context = Mark(keep ? new[] { "--keep-link-time-attributes" } : new string[0], new[] { game });
            var asm = Asm(context);

            // The compiler's own assembly attributes are left out.
            string Kept(ICustomAttributeProvider provider) => string.Join(",", provider.CustomAttributes
                .Where(a => context.Annotations.IsMarked(a) && !a.AttributeType.Namespace.StartsWith("System.")).Select(a => a.AttributeType.Name));
            // ObsoleteAttribute passes the Kept filter because its namespace is exactly "System",
            // which does not start with "System.". Without --keep-link-time-attributes, Preserve
            // and RuntimeInitializeOnLoadMethod are the ones that disappear.
            Assert.Equal(keep ? "PreserveAttribute,RuntimeInitializeOnLoadMethodAttribute,ObsoleteAttribute" : "ObsoleteAttribute", Kept(Method(Type(asm, "Root"), "Use")));
            // UnityEngineModuleAssembly survives in both rows; only the assembly-level Preserve
            // depends on the option.
            Assert.Equal(keep ? "PreserveAttribute,UnityEngineModuleAssembly" : "UnityEngineModuleAssembly", Kept(asm));
        }

        [Fact]
        public void PreservedCodeAndRunOnLoadMethodsAreKept()
        {
            var engine = Fixture.Compile(_dir, "UnityEngine", EngineSource);
            // The true flag here pairs with reading Game.exe back below. Main is the entry point
            // and the only code that reaches Used.
            var exe = Fixture.Compile(_dir, "Game", @"
using UnityEngine.Scripting;
[Preserve] class PreservedType { }
class Used { [Preserve] void NotCalled() { } void Uncalled() { } }
class Program
{
    static void Main() { new Used(); }
    [UnityEngine.RuntimeInitializeOnLoadMethod] static void Boot() { }
}", true, engine);
            var output = Path.Combine(_dir, "out");

            // Runs the whole program as a command line would. An exit code of 0 is expected, and
            // the linked assemblies go to the out subdirectory.
            Assert.Equal(0, Program.Main(new[] { "--include-assembly=" + exe, "--out=" + output, "--silent" }));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(output, "Game.exe"));
            Assert.NotNull(linked.MainModule.GetType("PreservedType"));
            // Used keeps its constructor because Main calls new Used(), and keeps NotCalled
            // because of [Preserve]; Uncalled is removed. Sorting makes the check independent of
            // method order.
            Assert.Equal(new[] { ".ctor", "NotCalled" }, linked.MainModule.GetType("Used").Methods.Select(m => m.Name).OrderBy(n => n));
            // Boot is never called, yet it is kept through RuntimeInitializeOnLoadMethod.
            Assert.Contains(linked.MainModule.GetType("Program").Methods, m => m.Name == "Boot");
        }

        /// <summary>
        /// Declares the control attributes in namespace Controls plus two interfaces.
        /// RequiredInterfaceAttribute takes a Type, so a test can name the interface it expects or
        /// pass null.
        /// </summary>
        const string ControlsSource = @"
using System;
namespace Controls
{
    public class RequiredInterfaceAttribute : Attribute { public RequiredInterfaceAttribute(Type t) { } }
    public class RequireAttributeUsagesAttribute : Attribute { }
    public class RequiredMemberAttribute : Attribute { }
    public class RequireDerivedAttribute : Attribute { }
    public class RequireImplementorsAttribute : Attribute { }
}
public interface IFoo { }
public interface IGen<T> { }
";

        [Fact]
        public void StrippingControlsKeepWhatTheyNameButNotThemselves()
        {
            // No using brings in UnityEngine.Scripting, so [Preserve] on Root.Use binds to the
            // game's own PreserveAttribute, which carries RequireAttributeUsages. Root.Use is
            // rooted by Mark's default.
            var game = Game("using Controls;" + ControlsSource + @"
[RequiredInterface(typeof(IFoo))] public class Named : IFoo { }
[RequireAttributeUsages] public class PreserveAttribute : Attribute { }
public class Members
{
    [RequiredMember] public void M() { }
    [RequiredMember] public int F;
    [RequiredMember] public int P { get; set; }
    [RequiredMember] public event Action E;
    public void Other() { }
}
[RequireDerived] public class BaseC { }
public class DerivedC : BaseC { }
public class Unrelated { }
[RequireImplementors] public interface IImpl { }
public class Impl : IImpl { }
public static class Root { [Preserve] public static void Use(Named a, Members m, BaseC b, IImpl i) { } }");

            var context = Mark(new string[0], new[] { game });
            var asm = Asm(context);
            var annotations = context.Annotations;
            var members = Type(asm, "Members");
            var impl = Type(asm, "Impl");

            // Named's single interface implementation is kept because RequiredInterface names
            // IFoo. The Preserve usage on Use is kept because its attribute type asks for its
            // usages.
            Assert.True(annotations.IsMarked(Type(asm, "Named").Interfaces.Single()) && annotations.IsMarked(Method(Type(asm, "Root"), "Use").CustomAttributes.Single()));
            // Constructors are filtered out. Other has no RequiredMember, so it is absent, while
            // the attributed property and event bring in their accessors.
            Assert.Equal(new[] { "M", "get_P", "set_P", "add_E", "remove_E" },
                members.Methods.Where(annotations.IsMarked).Where(m => !m.IsConstructor).Select(m => m.Name));
            Assert.True(annotations.IsMarked(Field(members, "F")) && annotations.IsMarked(members.Properties.Single()) && annotations.IsMarked(members.Events.Single()));
            // DerivedC is kept only through RequireDerived on its base class; Unrelated has no
            // link to anything rooted.
            Assert.True(annotations.IsMarked(Type(asm, "DerivedC")) && !annotations.IsMarked(Type(asm, "Unrelated")));
            // RequireImplementors on IImpl keeps Impl together with its interface implementation,
            // even though nothing creates an Impl.
            Assert.True(annotations.IsMarked(impl) && annotations.IsMarked(impl.Interfaces.Single()));
            // The control attributes themselves stay unmarked on both M and BaseC.
            Assert.DoesNotContain(Method(members, "M").CustomAttributes.Concat(Type(asm, "BaseC").CustomAttributes), annotations.IsMarked);
        }

        [Theory]
        [InlineData("typeof(IGen<int>)", "No interface of type `IGen`1<System.Int32>`")]
        [InlineData("typeof(IFoo)", "No interface of type `IFoo`")]
        [InlineData("null", "Could not determine interface type")]
        public void RequiredInterfaceTheTypeDoesNotImplementIsAnError(string argument, string message)
        {
            // Bad implements only IGen<string>. IGen<int> and IFoo therefore both fail the check,
            // and null cannot be resolved to a type at all.
            var game = Game(ControlsSource + @"
[Controls.RequiredInterface(" + argument + @")] public class Bad : IGen<string> { }
public static class Root { public static void Use(Bad b) { } }");

            // The exception escapes from Mark itself, so the mark step does not catch it.
            var error = Assert.Throws<InvalidStrippingControlAttributeException>(() => Mark(new string[0], new[] { game }));

            Assert.Contains(message, error.Message);
        }

        [Theory]
        [InlineData(StubAction.None, true)]
        [InlineData(StubAction.IfNotUsed, true)]
        [InlineData(StubAction.Force, false)]
        [InlineData((StubAction)42, null)]
        public void ForcedStubsAreNotParsedWhileUsedIfNotUsedOnesAreAndOthersAreAnError(StubAction action, bool? bodyParsed)
        {
            // Use calls Callee, so Callee is marked only if Use's body is read.
            var game = Game("public static class Root { public static void Use() { Callee(); } static void Callee() { } }");

            // Replaces the default root so that the stub action is set on Use before Use is
            // marked.
            UnityLinkContext Run() => Mark(new string[0], new[] { game }, (c, a) =>
            {
                var use = Method(Type(a[0], "Root"), "Use");
                c.Annotations.SetStubAction(use, action);
                c.Annotations.Mark(use);
            });

            // A null bodyParsed stands for an enum value outside StubAction, which must throw
            // ArgumentException instead of returning a context.
            if (bodyParsed == null)
                Assert.Throws<ArgumentException>(() => Run());
            else
            {
                var context = Run();
                Assert.Equal(bodyParsed, context.Annotations.IsMarked(Method(Type(Asm(context), "Root"), "Callee")));
            }
        }

        [Theory]
        [InlineData("unitytiny", true)]
        [InlineData("unitytiny", false)]
        [InlineData("unityaot", true)]
        public void TinyProfileKeepsDebuggerTypesGraftedArrayMethodsAndStrings(string profile, bool debugger)
        {
            // The compiled mscorlib gets its own subdirectory, keeping it apart from Game and
            // UnityEngine.
            var corlibDir = Path.Combine(_dir, "corlib");
            Directory.CreateDirectory(corlibDir);
            // CS0436 is the warning for a source type that clashes with an imported one, as
            // System.Array and System.String do here. Other is the Array method that no row
            // expects to be kept.
            var corlib = Fixture.Compile(corlibDir, "mscorlib", @"
#pragma warning disable CS0436
namespace System
{
    public class Array { void InternalArray__get_Item() { } void GetGenericValueImpl() { } void SetGenericValueImpl() { } void Other() { } }
    public class String { static object CreateString() { return null; } }
}");
            var game = Game("public static class Root { public static string Use() { return \"text\"; } }");
            var options = new[] { "--dotnet-profile=" + profile }.Concat(debugger ? new[] { "--enable-debugger" } : new string[0]).ToArray();

            // Roots Use in the game (a[0]), plus the whole Array type and String.CreateString in
            // the built mscorlib (a[1]).
            var context = Mark(options, new[] { game, corlib }, (c, a) =>
            {
                c.Annotations.Mark(Method(Type(a[0], "Root"), "Use"));
                c.Annotations.Mark(Type(a[1], "System.Array"));
                c.Annotations.Mark(Method(Type(a[1], "System.String"), "CreateString"));
            });
            var tiny = profile == "unitytiny";
            var annotations = context.Annotations;
            var array = Type(Asm(context, "mscorlib"), "System.Array");
            // core is the module that System.Object resolves to from the game, meaning the core
            // library the game was compiled against and not the built mscorlib. Thread and the
            // second String are looked up there.
            var core = Asm(context).MainModule.TypeSystem.Object.Resolve().Module;

            // Thread is kept only when the tiny profile and the debugger are both on. The unityaot
            // row with the debugger shows that the debugger flag alone keeps nothing.
            Assert.Equal(tiny && debugger, annotations.IsMarked(core.GetType("System.Threading.Thread")));
            // Under tiny, only the three named Array methods are marked. Under unityaot none are,
            // even though the Array type itself is rooted.
            Assert.Equal(tiny ? "InternalArray__get_Item,GetGenericValueImpl,SetGenericValueImpl" : "",
                string.Join(",", array.Methods.Where(annotations.IsMarked).Select(m => m.Name)));
            Assert.Equal(tiny, annotations.IsInstantiated(array));
            Assert.Equal(tiny, annotations.IsInstantiated(Type(array.Module.Assembly, "System.String")));
            // String counts as instantiated under tiny in both the built mscorlib and the core
            // library.
            Assert.Equal(tiny, annotations.IsInstantiated(core.GetType("System.String")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TinyStandardModeDoesNotKeepFinalizersForInstantiation(bool tinyStandard)
        {
            // WithFinalizer is created with new from the root, so it is instantiated in both
            // modes.
            var game = Game("public class WithFinalizer { ~WithFinalizer() { } } public static class Root { public static void Use() { new WithFinalizer(); } }");

            var context = Mark(tinyStandard ? new[] { "--tiny-standard-generation-mode" } : new string[0], new[] { game });
            var type = Type(Asm(context), "WithFinalizer");

            Assert.True(context.Annotations.IsInstantiated(type));
            // Finalize is marked only when --tiny-standard-generation-mode is absent.
            Assert.Equal(!tinyStandard, context.Annotations.IsMarked(Method(type, "Finalize")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EngineModuleStrippingKeepsTypesAndMembersRequiredByNativeCode(bool stripping)
        {
            var game = Game(@"
using UnityEngine.Scripting;
[RequiredByNativeCode] public class NativeType { }
public class Members
{
    [RequiredByNativeCode] public void Required() { }
    [RequiredByNativeCode(true)] public void Optional() { }
    [RequiredByNativeCode] public int field;
    [RequiredByNativeCode] public int Prop { get; set; }
    public void Plain() { }
}
public static class Root { public static void Use() { } }");

            // Without --enable-engine-module-stripping, Mark never calls
            // EngineStripping.Initialize, and nothing here is reached from the empty Root.Use, so
            // every check expects false.
            var context = Mark(stripping ? new[] { "--enable-engine-module-stripping" } : new string[0], new[] { game });
            var asm = Asm(context);
            var members = Type(asm, "Members");

            Assert.Equal(stripping, context.Annotations.IsMarked(Type(asm, "NativeType")));
            // Optional uses RequiredByNativeCode(true) and stays unmarked even with stripping on,
            // as does the unattributed Plain. Prop brings in both accessors.
            Assert.Equal(stripping ? new[] { "Required", "get_Prop", "set_Prop" } : new string[0],
                members.Methods.Where(context.Annotations.IsMarked).Select(m => m.Name));
            Assert.Equal(stripping, context.Annotations.IsMarked(Field(members, "field")));
        }
    }
}
