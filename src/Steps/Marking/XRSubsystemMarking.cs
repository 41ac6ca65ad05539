/*
 * Overrides no hook, so it leaves marking entirely to other rules.
 */
namespace AlreTro.Steps.Marking
{
    public class XRSubsystemMarking : BaseMarkStepExtension
    {
        public XRSubsystemMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
