/*
 * Classifies Mono.Cecil attributes by simple type name, so a type named, say,
 * RequiredMemberAttribute matches in any namespace. The one exception is the
 * RuntimeInitializeOnLoadMethod check, which also requires the UnityEngine namespace.
 */
using Mono.Cecil;

namespace AlreTro.StrippingControls
{
	static class AttributeHelpers
	{
		public static bool IsRequiredInterface(CustomAttribute attribute) { return attribute.AttributeType.Name == "RequiredInterfaceAttribute"; }
		public static bool IsRequireAttributeUsages(CustomAttribute attribute) { return attribute.AttributeType.Name == "RequireAttributeUsagesAttribute"; }
		public static bool IsRequiredMember(CustomAttribute attribute) { return attribute.AttributeType.Name == "RequiredMemberAttribute"; }
		public static bool IsRequireImplementors(CustomAttribute attribute) { return attribute.AttributeType.Name == "RequireImplementorsAttribute"; }
		public static bool IsRequireDerived(CustomAttribute attribute) { return attribute.AttributeType.Name == "RequireDerivedAttribute"; }

		/// <summary>
		/// Matches by name first, then resolves the type and recurses into its base type. A
		/// subclass of any class named PreserveAttribute therefore counts too. An unresolvable
		/// type, or a chain that ends with no match, gives false.
		/// </summary>
		public static bool IsPreserveAttribute(TypeReference arg)
		{
			if (arg.Name == "PreserveAttribute")
				return true;

			var td = arg.Resolve();
			if (td == null)
				return false;

			var baseType = td.BaseType;
			if (baseType != null && IsPreserveAttribute(baseType))
				return true;

			return false;
		}

		public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference arg)
		{
			return arg.Namespace == "UnityEngine" && arg.Name == "RuntimeInitializeOnLoadMethodAttribute";
		}
	}
}
