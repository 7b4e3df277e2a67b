using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TaskFramework.Core
{
    using global::CollectionUtility;
    using global::TaskFramework.Constants;
    using global::TaskFramework.Exceptions;

    /// <summary>
    /// A unit of work. A task with subtasks is a container that starts them in the order added; a
    /// task without is executable and runs through the TaskQueueManager. Each state change is
    /// reported to the subscribed listeners and to the parent task.
    /// </summary>
    public class KSTask : ITaskListener
    {
        private static int lastId;
        private readonly List<KSTask> subTasks = new List<KSTask>(TaskConstants.CollectionDefaultCapacity);
        private readonly List<ITaskListener> listeners = new List<ITaskListener>();
        private readonly object stateLock = new object();
        private KSTask parentTask;
        private TaskState state = TaskState.NotStarted;
        private Task execution = Task.CompletedTask;

        protected Dictionary<string, object> outputContext;
        protected Dictionary<string, object> errorContext;

        public KSTask(string name)
        {
            Name = name;
            ID = Interlocked.Increment(ref lastId).ToString();
            InputContext = new Dictionary<string, object>();
            ResetContexts();
        }

        public string Name { get; }

        public string ID { get; }

        public Dictionary<string, object> InputContext { get; set; }

        public ReadOnlyDictionary<string, object> OutputContext
        {
            get { return new ReadOnlyDictionary<string, object>(outputContext); }
        }

        public ReadOnlyDictionary<string, object> ErrorContext
        {
            get { return new ReadOnlyDictionary<string, object>(errorContext); }
        }

        internal OwningQueueType OwningQueueType { get; set; }

        private TaskType TaskType
        {
            get { return subTasks.Count > 0 ? TaskType.Container : TaskType.Executable; }
        }

        public TaskState State
        {
            get { return state; }
            set
            {
                TaskState previous;
                lock (stateLock)
                {
                    previous = state;
                    if (previous == value)
                    {
                        return;
                    }
                    state = value;
                }
                // An executable task that is no longer running frees its place in the queue
                // manager, which then promotes the next scheduled task.
                if (value != TaskState.Started && OwningQueueType != OwningQueueType.None)
                {
                    TaskQueueManager.Instance.RemoveTaskFromQueueManager(this);
                    TaskQueueManager.Instance.MoveNextTaskFromScheduledToInProgressQueue();
                }
                RaiseTaskEvent(previous, value);
            }
        }

        /// <summary>
        /// Reports a change of the output context as an event whose previous and current state
        /// are both the current one.
        /// </summary>
        protected void TaskContextUpdated()
        {
            TaskState current = State;
            RaiseTaskEvent(current, current);
        }

        public void AddSubTask(KSTask subTask)
        {
            if (subTask == null)
            {
                throw new InvalidSubtaskException(TaskErrorCodes.TaskInvalidInputErrorCode + ": the subtask is null");
            }
            if (State != TaskState.NotStarted)
            {
                throw new TaskAlreadyStartedException(TaskErrorCodes.TaskAlreadyStartedErrorCode + ": " + Name + " has already started");
            }
            if (subTasks.Count >= TaskConstants.MaxNumberOfSubtasks)
            {
                throw new TooManySubTasksException(TaskErrorCodes.TaskSubtaskMaxSubtasksReachedErrorCode + ": " + Name + " has " + subTasks.Count + " subtasks");
            }
            for (KSTask ancestor = this; ancestor != null; ancestor = ancestor.parentTask)
            {
                if (ancestor == subTask)
                {
                    throw new CyclicParentChildHierarchyException(TaskErrorCodes.TaskSubtaskCyclicParentChildErrorCode + ": " + subTask.Name + " is " + Name + " or one of its ancestors");
                }
            }
            if (subTask.parentTask != null)
            {
                throw new InvalidSubtaskException(TaskErrorCodes.TaskSubtaskMultipleParentsErrorCode + ": " + subTask.Name + " already has a parent");
            }
            subTask.parentTask = this;
            subTasks.Add(subTask);
        }

        public void SubscribeForTaskUpdates(ITaskListener listener)
        {
            lock (listeners)
            {
                if (!listeners.Contains(listener))
                {
                    listeners.Add(listener);
                }
            }
        }

        public void UnsubscribeForTaskUpdates(ITaskListener listener)
        {
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        public void Start()
        {
            ResetContexts();
            if (TaskType == TaskType.Container)
            {
                State = TaskState.Started;
                Execute();
            }
            else
            {
                TaskQueueManager.Instance.ScheduleTask(this);
            }
        }

        /// <summary>
        /// Called by the TaskQueueManager once the task holds one of its slots; the work runs on a
        /// thread-pool thread so the queue's locks are not held while it runs. A task started again
        /// while its last run is still returning runs once that one has returned.
        /// </summary>
        internal void StartTaskExecution()
        {
            State = TaskState.Started;
            execution = execution.ContinueWith(lastRun =>
            {
                try
                {
                    Execute();
                }
                catch (Exception e)
                {
                    RaiseError(e);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Starts each subtask, in the order added, with a copy of this task's input context.
        /// </summary>
        public virtual void Execute()
        {
            foreach (KSTask subTask in subTasks)
            {
                subTask.InputContext = new Dictionary<string, object>(InputContext);
                subTask.Start();
            }
        }

        public virtual void Pause()
        {
            State = TaskState.Paused;
        }

        public virtual void Stop()
        {
            State = TaskState.Cancelled;
        }

        public virtual void TaskEventReceived(TaskEvent taskEvent)
        {
        }

        protected void RaiseError(Exception exception)
        {
            ((List<Exception>)errorContext[TaskConstants.ErrorContext]).Add(exception);
            State = TaskState.Errored;
        }

        protected void HandleTaskError(KSTask task)
        {
            ((List<Exception>)errorContext[TaskConstants.ErrorContext]).AddRange((List<Exception>)task.ErrorContext[TaskConstants.ErrorContext]);
            State = TaskState.Errored;
        }

        private void ResetContexts()
        {
            outputContext = new Dictionary<string, object>();
            errorContext = new Dictionary<string, object>();
            errorContext.Add(TaskConstants.ErrorContext, new List<Exception>());
        }

        private void RaiseTaskEvent(TaskState previous, TaskState current)
        {
            TaskEvent taskEvent = new TaskEvent(this, previous, current,
                new Dictionary<string, object>(outputContext), new Dictionary<string, object>(errorContext));
            ITaskListener[] subscribers;
            lock (listeners)
            {
                subscribers = listeners.ToArray();
            }
            foreach (ITaskListener listener in subscribers)
            {
                listener.TaskEventReceived(taskEvent);
            }
            if (parentTask != null)
            {
                parentTask.TaskEventReceived(taskEvent);
            }
        }
    }
}
