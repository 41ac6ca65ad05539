// Stand-in for the Mono.Linker library, written from this project's calls: the sweep removes from
// Link assemblies what the mark step left unmarked, and mends what pointed at it, so Mono.Cecil
// can write the result.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    /// <summary>
    /// In Link assemblies: removes unmarked types (not `&lt;Module&gt;`), nested types, methods,
    /// fields, properties, events and custom attributes (assembly and module ones too), interface
    /// implementations unless marked or their interface is kept, `.override` entries and accessors
    /// that point at removed methods. A kept method whose body the mark step was told not to parse
    /// gets the stub body `throw null`. Every decision is taken before anything is removed.
    /// </summary>
    public class SweepStep : BaseStep
    {
        readonly List<Action> _removals = new List<Action>();

        AnnotationStore Store => Context.Annotations;

        protected override void Process()
        {
            _removals.Clear();
            foreach (var assembly in Context.GetAssemblies().Where(a => Store.GetAction(a) == AssemblyAction.Link))
            {
                SweepAttributes(assembly);
                foreach (var module in assembly.Modules)
                {
                    SweepAttributes(module);
                    SweepTypes(module.Types, type => module.Types.Remove(type));
                }
            }
            foreach (var removal in _removals)
                removal();
            _removals.Clear();
            Store.Invalidate();
        }

        bool IsKept(object item, AssemblyDefinition assembly) => Store.IsMarked(item) || Store.GetAction(assembly) != AssemblyAction.Link;

        bool IsKept(MethodDefinition method) => IsKept(method, method.DeclaringType.Module.Assembly);

        void SweepTypes(IEnumerable<TypeDefinition> types, Action<TypeDefinition> remove)
        {
            foreach (var type in types.ToArray())
            {
                if (Store.IsMarked(type) || type.Name == "<Module>" && type.DeclaringType == null)
                    SweepType(type);
                else
                    _removals.Add(() => remove(type));
            }
        }

        void SweepType(TypeDefinition type)
        {
            SweepAttributes(type);
            SweepGenericParameters(type);
            SweepTypes(type.NestedTypes, nested => type.NestedTypes.Remove(nested));

            foreach (var implementation in type.Interfaces.ToArray())
            {
                var iface = implementation.InterfaceType.Resolve();
                if (Store.IsMarked(implementation) || iface == null || IsKept(iface, iface.Module.Assembly))
                    SweepAttributes(implementation);
                else
                    _removals.Add(() => type.Interfaces.Remove(implementation));
            }

            foreach (var method in type.Methods.ToArray())
            {
                if (Store.IsMarked(method))
                    SweepMethod(method);
                else
                    _removals.Add(() => type.Methods.Remove(method));
            }

            Sweep(type.Fields, field => type.Fields.Remove(field));

            foreach (var property in type.Properties.ToArray())
            {
                if (!Store.IsMarked(property))
                {
                    _removals.Add(() => type.Properties.Remove(property));
                    continue;
                }
                SweepAttributes(property);
                if (property.GetMethod != null && !Store.IsMarked(property.GetMethod))
                    _removals.Add(() => property.GetMethod = null);
                if (property.SetMethod != null && !Store.IsMarked(property.SetMethod))
                    _removals.Add(() => property.SetMethod = null);
                if (property.HasOtherMethods)
                    foreach (var other in property.OtherMethods.Where(m => !Store.IsMarked(m)).ToArray())
                        _removals.Add(() => property.OtherMethods.Remove(other));
            }

            foreach (var @event in type.Events.ToArray())
            {
                if (!Store.IsMarked(@event))
                {
                    _removals.Add(() => type.Events.Remove(@event));
                    continue;
                }
                SweepAttributes(@event);
                if (@event.AddMethod != null && !Store.IsMarked(@event.AddMethod))
                    _removals.Add(() => @event.AddMethod = null);
                if (@event.RemoveMethod != null && !Store.IsMarked(@event.RemoveMethod))
                    _removals.Add(() => @event.RemoveMethod = null);
                if (@event.InvokeMethod != null && !Store.IsMarked(@event.InvokeMethod))
                    _removals.Add(() => @event.InvokeMethod = null);
                if (@event.HasOtherMethods)
                    foreach (var other in @event.OtherMethods.Where(m => !Store.IsMarked(m)).ToArray())
                        _removals.Add(() => @event.OtherMethods.Remove(other));
            }
        }

        void Sweep<T>(IEnumerable<T> members, Action<T> remove) where T : ICustomAttributeProvider
        {
            foreach (var member in members.ToArray())
            {
                if (Store.IsMarked(member))
                    SweepAttributes(member);
                else
                    _removals.Add(() => remove(member));
            }
        }

        void SweepMethod(MethodDefinition method)
        {
            SweepAttributes(method);
            SweepAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
                SweepAttributes(parameter);
            SweepGenericParameters(method);

            foreach (var reference in method.Overrides.ToArray())
            {
                var overridden = reference.Resolve();
                if (overridden != null && !IsKept(overridden))
                    _removals.Add(() => method.Overrides.Remove(reference));
            }

            if (method.HasBody && !Store.IsBodyParsed(method))
                _removals.Add(() => Stub(method));
        }

        static void Stub(MethodDefinition method)
        {
            var body = method.Body;
            body.Instructions.Clear();
            body.ExceptionHandlers.Clear();
            body.Variables.Clear();
            body.InitLocals = false;
            body.Instructions.Add(Instruction.Create(OpCodes.Ldnull));
            body.Instructions.Add(Instruction.Create(OpCodes.Throw));
        }

        void SweepGenericParameters(IGenericParameterProvider provider)
        {
            if (!provider.HasGenericParameters)
                return;
            foreach (var parameter in provider.GenericParameters)
            {
                SweepAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    SweepAttributes(constraint);
            }
        }

        void SweepAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.Where(a => !Store.IsMarked(a)).ToArray())
                _removals.Add(() => provider.CustomAttributes.Remove(attribute));
        }
    }
}
