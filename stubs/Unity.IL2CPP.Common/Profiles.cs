// Stand-in for the engine's IL2CPP common library (runtime profiles), written from this project's
// calls: the .NET profiles a player can target, found by name for the start, and the runtimes.
using System;

namespace Unity.IL2CPP.Common.Profiles
{
    public enum DotnetRuntime
    {
        Mono,
        Il2Cpp
    }

    public class RuntimeProfile
    {
        public RuntimeProfile(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class UnityTinyProfile : RuntimeProfile
    {
        public UnityTinyProfile() : base("unitytiny")
        {
        }
    }

    public static class Profile
    {
        public static readonly RuntimeProfile UnityTiny = new UnityTinyProfile();
        public static readonly RuntimeProfile Default = new RuntimeProfile("unityaot");

        /// <summary>
        /// A null or empty name gives the default profile; an unknown name is an error.
        /// </summary>
        public static RuntimeProfile ForName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return Default;
            foreach (var profile in new[] { UnityTiny, Default })
            {
                if (string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase))
                    return profile;
            }
            throw new ArgumentException($"Unknown dotnet profile `{name}`");
        }
    }
}
