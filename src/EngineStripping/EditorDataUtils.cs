/*
 * Loads the editor-to-linker JSON data from disk and adds small predicates that sort each
 * type-in-scene record by which of its string fields are null or empty. The checks on
 * managedAssemblyName and on moduleName come in complementary pairs, so each record falls on
 * exactly one side of each pair.
 */
using System.IO;
using Newtonsoft.Json;
using NiceIO;
using Unity.Cecil.Awesome;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    internal static class EditorDataUtils
    {
        public static EditorToLinkerData Load(NPath path)
        {
            // Existence is checked first so that a missing file is reported with its path in the
            // message.
            if (!path.Exists())
                throw new FileNotFoundException(string.Format("Missing file : {0}", path));
            return JsonConvert.DeserializeObject<EditorToLinkerData>(path.ReadAllText());
        }

        /// <summary>
        /// Drops the directory and the last extension, so "UnityEngine.CoreModule.dll" gives
        /// "UnityEngine.CoreModule".
        /// </summary>
        public static string AssemblyNameOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            return Path.GetFileNameWithoutExtension(data.managedAssemblyName);
        }

        /// <summary>
        /// Exact inverse of HasManagedTypeInformation: a record with no assembly name has no
        /// managed side.
        /// </summary>
        public static bool IsNativeOnly(this EditorToLinkerData.TypeInSceneData data)
        {
            return string.IsNullOrEmpty(data.managedAssemblyName);
        }

        public static bool IsEditorType(this EditorToLinkerData.TypeInSceneData data)
        {
            // A null or empty type name counts as not an editor type, and the prefix match is
            // case-sensitive.
            return !string.IsNullOrEmpty(data.fullManagedTypeName) && data.fullManagedTypeName.StartsWith("UnityEditor.");
        }

        public static bool IsNonEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            // IsNonEngineModule and IsTypeInEngineModule are exact inverses on moduleName.
            return string.IsNullOrEmpty(data.moduleName);
        }

        public static bool IsTypeInEngineModule(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.moduleName);
        }

        public static bool HasManagedTypeInformation(this EditorToLinkerData.TypeInSceneData data)
        {
            return !string.IsNullOrEmpty(data.managedAssemblyName);
        }
    }
}
