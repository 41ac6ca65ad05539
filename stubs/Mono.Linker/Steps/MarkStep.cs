// Stand-in for the Mono.Linker library, written from this project's calls: the mark step finds
// what the roots need (types, members, attributes, interface implementations, overrides in
// instantiated types, types named by a constant to Type.GetType) and records it in the
// annotations. Items of Skip and Delete assemblies are recorded as marked, never walked.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        public class AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            public CustomAttribute Attribute { get; } = attribute;
            public ICustomAttributeProvider Provider { get; } = provider;
        }

        protected LinkContext _context;

        readonly Queue<MethodDefinition> _queue = new();
        readonly HashSet<object> _processed = new(ReferenceEqualityComparer.Instance);
        readonly HashSet<TypeDefinition> _instantiated = new();
        readonly HashSet<TypeDefinition> _instances = new(); // instantiated types and their bases
        readonly List<TypeDefinition> _types = new();
        readonly List<AttributeProviderPair> _topLevel = new();
        int _scanned;

        AnnotationStore Store => _context.Annotations;

        // InitializeAssembly for each assembly, then until nothing new is marked: process the queued
        // methods; when the queue is empty walk items marked straight in the annotations, apply the
        // type rules, retry pending assembly/module attributes, and call DoAdditionalProcessing.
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
                foreach (var pair in _topLevel.ToArray())
                {
                    if (!ShouldMarkTopLevelCustomAttribute(pair, pair.Attribute.Constructor.Resolve()))
                        continue;
                    _topLevel.Remove(pair);
                    MarkCustomAttribute(pair.Attribute);
                }
                if (_queue.Count > 0 || Store.Changes != changes)
                    continue;
                DoAdditionalProcessing();
                if (_queue.Count == 0 && Store.Changes == changes)
                    break;
            }
        }

        // Link: `<Module>` and the items already marked (the roots) go through the Mark* methods;
        // assembly and module attributes wait for ShouldMarkTopLevelCustomAttribute. Copy, Save and
        // the bypass actions: everything is marked. Skip, Delete: nothing.
        protected virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            var link = Store.GetAction(assembly) == AssemblyAction.Link;
            if (!link && !IsProcessed(assembly))
                return;
            foreach (var module in assembly.Modules)
            {
                if (link)
                    MarkType(module.Types.FirstOrDefault(t => t.Name == "<Module>"));
                foreach (var type in module.GetAllTypes())
                {
                    if (link)
                        MarkRoots(type);
                    else
                        MarkAll(type);
                }
            }
            foreach (var provider in assembly.Modules.Cast<ICustomAttributeProvider>().Append(assembly))
            {
                foreach (var attribute in provider.CustomAttributes.ToArray())
                {
                    if (!link)
                        MarkCustomAttribute(attribute);
                    else if (!ProcessLinkerSpecialAttribute(attribute, provider))
                        _topLevel.Add(new AttributeProviderPair(attribute, provider));
                }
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
            MarkMethods(type);
            MarkFields(type, true);
            foreach (var property in type.Properties)
                MarkProperty(property);
            foreach (var @event in type.Events)
                MarkEvent(@event);
            foreach (var implementation in type.Interfaces)
                MarkInterfaceImplementation(implementation);
            var providers = new List<ICustomAttributeProvider> { type };
            providers.AddRange(type.Methods.SelectMany(m => m.Parameters.Cast<ICustomAttributeProvider>().Append(m).Append(m.MethodReturnType)));
            providers.AddRange(type.Fields.Concat<ICustomAttributeProvider>(type.Properties).Concat(type.Events).Concat(type.Interfaces));
            foreach (var attribute in providers.Where(p => p.HasCustomAttributes).SelectMany(p => p.CustomAttributes))
                MarkCustomAttribute(attribute);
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

        // What a marked type needs to load: its implementations of kept interfaces, and its
        // overrides of kept abstract (interface) methods.
        void MarkTypeRequirements(TypeDefinition type)
        {
            foreach (var implementation in type.Interfaces.Where(i => !_processed.Contains(i)))
            {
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

        bool IsProcessed(AssemblyDefinition assembly) => Store.GetAction(assembly) is not (AssemblyAction.Skip or AssemblyAction.Delete);

        // Kept in the output: marked, or in an assembly that the sweep leaves alone.
        bool Survives(object item, AssemblyDefinition assembly) => Store.IsMarked(item) || Store.GetAction(assembly) != AssemblyAction.Link;

        bool Survives(MethodDefinition method) => Survives(method, method.DeclaringType.Module.Assembly);

        public static AssemblyDefinition GetAssemblyFromCustomAttributeProvider(ICustomAttributeProvider provider) => provider switch
        {
            AssemblyDefinition assembly => assembly,
            ModuleDefinition module => module.Assembly,
            TypeDefinition type => type.Module?.Assembly,
            IMemberDefinition member => member.DeclaringType?.Module?.Assembly,
            ParameterDefinition parameter => (parameter.Method as MethodReference)?.Module?.Assembly,
            MethodReturnType returnType => (returnType.Method as MethodReference)?.Module?.Assembly,
            GenericParameter parameter => parameter.Module?.Assembly,
            InterfaceImplementation implementation => implementation.InterfaceType.Module?.Assembly,
            GenericParameterConstraint constraint => constraint.ConstraintType.Module?.Assembly,
            _ => null,
        };

        // Generic instances, arrays, pointers, by-refs and modifiers mark their parts. A definition is
        // marked once; outside Skip/Delete it gets its declaring and base type, attributes, generic
        // constraints, static constructor, instance fields when layout matters (value types, enums
        // with their constants, non-auto layout), a delegate's methods, instantiation for
        // AlwaysMarkTypeAsInstantiated, then DoAdditionalTypeProcessing.
        protected virtual TypeDefinition MarkType(TypeReference reference)
        {
            switch (reference)
            {
                case null:
                case GenericParameter:
                    return null;
                case GenericInstanceType generic:
                    var element = MarkType(generic.ElementType);
                    MarkGenericArguments(element, generic);
                    return element;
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
            if (type.BaseType?.FullName == "System.MulticastDelegate")
                MarkMethods(type);
            MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            if (AlwaysMarkTypeAsInstantiated(type))
                MarkRequirementsForInstantiatedTypes(type);
            DoAdditionalTypeProcessing(type);
            return type;
        }

        // An argument given for a `new()` parameter gets its default constructor and is instantiated.
        void MarkGenericArguments(IGenericParameterProvider definition, IGenericInstance instance)
        {
            for (var i = 0; i < instance.GenericArguments.Count; i++)
            {
                var argument = MarkType(instance.GenericArguments[i]);
                if (definition != null && i < definition.GenericParameters.Count && definition.GenericParameters[i].HasDefaultConstructorConstraint)
                {
                    MarkDefaultConstructor(argument);
                    MarkRequirementsForInstantiatedTypes(argument);
                }
            }
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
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

        // Marks the declaring type and (once, outside Skip/Delete) queues the method for ProcessMethod.
        protected virtual MethodDefinition MarkMethod(MethodReference reference)
        {
            if (reference is GenericInstanceMethod generic)
            {
                var element = MarkMethod(generic.ElementMethod);
                MarkGenericArguments(element, generic);
                return element;
            }
            if (reference == null)
                return null;
            MarkType(reference.DeclaringType);
            if (reference.DeclaringType is ArrayType)
                return null;
            var method = reference.Resolve();
            if (method == null)
                HandleUnresolvedMethod(reference);
            else if (_processed.Add(method))
            {
                Store.Mark(method);
                MarkType(method.DeclaringType);
                if (IsProcessed(method.DeclaringType.Module.Assembly))
                    _queue.Enqueue(method);
            }
            return method;
        }

        // Signature types and attributes (method, parameters, return), generic constraints, the
        // property or event of an accessor, the body when ShouldParseMethodBody, the overrides of a
        // virtual method in instantiated types (of an abstract one in any marked type), then
        // DoAdditionalMethodProcessing.
        protected virtual void ProcessMethod(MethodDefinition method)
        {
            var type = method.DeclaringType;
            MarkType(type);
            MarkType(method.ReturnType);
            MarkCustomAttributes(method);
            MarkCustomAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
                MarkCustomAttributes(parameter);
            }
            MarkGenericParameters(method);
            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
            {
                foreach (var property in type.Properties.Where(p => p.GetMethod == method || p.SetMethod == method || p.HasOtherMethods && p.OtherMethods.Contains(method)))
                    MarkProperty(property);
                foreach (var @event in type.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
                    MarkEvent(@event);
            }
            if (method.HasBody && ShouldParseMethodBody(method))
                MarkMethodBody(method.Body);
            if (method.IsVirtual)
            {
                foreach (var information in Store.GetOverrides(method) ?? Enumerable.Empty<OverrideInformation>())
                {
                    var overrider = information.Override.DeclaringType;
                    if (_instances.Contains(overrider) || method.IsAbstract && Store.IsMarked(overrider))
                        MarkMethod(information.Override);
                }
            }
            DoAdditionalMethodProcessing(method);
        }

        // Locals, catch types and operands (`newobj` instantiates), then MarkReflectionLikeDependencies.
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

        // ProcessReflectionDependency is asked about every call.
        protected virtual void MarkReflectionLikeDependencies(MethodBody body)
        {
            foreach (var instruction in body.Instructions.Where(i => i.OpCode.Code is Code.Call or Code.Callvirt or Code.Newobj))
                ProcessReflectionDependency(body, instruction);
        }

        protected virtual void MarkField(FieldReference reference)
        {
            MarkType(reference?.DeclaringType);
            var field = reference?.Resolve();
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

        // The instance fields, and the static ones if asked; whether any. With
        // markBackingFieldsOnlyIfPropertyMarked, auto-property backing fields of unmarked properties are left.
        protected virtual bool MarkFields(TypeDefinition type, bool includeStatic, bool markBackingFieldsOnlyIfPropertyMarked = false)
        {
            var any = false;
            foreach (var field in type.Fields.Where(f => includeStatic || !f.IsStatic))
            {
                if (markBackingFieldsOnlyIfPropertyMarked && field.Name.EndsWith(">k__BackingField")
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

        // The property, its types and attributes; not its accessors.
        protected virtual void MarkProperty(PropertyDefinition property)
        {
            if (!MarkMember(property))
                return;
            MarkType(property.PropertyType);
            foreach (var parameter in property.Parameters)
                MarkType(parameter.ParameterType);
            DoAdditionalPropertyProcessing(property);
        }

        // The event, its type and attributes, its add and remove methods.
        protected virtual void MarkEvent(EventDefinition @event)
        {
            if (!MarkMember(@event))
                return;
            MarkType(@event.EventType);
            MarkMethod(@event.AddMethod);
            MarkMethod(@event.RemoveMethod);
            DoAdditionalEventProcessing(@event);
        }

        // Once: the member, its declaring type and (outside Skip/Delete) its attributes; true to go on.
        bool MarkMember(IMemberDefinition member)
        {
            if (member == null || !_processed.Add(member))
                return false;
            Store.Mark(member);
            MarkType(member.DeclaringType);
            if (!IsProcessed(member.DeclaringType.Module.Assembly))
                return false;
            MarkCustomAttributes(member);
            return true;
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type) =>
            MarkMethod(type?.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));

        protected virtual void MarkInterfaceImplementation(InterfaceImplementation implementation)
        {
            if (implementation == null || !_processed.Add(implementation))
                return;
            Store.Mark(implementation);
            MarkType(implementation.InterfaceType);
            MarkCustomAttributes(implementation);
        }

        protected virtual void MarkIndirectlyCalledMethod(MethodDefinition method) => MarkMethod(method);

        // Each attribute: ProcessLinkerSpecialAttribute, else ShouldMarkCustomAttribute → MarkCustomAttribute.
        protected virtual void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (provider?.HasCustomAttributes != true)
                return;
            foreach (var attribute in provider.CustomAttributes.ToArray())
            {
                if (!ProcessLinkerSpecialAttribute(attribute, provider) && ShouldMarkCustomAttribute(attribute, provider))
                    MarkCustomAttribute(attribute);
            }
        }

        // The attribute, its constructor, its type (instantiated), the types its arguments name and
        // the properties (with setters) and fields it sets.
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
                // The blob names an enum type that does not resolve, so its arguments cannot be read.
            }
            if (attribute.AttributeType.Name == "TypeConverterAttribute")
                MarkTypeConverterLikeDependency(attribute, m => m.IsConstructor && !m.IsStatic);
        }

        static T FindInHierarchy<T>(TypeDefinition type, Func<TypeDefinition, T> find) where T : class
        {
            for (; type != null; type = type.BaseType?.Resolve())
            {
                if (find(type) is T found)
                    return found;
            }
            return null;
        }

        void MarkArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            if (argument.Value is TypeReference type)
                MarkType(type);
            else if (argument.Value is CustomAttributeArgument boxed)
                MarkArgument(boxed);
            else if (argument.Value is CustomAttributeArgument[] array)
                foreach (var element in array)
                    MarkArgument(element);
        }

        // Once per type: records it instantiated, marks it and each of
        // GetRequiredMethodsForInstantiatedType, then DoAdditionalInstantiatedTypeProcessing.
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

        // Of the type and its bases (outside Skip/Delete): finalizers, and virtual methods that
        // override or implement a kept method (marked, or in an assembly that is not linked).
        protected virtual IEnumerable<MethodDefinition> GetRequiredMethodsForInstantiatedType(TypeDefinition type)
        {
            for (; type != null && IsProcessed(type.Module.Assembly); type = type.BaseType?.Resolve())
            {
                foreach (var method in type.Methods)
                {
                    if (method.IsFinalizer() || method.IsVirtual && Store.GetBaseMethods(method).Any(Survives))
                        yield return method;
                }
            }
        }

        // A call to System.Type.GetType whose name is a string constant loaded just before it
        // (`Namespace.Name`, `+Nested`, optionally `, AssemblyName`): the type, when loaded, is marked.
        protected virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction)
        {
            if (instruction.Operand is not MethodReference { Name: "GetType", DeclaringType.FullName: "System.Type" } || instruction.Previous?.OpCode.Code != Code.Ldstr)
                return false;
            var parts = ((string) instruction.Previous.Operand).Split(',');
            var name = parts[0].Trim().Replace('+', '/');
            var assemblyName = parts.Length > 1 ? parts[1].Trim() : null;
            var type = name.Length == 0 ? null : _context.GetAssemblies()
                .Where(a => assemblyName == null || a.Name.Name == assemblyName)
                .SelectMany(a => a.Modules).Select(m => m.GetType(name)).FirstOrDefault(t => t != null);
            return MarkType(type) != null;
        }

        /// <summary>
        /// This stub parses every method that has a body. The Mono.Linker method also requires a
        /// parse action on the method and, for the plain parse action, a suitable action on its
        /// assembly, such as Link or Copy.
        /// </summary>
        protected virtual bool ShouldParseMethodBody(MethodDefinition method) => method.HasBody;
        /// <summary>
        /// This stub treats every value type as always instantiated. The Mono.Linker method answers
        /// true only for System.Delegate, System.MulticastDelegate, System.ValueType and
        /// System.Enum.
        /// </summary>
        protected virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td) => td.IsValueType;
        /// <summary>
        /// Empty in this stub, so a TypeConverterAttribute marks no converter. The Mono.Linker
        /// method resolves the type the attribute names and marks those of its methods that match
        /// the predicate.
        /// </summary>
        protected virtual void MarkTypeConverterLikeDependency(CustomAttribute attribute, Func<MethodDefinition, bool> predicate) { }
        /// <summary>
        /// Always false in this stub, so every attribute goes on to ShouldMarkCustomAttribute. The
        /// Mono.Linker method takes over dependency attributes on members, such as
        /// DynamicDependencyAttribute: it marks what they name and returns true.
        /// </summary>
        protected virtual bool ProcessLinkerSpecialAttribute(CustomAttribute ca, ICustomAttributeProvider provider) => false;
        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider) => true;
        /// <summary>
        /// Always true in this stub, so a linked assembly's assembly and module attributes are all
        /// marked on the first pass. The Mono.Linker method keeps one pending while
        /// ShouldMarkCustomAttribute declines it, or while its type and its constructor's module
        /// are still unmarked in a linked assembly.
        /// </summary>
        protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair attributeProviderPair, MethodDefinition resolvedConstructor) => true;
        protected virtual void DoAdditionalProcessing() { }
        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type) { }
        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method) { }
        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field) { }
        protected virtual void DoAdditionalPropertyProcessing(PropertyDefinition property) { }
        protected virtual void DoAdditionalEventProcessing(EventDefinition @event) { }
        protected virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type) { }
        protected virtual void HandleUnresolvedType(TypeReference reference) { }
        protected virtual void HandleUnresolvedMethod(MethodReference reference) { }
    }
}
