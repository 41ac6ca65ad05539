/*
 * Rewrites virtual calls in Link-annotated assemblies and seals methods that nothing overrides,
 * using the linker's recorded overrides to find each method's possible implementations. Process
 * makes two passes over the same methods. First, each callvirt whose target has exactly one
 * implementation is counted, and its operand is pointed at that implementation when the caller can
 * reach it. Then each virtual, non-final method whose only implementation is itself is marked
 * final. The counters are reset on each Process call and reported through the context's log.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using static AlreTro.AssemblyUtils;

namespace AlreTro
{
    /// <summary>
    /// Turns virtual calls whose single possible implementation the caller can call directly into
    /// direct references and marks methods with no overrides as final. Only assemblies annotated
    /// as Link are changed.
    /// </summary>
    class DevirtualizeStep : IStep
    {
        /// <summary>
        /// Set at the start of Process; every helper that reads assemblies or annotations needs it,
        /// so none may run before Process.
        /// </summary>
        LinkContext _context;
        int _virtualCallsRemoved;
        int _finalizedMethods;

        public void Process(LinkContext context)
        {
            _virtualCallsRemoved = 0;
            _finalizedMethods = 0;
            _context = context;

            // This pass must come first: it only looks at non-final targets, so methods sealed by
            // the second pass would otherwise be skipped and not counted.
            ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation();

            foreach (var method in MethodsIn(AssembliesToProcess()).Where(InvokingThisMethodCausesDynamicDispatch))
            {
                var implementations = PossibleImplementationsOf(method).ToArray();
                // True for a non-abstract method with no recorded overrides; an abstract method
                // with one override yields only that override, so it is left unsealed.
                if (implementations.Count() == 1 && implementations.Single() == method)
                    FinalizeMethod(method);
            }

            _context.LogMessage("REPORT:");
            _context.LogMessage("finalizedMethods:" + _finalizedMethods);
            _context.LogMessage("virtualCallsRemoved:" + _virtualCallsRemoved);
        }

        void ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation()
        {
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(m => m.HasBody))
            {
                foreach (var instruction in CallVirtsInstructionsIn(method))
                {
                    var methodReference = (MethodReference)instruction.Operand;
                    var methodDefinition = methodReference.Resolve();
                    if (methodDefinition == null)
                    {
                        _context.LogMessage("Unable to resolve: " + methodReference);
                        continue;
                    }

                    if (!InvokingThisMethodCausesDynamicDispatch(methodDefinition))
                        continue;

                    var implementations = PossibleImplementationsOf(methodDefinition).ToArray();
                    // Zero implementations (abstract, no overrides) or several keep the virtual
                    // call as it is.
                    if (implementations.Count() != 1)
                        continue;

                    var implementation = implementations.Single();
                    if (methodDefinition != implementation && !CanBeCalledDirectlyFrom(method, implementation))
                        continue;

                    // The callvirt opcode is kept and only its operand changes; when the target
                    // already is the single implementation nothing is rewritten, yet the call is
                    // still counted.
                    if (methodDefinition != implementation)
                        instruction.Operand = method.Module.ImportReference(implementation);
                    _virtualCallsRemoved++;
                }
            }
        }

        /// <summary>
        /// A generic implementation would lose the call's type arguments, a value type's method
        /// would be handed the box, and the caller must be allowed to reach the target.
        /// </summary>
        static bool CanBeCalledDirectlyFrom(MethodDefinition caller, MethodDefinition implementation)
        {
            var type = implementation.DeclaringType;
            return !implementation.HasGenericParameters && !type.HasGenericParameters && !type.IsValueType &&
                implementation.IsPublic && IsReachableFrom(caller, type);
        }

        /// <summary>
        /// A public type, a type of the caller's module, or a public type nested in a reachable one.
        /// </summary>
        static bool IsReachableFrom(MethodDefinition caller, TypeDefinition type)
        {
            // Example: a public type nested in an internal type of another module is not
            // reachable, while an internal top-level type in the caller's own module is.
            return type.IsNested ? type.IsNestedPublic && IsReachableFrom(caller, type.DeclaringType) : type.IsPublic || type.Module == caller.Module;
        }

        static bool InvokingThisMethodCausesDynamicDispatch(MethodDefinition methodDefinition)
        {
            return methodDefinition.IsVirtual && !methodDefinition.IsFinal;
        }

        void FinalizeMethod(MethodDefinition m)
        {
            m.IsFinal = true;
            _finalizedMethods++;
        }

        IEnumerable<MethodDefinition> PossibleImplementationsOf(MethodDefinition methodDefinition)
        {
            // An abstract method has no body to run, so it contributes only its overrides.
            if (!methodDefinition.IsAbstract)
                yield return methodDefinition;

            if (methodDefinition.IsFinal)
                yield break;

            var overrideInformation = _context.Annotations.GetOverrides(methodDefinition);
            // A null result means no overrides were recorded, leaving at most the method itself.
            if (overrideInformation == null)
                yield break;
            foreach (var o in overrideInformation)
                yield return o.Override;
        }

        IEnumerable<AssemblyDefinition> AssembliesToProcess()
        {
            return _context.GetAssemblies().Where(a => _context.Annotations.GetAction(a) == AssemblyAction.Link);
        }

        static IEnumerable<Instruction> CallVirtsInstructionsIn(MethodDefinition method)
        {
            return method.Body.Instructions.Where(i => i.OpCode == OpCodes.Callvirt);
        }

        static IEnumerable<MethodDefinition> MethodsIn(IEnumerable<AssemblyDefinition> assemblies)
        {
            // Only top-level types of each main module are walked; Cecil keeps nested types under
            // NestedTypes, and other modules are not visited.
            return assemblies.SelectMany(a => a.MainModule.Types).SelectMany(t => t.Methods);
        }
    }
}
