/*
 * Shared limits, default capacity, task context keys and the logger name for the task framework.
 */
namespace TaskFramework.Constants
{
    public static class TaskConstants
    {
        public const int MaxNumberOfSubtasks = 50;
        public const int CollectionDefaultCapacity = 32;
        /// <summary>
        /// TaskQueueManager starts a scheduled task only while fewer than this many are in
        /// progress.
        /// </summary>
        public const int MaxInProgressTasksCount = 5;

        // Task Context Constants
        public const string InputContext = "InputContext";
        public const string OutputContext = "OutputContext";
        public const string ErrorContext = "ErrorContext";

        // Logging related Constants
        public const string LoggerName = "TaskFramework";
    }
}
