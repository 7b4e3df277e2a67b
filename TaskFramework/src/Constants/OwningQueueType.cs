/*
 * Tells which task queue holds a task, or None when none does.
 */
namespace TaskFramework.Constants
{
    internal enum OwningQueueType
    {
        None,
        Scheduled,
        InProgress,
        MarkedForCancel
    }
}
