/*
 * Classifies assemblies, and the methods they declare, as core, Unity or user code, and says
 * whether the linker's action for an assembly lets its method bodies be changed. An assembly is
 * user code exactly when it is neither Unity nor core. Unity means the UnityEngine facade, any
 * assembly carrying the UnityEngineModuleAssembly attribute, or any name starting with "Unity.".
 * Core means LinkContext's own test plus a few extra names.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        public static bool IsUnityEngineModuleAttributeType(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "UnityEngineModuleAssembly";
        }

        public static bool IsUser(this AssemblyDefinition asm)
        {
            return !asm.IsUnity() && !asm.IsCore();
        }

        public static bool IsUnity(this AssemblyDefinition asm)
        {
            return asm.IsUnityEngineFacade() || asm.IsUnityEngineModule() || asm.IsUnityPackage();
        }

        public static bool IsUnityPackage(this AssemblyDefinition asm)
        {
            // The trailing dot is part of the prefix, so "UnityEngine" itself is matched only by
            // IsUnityEngineFacade.
            return asm.Name.Name.StartsWith("Unity.");
        }

        public static bool IsUnityEngineFacade(this AssemblyDefinition asm)
        {
            return asm.Name.Name == "UnityEngine";
        }

        public static bool IsUnityEngineModule(this AssemblyDefinition asm)
        {
            return asm.CustomAttributes.Any(attr => IsUnityEngineModuleAttributeType(attr.AttributeType));
        }

        public static bool IsCore(this AssemblyDefinition asm)
        {
            return asm.Name.IsCore();
        }

        public static bool IsCore(this AssemblyNameReference asm)
        {
            // Checked first so that names starting with "Microsoft.Xbox" are never core, whatever
            // LinkContext.IsCore or IsCoreToUs would answer.
            if (asm.Name.StartsWith("Microsoft.Xbox"))
                return false;

            return LinkContext.IsCore(asm) || asm.IsCoreToUs();
        }

        static bool IsCoreToUs(this AssemblyNameReference asm)
        {
            if (asm.Name.StartsWith("Mono."))
                return true;
            if (asm.Name.StartsWith("I18N"))
                return true;
            if (asm.Name == "FSharp.Core") // For some reason this is missing from the standard definitions
                return true;

            // This is the core reference assembly for all .NET Standard 2.0 components
            // It has a similar shape to mscorlib, but is shared by a lot of components
            if (asm.Name == "netstandard")
                return true;

            return false;
        }

        /// <summary>
        /// These three method helpers classify a method by the assembly of its declaring type's
        /// module.
        /// </summary>
        public static bool IsDefinedInCore(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsCore();
        }

        public static bool IsDefinedInUnity(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsUnity();
        }

        public static bool IsDefinedInUser(this MethodDefinition method)
        {
            return method.DeclaringType.Module.Assembly.IsUser();
        }

        public static bool AllowBodyModificationForAssemblyAction(LinkContext context, AssemblyDefinition assembly)
        {
            // True only for Link, AddBypassNGen and AddBypassNGenUsed; every other action returns
            // false.
            var action = context.Annotations.GetAction(assembly);
            return action == AssemblyAction.Link
                || action == AssemblyAction.AddBypassNGen
                || action == AssemblyAction.AddBypassNGenUsed;
        }
    }
}
