/*
 * Decides whether code in the caller's declaring type may access a field. This holds for public
 * fields, fields of the caller's own type, fields of a type the caller's type is nested under,
 * protected fields of a base type, and internal fields in the same module.
 */
using Mono.Cecil;
using AlreTro.Modification.Extensions;

namespace AlreTro
{
    static class FieldDefinitionExtensions
    {
        public static bool IsVisibleTo(this FieldDefinition field, MethodDefinition caller)
        {
            if (field.IsPublic)
                return true;

            if (caller.DeclaringType == field.DeclaringType)
                return true;

            if (caller.DeclaringType.IsNestedTypeUnder(field.DeclaringType))
                return true;

            if (field.IsProtected() && caller.DeclaringType.DerivesFrom(field.DeclaringType, false))
                return true;

            return field.IsInternal() && field.DeclaringType.Module == caller.DeclaringType.Module;
        }
    }
}
