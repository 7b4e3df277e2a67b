/*
 * Contract for objects that receive task events through a single callback.
 */
namespace TaskFramework.Core
{
    public interface ITaskListener
    {
        void TaskEventReceived(TaskEvent taskEvent);
    }
}
