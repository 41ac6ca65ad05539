/*
 * Each assembly's initialization marks types and members carrying Preserve, plus methods carrying
 * RuntimeInitializeOnLoadMethod. Type processing adds instantiation requirements for engine-object
 * types and a default constructor plus serialized fields for serialized types. Preserve and other
 * link-time attributes are themselves kept only when KeepLinkTimeAttributes is set.
 */
using System.Linq;
using Mono.Cecil;
using AlreTro.Steps.ILPostProcessing;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Keeps what the engine needs at runtime: object types that the engine creates itself,
    /// serialized types and fields, preserved code and the methods run on load.
    /// </summary>
    public class UnityMarking : BaseMarkStepExtension
    {
        public UnityMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void InitializeAssembly(AssemblyDefinition assembly)
        {
            MarkLinkedTypesAndMembersWhere(assembly, IsPreservedOrRunOnLoad);
        }

        static bool IsPreservedOrRunOnLoad(ICustomAttributeProvider provider)
        {
            // RuntimeInitializeOnLoadMethod counts only on methods; on types, fields and other
            // providers, only Preserve qualifies.
            return provider.CustomAttributes.Any(ca => AttributeHelpers.IsPreserveAttribute(ca.AttributeType) ||
                (provider is MethodDefinition && AttributeHelpers.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType)));
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // Link-time attributes are decided outright by the context flag. With
            // KeepLinkTimeAttributes off, they are not marked even on kept members.
            if (Utilities.IsLinkTimeAttribute(ca))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute,
            ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            if (AttributeHelpers.IsPreserveAttribute(attribute.AttributeType))
            {
                value = Context.KeepLinkTimeAttributes;
                return true;
            }
            
            // Attributes whose type is an engine-module attribute type are always kept at top
            // level.
            if (AssemblyUtils.IsUnityEngineModuleAttributeType(attribute.AttributeType))
            {
                value = true;
                return true;
            }

            return base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out value);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // UnityEngine.Object instances are created internally so we need to mark constructors and instance requirements
            // as if they were created with a `new` call
            if (MonoBehaviorUtilities.IsUnityObject(Context, type))
            {
                MarkRequirementsForInstantiatedTypes(type);
            }

            ProcessTypeForSerializedFields(type);
        }

        void ProcessTypeForSerializedFields(TypeDefinition type)
        {
            // Types not annotated as serialized get neither the constructor nor field marking.
            if (!Annotations.IsSerialized(type))
                return;

            // Serialized types require a default constructor
            MarkDefaultConstructor(type);

            foreach (var field in type.Fields.Where(IsFieldSerialized))
            {
                // Serialized fields require marking.
                MarkField(field);
            }
        }

        static bool IsFieldSerialized(FieldDefinition field)
        {
            // Static fields never count, even with SerializeField. Otherwise SerializeField or
            // SerializeReference qualifies any field, and a public field qualifies without them.
            // For example, a private field with SerializeReference is marked, but a private
            // unannotated one is not.
            if (field.IsStatic)
                return false;

            if (field.CustomAttributes.Any(IsSerializationAttribute))
                return true;
            
            return field.IsPublic;
        }

        static bool IsSerializationAttribute(CustomAttribute attribute)
        {
            return Utilities.IsSerializeField(attribute.AttributeType) || Utilities.IsSerializeReference(attribute.AttributeType);
        }
    }
}
