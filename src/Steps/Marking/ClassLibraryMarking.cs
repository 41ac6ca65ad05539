/*
 * Overrides no hook, so it adds nothing to the mark step's own rules.
 */
namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
