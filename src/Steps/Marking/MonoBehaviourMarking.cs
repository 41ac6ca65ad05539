/*
 * Overrides no hook, so every query and notification keeps its empty default.
 */
namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
