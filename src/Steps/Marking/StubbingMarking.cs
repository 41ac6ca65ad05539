/*
 * Decides per method, from its stub action in the annotations, whether the marker should parse the
 * method's body.
 */
using System;
using Mono.Cecil;
using UnityEditor;

namespace AlreTro.Steps.Marking
{
    public class StubbingMarking : BaseMarkStepExtension
    {
        public StubbingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            // Returning true with value false says not to parse. Force always does this, and
            // IfNotUsed does it only while the method is still unmarked. None and a marked
            // IfNotUsed method return false, giving no answer. Any other enum value throws.
            var stubAction = Annotations.GetStubAction(method);
            switch (stubAction)
            {
                case StubAction.IfNotUsed:
                {
                    if (Annotations.IsMarked(method))
                    {
                        value = false;
                        return false;
                    }
                    value = false;
                    return true;
                }
                case StubAction.None:
                    value = false;
                    return false;
                case StubAction.Force:
                {
                    value = false;
                    return true;
                }
                default:
                    throw new ArgumentException(
                        $"Unhandled {nameof(StubAction)} value of {stubAction}");
            }
        }
    }
}
