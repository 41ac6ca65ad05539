// Stand-in for the engine's IL2CPP common library (ConsoleOutput), written from this project's
// calls: the informational writer is the process's standard output.
using System;
using System.IO;

namespace Unity.IL2CPP.Common
{
    public static class ConsoleOutput
    {
        public static TextWriter Info => Console.Out;
    }
}
