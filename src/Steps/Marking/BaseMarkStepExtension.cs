/*
 * Every protected helper forwards to the IMarkStepCallbacks given at construction, so marking
 * requests from an extension go through the mark step. The two bulk helpers build on those calls:
 * one keeps a whole type, the other keeps what a predicate picks across a linked assembly. The
 * virtual hooks are where the mark step consults or notifies an extension, and a subclass
 * overrides just the ones it needs.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.Cecil.Awesome;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// A rule set plugged into the mark step. Every hook has no opinion by default: the Should*
    /// queries return false (so the mark step asks the next extension or falls back to its own
    /// rule) and the Do*/Process* hooks do nothing.
    /// </summary>
    public abstract class BaseMarkStepExtension
    {
        /// <summary>
        /// Given once in the constructor; Context and Annotations read through it on each access
        /// instead of caching their values.
        /// </summary>
        readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        protected UnityLinkContext Context { get { return _callbacks.Context; } }
        /// <summary>
        /// Typed as UnityAnnotationStore so extensions use its members without casting.
        /// </summary>
        protected UnityAnnotationStore Annotations { get { return _callbacks.Annotations; } }

        protected void MarkType(TypeReference type)
        {
            _callbacks.MarkType(type);
        }

        protected void MarkMethod(MethodReference method)
        {
            _callbacks.MarkMethod(method);
        }

        protected void MarkMethodIfNotNull(MethodReference method)
        {
            _callbacks.MarkMethodIfNotNull(method);
        }

        protected void MarkField(FieldReference field)
        {
            _callbacks.MarkField(field);
        }

        protected void MarkProperty(PropertyDefinition property)
        {
            _callbacks.MarkProperty(property);
        }

        protected void MarkEvent(EventDefinition evt)
        {
            _callbacks.MarkEvent(evt);
        }

        protected void MarkDefaultConstructor(TypeDefinition type)
        {
            _callbacks.MarkDefaultConstructor(type);
        }

        protected void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation)
        {
            _callbacks.MarkInterfaceImplementation(interfaceImplementation);
        }

        protected void MarkCustomAttribute(CustomAttribute attribute)
        {
            _callbacks.MarkCustomAttribute(attribute);
        }

        protected void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            _callbacks.MarkRequirementsForInstantiatedTypes(type);
        }

        /// <summary>
        /// Keeps the type with every method, every field (static ones too), every property with
        /// its accessors and every event. Nested types are not included.
        /// </summary>
        protected void MarkTypeAndAllMembers(TypeDefinition type)
        {
            _callbacks.MarkType(type);
            _callbacks.MarkMethods(type);
            // true includes static fields; the bool that MarkFields returns is not used here.
            _callbacks.MarkFields(type, true);

            // MarkMethodIfNotNull covers a property with only a getter or only a setter; event
            // accessors are left to MarkEvent.
            foreach (var property in type.Properties)
            {
                _callbacks.MarkProperty(property);
                _callbacks.MarkMethodIfNotNull(property.GetMethod);
                _callbacks.MarkMethodIfNotNull(property.SetMethod);
            }

            foreach (var evt in type.Events)
                _callbacks.MarkEvent(evt);
        }

        /// <summary>
        /// In a linked assembly (the others are either kept whole or not processed), keeps every
        /// type and member that <paramref name="keep"/> picks; a kept property keeps its accessors.
        /// </summary>
        protected void MarkLinkedTypesAndMembersWhere(AssemblyDefinition assembly, Func<ICustomAttributeProvider, bool> keep)
        {
            // The action is read when this runs, so an assembly set to Link afterwards is not
            // revisited by this call.
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;

            // Every module is walked, not only the main one. keep judges each item alone, so a
            // member can be picked while its declaring type is not.
            foreach (var type in assembly.Modules.SelectMany(module => module.AllDefinedTypes()))
            {
                if (keep(type))
                    MarkType(type);

                foreach (var method in type.Methods.Where(item => keep(item)))
                    MarkMethod(method);

                foreach (var field in type.Fields.Where(item => keep(item)))
                    MarkField(field);

                foreach (var property in type.Properties.Where(item => keep(item)))
                {
                    MarkProperty(property);
                    MarkMethodIfNotNull(property.GetMethod);
                    MarkMethodIfNotNull(property.SetMethod);
                }

                foreach (var evt in type.Events.Where(item => keep(item)))
                    MarkEvent(evt);
            }
        }

        public virtual void Initialize()
        {
        }

        public virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
        }

        /// <summary>
        /// Every query sets value before returning false because C# requires an out parameter to be
        /// assigned; an override that passes must do the same.
        /// </summary>
        public virtual bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition type, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Receives the whole body as well as the instruction, so an override can inspect
        /// neighbouring instructions, such as the loads just before a call, through
        /// Instruction.Previous.
        /// </summary>
        public virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
        {
            value = false;
            return false;
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        public virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        public virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
        }

        public virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
        }

        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        public virtual void ProcessMethod(MethodDefinition method)
        {
        }

        public virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
        }
    }
}
