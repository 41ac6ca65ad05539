using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    public static class MemberExtensions
    {
        /// <summary>
        /// Protected and protected internal fields; private protected ones are not included, since
        /// they are hidden from derived types in other assemblies.
        /// </summary>
        public static bool IsProtected(this FieldDefinition field)
        {
            return field.IsFamily || field.IsFamilyOrAssembly;
        }

        /// <summary>
        /// Internal and protected internal fields; private protected ones are not included.
        /// </summary>
        public static bool IsInternal(this FieldDefinition field)
        {
            return field.IsAssembly || field.IsFamilyOrAssembly;
        }

        /// <summary>
        /// True when the outer type encloses the type at any depth; a type is not nested under
        /// itself.
        /// </summary>
        public static bool IsNestedTypeUnder(this TypeDefinition type, TypeDefinition outer)
        {
            for (var declaringType = type.DeclaringType; declaringType != null; declaringType = declaringType.DeclaringType)
            {
                if (declaringType == outer)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the base types by resolving them; a base type that does not resolve ends the walk
        /// with false. With includeSelf the type counts as deriving from itself.
        /// </summary>
        public static bool DerivesFrom(this TypeDefinition type, TypeDefinition baseType, bool includeSelf)
        {
            var current = includeSelf ? type : type.BaseType?.Resolve();
            while (current != null)
            {
                if (current == baseType)
                    return true;

                current = current.BaseType?.Resolve();
            }

            return false;
        }
    }
}
