using Mono.Cecil;
using Mono.Linker;
using Unity.Cecil.Awesome;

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

        /// <summary>
        /// Only linked assemblies are scanned: the others are either kept whole or not processed.
        /// </summary>
        public override void InitializeAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;

            foreach (var module in assembly.Modules)
            {
                foreach (var type in module.AllDefinedTypes())
                    MarkRequiredByNative(type);
            }
        }

        void MarkRequiredByNative(TypeDefinition type)
        {
            if (Utilities.HasRequiredByNative(type))
                MarkType(type);

            foreach (var method in type.Methods.WithRequiredByNative())
                MarkMethod(method);

            foreach (var field in type.Fields.WithRequiredByNative())
                MarkField(field);

            // Marking a property alone does not keep its accessors, and native code calls those.
            foreach (var property in type.Properties.WithRequiredByNative())
            {
                MarkProperty(property);
                MarkMethodIfNotNull(property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod);
            }

            foreach (var evt in type.Events.WithRequiredByNative())
                MarkEvent(evt);
        }
    }
}
