/*
 * Keeps all base defaults: no query answers and no extra processing.
 */
namespace AlreTro.Steps.Marking
{
    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
