/*
 * Prints to standard output only those messages whose importance is in a set fixed at
 * construction, and drops all others.
 */
using System.Collections.Generic;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importanceLevelsToInclude;

        /// <summary>
        /// Wraps the single level in a one-element array and passes it to the set constructor.
        /// </summary>
        public FilteredLogger(MessageImportance importanceLevelToInclude)
            : this(new[] { importanceLevelToInclude })
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importanceLevelsToInclude)
        {
            // The levels are copied into a HashSet, so duplicates collapse and later changes to
            // the caller's sequence have no effect. An empty sequence blocks every message.
            _importanceLevelsToInclude = new HashSet<MessageImportance>(importanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (!_importanceLevelsToInclude.Contains(importance))
                return;
            WriteToStdout(message, values);
        }
    }
}
