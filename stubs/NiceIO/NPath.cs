// Stand-in for the NiceIO path library, written from this project's calls: a path string with the
// few file-system queries that the descriptor directories, the editor data and the loggers use.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public NPath Parent => new NPath(Path.GetDirectoryName(Path.GetFullPath(_path)));

        public NPath Combine(string append) => new NPath(Path.Combine(_path, append));

        public bool Exists() => File.Exists(_path) || Directory.Exists(_path);

        public bool DirectoryExists() => Directory.Exists(_path);

        public string ReadAllText() => File.ReadAllText(_path);

        public override string ToString() => _path;
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
