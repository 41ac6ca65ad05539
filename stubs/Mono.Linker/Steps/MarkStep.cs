// Stand-in for the Mono.Linker library, written from this project's calls: the mark step finds
// everything the roots need (types, members, attributes, interface implementations, overrides of
// instantiated types) and records it in the annotations. Items of Skip and Delete assemblies are
// recorded as marked but never walked.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        public class AttributeProviderPair
        {
            public AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
            {
                Attribute = attribute;
                Provider = provider;
            }

            public CustomAttribute Attribute { get; }
            public ICustomAttributeProvider Provider { get; }
        }

        protected LinkContext _context;

        readonly Queue<MethodDefinition> _queue = new Queue<MethodDefinition>();
        readonly HashSet<object> _processed = new HashSet<object>(ReferenceEqualityComparer.Instance);
        readonly HashSet<TypeDefinition> _instantiated = new HashSet<TypeDefinition>();
        // Instantiated types and their base types: where overrides of marked virtuals are kept.
        readonly HashSet<TypeDefinition> _instances = new HashSet<TypeDefinition>();
        readonly List<TypeDefinition> _types = new List<TypeDefinition>();
        readonly List<AttributeProviderPair> _topLevel = new List<AttributeProviderPair>();
        int _scanned;

        AnnotationStore Store => _context.Annotations;

        /// <summary>
        /// Initializes every assembly, then processes queued methods until nothing new is marked;
        /// each time the queue empties it applies the type rules, retries the pending assembly and
        /// module attributes and calls DoAdditionalProcessing.
        /// </summary>
        public virtual void Process(LinkContext context)
        {
            _context = context;
            foreach (var assembly in context.GetAssemblies())
                InitializeAssembly(assembly);

            while (true)
            {
                while (_queue.Count > 0)
                    ProcessMethod(_queue.Dequeue());
                var changes = Store.Changes;
                MarkNewlyMarked();
                for (var i = 0; i < _types.Count; i++)
                    MarkTypeRequirements(_types[i]);
                MarkTopLevelAttributes();
                if (_queue.Count > 0 || Store.Changes != changes)
                    continue;
                DoAdditionalProcessing();
                if (_queue.Count == 0 && Store.Changes == changes)
                    break;
            }
        }

        /// <summary>
        /// Link: the `&lt;Module&gt;` type and the items marked before the step are marked through the
        /// Mark* methods, assembly and module attributes wait for ShouldMarkTopLevelCustomAttribute.
        /// Copy, Save and the bypass actions: everything is marked. Skip, Delete: nothing.
        /// </summary>
        protected virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            var action = Store.GetAction(assembly);
            if (action == AssemblyAction.Link)
            {
                foreach (var module in assembly.Modules)
                {
                    MarkType(module.Types.FirstOrDefault(t => t.Name == "<Module>"));
                    foreach (var type in AllTypes(module))
                        MarkRoots(type);
                    AddTopLevelAttributes(module);
                }
                AddTopLevelAttributes(assembly);
            }
            else if (IsProcessed(assembly))
            {
                foreach (var module in assembly.Modules)
                {
                    foreach (var type in AllTypes(module))
                        MarkAll(type);
                    MarkAllAttributes(module);
                }
                MarkAllAttributes(assembly);
            }
        }

        void MarkRoots(TypeDefinition type)
        {
            if (Store.IsMarked(type))
                MarkType(type);
            foreach (var method in type.Methods.Where(Store.IsMarked))
                MarkMethod(method);
            foreach (var field in type.Fields.Where(Store.IsMarked))
                MarkField(field);
            foreach (var property in type.Properties.Where(Store.IsMarked))
                MarkProperty(property);
            foreach (var @event in type.Events.Where(Store.IsMarked))
                MarkEvent(@event);
        }

        void MarkAll(TypeDefinition type)
        {
            MarkType(type);
            MarkAllAttributes(type);
            MarkMethods(type);
            foreach (var method in type.Methods)
            {
                MarkAllAttributes(method);
                MarkAllAttributes(method.MethodReturnType);
                foreach (var parameter in method.Parameters)
                    MarkAllAttributes(parameter);
            }
            MarkFields(type, true);
            foreach (var field in type.Fields)
                MarkAllAttributes(field);
            foreach (var property in type.Properties)
            {
                MarkProperty(property);
                MarkAllAttributes(property);
            }
            foreach (var @event in type.Events)
            {
                MarkEvent(@event);
                MarkAllAttributes(@event);
            }
            foreach (var implementation in type.Interfaces)
            {
                MarkInterfaceImplementation(implementation);
                MarkAllAttributes(implementation);
            }
        }

        void MarkAllAttributes(ICustomAttributeProvider provider)
        {
            if (provider.HasCustomAttributes)
                foreach (var attribute in provider.CustomAttributes)
                    MarkCustomAttribute(attribute);
        }

        void AddTopLevelAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.ToArray())
            {
                if (!ProcessLinkerSpecialAttribute(attribute, provider))
                    _topLevel.Add(new AttributeProviderPair(attribute, provider));
            }
        }

        void MarkTopLevelAttributes()
        {
            foreach (var pair in _topLevel.ToArray())
            {
                if (!ShouldMarkTopLevelCustomAttribute(pair, pair.Attribute.Constructor.Resolve()))
                    continue;
                _topLevel.Remove(pair);
                MarkCustomAttribute(pair.Attribute);
            }
        }

        // Items marked straight in the annotations (not through this step) are walked here.
        void MarkNewlyMarked()
        {
            for (; _scanned < Store.MarkCount; _scanned++)
            {
                switch (Store.MarkedItem(_scanned))
                {
                    case TypeDefinition type: MarkType(type); break;
                    case MethodDefinition method: MarkMethod(method); break;
                    case FieldDefinition field: MarkField(field); break;
                    case PropertyDefinition property: MarkProperty(property); break;
                    case EventDefinition @event: MarkEvent(@event); break;
                    case CustomAttribute attribute: MarkCustomAttribute(attribute); break;
                    case InterfaceImplementation implementation: MarkInterfaceImplementation(implementation); break;
                }
            }
        }

        /// <summary>
        /// What a marked type needs to stay loadable: its implementations of interfaces that are
        /// kept, and its overrides of kept abstract (and interface) methods.
        /// </summary>
        void MarkTypeRequirements(TypeDefinition type)
        {
            foreach (var implementation in type.Interfaces)
            {
                if (_processed.Contains(implementation))
                    continue;
                var iface = implementation.InterfaceType.Resolve();
                if (iface == null || Survives(iface, iface.Module.Assembly))
                    MarkInterfaceImplementation(implementation);
            }
            foreach (var method in type.Methods)
            {
                if (!_processed.Contains(method) && Store.GetBaseMethods(method).Any(b => b.IsAbstract && Survives(b)))
                    MarkMethod(method);
            }
        }

        bool IsProcessed(AssemblyDefinition assembly)
        {
            var action = Store.GetAction(assembly);
            return action != AssemblyAction.Skip && action != AssemblyAction.Delete;
        }

        // Kept in the output: marked, or in an assembly the sweep leaves alone.
        bool Survives(object item, AssemblyDefinition assembly) => Store.IsMarked(item) || Store.GetAction(assembly) != AssemblyAction.Link;

        bool Survives(MethodDefinition method) => Survives(method, method.DeclaringType.Module.Assembly);

        static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module)
        {
            var stack = new Stack<TypeDefinition>(module.Types.Reverse());
            while (stack.Count > 0)
            {
                var type = stack.Pop();
                yield return type;
                foreach (var nested in type.NestedTypes.Reverse())
                    stack.Push(nested);
            }
        }

        public static AssemblyDefinition GetAssemblyFromCustomAttributeProvider(ICustomAttributeProvider provider)
        {
            switch (provider)
            {
                case AssemblyDefinition assembly: return assembly;
                case ModuleDefinition module: return module.Assembly;
                case TypeDefinition type: return type.Module?.Assembly;
                case IMemberDefinition member: return member.DeclaringType?.Module?.Assembly;
                case ParameterDefinition parameter: return (parameter.Method as MethodReference)?.Module?.Assembly;
                case MethodReturnType returnType: return (returnType.Method as MethodReference)?.Module?.Assembly;
                case GenericParameter parameter: return parameter.Module?.Assembly;
                case InterfaceImplementation implementation: return implementation.InterfaceType.Module?.Assembly;
                case GenericParameterConstraint constraint: return constraint.ConstraintType.Module?.Assembly;
                default: return null;
            }
        }

        /// <summary>
        /// Generic instances, arrays, pointers, by-refs and modifiers mark their parts; a definition
        /// is marked once and, outside Skip/Delete assemblies, gets its declaring and base type,
        /// attributes, generic constraints, static constructor, instance fields when its layout
        /// matters (value types; enums keep their constants too), all methods of a delegate.
        /// </summary>
        protected virtual TypeDefinition MarkType(TypeReference reference)
        {
            switch (reference)
            {
                case null:
                case GenericParameter _:
                    return null;
                case GenericInstanceType generic:
                    foreach (var argument in generic.GenericArguments)
                        MarkType(argument);
                    return MarkType(generic.ElementType);
                case IModifierType modifier:
                    MarkType(modifier.ModifierType);
                    return MarkType(modifier.ElementType);
                case FunctionPointerType pointer:
                    MarkType(pointer.ReturnType);
                    foreach (var parameter in pointer.Parameters)
                        MarkType(parameter.ParameterType);
                    return null;
                case TypeSpecification specification:
                    return MarkType(specification.ElementType);
            }

            var type = reference.Resolve();
            if (type == null)
            {
                HandleUnresolvedType(reference);
                return null;
            }
            if (!_processed.Add(type))
                return type;
            Store.Mark(type);
            if (!IsProcessed(type.Module.Assembly))
                return type;

            _types.Add(type);
            MarkType(type.DeclaringType);
            MarkType(type.BaseType);
            MarkCustomAttributes(type);
            MarkGenericParameters(type);
            if (type.IsValueType || !type.IsAutoLayout)
                MarkFields(type, type.IsEnum);
            if (type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate")
                MarkMethods(type);
            MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            if (AlwaysMarkTypeAsInstantiated(type))
                MarkRequirementsForInstantiatedTypes(type);
            DoAdditionalTypeProcessing(type);
            return type;
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
            if (!provider.HasGenericParameters)
                return;
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkType(constraint.ConstraintType);
                    MarkCustomAttributes(constraint);
                }
            }
        }

        /// <summary>
        /// Marks the declaring type and queues the method for ProcessMethod (once).
        /// </summary>
        protected virtual MethodDefinition MarkMethod(MethodReference reference)
        {
            if (reference == null)
                return null;
            if (reference is GenericInstanceMethod generic)
            {
                foreach (var argument in generic.GenericArguments)
                    MarkType(argument);
                return MarkMethod(generic.ElementMethod);
            }
            MarkType(reference.DeclaringType);
            if (reference.DeclaringType is ArrayType)
                return null;

            var method = reference.Resolve();
            if (method == null)
            {
                HandleUnresolvedMethod(reference);
                return null;
            }
            if (!_processed.Add(method))
                return method;
            Store.Mark(method);
            MarkType(method.DeclaringType);
            if (IsProcessed(method.DeclaringType.Module.Assembly))
                _queue.Enqueue(method);
            return method;
        }

        protected virtual void ProcessMethod(MethodDefinition method)
        {
            MarkType(method.DeclaringType);
            MarkType(method.ReturnType);
            MarkCustomAttributes(method);
            MarkCustomAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
                MarkCustomAttributes(parameter);
            }
            MarkGenericParameters(method);

            if (method.IsGetter || method.IsSetter || method.IsOther)
            {
                foreach (var property in method.DeclaringType.Properties.Where(p => p.GetMethod == method || p.SetMethod == method || p.HasOtherMethods && p.OtherMethods.Contains(method)))
                    MarkProperty(property);
            }
            if (method.IsAddOn || method.IsRemoveOn || method.IsFire)
            {
                foreach (var @event in method.DeclaringType.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
                    MarkEvent(@event);
            }

            if (method.HasBody && ShouldParseMethodBody(method))
                MarkMethodBody(method.Body);

            if (method.IsVirtual)
            {
                foreach (var information in Store.GetOverrides(method) ?? Enumerable.Empty<OverrideInformation>())
                {
                    var type = information.Override.DeclaringType;
                    if (_instances.Contains(type) || method.IsAbstract && Store.IsMarked(type))
                        MarkMethod(information.Override);
                }
            }

            DoAdditionalMethodProcessing(method);
        }

        /// <summary>
        /// Locals, catch types and every operand; `newobj` instantiates its type.
        /// </summary>
        protected virtual void MarkMethodBody(MethodBody body)
        {
            Store.MarkBodyParsed(body.Method);
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case MethodReference method:
                        var definition = MarkMethod(method);
                        if (instruction.OpCode.Code == Code.Newobj)
                            MarkRequirementsForInstantiatedTypes(definition?.DeclaringType);
                        break;
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
            }
            MarkReflectionLikeDependencies(body);
        }

        /// <summary>
        /// Asks ProcessReflectionDependency about every call.
        /// </summary>
        protected virtual void MarkReflectionLikeDependencies(MethodBody body)
        {
            foreach (var instruction in body.Instructions)
            {
                var code = instruction.OpCode.Code;
                if (code == Code.Call || code == Code.Callvirt || code == Code.Newobj)
                    ProcessReflectionDependency(body, instruction);
            }
        }

        protected virtual void MarkField(FieldReference reference)
        {
            if (reference == null)
                return;
            MarkType(reference.DeclaringType);
            var field = reference.Resolve();
            if (field == null || !_processed.Add(field))
                return;
            Store.Mark(field);
            MarkType(field.DeclaringType);
            if (!IsProcessed(field.DeclaringType.Module.Assembly))
                return;
            MarkType(field.FieldType);
            MarkCustomAttributes(field);
            DoAdditionalFieldProcessing(field);
        }

        /// <summary>
        /// Marks the instance fields (and the static ones when asked); returns whether any. With
        /// markBackingFieldsOnlyIfPropertyMarked, an auto-property's backing field is left out
        /// while its property is not marked.
        /// </summary>
        protected virtual bool MarkFields(TypeDefinition type, bool includeStatic, bool markBackingFieldsOnlyIfPropertyMarked = false)
        {
            var any = false;
            foreach (var field in type.Fields)
            {
                if (field.IsStatic && !includeStatic)
                    continue;
                if (markBackingFieldsOnlyIfPropertyMarked && field.Name.StartsWith("<") && field.Name.EndsWith(">k__BackingField")
                    && !type.Properties.Any(p => field.Name == "<" + p.Name + ">k__BackingField" && Store.IsMarked(p)))
                    continue;
                MarkField(field);
                any = true;
            }
            return any;
        }

        protected virtual bool MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
            return type.HasMethods;
        }

        /// <summary>
        /// The property, its types and attributes; not its accessors.
        /// </summary>
        protected virtual void MarkProperty(PropertyDefinition property)
        {
            if (property == null || !_processed.Add(property))
                return;
            Store.Mark(property);
            MarkType(property.DeclaringType);
            if (!IsProcessed(property.DeclaringType.Module.Assembly))
                return;
            MarkType(property.PropertyType);
            foreach (var parameter in property.Parameters)
                MarkType(parameter.ParameterType);
            MarkCustomAttributes(property);
            DoAdditionalPropertyProcessing(property);
        }

        /// <summary>
        /// The event, its type and attributes, and its add and remove methods.
        /// </summary>
        protected virtual void MarkEvent(EventDefinition @event)
        {
            if (@event == null || !_processed.Add(@event))
                return;
            Store.Mark(@event);
            MarkType(@event.DeclaringType);
            if (!IsProcessed(@event.DeclaringType.Module.Assembly))
                return;
            MarkType(@event.EventType);
            MarkCustomAttributes(@event);
            MarkMethod(@event.AddMethod);
            MarkMethod(@event.RemoveMethod);
            DoAdditionalEventProcessing(@event);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            MarkMethod(type?.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));
        }

        protected virtual void MarkInterfaceImplementation(InterfaceImplementation implementation)
        {
            if (implementation == null || !_processed.Add(implementation))
                return;
            Store.Mark(implementation);
            MarkType(implementation.InterfaceType);
            MarkCustomAttributes(implementation);
        }

        protected virtual void MarkIndirectlyCalledMethod(MethodDefinition method)
        {
            MarkMethod(method);
        }

        /// <summary>
        /// Each attribute of the provider: ProcessLinkerSpecialAttribute, else ShouldMarkCustomAttribute.
        /// </summary>
        protected virtual void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (provider == null || !provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.ToArray())
            {
                if (ProcessLinkerSpecialAttribute(attribute, provider))
                    continue;
                if (ShouldMarkCustomAttribute(attribute, provider))
                    MarkCustomAttribute(attribute);
            }
        }

        /// <summary>
        /// The attribute, its constructor, its (instantiated) type, the types its arguments name,
        /// and the properties and fields it sets.
        /// </summary>
        protected virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            if (attribute == null || !_processed.Add(attribute))
                return;
            Store.Mark(attribute);
            MarkMethod(attribute.Constructor);
            var type = MarkType(attribute.AttributeType);
            MarkRequirementsForInstantiatedTypes(type);
            try
            {
                foreach (var argument in attribute.ConstructorArguments)
                    MarkArgument(argument);
                foreach (var named in attribute.Properties)
                {
                    MarkArgument(named.Argument);
                    var property = FindInHierarchy(type, t => t.Properties.FirstOrDefault(p => p.Name == named.Name));
                    MarkProperty(property);
                    MarkMethod(property?.SetMethod);
                }
                foreach (var named in attribute.Fields)
                {
                    MarkArgument(named.Argument);
                    MarkField(FindInHierarchy(type, t => t.Fields.FirstOrDefault(f => f.Name == named.Name)));
                }
            }
            catch (ResolutionException)
            {
                // The blob names an enum that cannot be resolved; its arguments cannot be read.
            }
            if (attribute.AttributeType.Name == "TypeConverterAttribute")
                MarkTypeConverterLikeDependency(attribute, m => m.IsConstructor && !m.IsStatic);
        }

        static T FindInHierarchy<T>(TypeDefinition type, Func<TypeDefinition, T> find) where T : class
        {
            for (var depth = 0; type != null && depth < 64; type = type.BaseType?.Resolve(), depth++)
            {
                var found = find(type);
                if (found != null)
                    return found;
            }
            return null;
        }

        void MarkArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type);
                    break;
                case CustomAttributeArgument boxed:
                    MarkArgument(boxed);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var element in array)
                        MarkArgument(element);
                    break;
            }
        }

        /// <summary>
        /// Once per type: records it instantiated, marks it, marks its required methods (see
        /// GetRequiredMethodsForInstantiatedType) and calls DoAdditionalInstantiatedTypeProcessing.
        /// </summary>
        protected virtual void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            if (type == null || !_instantiated.Add(type))
                return;
            Store.MarkInstantiated(type);
            MarkType(type);
            if (!IsProcessed(type.Module.Assembly))
                return;
            for (var t = type; t != null && IsProcessed(t.Module.Assembly) && _instances.Add(t); t = t.BaseType?.Resolve())
            {
            }
            foreach (var method in GetRequiredMethodsForInstantiatedType(type).ToList())
                MarkMethod(method);
            DoAdditionalInstantiatedTypeProcessing(type);
        }

        /// <summary>
        /// Of the type and its base types (outside Skip/Delete assemblies): finalizers, and virtual
        /// methods that override or implement a kept method (marked, or in an assembly that is not
        /// linked).
        /// </summary>
        protected virtual IEnumerable<MethodDefinition> GetRequiredMethodsForInstantiatedType(TypeDefinition type)
        {
            for (var depth = 0; type != null && depth < 64 && IsProcessed(type.Module.Assembly); type = type.BaseType?.Resolve(), depth++)
            {
                foreach (var method in type.Methods)
                {
                    if (method.IsFinalizer() || method.IsVirtual && Store.GetBaseMethods(method).Any(Survives))
                        yield return method;
                }
            }
        }

        protected virtual bool ShouldParseMethodBody(MethodDefinition method) => method.HasBody;

        protected virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td) => td.IsValueType;

        protected virtual void MarkTypeConverterLikeDependency(CustomAttribute attribute, Func<MethodDefinition, bool> predicate)
        {
        }

        protected virtual bool ProcessLinkerSpecialAttribute(CustomAttribute ca, ICustomAttributeProvider provider) => false;

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider) => true;

        protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair ala, MethodDefinition resolvedConstructor) => true;

        protected virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction) => false;

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        protected virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        protected virtual void DoAdditionalEventProcessing(EventDefinition @event)
        {
        }

        protected virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }
    }
}
