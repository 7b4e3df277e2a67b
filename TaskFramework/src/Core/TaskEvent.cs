using System.Collections.Generic;
using TaskFramework.Constants;

namespace TaskFramework.Core
{
    /// <summary>
    /// One change reported by a task: its state before and after, with copies of its output and
    /// error context taken when the event was raised.
    /// </summary>
    public class TaskEvent
    {
        public TaskEvent(KSTask eventSourceTask, TaskState previousTaskState, TaskState currentTaskState,
            Dictionary<string, object> outputContext, Dictionary<string, object> errorContext)
        {
            EventSourceTask = eventSourceTask;
            PreviousTaskState = previousTaskState;
            CurrentTaskState = currentTaskState;
            OutputContext = outputContext;
            ErrorContext = errorContext;
        }

        public KSTask EventSourceTask { get; }
        public TaskState PreviousTaskState { get; }
        public TaskState CurrentTaskState { get; }
        public Dictionary<string, object> OutputContext { get; }
        public Dictionary<string, object> ErrorContext { get; }
    }
}
