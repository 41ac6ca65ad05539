/*
 * Builds a registry of EngineModule objects keyed by assembly simple name and answers lookups by
 * that name or by native name. Initialize fills the registry and must run before lookups can find
 * anything. It first gathers module assemblies from the UnityEngine facade's references, the
 * modules asset file and the context's engine module assemblies. Then, for each assembly, it
 * merges the assembly's own references, the dependencies listed in the asset file and hard-coded
 * extras, keeping the first reference seen for each name. Strippability and native name come from
 * the matching module asset when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System.Runtime.CompilerServices;

namespace AlreTro.EngineStripping
{
    public class EngineModuleResolver
    {
        /// <summary>
        /// Filled only by Initialize through Dictionary.Add, so registering the same name twice
        /// throws.
        /// </summary>
        readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

        public EngineModule Resolve(string name)
        {
            // An empty name is rejected the same way as null, while an unknown name returns null.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            EngineModule module;
            if (_registeredModules.TryGetValue(name, out module))
                return module;

            return null;
        }

        public EngineModule ResolveByNativeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Linear scan that returns the first match in dictionary enumeration order, or null.
            return GetModules().FirstOrDefault(m => m.NativeName == name);
        }

        public IEnumerable<EngineModule> GetModules()
        {
            return _registeredModules.Values;
        }

        public void Initialize(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var moduleAssemblyTable = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);

            foreach (var module in moduleAssemblyTable.Values)
            {
                // Keyed by simple name, so the asset-file and hard-coded sources only add names
                // not already present, and the assembly's own references win.
                var referencesTable = new Dictionary<string, AssemblyNameReference>();

                foreach (var reference in module.MainModule.AssemblyReferences)
                {
                    if (!AssemblyUtils.IsCore(reference))
                        referencesTable.Add(reference.Name, reference);
                }

                var moduleInfo = FindModuleAssetForManagedAssembly(modulesAssetFile, module.Name);

                if (moduleInfo != null)
                {
                    foreach (var dependency in moduleInfo.Dependencies)
                    {
                        // Asset dependencies are module names, so "Physics" becomes a reference
                        // named "UnityEngine.PhysicsModule".
                        var name = ResolveManagedNameFor(dependency);

                        if (!referencesTable.ContainsKey(name.Name))
                            referencesTable.Add(name.Name, name);
                    }
                }

                foreach (var dependency in CustomHardcodedDependenciesFor(module, moduleAssemblyTable))
                {
                    if (!referencesTable.ContainsKey(dependency.Name))
                        referencesTable.Add(dependency.Name, dependency);
                }

                // A module with no asset entry defaults to strippable.
                var engineModule = new EngineModule(module, referencesTable.Values, moduleInfo == null || moduleInfo.Strippable, GetModuleNativeName(moduleInfo, module));
                _registeredModules.Add(engineModule.Assembly.Name.Name, engineModule);
            }
        }

        string GetModuleNativeName(ModuleAsset moduleInfo, AssemblyDefinition assembly)
        {
            if (moduleInfo != null)
                return moduleInfo.Name;
            var assemblyName = assembly.Name.Name;

            // remove "Module" suffix and "UnityEngine" prefix to get a more likely native name
            if (assemblyName.StartsWith("UnityEngine."))
                assemblyName = assemblyName.Substring("UnityEngine.".Length);
            // For example, "UnityEngine.AudioModule" becomes "Audio". An asset name, when present,
            // is used unchanged instead.
            if (assemblyName.EndsWith("Module"))
                assemblyName = assemblyName.Substring(0, assemblyName.Length - "Module".Length);

            return assemblyName;
        }

        // Create a live assembly table from the UnityEngine.dll facade, the deserialized engine strippability information
        // and the engine module assemblies known to the context.
        static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            // Order sets precedence: facade references first, then asset-file modules, then
            // context assemblies, with each later source adding only names not seen yet.
            var moduleAssemblyTable = new Dictionary<string, AssemblyDefinition>();

            if (unityEngineFacade != null)
            {
                foreach (var reference in unityEngineFacade.MainModule.AssemblyReferences)
                {
                    if (!AssemblyUtils.IsCore(reference))
                        moduleAssemblyTable.Add(reference.Name, ResolveModuleAssembly(context, reference));
                }
            }

            if (modulesAssetFile != null)
            {
                foreach (var moduleInfo in modulesAssetFile.Modules)
                {
                    var name = ResolveManagedNameFor(moduleInfo.Name);

                    if (!moduleAssemblyTable.ContainsKey(name.Name))
                        moduleAssemblyTable.Add(name.Name, ResolveModuleAssembly(context, name));
                }
            }

            foreach (var module in context.GetAssemblies().Where(asm => AssemblyUtils.IsUnityEngineModule(asm)))
            {
                // if already added, skip it - module info is more authoritative
                if (!moduleAssemblyTable.ContainsKey(module.Name.Name))
                    moduleAssemblyTable.Add(module.Name.Name, module);
            }

            return moduleAssemblyTable;
        }

        static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
        {
            // Only two module names get extras; every other module gets none.
            switch (module.Name.Name)
            {
                case "UnityEngine.UnityAnalyticsModule":
                    // Analytics depends on performance reporting only when a stripping flag
                    // enables analytics or performance reporting and that module is known.
                    if (LinkerOptions.EngineStrippingFlag != null && (LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnableAnalytics) || LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnablePerformanceReporting)) && allKnownModules.TryGetValue("UnityEngine.PerformanceReportingModule", out var performanceReportingModule))
                        yield return performanceReportingModule.Name;
                    break; 
                case "UnityEngine.UnityConnectModule":
                    // Connect depends on analytics whenever the analytics module is known, with no
                    // flag check.
                    if (allKnownModules.TryGetValue("UnityEngine.UnityAnalyticsModule", out var analyticsModule))
                        yield return analyticsModule.Name;
                    break;
            }
        }

        /// <summary>
        /// Tries three matches in turn: exact name, then asset name plus "Module", then the full
        /// managed name. For "UnityEngine.AudioModule", an asset named "Audio" matches only on the
        /// third try. A null asset file gives null.
        /// </summary>
        public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
        {
            if (modulesAssetFile == null)
                return null;

            var all = modulesAssetFile.Modules;

            var module = all.FirstOrDefault(m => m.Name == name.Name);
            if (module != null)
                return module;

            module = all.FirstOrDefault(m => m.Name + "Module" == name.Name);
            if (module != null)
                return module;

            // slow path!
            return all.FirstOrDefault(m => ManagedAssemblyNameFor(m.Name) == name.Name);
        }

        static AssemblyDefinition ResolveModuleAssembly(UnityLinkContext context, AssemblyNameReference name)
        {
            var asmDef = context.Resolve(name);
            // A null result from the context becomes an exception, so callers never get null.
            if (asmDef == null)
                throw new AssemblyResolutionException(name);
            return asmDef;
        }

        static AssemblyNameReference ResolveManagedNameFor(string moduleName)
        {
            // The reference carries a name only, with a null version.
            return new AssemblyNameReference(ManagedAssemblyNameFor(moduleName), null);
        }

        static string ManagedAssemblyNameFor(string moduleName)
        {
            return "UnityEngine." + moduleName + "Module";
        }
    }
}
