/*
 * Runs the linker end to end. It parses the command line into LinkerOptions and builds a
 * UnityLinkContext from them, which only works in that order since the context copies the options.
 * It then loads each included assembly with the Link action, marks its roots, and runs mark,
 * sweep, optional devirtualize and output steps over the context. Any exception from any stage
 * ends in Main's catch.
 */
using System;
using System.IO;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using Unity.Options;
using AlreTro.Logging;
using AlreTro.Steps;

namespace AlreTro
{
    public static class Program
    {
        /// <summary>
        /// Links the included assemblies into the output directory. Any error prints one line and
        /// gives exit code 1.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                OptionsParser.Parse(typeof(LinkerOptions), args);
                // Checked before the context is built, since its constructor takes Out as the
                // output directory.
                if (LinkerOptions.IncludeAssembly == null || LinkerOptions.Out == null)
                    throw new ArgumentException("--include-assembly and --out are required");

                var context = new UnityLinkContext();
                if (context.DiagnosticsOutputDirectory != null)
                {
                    // CreateDirectory also builds missing parents and does nothing when the
                    // directory exists, so a rerun into the same directory works.
                    Directory.CreateDirectory(context.DiagnosticsOutputDirectory.ToString());
                    context.Logger = new DiagnosticLogger(context);
                }
                else
                    context.Logger = new ConsoleLogger();

                foreach (var path in LinkerOptions.IncludeAssembly)
                {
                    // A wrong path stops the run before anything is written, though assemblies
                    // earlier in the list are already loaded and rooted by then.
                    if (!File.Exists(path))
                        throw new FileNotFoundException($"Missing input assembly : {path}");
                    var assembly = context.Load(path);
                    // Every included assembly is linked, so the sweep may drop whatever the mark
                    // step does not reach from the roots marked next.
                    context.Annotations.SetAction(assembly, AssemblyAction.Link);
                    MarkRoots(context, assembly);
                }

                // Initialized only after every input is loaded and rooted, and before any step
                // runs.
                if (LinkerOptions.EnableEngineModuleStripping)
                    context.EngineStripping.Initialize(context);

                // Order matters: sweep removes what mark left unmarked, devirtualize works on the
                // swept code, and output writes last.
                var pipeline = new Pipeline();
                pipeline.AppendStep(new UnityMarkStep());
                pipeline.AppendStep(new SweepStep());
                if (LinkerOptions.Devirtualize)
                    pipeline.AppendStep(new DevirtualizeStep());
                pipeline.AppendStep(new UnityOutputStep());
                pipeline.Process(context);
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is printed, with no stack trace; bad options, missing files and
                // link failures all give the same exit code.
                Console.Error.WriteLine($"error: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// An executable is rooted at its entry point, a library at every type and member.
        /// </summary>
        static void MarkRoots(UnityLinkContext context, AssemblyDefinition assembly)
        {
            // With an entry point, only that method is a root, even when the assembly also has
            // public types; everything else must be reached from it.
            if (assembly.EntryPoint != null)
            {
                context.Annotations.Mark(assembly.EntryPoint);
                return;
            }

            // Accessors of properties and events are ordinary entries of type.Methods, so the
            // method loop already marks them.
            foreach (var type in assembly.MainModule.AllDefinedTypes())
            {
                context.Annotations.Mark(type);
                foreach (var method in type.Methods)
                    context.Annotations.Mark(method);
                foreach (var field in type.Fields)
                    context.Annotations.Mark(field);
                foreach (var property in type.Properties)
                    context.Annotations.Mark(property);
                foreach (var @event in type.Events)
                    context.Annotations.Mark(@event);
            }
        }
    }
}
