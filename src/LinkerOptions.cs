/*
 * Program.Main fills these static fields through OptionsParser and then requires IncludeAssembly
 * and Out. UnityLinkContext's constructor copies most of them into the context. Program itself
 * reads IncludeAssembly, EnableEngineModuleStripping and Devirtualize to shape the run.
 */
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    /// <summary>
    /// The command line of the linker: each field is filled from its `--kebab-case-name` option.
    /// </summary>
    public static class LinkerOptions
    {
        public static string[] IncludeAssembly;
        public static string[] SearchDirectory;
        public static string Out;
        public static string DotnetProfile;
        public static DotnetRuntime DotnetRuntime;
        public static bool TinyStandardGenerationMode;
        public static bool KeepLinkTimeAttributes;
        public static bool EnableDebugger;
        public static bool EnableImprovedReflection;
        public static bool EnableEngineModuleStripping;
        public static string EngineModulesAssetFile;
        public static EngineStrippingFlags[] EngineStrippingFlag;
        public static Feature[] EnableFeature;
        public static Feature[] EnableFeatureForCore;
        public static Feature[] EnableFeatureForUnity;
        public static Feature[] EnableFeatureForUser;
        /// <summary>
        /// An empty value counts as not given: the context then sets its DiagnosticsOutputDirectory
        /// to null.
        /// </summary>
        public static string DiagnosticsOutputDirectory;
        public static bool Devirtualize;
        public static bool Silent;
    }
}
