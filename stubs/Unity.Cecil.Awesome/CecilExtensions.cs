// Stand-in for the engine's Unity.Cecil.Awesome library, written from this project's calls: type
// enumeration and name checks over Mono.Cecil, and a type comparer that looks at generic arguments.
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace Unity.Cecil.Awesome
{
    public static class CecilExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
        {
            return module.GetAllTypes();
        }

        public static bool FullNameEquals(this TypeReference type, string @namespace, string name)
        {
            return type.Namespace == @namespace && type.Name == name;
        }
    }
}

namespace Unity.Cecil.Awesome.Comparers
{
    public static class TypeReferenceEqualityComparer
    {
        /// <summary>
        /// Generic instances are equal when their definitions and every argument are; other types
        /// when their full names match and they resolve to the same definition.
        /// </summary>
        public static bool AreEqual(TypeReference a, TypeReference b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;

            var genericA = a as GenericInstanceType;
            var genericB = b as GenericInstanceType;
            if (genericA != null || genericB != null)
            {
                if (genericA == null || genericB == null || genericA.GenericArguments.Count != genericB.GenericArguments.Count)
                    return false;
                if (!AreEqual(genericA.ElementType, genericB.ElementType))
                    return false;
                for (var i = 0; i < genericA.GenericArguments.Count; i++)
                {
                    if (!AreEqual(genericA.GenericArguments[i], genericB.GenericArguments[i]))
                        return false;
                }
                return true;
            }

            return a.FullName == b.FullName && a.Resolve() == b.Resolve();
        }
    }
}
