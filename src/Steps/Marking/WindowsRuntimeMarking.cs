using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// The Windows Runtime reads some metadata attributes at run time, so those are always kept.
    /// </summary>
    public class WindowsRuntimeMarking : BaseMarkStepExtension
    {
        public WindowsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (Utilities.IsWindowsRuntimeAttribute(ca))
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
