using System.Diagnostics;

namespace BinaryDataManager.Misc
{
    /// <summary>
    /// Writes the plug-in's messages, with their level, to the trace listeners that the host has set up.
    /// </summary>
    public sealed class BinaryLogger
    {
        public static BinaryLogger getSharedInstance { get; } = new BinaryLogger();

        private BinaryLogger()
        {
        }

        public void LogTrace(string message) { Trace.WriteLine(message, "BinaryDataManager TRACE"); }

        public void LogDebug(string message) { Trace.WriteLine(message, "BinaryDataManager DEBUG"); }

        public void LogInfo(string message) { Trace.WriteLine(message, "BinaryDataManager INFO"); }

        public void LogWarning(string message) { Trace.WriteLine(message, "BinaryDataManager WARNING"); }

        public void LogError(string message) { Trace.WriteLine(message, "BinaryDataManager ERROR"); }
    }
}
