/*
 * Has no overrides; it contributes neither answers nor extra marking.
 */
namespace AlreTro.Steps.Marking
{
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }
    }
}
