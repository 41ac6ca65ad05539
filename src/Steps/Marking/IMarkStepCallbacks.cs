/*
 * BaseMarkStepExtension keeps one of these and forwards each protected helper to the member of the
 * same name. Whatever implements it therefore decides what an extension's marking request does.
 * Context and Annotations are read through it on every access, so extensions see the same context
 * and store the step works on.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// What the mark step lets its extensions see and call.
    /// </summary>
    public interface IMarkStepCallbacks
    {
        UnityLinkContext Context { get; }
        UnityAnnotationStore Annotations { get; }

        void MarkCustomAttribute(CustomAttribute attribute);
        void MarkMethod(MethodReference method);
        void MarkType(TypeReference type);
        void MarkMethods(TypeDefinition type);
        void MarkField(FieldReference reference);
        bool MarkFields(TypeDefinition type, bool includeStatic);
        void MarkProperty(PropertyDefinition prop);
        void MarkEvent(EventDefinition @event);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkMethodBody(MethodBody body);
        void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation);
        void MarkMethodIfNotNull(MethodReference method);
        void MarkRequirementsForInstantiatedTypes(TypeDefinition type);
        void HandleUnresolvedType(TypeReference reference);
        void HandleUnresolvedMethod(MethodReference reference);
        void MarkIndirectlyCalledMethod(MethodDefinition method);
    }
}
