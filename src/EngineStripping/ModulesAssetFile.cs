using System.IO;
using Newtonsoft.Json;
using NiceIO;

namespace AlreTro.EngineStripping
{
    /// <summary>
    /// The engine's description of its modules: which can be stripped and what each depends on.
    /// </summary>
    public class ModulesAssetFile
    {
        public ModuleAsset[] Modules { get; set; } = new ModuleAsset[0];

        /// <summary>
        /// Lists missing from the file read as empty ones.
        /// </summary>
        public static ModulesAssetFile Load(NPath path)
        {
            if (!path.Exists())
                throw new FileNotFoundException(string.Format("Missing file : {0}", path));
            return JsonConvert.DeserializeObject<ModulesAssetFile>(path.ReadAllText());
        }
    }

    public class ModuleAsset
    {
        /// <summary>
        /// The short native name, e.g. "Physics" for UnityEngine.PhysicsModule.
        /// </summary>
        public string Name { get; set; }
        public string[] Dependencies { get; set; } = new string[0];
        public bool Strippable { get; set; }
    }
}
