/*
 * Has no overrides; every hook keeps the base class's no-opinion default.
 */
namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
