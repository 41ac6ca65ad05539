/*
 * Checks how the engine module resolver discovers modules, their native names, strippability and
 * dependencies. Setup compiles small assemblies into a fresh directory and writes a modules asset
 * file. It then parses the linker options, which are global state, and initializes a link context.
 * Resolver depends on that order, because it reads the asset file path back from LinkerOptions. It
 * builds the resolver from the context, the resolved UnityEngine facade and the loaded asset file.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.Options;
using AlreTro.EngineStripping;
using Xunit;

namespace AlreTro.Tests.Linker
{
    public class EngineModuleTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test compiles into its own
        /// directory and same-named assemblies never collide.
        /// </summary>
        readonly string _dir = Fixture.NewDirectory();

        // Core (defining the module attribute) and four more modules behind the UnityEngine facade,
        // Physics known from the asset file only (Audio depends on it there), and Extra, loaded
        // into the context, which depends on a plain Helpers assembly.
        UnityLinkContext Setup(params string[] options)
        {
            // Compiled first because every module references it for the UnityEngineModuleAssembly
            // attribute that marks an assembly as an engine module.
            var core = Fixture.Compile(_dir, "UnityEngine.CoreModule", "namespace UnityEngine { public class UnityEngineModuleAssembly : System.Attribute { } }");
            var helpers = Fixture.Compile(_dir, "Helpers", "namespace Helpers { public class H { } }");
            // Each module is named UnityEngine.<name>Module and always references core. When
            // references are given, T derives from Helpers.H so the compiled module really carries
            // that reference.
            string Module(string name, params string[] references) => Fixture.Compile(_dir, "UnityEngine." + name + "Module",
                "[assembly: UnityEngine.UnityEngineModuleAssembly] namespace " + name + " { public class T" + (references.Length > 0 ? " : Helpers.H" : "") + " { } }",
                false, references.Prepend(core).ToArray());
            var facadeModules = new[] { "Audio", "UnityAnalytics", "PerformanceReporting", "UnityConnect" };
            var references = facadeModules.Select(m => Module(m)).Append(core).ToArray();
            // The facade's fields use each module's T and the attribute, so UnityEngine references
            // all four facade modules plus core.
            Fixture.Compile(_dir, "UnityEngine", "class F { " + string.Join(" ", facadeModules.Select(m => m + ".T " + m + ";")) + " UnityEngine.UnityEngineModuleAssembly a; }", false, references);
            // Physics is referenced by nothing, so the resolver can only learn of it through the
            // asset file.
            Module("Physics");
            // Extra is the only module with a non-module dependency, Helpers.
            var extra = Module("Extra", helpers);
            var asset = Path.Combine(_dir, "modules.json");
            // Audio is marked non-strippable and gets Physics as an asset-only dependency. Physics
            // is strippable.
            File.WriteAllText(asset, "{ \"Modules\": [ { \"Name\": \"Audio\", \"Dependencies\": [ \"Physics\" ], \"Strippable\": false }, { \"Name\": \"Physics\", \"Strippable\": true } ] }");

            // Parsing happens before the context is created. The asset path is appended to
            // whatever options the test passes.
            OptionsParser.Parse(typeof(LinkerOptions), options.Append("--engine-modules-asset-file=" + asset).Append("--silent").ToArray());
            var context = new UnityLinkContext();
            // Loading Extra here is the only way it becomes visible. It is neither referenced by
            // the facade nor listed in the asset file.
            context.Load(extra);
            context.EngineStripping.Initialize(context);
            return context;
        }

        static EngineModuleResolver Resolver(UnityLinkContext context)
        {
            var resolver = new EngineModuleResolver();
            // The facade is resolved by its simple name through the context, so it must already
            // exist in the directory compiled by Setup.
            resolver.Initialize(context, context.Resolve(new AssemblyNameReference("UnityEngine", null)), ModulesAssetFile.Load(LinkerOptions.EngineModulesAssetFile.ToNPath()));
            return resolver;
        }

        /// <summary>
        /// Sorts ordinally so comparisons do not depend on enumeration order. For example, "b","A"
        /// becomes "A,b", since upper case sorts first.
        /// </summary>
        static string Names(System.Collections.Generic.IEnumerable<string> names) => string.Join(",", names.OrderBy(n => n, StringComparer.Ordinal));

        [Fact]
        public void ModulesComeFromTheFacadeTheAssetFileAndTheContextWithTheirNativeNames()
        {
            var resolver = Resolver(Setup());

            // Only Audio is non-strippable, taken from the asset file. Core appears even though it
            // carries no module attribute usage.
            Assert.Equal("Audio:False,Core:True,Extra:True,PerformanceReporting:True,Physics:True,UnityAnalytics:True,UnityConnect:True",
                Names(resolver.GetModules().Select(m => m.NativeName + ":" + m.Strippable)));
            Assert.Equal("UnityEngine.AudioModule", resolver.ResolveByNativeName("Audio").Assembly.Name.Name);
            Assert.Equal("Extra", resolver.Resolve("UnityEngine.ExtraModule").NativeName);
            Assert.Null(resolver.ResolveByNativeName("Nope"));
            Assert.Null(resolver.Resolve("Nope"));
            // The empty string is rejected with the same exception as null.
            Assert.Throws<ArgumentNullException>(() => resolver.Resolve(""));
            Assert.Throws<ArgumentNullException>(() => resolver.ResolveByNativeName(null));
        }

        [Theory]
        [InlineData(null, "UnityEngine.CoreModule")]
        [InlineData("EnableAnalytics", "UnityEngine.CoreModule,UnityEngine.PerformanceReportingModule")]
        [InlineData("EnablePerformanceReporting", "UnityEngine.CoreModule,UnityEngine.PerformanceReportingModule")]
        public void DependenciesComeFromReferencesTheAssetFileAndHardcodedRules(string flag, string analyticsDependencies)
        {
            var resolver = Resolver(Setup(flag == null ? new string[0] : new[] { "--engine-stripping-flag=" + flag }));

            // Lists the module's assembly references by name, sorted.
            string Dependencies(string module) => Names(resolver.Resolve("UnityEngine." + module + "Module").AssemblyReferences.Select(r => r.Name));
            // With no flag, UnityAnalytics depends on core only. Either flag adds
            // PerformanceReportingModule, which the compiled assembly never references.
            Assert.Equal(analyticsDependencies, Dependencies("UnityAnalytics"));
            // UnityConnect gains UnityAnalyticsModule regardless of flags.
            Assert.Equal("UnityEngine.CoreModule,UnityEngine.UnityAnalyticsModule", Dependencies("UnityConnect"));
        }

        [Fact]
        public void ResolvedReferencesAreEngineModulesAndAnyOtherDependencyIsAnError()
        {
            var context = Setup();
            var resolver = Resolver(context);

            // Physics comes from the asset file's dependency list, not from Audio's metadata.
            Assert.Equal("UnityEngine.CoreModule,UnityEngine.PhysicsModule",
                Names(resolver.Resolve("UnityEngine.AudioModule").ResolvedReferences(context).Select(m => m.Assembly.Name.Name)));
            // ToArray forces the lazy enumeration. Helpers is not an engine module, so resolving
            // it fails and the error names the reference.
            var error = Assert.Throws<AssemblyResolutionException>(() => resolver.Resolve("UnityEngine.ExtraModule").ResolvedReferences(context).ToArray());
            Assert.Equal("Helpers", error.AssemblyReference.Name);
        }

        [Theory]
        [InlineData("Exact", "Exact")]
        [InlineData("SuffixModule", "Suffix")]
        [InlineData("UnityEngine.FullModule", "Full")]
        [InlineData("Unknown", null)]
        public void ModuleAssetsAreFoundByExactSuffixedOrFullManagedName(string assemblyName, string asset)
        {
            var file = new ModulesAssetFile { Modules = new[] { "Exact", "Suffix", "Full" }.Select(n => new ModuleAsset { Name = n }).ToArray() };

            // Unknown matches nothing, so the null-conditional yields null. SuffixModule matches
            // "Suffix" after dropping "Module", and UnityEngine.FullModule matches "Full" after
            // dropping both prefix and suffix.
            Assert.Equal(asset, EngineModuleResolver.FindModuleAssetForManagedAssembly(file, new AssemblyNameReference(assemblyName, null))?.Name);
        }
    }
}
