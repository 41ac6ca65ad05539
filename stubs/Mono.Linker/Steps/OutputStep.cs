// Stand-in for the Mono.Linker library, written from this project's calls: the output step writes,
// copies or deletes each assembly in the output directory according to its action.
using System.IO;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Link, Save and the bypass actions are written, Copy is copied from its input file, Delete
    // is deleted from the output directory, Skip is left alone.
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            var directory = Context.OutputDirectory;
            switch (Context.Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                case AssemblyAction.Save:
                case AssemblyAction.AddBypassNGen:
                case AssemblyAction.AddBypassNGenUsed:
                    WriteAssembly(assembly, directory, new WriterParameters());
                    break;
                case AssemblyAction.Copy:
                    CopyAssembly(assembly, directory);
                    break;
                case AssemblyAction.Delete:
                    DeleteAssembly(assembly, directory);
                    break;
            }
        }

        protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            assembly.Write(GetAssemblyFileName(assembly, directory), writerParameters);
        }

        // Copies the input file, unless the target is that same file.
        protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            var source = assembly.MainModule.FileName;
            var target = GetAssemblyFileName(assembly, directory);
            if (Path.GetFullPath(source) != Path.GetFullPath(target))
                File.Copy(source, target, true);
        }

        protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            File.Delete(GetAssemblyFileName(assembly, directory));
        }

        protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            return Path.Combine(directory, assembly.Name.Name + (assembly.MainModule.Kind == ModuleKind.Dll ? ".dll" : ".exe"));
        }
    }
}
