/*
 * Overrides nothing, so the mark step gets no answers or work from it.
 */
namespace AlreTro.Steps.Marking
{
    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
