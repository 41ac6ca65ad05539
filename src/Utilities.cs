/*
 * Answers attribute and field questions over Mono.Cecil metadata: which custom attributes count as
 * link-time or Windows Runtime markers, whether a provider carries a used-by-native or
 * required-by-native mark, and which fields a type and its base types declare. Attribute checks
 * compare namespace and name strings, partly through AttributeHelpers and ModificationStep. The
 * field enumerators are lazy iterators: AllFieldsOfPossibleNestedType resolves a reference and
 * hands off to AllFieldsOf, which walks HierarchyChainFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mono.Cecil;

using AlreTro.StrippingControls;
using AlreTro.Steps;

namespace AlreTro
{
	internal static class Utilities
	{
		/// <summary>
		/// True only for six fixed names inside Windows.Foundation.Metadata; any other namespace
		/// returns false before the name is read.
		/// </summary>
		public static bool IsWindowsRuntimeAttribute(CustomAttribute ca)
		{
			if (ca.AttributeType.Namespace != "Windows.Foundation.Metadata")
				return false;

			var name = ca.AttributeType.Name;
			if (name == "ActivatableAttribute" ||
				name == "ComposableAttribute" ||
				name == "DefaultAttribute" ||
				name == "GuidAttribute" ||
				name == "OverridableAttribute" ||
				name == "StaticAttribute")
				return true;
			return false;
		}

		public static bool IsLinkTimeAttribute(CustomAttribute ca)
		{
			// Tested separately; the checks below are ORed, so the first match skips the rest,
			// including the base-type walk in IsPreserveAttribute.
			if (AttributeHelpers.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))
				return true;

			if (AttributeHelpers.IsPreserveAttribute(ca.AttributeType) ||
				ModificationStep.IsPreserveBodyAttribute(ca.AttributeType) ||
				IsRequiredByNativeAttribute(ca.AttributeType) ||
				IsUsedByNativeAttribute(ca.AttributeType) ||
				IsAlwaysLinkAssemblyAttribute(ca.AttributeType) ||
				IsSerializeField(ca.AttributeType) ||
				IsSerializeReference(ca.AttributeType))
				return true;

			return false;
		}

		public static bool HasUsedByNative(ICustomAttributeProvider provider)
		{
			return provider.CustomAttributes.Any(attr => IsUsedByNativeAttribute(attr.AttributeType));
		}

		public static bool HasRequiredByNative(ICustomAttributeProvider provider)
		{
			// Only the first matching attribute is examined. With no arguments and no properties
			// it counts as required.
			var requiredAttribute = provider.CustomAttributes.FirstOrDefault(attr => IsRequiredByNativeAttribute(attr.AttributeType));
			if (requiredAttribute == null)
				return false;

			if (!(requiredAttribute.HasConstructorArguments || requiredAttribute.HasProperties))
			{
				return true;
			}

			// A single bool is the optional flag, so [RequiredByNativeCode(true)] gives !true,
			// false. A lone string with no properties counts as required.
			if (requiredAttribute.ConstructorArguments.Count == 1)
			{
				var arg0 = requiredAttribute.ConstructorArguments[0].Value;
				if (arg0 is bool value)
				{
					return !value;
				}

				if (requiredAttribute.ConstructorArguments[0].Value is string && requiredAttribute.Properties.Count == 0)
					return true;

				// A non-bool one-argument form that has properties falls through to the property
				// loop below; without properties it throws.
				if (requiredAttribute.Properties.Count == 0)
					throw new InvalidOperationException($"Unhandled RequireByNativeCodeAttribute one parameter constructor.  : {requiredAttribute.Constructor}");
			}

			if (requiredAttribute.ConstructorArguments.Count == 2)
			{
				var arg1 = requiredAttribute.ConstructorArguments[1].Value;
				if (arg1 is bool value)
				{
					return !value;
				}

				throw new InvalidOperationException($"Unhandled RequireByNativeCodeAttribute two parameter constructor : {requiredAttribute.Constructor}");
			}

			if (requiredAttribute.ConstructorArguments.Count > 2)
				throw new InvalidOperationException($"Unhandled RequireByNativeCodeAttribute constructor with {requiredAttribute.ConstructorArguments.Count} parameters : {requiredAttribute.Constructor}");

			// Reached with no constructor arguments but some properties, or with one non-bool
			// argument plus properties. Optional=true gives false; with no Optional property the
			// attribute counts as required.
			foreach (var p in requiredAttribute.Properties)
			{
				if (p.Name == "Optional")
					return !(bool)p.Argument.Value;
			}
			return true;
		}

		public static bool IsRequiredByNativeAttribute(TypeReference type)
		{
			return type.Namespace == "UnityEngine.Scripting" && type.Name == "RequiredByNativeCodeAttribute";
		}

		public static bool IsUsedByNativeAttribute(TypeReference type)
		{
			return type.Namespace == "UnityEngine.Scripting" && type.Name == "UsedByNativeCodeAttribute";
		}

		public static bool IsAlwaysLinkAssemblyAttribute(TypeReference type)
		{
			return type.Namespace == "UnityEngine.Scripting" && type.Name == "AlwaysLinkAssemblyAttribute";
		}

		public static bool IsSerializeField(TypeReference type)
		{
			return type.Namespace == "UnityEngine" && type.Name == "SerializeField";
		}

		public static bool IsSerializeReference(TypeReference type)
		{
			return type.Namespace == "UnityEngine" && type.Name == "SerializeReference";
		}

		public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed = null)
		{
			// If the reference doesn't resolve and contains generic parameters, its element type
			// is resolved instead; if that also fails, it throws. Nothing runs until enumeration
			// starts.
			var typeDefinition = fieldType.Resolve();
			if (typeDefinition == null)
			{
				var typeSignature = fieldType.ContainsGenericParameter ? fieldType.GetElementType() : fieldType;
				if (typeSignature != null)
				{
					typeDefinition = typeSignature.Resolve();
				}
			}

			if (typeDefinition == null)
			{
				throw new StrippingResolutionException(fieldType, context);
			}

			foreach (var field in AllFieldsOf(context, typeDefinition, processed))
			{
				yield return field;
			}
		}

		public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
		{
			if (processed == null)
				processed = new HashSet<TypeDefinition>();

			// prevent infinite recursion
			if (processed.Contains(typeDefinition))
				yield break;

			// Only the starting type is recorded, not its bases. Two derived types that share a
			// base therefore each yield that base's fields.
			processed.Add(typeDefinition);

			// Fields come out derived type first, then each base in turn.
			foreach (var td in HierarchyChainFor(context, typeDefinition))
			{
				foreach (var fd in td.Fields)
				{
					yield return fd;
				}
			}
		}

		/// <summary>
		/// Yields the type first, then each base type in order up to the root. An unresolvable base
		/// type throws, naming that base type, so a partial chain is never returned silently.
		/// </summary>
		static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
		{
			while (typeDefinition != null)
			{
				yield return typeDefinition;

				if (typeDefinition.BaseType != null)
				{
					var baseTypeDefinition = typeDefinition.BaseType.Resolve();
					if (baseTypeDefinition == null)
						throw new StrippingResolutionException(typeDefinition.BaseType, context);

					foreach (var ancestor in HierarchyChainFor(context, baseTypeDefinition))
					{
						yield return ancestor;
					}
				}

				// The loop body runs at most once: the recursive call has already yielded the rest
				// of the chain, so the while acts only as a null guard.
				yield break;
			}
		}
	}
}
