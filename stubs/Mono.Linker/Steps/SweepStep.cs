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
    // In Link assemblies: removes unmarked types (not `<Module>`), nested types, members and
    // custom attributes (assembly and module ones too), interface implementations unless marked or
    // their interface is kept, `.override` entries and accessors that point at removed methods. A
    // kept method whose body the mark step did not parse (ShouldParseMethodBody said no) gets the
    // stub body `throw null`. Every decision is taken before anything is removed.
    public class SweepStep : BaseStep
    {
        readonly List<Action> _removals = new();

        AnnotationStore Store => Context.Annotations;

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Store.GetAction(a) == AssemblyAction.Link))
            {
                SweepAttributes(assembly);
                foreach (var module in assembly.Modules)
                {
                    SweepAttributes(module);
                    Sweep(module.Types, SweepType, t => t.Name == "<Module>" && t.DeclaringType == null);
                }
            }
            _removals.ForEach(removal => removal());
            _removals.Clear();
            Store.Invalidate();
        }

        bool IsRemoved(IMemberDefinition member) =>
            member != null && !Store.IsMarked(member) && Store.GetAction((member as TypeDefinition ?? member.DeclaringType).Module.Assembly) == AssemblyAction.Link;

        // Unmarked items leave the collection, marked ones are swept further.
        void Sweep<T>(ICollection<T> items, Action<T> sweep, Func<T, bool> keep = null) where T : ICustomAttributeProvider
        {
            foreach (var item in items.ToArray())
            {
                if (Store.IsMarked(item) || keep?.Invoke(item) == true)
                {
                    SweepAttributes(item);
                    sweep?.Invoke(item);
                }
                else
                    _removals.Add(() => items.Remove(item));
            }
        }

        void SweepType(TypeDefinition type)
        {
            SweepGenericParameters(type);
            Sweep(type.NestedTypes, SweepType);
            Sweep(type.Interfaces, null, i => i.InterfaceType.Resolve() is not TypeDefinition iface || !IsRemoved(iface));
            Sweep(type.Methods, SweepMethod);
            Sweep(type.Fields, null);
            Sweep(type.Properties, property =>
            {
                if (IsRemoved(property.GetMethod))
                    _removals.Add(() => property.GetMethod = null);
                if (IsRemoved(property.SetMethod))
                    _removals.Add(() => property.SetMethod = null);
                Sweep(property.OtherMethods, null);
            });
            Sweep(type.Events, @event =>
            {
                if (IsRemoved(@event.AddMethod))
                    _removals.Add(() => @event.AddMethod = null);
                if (IsRemoved(@event.RemoveMethod))
                    _removals.Add(() => @event.RemoveMethod = null);
                if (IsRemoved(@event.InvokeMethod))
                    _removals.Add(() => @event.InvokeMethod = null);
                Sweep(@event.OtherMethods, null);
            });
        }

        void SweepMethod(MethodDefinition method)
        {
            SweepAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
                SweepAttributes(parameter);
            SweepGenericParameters(method);
            foreach (var reference in method.Overrides.Where(o => IsRemoved(o.Resolve())).ToArray())
                _removals.Add(() => method.Overrides.Remove(reference));
            if (method.HasBody && !Store.IsBodyParsed(method))
                _removals.Add(() =>
                {
                    var body = method.Body;
                    body.Instructions.Clear();
                    body.ExceptionHandlers.Clear();
                    body.Variables.Clear();
                    body.Instructions.Add(Instruction.Create(OpCodes.Ldnull));
                    body.Instructions.Add(Instruction.Create(OpCodes.Throw));
                });
        }

        void SweepGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                SweepAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    SweepAttributes(constraint);
            }
        }

        void SweepAttributes(ICustomAttributeProvider provider)
        {
            if (provider.HasCustomAttributes)
                foreach (var attribute in provider.CustomAttributes.Where(a => !Store.IsMarked(a)).ToArray())
                    _removals.Add(() => provider.CustomAttributes.Remove(attribute));
        }
    }
}
