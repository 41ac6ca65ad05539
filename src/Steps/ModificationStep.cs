using Mono.Cecil;

namespace AlreTro.Steps
{
    public static class ModificationStep
    {
        /// <summary>
        /// Compares the type name only, like the stripping-control attribute checks, so a
        /// same-named attribute from any namespace matches.
        /// </summary>
        public static bool IsPreserveBodyAttribute(TypeReference type)
        {
            return type.Name == "PreserveBodyAttribute";
        }
    }
}
