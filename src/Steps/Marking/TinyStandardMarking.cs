/*
 * Keeps finalizers for instantiated types. For a finalizer it answers "do not skip" (true with
 * value false); any other method defers to the base rule.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Marking
{
    public class TinyStandardMarking : BaseMarkStepExtension
    {
        public TinyStandardMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method, out bool value)
        {
            if (method.IsFinalizer())
            {
                value = false;
                return true;
            }

            return base.ShouldSkipMethodRequiredForInstantiatedType(method, out value);
        }
    }
}
