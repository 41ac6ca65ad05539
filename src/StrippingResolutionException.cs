using System;
using Mono.Cecil;

namespace AlreTro
{
    /// <summary>
    /// Thrown when a type the stripping rules need cannot be resolved, so those rules cannot be
    /// applied to it.
    /// </summary>
    public class StrippingResolutionException : Exception
    {
        public StrippingResolutionException(TypeReference type, UnityLinkContext context)
            : base($"Could not resolve type `{type.FullName}` (from `{type.Scope}`)")
        {
        }
    }
}
