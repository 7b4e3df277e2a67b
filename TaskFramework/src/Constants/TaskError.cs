/*
 * Integer error codes for task failures, all in the 2100 range, and the name of the domain they
 * belong to.
 */
namespace TaskFramework.Constants
{
    public static class TaskErrorCodes
    {
        public const int TaskInvalidInputErrorCode = 2100;
        public const int TaskAlreadyStartedErrorCode = 2101;
        public const int TaskSubtaskMaxSubtasksReachedErrorCode = 2102;
        public const int TaskSubtaskCyclicDependencyErrorCode = 2103;
        public const int TaskSubtaskCyclicParentChildErrorCode = 2104;
        public const int TaskSubtaskMultipleParentsErrorCode = 2105;
        public const int TaskSubtaskInvalidDependencyErrorCode = 2106;
        /// <summary>
        /// No codes 2107 or 2108 are defined, so the cancellation codes begin at 2109.
        /// </summary>
        public const int TaskCancelErrorCode = 2109;
        public const int TaskCancellationInProgressErrorCode = 2110;
        public const int TaskIsCancelledCannotStartAgainErrorCode = 2111;
    }

    public static class TaskErrorDomains
    {
        public const string TaskErrorDomain = "TaskErrors";
    }
}
