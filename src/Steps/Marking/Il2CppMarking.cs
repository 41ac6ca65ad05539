/*
 * Adds no hook overrides; it only passes the callbacks to the base.
 */
namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
