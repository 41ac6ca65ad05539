/*
 * Extends the linker's mark phase by delegating each marking hook to an ordered list of extensions
 * chosen from the link context's settings. Process builds and initializes that list before running
 * the base marking, so every override below can rely on it. Hooks that ask a question take the
 * answer of the first extension that claims the case and fall back to the base step otherwise.
 * Notification hooks call every extension in list order. Extensions call back into marking through
 * the explicitly implemented IMarkStepCallbacks methods at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.Steps.Marking;
using Unity.Options;
using MD = Mono.Cecil.MethodDefinition;
using FD = Mono.Cecil.FieldDefinition;
using TD = Mono.Cecil.TypeDefinition;
using TR = Mono.Cecil.TypeReference;
using MR = Mono.Cecil.MethodReference;
using FR = Mono.Cecil.FieldReference;
using EVD = Mono.Cecil.EventDefinition;
using PD = Mono.Cecil.PropertyDefinition;
using Mono.Linker.Steps;
using Mono.Linker;

namespace AlreTro.Steps
{
    public class UnityMarkStep : MarkStep, IMarkStepCallbacks
    {
        /// <summary>
        /// Casts the base step's context, so it is only usable after Process has assigned _context;
        /// InitializeExtensions reads its flags for that reason.
        /// </summary>
        public UnityLinkContext Context { get { return (UnityLinkContext)_context; } }
        public UnityAnnotationStore Annotations { get { return (UnityAnnotationStore)_context.Annotations; } }
        public UnityTracer Tracer { get { return Context.Tracer; } }

        /// <summary>
        /// Rebuilt on each Process call. Its order is the order every hook consults, so in the
        /// first-answer hooks an earlier extension overrides any later one.
        /// </summary>
        readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

        /// <summary>
        /// Extensions see each assembly before the base step initializes it.
        /// </summary>
        protected override void InitializeAssembly(AssemblyDefinition assembly)
        {
            foreach (var extension in _extensions)
                extension.InitializeAssembly(assembly);
            base.InitializeAssembly(assembly);
        }

        void InitializeExtensions()
        {
            // Cleared so a second Process call does not register the extensions twice.
            _extensions.Clear();

            // In this mode the list holds that single extension and none of the conditional ones
            // below are considered.
            if (Context.TinyStandardGenerationMode)
            {
                _extensions.Add(new TinyStandardMarking(this));
                return;
            }

            // The order is important if any extensions depend on other extensions, make sure the dependents haven been initialized first.
            _extensions.Add(new UnityMarking(this));
            _extensions.Add(new CommonRuntimeMarking(this));
            _extensions.Add(new UnresolvedStubMarking(this));
            _extensions.Add(new StubbingMarking(this));
            _extensions.Add(new MonoBehaviourMarking(this));
            _extensions.Add(new XRSubsystemMarking(this));
            _extensions.Add(new ClassLibraryMarking(this));
            // The next few registrations depend on context flags, so the list length varies with
            // the build settings, for example when improved reflection is off.
            if (Context.EngineStripping.ShouldRegisterRequiredByNativeMarking)
                _extensions.Add(new EngineStrippingMarking(this));
            _extensions.Add(new ComMarking(this));
            _extensions.Add(new WindowsRuntimeMarking(this));
            _extensions.Add(new PrimitiveMarking(this));
            _extensions.Add(new IntPtrMarking(this));
            if (Context.EnableImprovedReflection)
            {
                _extensions.Add(new ReflectionMarking(this));
            }
            _extensions.Add(new StrippingControlsMarking(this));
            if (Context.DotnetProfile == Profile.UnityTiny)
                _extensions.Add(new TinyProfileMarking(this));
            if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
                _extensions.Add(new Il2CppMarking(this));
        }

        /// <summary>
        /// Runs under a tracer scope for the type so that everything marked here is traced to it.
        /// </summary>
        protected override bool MarkMethods(TypeDefinition type)
        {
            using (Tracer.PushScoped(type))
            {
                var ret = base.MarkMethods(type);
                // For an interface, the methods of the interfaces it lists are marked too,
                // recursively, and the result is true if any level reported marking. An interface
                // whose type does not resolve is skipped.
                if (type.IsInterface)
                {
                    foreach (InterfaceImplementation iface in type.Interfaces)
                    {
                        TypeDefinition resolvedInterface = iface.InterfaceType?.Resolve();
                        if (resolvedInterface != null)
                            ret |= MarkMethods(resolvedInterface);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// The first extension that returns true decides whether the body is parsed. Only when none
        /// claims the method does the base rule apply.
        /// </summary>
        protected override bool ShouldParseMethodBody(MethodDefinition method)
        {
            foreach (var extension in _extensions)
            {
                if (extension.ShouldParseMethodBody(method, out var parseBody))
                    return parseBody;
            }

            return base.ShouldParseMethodBody(method);
        }

        protected override bool AlwaysMarkTypeAsInstantiated(TypeDefinition td)
        {
            foreach (var extension in _extensions)
            {
                if (extension.AlwaysMarkTypeAsInstantiated(td, out var ret))
                    return ret;
            }

            return base.AlwaysMarkTypeAsInstantiated(td);
        }

        /// <summary>
        /// The body is empty and base is not called, so the base step's handling of this hook never
        /// runs.
        /// </summary>
        protected override void MarkTypeConverterLikeDependency(CustomAttribute attribute, Func<MethodDefinition, bool> predicate)
        {
        }

        /// <summary>
        /// Gives each extension a final pass; the base implementation is not called here.
        /// </summary>
        protected override void DoAdditionalProcessing()
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalProcessing();
        }

        protected override void DoAdditionalTypeProcessing(TD type)
        {
            // Two mscorlib classes get their parameterless constructors kept whenever they are
            // processed, before the extensions run.
            if (type.IsClass && type.Module.Assembly.Name.Name == "mscorlib")
            {
                if (type.Name == "InternalThread" && type.Namespace == "System.Threading")
                    MarkDefaultConstructor(type);
                else if (type.Name == "MonoListItem" && type.Namespace == "System")
                    MarkDefaultConstructor(type);
            }

            foreach (var extension in _extensions)
                extension.DoAdditionalTypeProcessing(type);
        }

        protected override void DoAdditionalMethodProcessing(MD method)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalMethodProcessing(method);
        }

        protected override void DoAdditionalEventProcessing(EventDefinition evt)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalEventProcessing(evt);
        }

        protected override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalFieldProcessing(field);
        }

        protected override void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalPropertyProcessing(property);
        }

        protected override void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalInstantiatedTypeProcessing(type);
        }

        protected override void HandleUnresolvedType(TypeReference reference)
        {
            foreach (var extension in _extensions)
                extension.HandleUnresolvedType(reference);
        }

        protected override void HandleUnresolvedMethod(MethodReference reference)
        {
            foreach (var extension in _extensions)
                extension.HandleUnresolvedMethod(reference);
        }

        /// <summary>
        /// Extensions see the method before the base step processes it.
        /// </summary>
        protected override void ProcessMethod(MD method)
        {
            foreach (var extension in _extensions)
                extension.ProcessMethod(method);
            base.ProcessMethod(method);
        }

        /// <summary>
        /// Filters the base list lazily. A method is dropped only when some extension returns true
        /// with its out value false; an extension returning true with the out value true keeps the
        /// method and lets later extensions still answer.
        /// </summary>
        protected override IEnumerable<MethodDefinition> GetRequiredMethodsForInstantiatedType(TypeDefinition type)
        {
            foreach (var m in base.GetRequiredMethodsForInstantiatedType(type))
            {
                var skip = false;
                foreach (var extension in _extensions)
                {
                    if (extension.ShouldSkipMethodRequiredForInstantiatedType(m, out var skipMarking))
                    {
                        if (!skipMarking)
                        {
                            skip = true;
                            break;
                        }
                    }
                }

                if (skip)
                    continue;

                yield return m;
            }
        }

        /// <summary>
        /// Order matters: the tracer is popped before marking and pushed back after it, _context
        /// must be set before InitializeExtensions reads its flags, and every extension is
        /// initialized before base.Process starts calling the hooks.
        /// </summary>
        public override void Process(LinkContext context)
        {
            // The linker has a tracer pushed at this time, we expect to be the base tracer
            context.Tracer.Pop();

            _context = context;
            InitializeExtensions();

            foreach (var extension in _extensions)
                extension.Initialize();
            base.Process(context);

            // Push back the tracer, the linker expects it to be there at this point
            context.Tracer.Push(this, true);
        }

        protected override bool ProcessLinkerSpecialAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            // Base handling wins. Extensions are consulted only for attributes it did not claim.
            if (base.ProcessLinkerSpecialAttribute(ca, provider))
                return true;

            // A true return means the attribute was handled even if it was not marked. With value
            // true it is always marked. With value false it is marked only when the provider's
            // assembly is not set to Link, for example an assembly that is copied unchanged.
            if (ExtensionShouldMarkCustomAttribute(ca, provider, out var value))
            {
                if (!value)
                {
                    if (Annotations.GetAction(Mono.Linker.Steps.MarkStep.GetAssemblyFromCustomAttributeProvider(provider)) != AssemblyAction.Link)
                        MarkCustomAttribute(ca);
                }
                else
                    MarkCustomAttribute(ca);
                return true;
            }

            return false;
        }

        protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (ExtensionShouldMarkCustomAttribute(ca, provider, out var value))
                return value;

            return base.ShouldMarkCustomAttribute(ca, provider);
        }

        /// <summary>
        /// Shared by the two attribute hooks above. The first extension to return true supplies the
        /// value. When none does, value is false and the method returns false so callers fall back.
        /// </summary>
        bool ExtensionShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            foreach (var extension in _extensions)
            {
                if (extension.ShouldMarkCustomAttribute(ca, provider, out value))
                    return true;
            }

            value = false;
            return false;
        }

        protected override bool ShouldMarkTopLevelCustomAttribute(MarkStep.AttributeProviderPair attributeProviderPair, MethodDefinition resolvedConstructor)
        {
            foreach (var extension in _extensions)
            {
                if (extension.ShouldMarkTopLevelCustomAttribute(attributeProviderPair.Attribute, attributeProviderPair.Provider, resolvedConstructor, out var result))
                    return result;
            }

            // Once no extension decides, an attribute whose type lives in an unmarked module is
            // not marked, and the base rule is never reached.
            if (!Annotations.IsMarked(attributeProviderPair.Attribute.AttributeType.Module))
                return false;

            return base.ShouldMarkTopLevelCustomAttribute(attributeProviderPair, resolvedConstructor);
        }

        /// <summary>
        /// The first extension that claims the instruction supplies the result; otherwise the base
        /// step analyses it.
        /// </summary>
        protected override bool ProcessReflectionDependency(MethodBody body, Instruction instruction)
        {
            foreach (var extension in _extensions)
            {
                if (extension.ProcessReflectionDependency(body, instruction, out var result))
                    return result;
            }

            return base.ProcessReflectionDependency(body, instruction);
        }

        protected override void MarkReflectionLikeDependencies(MethodBody body)
        {
            // Bodies of this one type are skipped completely, so neither the extensions nor the
            // base step look for reflection use in them.
            if (body.Method.DeclaringType.Namespace == "UnityEngine.UI" && body.Method.DeclaringType.Name == "ReflectionMethodsCache")
                return;

            foreach (var extension in _extensions)
                extension.MarkThingsUsedViaReflection(body);

            base.MarkReflectionLikeDependencies(body);
        }

        protected override void MarkMethodBody(MethodBody body)
        {
            // The base marking runs before extensions get the body.
            base.MarkMethodBody(body);

            foreach (var extension in _extensions)
                extension.DoAdditionalMethodBodyProcessing(body);
        }

        // Explicit implementation of IMarkStepCallbacks

        void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute)
        {
            // These callbacks let extensions reach protected marking methods. Those written with
            // base bypass any override in this class, while the others go through this class's
            // overrides.
            MarkCustomAttribute(attribute);
        }

        void IMarkStepCallbacks.MarkMethod(MethodReference method)
        {
            MarkMethod(method);
        }

        void IMarkStepCallbacks.MarkType(TypeReference type)
        {
            MarkType(type);
        }

        void IMarkStepCallbacks.MarkMethods(TypeDefinition type)
        {
            // Goes through the override above, so interface recursion applies, and the bool result
            // is discarded.
            MarkMethods(type);
        }

        void IMarkStepCallbacks.MarkField(FieldReference reference)
        {
            base.MarkField(reference);
        }

        bool IMarkStepCallbacks.MarkFields(TypeDefinition type, bool includeStatic)
        {
            // Passes false for the base method's third parameter, which extensions cannot set.
            return base.MarkFields(type, includeStatic, false);
        }

        void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop)
        {
            base.MarkProperty(prop);
        }

        void IMarkStepCallbacks.MarkEvent(EventDefinition @event)
        {
            MarkEvent(@event);
        }

        void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type)
        {
            base.MarkDefaultConstructor(type);
        }

        void IMarkStepCallbacks.MarkMethodBody(MethodBody body)
        {
            MarkMethodBody(body);
        }

        void IMarkStepCallbacks.MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation)
        {
            MarkInterfaceImplementation(interfaceImplementation);
        }

        void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method)
        {
            // A null reference is ignored instead of reaching MarkMethod.
            if (method == null)
                return;
            MarkMethod(method);
        }

        void IMarkStepCallbacks.MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            MarkRequirementsForInstantiatedTypes(type);
        }

        void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference)
        {
            HandleUnresolvedType(reference);
        }

        void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference)
        {
            HandleUnresolvedMethod(reference);
        }

        void IMarkStepCallbacks.MarkIndirectlyCalledMethod(MethodDefinition method)
        {
            base.MarkIndirectlyCalledMethod(method);
        }
    }
}
