/*
 * Overrides nothing; every hook keeps the base class's default behaviour.
 */
namespace AlreTro.Steps.Marking
{
    public class ReflectionMarking : BaseMarkStepExtension
    {
        public ReflectionMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
