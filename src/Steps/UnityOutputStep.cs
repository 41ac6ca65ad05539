/*
 * Writes, copies and deletes linked assemblies under the file names chosen by GetAssemblyFileName.
 * A Windows metadata assembly is handled together with the .dll of the same name. When it is
 * written or copied, the .dll that sits beside its original module file is copied beside the
 * output if it exists. When it is deleted, that .dll is deleted too.
 */
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker.Steps;
using Unity.Cecil.Awesome;
using Unity.IL2CPP.Common.Profiles;
using AlreTro;
using Unity.Options;

namespace AlreTro.Steps
{
    public class UnityOutputStep : OutputStep
	{
        /// <summary>
        /// Casts the base context, so it assumes the linker was run with a UnityLinkContext.
        /// </summary>
        public UnityLinkContext Context
        {
            get { return (UnityLinkContext)base.Context; }
        }

		protected override void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
		{
			base.WriteAssembly(assembly, directory, writerParameters);
            // The base write happens first, then any companion .dll follows it.
            CopyDllFileIfNeeded(assembly, directory);
		}

		protected override void CopyAssembly(AssemblyDefinition assembly, string directory)
		{
			base.CopyAssembly(assembly, directory);
            CopyDllFileIfNeeded(assembly, directory);
		}

		protected override void DeleteAssembly(AssemblyDefinition assembly, string directory)
		{
            base.DeleteAssembly(assembly, directory);
            // The .dll beside a winmd goes with it; File.Delete ignores a missing file.
            if (assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata)
                File.Delete(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll"));
		}

        private void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory)
        {
            // If we are saving a winmd we need to copy the dll (if it exists) that contains additional files.
            if (assembly.MainModule.MetadataKind != MetadataKind.WindowsMetadata)
                return;

            // The source .dll is looked for next to the module file that was originally loaded,
            // not in the output directory.
            var originalDllFile = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");
            if (!File.Exists(originalDllFile))
                return;
            var targetDllFile = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");
            // Skips the copy when input and output resolve to the same path, for example when
            // linking in place, because copying a file onto itself is not wanted here.
            if (Path.GetFullPath(originalDllFile) == Path.GetFullPath(targetDllFile))
                return;

            // Overwrites a .dll already left in the output directory.
            File.Copy(originalDllFile, targetDllFile, true);
        }

        static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly)
        {
            return new FileInfo(assembly.MainModule.FileName);
        }

        protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            // An assembly named Foo with a Dll module becomes Foo.dll for ECMA-335 metadata and
            // Foo.winmd for any other metadata kind. Every other module kind becomes Foo.exe.
            var extension = ".exe";

            if (assembly.MainModule.Kind == ModuleKind.Dll)
            {
                if (assembly.MainModule.MetadataKind == MetadataKind.Ecma335)
                    extension = ".dll";
                else
                    extension = ".winmd";
            }

            var assemblyFileName = assembly.Name.Name + extension;
            return Path.Combine(directory, assemblyFileName);
        }
    }
}
