/*
 * Appends each message to Messages.log in the context's diagnostics output directory, then echoes
 * it to standard output, whatever its importance.
 */
using System.IO;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        readonly NPath _logFilePath;

        public DiagnosticLogger(UnityLinkContext context)
        {
            _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            // The file is opened in append mode on every call, so existing lines are kept. It is
            // written even when Silent suppresses console output.
            using (var sw = new StreamWriter(_logFilePath.ToString(), true))
            {
                sw.WriteLine(FormatIfNeeded(message, values));
            }

            WriteToStdout(message, values);
        }
    }
}
