using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Native engine code calls managed code that nothing managed references, so every type and
    /// member carrying a required RequiredByNativeCode attribute is kept. Attributes marked
    /// optional keep nothing.
    /// </summary>
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void InitializeAssembly(AssemblyDefinition assembly)
        {
            MarkLinkedTypesAndMembersWhere(assembly, Utilities.HasRequiredByNative);
        }
    }
}
