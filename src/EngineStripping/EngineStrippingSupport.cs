using Mono.Cecil;
using NiceIO;

namespace AlreTro.EngineStripping
{
    /// <summary>
    /// Engine module stripping for one link run. Until Initialize is called stripping is off: no
    /// module resolves and the RequiredByNative marking is not registered.
    /// </summary>
    public class EngineStrippingSupport
    {
        readonly EngineModuleResolver _resolver = new EngineModuleResolver();

        public bool ShouldRegisterRequiredByNativeMarking { get; private set; }

        /// <summary>
        /// Looks a module up by assembly name; null for an assembly that is not an engine module.
        /// </summary>
        public EngineModule Resolve(AssemblyNameReference name)
        {
            return _resolver.Resolve(name.Name);
        }

        /// <summary>
        /// Builds the module table from the UnityEngine facade (when it resolves) and the modules
        /// asset file (when one is given), then turns engine module stripping on.
        /// </summary>
        public void Initialize(UnityLinkContext context)
        {
            var unityEngineFacade = context.Resolve(new AssemblyNameReference("UnityEngine", null));

            ModulesAssetFile modulesAssetFile = null;
            if (!string.IsNullOrEmpty(LinkerOptions.EngineModulesAssetFile))
                modulesAssetFile = ModulesAssetFile.Load(LinkerOptions.EngineModulesAssetFile.ToNPath());

            _resolver.Initialize(context, unityEngineFacade, modulesAssetFile);
            ShouldRegisterRequiredByNativeMarking = true;
        }
    }
}
