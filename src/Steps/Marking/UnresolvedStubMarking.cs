/*
 * Adds no rules of its own; all hooks stay at their defaults.
 */
namespace AlreTro.Steps.Marking
{
    public class UnresolvedStubMarking : BaseMarkStepExtension
    {
        public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
