/*
 * End-to-end tests that compile small C# sources with Fixture, run the linker through
 * Program.Main, and read the written assemblies back with Cecil to check what survived or was
 * rewritten. Each test instance works in a fresh directory. Link appends the output path under
 * that directory plus --silent, so callers pass only the options under test. The last test drives
 * UnityOutputStep directly with a hand-built context instead of the whole program.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using AlreTro.Steps;
using Unity.Options;
using Xunit;

namespace AlreTro.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test writes into its own directory.
        /// </summary>
        readonly string _dir = Fixture.NewDirectory();

        string Out => Path.Combine(_dir, "out");

        int Link(params string[] options)
        {
            return Program.Main(options.Concat(new[] { "--out=" + Out, "--silent" }).ToArray());
        }

        /// <summary>
        /// Swaps Console.Error for a buffer while run executes and restores the previous writer in
        /// finally, so a throwing run cannot leave the console redirected. The exit code comes back
        /// through the out parameter.
        /// </summary>
        static string CaptureError(Func<int> run, out int exitCode)
        {
            var error = new StringWriter();
            var old = Console.Error;
            Console.SetError(error);
            try { exitCode = run(); }
            finally { Console.SetError(old); }
            return error.ToString();
        }

        [Fact]
        public void LinkKeepsTheEntryPointAndWhatItUsesOnly()
        {
            var exe = Fixture.Compile(_dir, "App", @"
class Program
{
    static int used;
    static int unused;
    static void Main() { Helper(); used = 1; }
    static void Helper() { }
    static void Unused() { }
}
class Dead { }", exe: true);

            Assert.Equal(0, Link("--include-assembly=" + exe));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "App.exe"));
            var program = linked.MainModule.GetType("Program");
            // Only Helper and Main remain, so even Program's compiler-generated constructor is
            // removed. The written field is kept and the never-touched one is dropped.
            Assert.Equal(new[] { "Helper", "Main" }, program.Methods.Select(m => m.Name).OrderBy(n => n));
            Assert.Equal(new[] { "used" }, program.Fields.Select(f => f.Name));
            Assert.Null(linked.MainModule.GetType("Dead"));
        }

        [Fact]
        public void TypeGetTypeWithAConstantNameKeepsThatType()
        {
            // The constant string passed to Type.GetType is the only reference to N.Kept.
            var exe = Fixture.Compile(_dir, "Shop", @"
namespace N { public class Kept { } public class Dropped { } }
class Program { static void Main() { System.Type.GetType(""N.Kept""); } }", exe: true);

            Assert.Equal(0, Link("--include-assembly=" + exe));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "Shop.exe"));
            Assert.NotNull(linked.MainModule.GetType("N.Kept"));
            Assert.Null(linked.MainModule.GetType("N.Dropped"));
        }

        [Fact]
        public void LibraryInputIsKeptWhole()
        {
            // Lib has no entry point, yet its private method, its field and the internal, unused
            // class B all survive.
            var lib = Fixture.Compile(_dir, "Lib", "public class A { void Private() { } int _field; } class B { }");

            Assert.Equal(0, Link("--include-assembly=" + lib));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "Lib.dll"));
            var a = linked.MainModule.GetType("A");
            Assert.Contains(a.Methods, m => m.Name == "Private");
            Assert.Single(a.Fields);
            Assert.NotNull(linked.MainModule.GetType("B"));
        }

        [Theory]
        [InlineData("--no-such-option")]
        [InlineData("--include-assembly=/no/such/input.dll")]
        public void ErrorsPrintOneLineAndExitOne(string option)
        {
            // Both an unknown option and a missing input must exit with 1 and print exactly one
            // non-empty line on standard error.
            var error = CaptureError(() => Link(option), out var exitCode);

            Assert.Equal(1, exitCode);
            Assert.Single(error.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void DevirtualizeMakesCallsDirectAndReportsToTheDiagnosticsLog()
        {
            var exe = Fixture.Compile(_dir, "Zoo", @"
interface IShape { int Area(); }
class Square : IShape { public int Area() { return 4; } }
class Animal { public virtual int Legs() { return 4; } }
class Program
{
    static void Main()
    {
        IShape s = new Square();
        s.Area();
        new Animal().Legs();
        System.Func<int> area = s.Area;
        area();
    }
}", exe: true);
            var diagnostics = Path.Combine(_dir, "diagnostics");

            Assert.Equal(0, Link("--include-assembly=" + exe, "--devirtualize", "--diagnostics-output-directory=" + diagnostics));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "Zoo.exe"));
            var calls = linked.MainModule.GetType("Program").Methods.Single(m => m.Name == "Main").Body.Instructions
                .Where(i => i.OpCode == OpCodes.Callvirt).Select(i => ((MethodReference)i.Operand).FullName);
            // The callvirt opcodes stay and only the referenced method changes: the call through
            // IShape now names Square::Area, while the Legs call and the delegate Invoke keep
            // their targets.
            Assert.Equal(new[] { "System.Int32 Square::Area()", "System.Int32 Animal::Legs()", "!0 System.Func`1<System.Int32>::Invoke()" }, calls);
            // The C# compiler already emits Square.Area sealed as an interface implementation, so
            // Legs, which has no override, is the single method made final.
            Assert.True(linked.MainModule.GetType("Animal").Methods.Single(m => m.Name == "Legs").IsFinal);
            Assert.Equal(new[] { "REPORT:", "finalizedMethods:1", "virtualCallsRemoved:3" },
                File.ReadAllLines(Path.Combine(diagnostics, "Messages.log")));
        }

        [Fact]
        public void DevirtualizeLeavesCallsThatCannotStandAsDirectTargetsAndGoesOnAfterAnUnresolvedOne()
        {
            var oldLibrary = Fixture.Compile(Fixture.NewDirectory(), "Old", "public class Gone { public virtual void M() { } }");
            var exe = Fixture.Compile(_dir, "Odd", @"
interface IBox<T> { T Get(); }
class Box<T> : IBox<T> { public T Get() { return default(T); } }
interface IPoint { int X(); }
struct Pt : IPoint { public int X() { return 9; } }
interface ISecret { string Tell(); }
class Vault : ISecret { string ISecret.Tell() { return null; } }
interface IShape { int Area(); }
class Square : IShape { public int Area() { return 4; } }
class Program
{
    static void Main()
    {
        new Gone().M();
        ((IBox<int>)new Box<int>()).Get();
        ((IPoint)new Pt()).X();
        ((ISecret)new Vault()).Tell();
        ((IShape)new Square()).Area();
    }
}", exe: true, oldLibrary);
            // Old was first compiled elsewhere with Gone.M so the exe could call it. Rebuilding it
            // beside the exe without M leaves that call unresolvable at link time.
            Fixture.Compile(_dir, "Old", "public class Gone { }");
            var diagnostics = Path.Combine(_dir, "diagnostics");

            // Linking still succeeds after the unresolved call.
            Assert.Equal(0, Link("--include-assembly=" + exe, "--devirtualize", "--diagnostics-output-directory=" + diagnostics));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "Odd.exe"));
            var calls = linked.MainModule.GetType("Program").Methods.Single(m => m.Name == "Main").Body.Instructions
                .Where(i => i.OpCode == OpCodes.Callvirt).Select(i => ((MethodReference)i.Operand).FullName);
            // Only the last call is retargeted. The generic interface, the struct implementation
            // and Vault's explicit, private implementation keep their interface targets, and the
            // log counts one removed call.
            Assert.Equal(new[] { "System.Void Gone::M()", "T IBox`1<System.Int32>::Get()", "System.Int32 IPoint::X()",
                "System.String ISecret::Tell()", "System.Int32 Square::Area()" }, calls);
            Assert.Equal("virtualCallsRemoved:1", File.ReadAllLines(Path.Combine(diagnostics, "Messages.log")).Last());
        }

        [Fact]
        public void EngineModuleStrippingKeepsRequiredByNativeMembers()
        {
            // The module carries the assembly-level UnityEngineModuleAssembly attribute and
            // defines RequiredByNativeCodeAttribute itself, so no real engine assembly is needed.
            var module = Fixture.Compile(_dir, "UnityEngine.CoreModule", @"
[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine { public class UnityEngineModuleAssembly : System.Attribute { } }
namespace UnityEngine.Scripting { public class RequiredByNativeCodeAttribute : System.Attribute { } }
namespace UnityEngine
{
    public class Engine
    {
        public static void Used() { }
        [UnityEngine.Scripting.RequiredByNativeCode] static void CalledByNative() { }
        static void NotNeeded() { }
    }
}");
            var exe = Fixture.Compile(_dir, "Game", "class Program { static void Main() { UnityEngine.Engine.Used(); } }", exe: true, module);

            Assert.Equal(0, Link("--include-assembly=" + exe, "--enable-engine-module-stripping"));

            using var linked = AssemblyDefinition.ReadAssembly(Path.Combine(Out, "UnityEngine.CoreModule.dll"));
            var methods = linked.MainModule.GetType("UnityEngine.Engine").Methods.Select(m => m.Name).OrderBy(n => n);
            // Used survives through the call from Game and CalledByNative through its attribute
            // alone. NotNeeded and the default constructor are stripped.
            Assert.Equal(new[] { "CalledByNative", "Used" }, methods);
        }

        /// <summary>
        /// A Windows metadata file (made with Cecil, as Roslyn writes none) and the .dll beside it.
        /// </summary>
        string WriteWinmd()
        {
            var module = ModuleDefinition.CreateModule("Lib", ModuleKind.Dll);
            // A public abstract sealed class, the shape of a C# static class, gives the module one
            // type.
            module.Types.Add(new TypeDefinition("N", "C", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            // The WindowsRuntime runtime version marks the written file as Windows metadata.
            module.RuntimeVersion = "WindowsRuntime 1.4";
            var input = Path.Combine(_dir, "in");
            Directory.CreateDirectory(input);
            module.Write(Path.Combine(input, "Lib.winmd"));
            // The .dll is plain text, used only to check that it is copied beside the .winmd
            // unchanged.
            File.WriteAllText(Path.Combine(input, "Lib.dll"), "implementation");
            return Path.Combine(input, "Lib.winmd");
        }

        [Fact]
        public void WinmdIsWrittenUnderItsKindWithItsDll()
        {
            Assert.Equal(0, Link("--include-assembly=" + WriteWinmd()));

            Assert.True(File.Exists(Path.Combine(Out, "Lib.winmd")));
            // The .dll next to the input .winmd reaches the output with its content intact.
            Assert.Equal("implementation", File.ReadAllText(Path.Combine(Out, "Lib.dll")));
        }

        [Fact]
        public void DeletingAWinmdDeletesItsDll()
        {
            // The step runs without Program.Main, so the --out option is parsed into LinkerOptions
            // here first.
            OptionsParser.Parse(typeof(LinkerOptions), new[] { "--out=" + Out });
            var context = new UnityLinkContext();
            var winmd = context.Load(WriteWinmd());
            context.Annotations.SetAction(winmd, AssemblyAction.Delete);
            Directory.CreateDirectory(Out);
            File.WriteAllText(Path.Combine(Out, "Lib.winmd"), "old");
            // Stale copies of both files stand in the output beforehand, so the empty directory
            // afterwards shows the step removed the .dll along with the .winmd.
            File.WriteAllText(Path.Combine(Out, "Lib.dll"), "old");

            new UnityOutputStep().Process(context);

            Assert.Empty(Directory.GetFiles(Out));
        }
    }
}
