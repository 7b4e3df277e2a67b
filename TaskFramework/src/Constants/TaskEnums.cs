namespace TaskFramework.Constants
{
    public enum TaskType
    {
        /// <summary>
        /// Executable tasks are the ones started by the queue manager; Container is the other kind.
        /// </summary>
        Executable,
        Container
    }

    /// <summary>
    /// enum describing the different states a task can be in
    /// </summary>
    public enum TaskState
    {
        /// <summary>
        /// Tasks begin in NotStarted.
        /// </summary>
        NotStarted,
        Started,
        Paused,
        Ended,
        Errored,
        Cancelled
    }
}
