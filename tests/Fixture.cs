using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

// The linker's options are static fields, so tests that run it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    /// <summary>
    /// Compiles small C# sources into assemblies on disk for the tests to link or inspect.
    /// </summary>
    static class Fixture
    {
        static readonly MetadataReference[] RuntimeReferences = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
            .Split(Path.PathSeparator)
            .Where(p => Path.GetDirectoryName(p) == Path.GetDirectoryName(typeof(object).Assembly.Location))
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .ToArray();

        public static string NewDirectory()
        {
            var dir = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes `name`.dll (or .exe) into the directory and returns its path; references are
        /// paths of assemblies compiled before.
        /// </summary>
        public static string Compile(string directory, string name, string source, bool exe = false, params string[] references)
        {
            var compilation = CSharpCompilation.Create(name,
                new[] { CSharpSyntaxTree.ParseText(source) },
                RuntimeReferences.Concat(references.Select(r => MetadataReference.CreateFromFile(r))),
                new CSharpCompilationOptions(exe ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true));
            var path = Path.Combine(directory, name + (exe ? ".exe" : ".dll"));
            var result = compilation.Emit(path);
            Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
            return path;
        }
    }
}
