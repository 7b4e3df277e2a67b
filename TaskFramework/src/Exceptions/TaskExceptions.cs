namespace TaskFramework.Exceptions
{
    /// <summary>
    /// Thrown by AddSubTask once the parent task has started.
    /// </summary>
    public class TaskAlreadyStartedException : System.Exception
    {
        public TaskAlreadyStartedException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by AddSubTask past TaskConstants.MaxNumberOfSubtasks.
    /// </summary>
    public class TooManySubTasksException : System.Exception
    {
        public TooManySubTasksException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by AddSubTask for the task itself or one of its ancestors.
    /// </summary>
    public class CyclicParentChildHierarchyException : System.Exception
    {
        public CyclicParentChildHierarchyException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by AddSubTask for a null task or one that already has a parent.
    /// </summary>
    public class InvalidSubtaskException : System.Exception
    {
        public InvalidSubtaskException(string message) : base(message) { }
    }
}
