using System;
using System.Collections.Generic;

namespace TaskFramework.Core
{
    using global::CollectionUtility;
    using global::TaskFramework.Constants;

    /// <summary>
    /// class representing a singletone to TaskQueueManager
    /// </summary>
    internal sealed class TaskQueueManager
    {
        /// <summary>
        /// Created once when the type is first used, so every caller shares the same three
        /// collections.
        /// </summary>
        private static readonly TaskQueueManager instance = new TaskQueueManager();
        /// <summary>
        /// Each task lives in at most one of these three collections at a time, and its
        /// OwningQueueType records which one.
        /// </summary>
        private LinkedList<KSTask> scheduledQueue = null;
        private Dictionary<string, KSTask> inProgressTasksDictionary = null;
        private Dictionary<string, KSTask> markedForCancelDictionary = null;

        /// <summary>
        /// Private constructor
        /// </summary>
        private TaskQueueManager()
        {
            this.scheduledQueue = new LinkedList<KSTask>();
            this.inProgressTasksDictionary = new Dictionary<string, KSTask>();
            this.markedForCancelDictionary = new Dictionary<string, KSTask>();
        }

        /// <summary>
        /// gets the Singleton Instance of the TaskQueueManager class
        /// </summary>
        internal static TaskQueueManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Schedule task on TaskQueueManager
        /// </summary>
        /// <param name="task">Task to be scheduled</param>
        internal void ScheduleTask(KSTask task)
        {
            TaskFrameworkLogger.Instance.LogDebug("Scheduling the task : " + task);
            lock (this.scheduledQueue)
            {
                // A task already waiting is not added twice, but the call still tries to promote
                // the head of the queue.
                if (!this.scheduledQueue.Contains(task))
                {
                    this.scheduledQueue.AddLast(task);
                    task.OwningQueueType = OwningQueueType.Scheduled;
                }
            }
            // Runs outside the lock above; it takes its own locks on the scheduled queue and then
            // the in-progress dictionary.
            this.MoveNextTaskFromScheduledToInProgressQueue();
        }

        /// <summary>
        /// Moves the Head task to the inProgress queue if number of inProgressTasks is less than
        /// maximum number of inProgress tasks
        /// </summary>
        internal void MoveNextTaskFromScheduledToInProgressQueue()
        {
            // Locks are always taken scheduled queue first, then in-progress dictionary, so this
            // order is kept wherever both are held.
            lock (this.scheduledQueue)
            {
                if (this.scheduledQueue.Count > 0)
                {
                    lock (this.inProgressTasksDictionary)
                    {
                        // At most five tasks run at once. Each call promotes at most one task, so
                        // with two free slots only one task moves.
                        if (this.inProgressTasksDictionary.Count < TaskConstants.MaxInProgressTasksCount)
                        {
                            var inProgressTask = this.scheduledQueue.First.Value;
                            TaskFrameworkLogger.Instance.LogDebug("Moving the Executable task : " + inProgressTask + " to inProgress");
                            // The head is removed before execution starts, so the task sits in the
                            // in-progress dictionary when it begins.
                            this.scheduledQueue.RemoveFirst();
                            DictionaryUtil.AddOrUpdateDictionary(this.inProgressTasksDictionary, inProgressTask.ID, inProgressTask);
                            inProgressTask.OwningQueueType = OwningQueueType.InProgress;
                            // Execution starts while both locks are still held.
                            inProgressTask.StartTaskExecution();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marking the scheduled tasks for Cancellation
        /// </summary>
        /// <param name="task">Task to be marked for cancellation</param>
        internal void MarkScheduledTaskForCancellation(KSTask task)
        {
            // The cancel dictionary's lock is taken first, then the scheduled queue's, the same
            // order as in UnmarkTaskForCancellation.
            lock (this.markedForCancelDictionary)
            lock (this.scheduledQueue)
            {
                // Only tasks still waiting can be marked; a task already in progress is left
                // alone.
                if (this.scheduledQueue.Contains(task))
                {
                    TaskFrameworkLogger.Instance.LogDebug("Marking the task : " + task + " for cancellation");
                    this.scheduledQueue.Remove(task);
                    DictionaryUtil.AddOrUpdateDictionary(this.markedForCancelDictionary, task.ID, task);
                    task.OwningQueueType = OwningQueueType.MarkedForCancel;
                }
            }
        }

        /// <summary>
        /// Unmarking the scheduled tasks for Cancellation
        /// </summary>
        /// <param name="task">Task to be unmarked for cancellation</param>
        internal void UnmarkTaskForCancellation(KSTask task)
        {
            lock (this.markedForCancelDictionary)
            {
                // Unmarking puts the task back at the end of the scheduled queue, not at its old
                // position.
                if (this.markedForCancelDictionary.ContainsKey(task.ID))
                {
                    TaskFrameworkLogger.Instance.LogDebug("Un-Marking the task : " + task + " for cancellation");
                    this.markedForCancelDictionary.Remove(task.ID);
                    // Called while the cancel lock is held, so this path holds the cancel
                    // dictionary lock and then the scheduled queue lock.
                    this.ScheduleTask(task);
                }
            }
        }

        /// <summary>
        /// Removes task from the queue that currently owns it
        /// </summary>
        /// <param name="task">task to be removed</param>
        internal void RemoveTaskFromQueueManager(KSTask task)
        {
            TaskFrameworkLogger.Instance.LogDebug("Removing the task : " + task + " from TaskQueueManager");
            // Removal uses the recorded owner, so a task whose OwningQueueType is stale is not
            // found in its real collection.
            switch (task.OwningQueueType)
            {
                case OwningQueueType.InProgress:
                    lock (this.inProgressTasksDictionary)
                    {
                        this.inProgressTasksDictionary.Remove(task.ID);
                    }
                    break;
                case OwningQueueType.MarkedForCancel:
                    lock (this.markedForCancelDictionary)
                    {
                        this.markedForCancelDictionary.Remove(task.ID);
                    }
                    break;
                case OwningQueueType.Scheduled:
                    lock (scheduledQueue)
                    {
                        this.scheduledQueue.Remove(task);
                    }
                    break;
                default:
                    break;
            }
            // Reset even for the default case, so a second call removes nothing.
            task.OwningQueueType = OwningQueueType.None;
        }

    }
}
