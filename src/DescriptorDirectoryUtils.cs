using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public static class DescriptorDirectoryUtils
    {
        public const string RootDirectoryName = "LinkerDescriptors";
        public const string DefaultDirectoryName = "Default";
        public const string AggressiveDirectoryName = "Aggressive";
        public const string MonoDirectoryName = "mono";
        public const string Net45DirectoryName = "45";

        static NPath LinkerExecutableDirectory
        {
            get
            {
                // CodeBase is a URI, so a '#' in the path is parsed as a fragment. For example,
                // ".../C#/linker.dll" gives LocalPath ".../C" and Fragment "#/linker.dll", and
                // appending the fragment rebuilds the full path.
                var uri = new Uri(typeof(LinkerOptions).Assembly.CodeBase);
                var path = uri.LocalPath;
                if (!string.IsNullOrEmpty(uri.Fragment))
                    path += Uri.UnescapeDataString(uri.Fragment);
                // This is the path of the assembly file, so the first Parent is its folder.
                return path.ToNPath();
            }
        }

        // MachineIndependent bundles are layered into /Build/, MachineSpecific bundles are layered into /Build/il2cppbuild
        // so, we have to handle locating the link.xml properly. Use some heuristics to figure out if we've been layered to correct depth.

        public static NPath RootDirectory
        {
            get
            {
                // For example, a file at a/b/c/d/linker.dll gives a/LinkerDescriptors.
                var layered = LinkerExecutableDirectory.Parent.Parent.Parent.Parent.Combine(RootDirectoryName);
                if (layered.DirectoryExists())
                    return layered;
                // The fallback sits two directories higher than the layered guess, and its
                // existence is not checked.
                return layered.Parent.Parent.Parent.Combine(RootDirectoryName);
            }
        }

        internal static NPath DefaultDirectory => RootDirectory.Combine(DefaultDirectoryName);

        static NPath AggressiveDirectory => RootDirectory.Combine(AggressiveDirectoryName);

        public static NPath BaseDirectoryFor(RuleSet rules)
        {
            return rules.UseDefaultDescriptorDirectory() ? DefaultDirectory : AggressiveDirectory;
        }

        public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, RuleSet rules)
        {
            // Tiny uses combined mscorlib, and system
            if (profile is UnityTinyProfile)
                yield break;

            var baseDirectory = BaseDirectoryFor(rules);

            // Directories come most specific first: mono, then "45", then the base directory. The
            // base directory is always yielded, even if it does not exist.
            if (runtime == DotnetRuntime.Mono && baseDirectory.Combine(MonoDirectoryName).DirectoryExists())
            {
                yield return baseDirectory.Combine(MonoDirectoryName);
            }

            if (baseDirectory.Combine(Net45DirectoryName).DirectoryExists())
            {
                yield return baseDirectory.Combine(Net45DirectoryName);
            }

            yield return baseDirectory;
        }
    }
}
