using Mono.Cecil;

namespace AlreTro.Steps.ILPostProcessing
{
    public static class MonoBehaviorUtilities
    {
        /// <summary>
        /// True when the type is UnityEngine.Object or derives from it. Base types are compared by
        /// name before they are resolved, and a base type that does not resolve ends the search.
        /// </summary>
        public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
        {
            TypeReference current = type;
            while (current != null)
            {
                if (current.Namespace == "UnityEngine" && current.Name == "Object")
                    return true;

                current = current.Resolve()?.BaseType;
            }

            return false;
        }
    }
}
