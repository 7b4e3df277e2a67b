using System.Diagnostics;
using TaskFramework.Constants;

namespace TaskFramework.Core
{
    /// <summary>
    /// Writes the framework's messages to the trace listeners that the host has set up.
    /// </summary>
    public sealed class TaskFrameworkLogger
    {
        public static TaskFrameworkLogger Instance { get; } = new TaskFrameworkLogger();

        private TaskFrameworkLogger()
        {
        }

        public void LogDebug(string message)
        {
            Trace.WriteLine(message, TaskConstants.LoggerName);
        }
    }
}
