/*
 * Runs one download as two subtasks: a NetworkTask that fetches data and a DataPersistentTask that
 * writes it. Their names are built from this task's name. Execute subscribes the persister to the
 * network task before the framework runs the subtasks, so chunk events reach it. Pause and Stop go
 * only to the network task; the persister learns of the change through its events and ends itself.
 * Under a lock, this task reacts to the persister's Ended or Errored event. It copies the
 * persister's output and maps the network task's state at that moment to its own state.
 */
using System;
using BinaryDataManager.Constants;
using BinaryDataManager.Misc;
using BinaryDataManager.Exception;
using TaskFramework.Core;
using TaskFramework.Constants;
using System.Collections.Generic;

namespace BinaryDataManager.BinaryTask
{
    class DownloadTask : KSTask
    {
        private NetworkTask networkTask;
        private DataPersistentTask dpTask;
        private string networkTaskName;
        private string dpTaskName;
        /// <summary>
        /// Lock object that serializes TaskEventReceived calls.
        /// </summary>
        private object synchronized;

        public DownloadTask(string name) : base(name)
        {

            synchronized = new object();

            // Example: for "d1" the names are "d1_networkTask" and "d1_dataPersistentTask"; the
            // second is later used to recognize the persister's events.
            networkTaskName = String.Format("{0}_{1}",name,"networkTask");
            dpTaskName = String.Format("{0}_{1}",name,"dataPersistentTask");

            networkTask = new NetworkTask(networkTaskName);
            dpTask = new DataPersistentTask(dpTaskName);
  
            try
            {
                base.AddSubTask(dpTask);
                base.AddSubTask(networkTask);
                BinaryLogger.getSharedInstance.LogTrace("[DownloadTask] -> Added networkTask and dataPersistentTasks to the DownloadTask");
            }
            catch (System.Exception e)
            {
                // These four framework exceptions are all reported under one error code with no
                // blob id; any other exception is rethrown.
                if(e is TaskFramework.Exceptions.TaskAlreadyStartedException || 
                e is TaskFramework.Exceptions.TooManySubTasksException ||
                e is TaskFramework.Exceptions.CyclicParentChildHierarchyException || 
                e is TaskFramework.Exceptions.InvalidSubtaskException){
                    BinaryDataException exception= new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION,BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION,e, null);
                    RaiseError(exception);
                }else throw e;
               
            }
        }
        public Dictionary<string,object> getInputContext(){
            return InputContext;
        }

        public override void Execute()
        {
            // Without this subscription the persister would receive no chunks and its loop would
            // wait in Take.
            setUpListeners();
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask execute] - Firing off the Download task.. ");
            base.Execute();
        }

        public override void Pause()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask pause] - Pausing the Download task.. ");
            // The persister then sees Paused, queues its end marker and ends, and
            // handleDownloadTaskEndedEvent maps that to Paused here.
            networkTask.Pause();
        }

        public override void Stop()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask stop] - Stopping the Download task.. ");
            networkTask.Stop();
        }
        private void setUpListeners()
        {

            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask setUpListeners] -> Registering DataPersistentTask as listener to NetworkTask..");
            networkTask.SubscribeForTaskUpdates(dpTask);
        }

        /// <summary>
        /// Events from tasks other than the persister are ignored; names are compared
        /// case-insensitively under the current culture.
        /// </summary>
        public override void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (synchronized)
            {
                if (taskEvent == null)
                {
                    return;
                }
                KSTask task = taskEvent.EventSourceTask;
                if (task.Name.Equals(dpTaskName, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (taskEvent.CurrentTaskState == TaskFramework.Constants.TaskState.Errored)
                    {
                        BinaryLogger.getSharedInstance.LogWarning("[DownloadTask taskEventReceived] DataPersistentTask got errored " + task);
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTask taskEventReceived] Error context is " + errorContext);
                        HandleTaskError(task);
                        return;
                    }
                    if (taskEvent.CurrentTaskState == TaskFramework.Constants.TaskState.Ended)
                    {
                        // The persister's output (path, id, counts) becomes this task's output
                        // before any state change below.
                        outputContext = taskEvent.OutputContext;
                        BinaryLogger.getSharedInstance.LogInfo("[DownloadTask taskEventReceived] DataPersistentTask got ended " + task);
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTask taskEventReceived] Received "+networkTask.State+" state for networktask !!");
                        handleDownloadTaskEndedEvent(taskEvent);
                    }
                }
            }
        }

        /// <summary>
        /// The persister always ends at an end marker, so the network state decides the outcome.
        /// Example: if the network task is Paused, this task becomes Paused rather than Ended.
        /// States not listed leave this task's state unchanged.
        /// </summary>
        void handleDownloadTaskEndedEvent(TaskEvent taskEvent)
        {
            KSTask eventSourceTask = taskEvent.EventSourceTask;
            switch (networkTask.State)
            {
                case TaskFramework.Constants.TaskState.Paused:
                    State = TaskFramework.Constants.TaskState.Paused;
                    break;
                case TaskFramework.Constants.TaskState.Cancelled:
                    State = TaskFramework.Constants.TaskState.Cancelled;
                    break;
                case TaskFramework.Constants.TaskState.Errored:
                    BinaryLogger.getSharedInstance.LogWarning("[DownloadTask taskEventReceived] Error context is " + taskEvent.ErrorContext);
                    HandleTaskError(eventSourceTask);
                    break;
                case TaskFramework.Constants.TaskState.Ended:
                    BinaryLogger.getSharedInstance.LogInfo("[DownloadTask taskEventRecevied] Download Task completed.." + taskEvent.OutputContext);
                    State = TaskFramework.Constants.TaskState.Ended;
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Sets State to the enum's default (zero) value.
        /// </summary>
        public void scheduleTaskToStart()
        {
            State = default(TaskFramework.Constants.TaskState);
        }
    }
}
