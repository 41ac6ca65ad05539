/*
 * Writes every message to standard output whatever its importance, unless the linker runs silent.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            WriteToStdout(message, values);
        }
    }
}
