/*
 * Builds the linker's context straight from LinkerOptions, so it must be created after the command
 * line is parsed. The constructor copies the output and search directories and the switches, and
 * looks up the profile by name. The factory overrides make the base context build Unity's
 * annotation store and tracer, which the new Annotations and Tracer properties cast back to.
 */
using System.Collections.Generic;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.EngineStripping;

namespace AlreTro
{
    /// <summary>
    /// The link context of this linker: settings taken from LinkerOptions when it is built, and
    /// the engine's annotation store and tracer.
    /// </summary>
    public class UnityLinkContext : LinkContext
    {
        public UnityLinkContext()
        {
            OutputDirectory = LinkerOptions.Out;
            // Null when the option is not given, so it is appended only when present.
            if (LinkerOptions.SearchDirectory != null)
                SearchDirectories.AddRange(LinkerOptions.SearchDirectory);
            DotnetProfile = Profile.ForName(LinkerOptions.DotnetProfile);
            DotnetRuntime = LinkerOptions.DotnetRuntime;
            TinyStandardGenerationMode = LinkerOptions.TinyStandardGenerationMode;
            EnableImprovedReflection = LinkerOptions.EnableImprovedReflection;
            KeepLinkTimeAttributes = LinkerOptions.KeepLinkTimeAttributes;
            EnableDebugger = LinkerOptions.EnableDebugger;
            // An empty string counts as not given; Program then picks the console logger.
            DiagnosticsOutputDirectory = string.IsNullOrEmpty(LinkerOptions.DiagnosticsOutputDirectory)
                ? null
                : LinkerOptions.DiagnosticsOutputDirectory.ToNPath();
        }

        /// <summary>
        /// The cast holds only because CreateTracer returns a UnityTracer; CreateAnnotationStore
        /// backs Annotations the same way.
        /// </summary>
        public new UnityTracer Tracer => (UnityTracer)base.Tracer;

        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;

        public RuntimeProfile DotnetProfile { get; set; }
        public DotnetRuntime DotnetRuntime { get; set; }
        public bool TinyStandardGenerationMode { get; set; }
        public bool EnableImprovedReflection { get; set; }
        public bool KeepLinkTimeAttributes { get; set; }
        public bool EnableDebugger { get; set; }

        /// <summary>
        /// Null when no diagnostics directory was given.
        /// </summary>
        public NPath DiagnosticsOutputDirectory { get; set; }

        /// <summary>
        /// Created with the context but set up only when Program calls Initialize, which it does
        /// just with engine module stripping enabled.
        /// </summary>
        public EngineStrippingSupport EngineStripping { get; } = new EngineStrippingSupport();

        protected override AnnotationStore CreateAnnotationStore() => new UnityAnnotationStore(this);

        protected override Tracer CreateTracer() => new UnityTracer();
    }
}
