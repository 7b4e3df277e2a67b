/*
 * Keeps one process-wide manager that creates, queues, starts, pauses, stops and deletes binary
 * downloads, each keyed by a blob id that DownloadTaskUtil resolves from a database, table, column
 * and primary-key set. A task must first be registered through createTask, which builds its input
 * context. startDownload or resumeDownload then loads stored progress into that context, puts the
 * task in the scheduled queue, and moves it to the in-progress queue while fewer than
 * MAX_PARALLEL_DOWNLOADS are running. Running tasks report back through TaskEventReceived, which
 * records the outcome in the binary metadata, calls the handler stored for that blob and hands the
 * freed slot to the oldest scheduled task. The public mutating methods and the event callback lock
 * the instance, calls into a task are made with that lock let go, and outcomes reach callers
 * through handler delegates rather than return values.
 */
using BinaryDataManager.BinaryTask;
using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using BinaryDataManager.Util;
using CollectionUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskFramework.Constants;
using TaskFramework.Core;
using Task = System.Threading.Tasks.Task;

namespace BinaryDataManager.Manager
{
    public partial class BinaryDataManager : ITaskListener
    {

        /// <summary>
        /// Tasks waiting for a free slot. New entries go to the front and startNextDownloadTask
        /// takes from the back, so the oldest waiting task is tried first.
        /// </summary>
        private LinkedList<DownloadTask> scheduledQueue;
        /// <summary>
        /// Tasks that have been started and not yet finished, paused or stopped. Its count is
        /// compared with MAX_PARALLEL_DOWNLOADS to decide whether another task may start.
        /// </summary>
        private LinkedList<DownloadTask> inProgressQueue;
        /// <summary>
        /// Holds a task only between moveTaskToFinishedQueue and postProcess, which removes it
        /// again, so it is normally empty outside an event callback.
        /// </summary>
        private LinkedList<DownloadTask> finishedQueue;
        /// <summary>
        /// Completion handlers by blob id, stored by startDownload and resumeDownload and taken out
        /// by postProcess; a second start for the same blob replaces the earlier handler.
        /// </summary>
        private Dictionary<string, BinaryDataHandler.onDownloadComplete> downloadCompleteHandlers;
        /// <summary>
        /// Pause handlers by blob id, stored by pauseDownload just before the task is paused and
        /// taken out by handlePauseEvent.
        /// </summary>
        private Dictionary<string, BinaryDataHandler.onDownloadPaused> downloadPauseHandlers;
        /// <summary>
        /// Cancel handlers by blob id, stored by stopDownload and taken out by handleStopEvent or
        /// by the failure path of stopDownload.
        /// </summary>
        private Dictionary<string, BinaryDataHandler.onDownloadCancelled> downloadCancelHandlers;
        /// <summary>
        /// Every task known to the manager, by blob id. createTask adds or reuses entries,
        /// handleStopEvent and deleteBinaryObject remove them, and clearBinaryDataManagerState
        /// empties the map; finished tasks stay in it.
        /// </summary>
        private Dictionary<string, DownloadTask> tasks;


        /// <summary>
        /// The one shared instance, created lazily by getInstance.
        /// </summary>
        private static BinaryDataManager binaryDataManager = null;
        /// <summary>
        /// Guards only the creation in getInstance. The instance methods marked Synchronized lock
        /// the manager object itself, so this is a separate lock from theirs.
        /// </summary>
        private static Object _syncObj = new Object();

        /// <summary>
        /// Checks and creates under the static lock, so concurrent first calls still end up with a
        /// single instance.
        /// </summary>
        public static BinaryDataManager getInstance()
        {
            lock (_syncObj)
            {
                if(binaryDataManager == null)
                {
                    binaryDataManager = new BinaryDataManager();
                }
                return binaryDataManager;
            }
        }
        /// <summary>
        /// Private, so getInstance is the only way to obtain a manager; all queues and maps start
        /// empty.
        /// </summary>
        private BinaryDataManager()
        {
            scheduledQueue = new LinkedList<DownloadTask>();
            inProgressQueue = new LinkedList<DownloadTask>();
            finishedQueue = new LinkedList<DownloadTask>();
            tasks = new Dictionary<string, DownloadTask>();
            downloadCompleteHandlers = new Dictionary<string, BinaryDataHandler.onDownloadComplete>();
            downloadPauseHandlers = new Dictionary<string, BinaryDataHandler.onDownloadPaused>();
            downloadCancelHandlers = new Dictionary<string, BinaryDataHandler.onDownloadCancelled>();
        }

        /// <summary>
        /// Resets the manager to empty. Running tasks are stopped without their callbacks, and the
        /// three handler maps are not touched, so handlers stored for a blob remain until a later
        /// call for that blob replaces or takes them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void clearBinaryDataManagerState()
        {
            // The map is emptied first. After this no blob id resolves to a task, so later start,
            // pause and stop calls fail until createTask runs again.
            clearTasksMap();
            clearScheduledQueue();
            clearInProgressQueue();
            clearFinishedQueue();
        }

        private void clearTasksMap()
        {
            if (tasks != null)
            {
                tasks.Clear();
            }
        }
        private void clearScheduledQueue()
        {
            if (scheduledQueue != null)
            {
                scheduledQueue.Clear();
            }
        }
        private void clearInProgressQueue()
        {
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager clearInProgressQueue] cancelling all inProgressQueue tasks");

            // Iterates over a snapshot: runUnlocked lets go of the lock for each Stop, another
            // thread may change the live list meanwhile, and a foreach over a list that changes
            // would throw.
            foreach (var inProgressTask in inProgressQueue.ToList())
            {
                // Unsubscribing before Stop means no Cancelled event from this task reaches
                // TaskEventReceived. Clearing state therefore never runs handleStopEvent or a
                // cancel callback for these tasks.
                inProgressTask.UnsubscribeForTaskUpdates(this);

                runUnlocked(inProgressTask.Stop);

            }
            // Cleared only after every task has been stopped, which also drops any entries added
            // while the lock was released.
            if (inProgressQueue != null)
            {
                inProgressQueue.Clear();
            }

        }


        private void clearFinishedQueue()
        {
            if (finishedQueue != null)
            {
                finishedQueue.Clear();
            }
        }


        /// <summary>
        /// Returns at once and does the work on a thread-pool thread through runcreateTask, so the
        /// handler runs later on that thread and two calls may finish in either order.
        /// </summary>
        public void createTask(string dbname, string tableName, string binaryColumnName, Dictionary<string, string> pkTable,
             Dictionary<string, object> downloadConfig, BinaryDataHandler.onCreateTask handler)
        {
            new Task(() =>
            {
                runcreateTask(dbname, tableName, binaryColumnName, pkTable, downloadConfig, handler);
            
            }).Start();
        }

        /// <summary>
        /// Resolves or creates the task for one binary cell and reports its blob id through the
        /// handler. The caller's downloadConfig is written into, and its entries are then copied
        /// into a new dictionary for the task, so later changes to the caller's dictionary don't
        /// reach the task. Only a BinaryDataException becomes a failure callback.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void runcreateTask(string dbname, string tableName, string binaryColumnName, Dictionary<string, string> pkTable,
             Dictionary<string, object> downloadConfig, BinaryDataHandler.onCreateTask handler)
        {
            try
            {
                // A null blob id is reported as CODE_BINARY_RECORD_DOES_NOT_EXIST through the
                // catch below.
                string blobId = DownloadTaskUtil.checkAndCreateDownloadTask(dbname, tableName, binaryColumnName, pkTable);

                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST,
                           BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST);
                }
                DownloadTask task = null;
                // An existing task for the same blob is reused and gets a new input context,
                // unless it is running. Any other state, including a finished one, is reconfigured
                // in place and set back to NotStarted, so that it can be started again.
                if (tasks.ContainsKey(blobId))
                {
                    BinaryLogger.getSharedInstance.LogDebug("Task for blobId " + blobId + " already exists..");
                    tasks.TryGetValue(blobId, out task);
                    if (task.State == TaskState.Started)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryDataManager createTask] Task State is " + task.State + " Returning!! for blobId " + blobId);
                        throw new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION,
                            BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, blobId);

                    }
                    task.scheduleTaskToStart();
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogInfo("creating download task for blobid " + blobId);
                    task = new DownloadTask(blobId);
                }

                // Runs for both new and reused tasks, so a reused task always gets the current
                // database, table, column, keys and file path.
                setDownloadConfig(downloadConfig, dbname, tableName, binaryColumnName, pkTable, blobId);

                // The task gets a fresh dictionary, so progress values that an earlier
                // setMetadataForDownload put into its old context are not carried into this one.
                task.InputContext = new Dictionary<string, object>(downloadConfig);

                // The success callback comes only after the task is in the map, so the blob id it
                // reports can be passed to startDownload at once.
                DictionaryUtil.AddOrUpdateDictionary(tasks, blobId, task);

                invokeCreateTaskHandler(handler, blobId, true, null);
            }
            catch (BinaryDataException bde)
            {
                // The failure callback carries a null blob id.
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                invokeCreateTaskHandler(handler, null, false, errorContext);
            }
        }

        /// <summary>
        /// Writes the six keys the rest of the manager reads back from the input context: blob id,
        /// source database, table, binary column, primary-key table and target file path.
        /// </summary>
        private void setDownloadConfig(Dictionary<string, object> downloadConfig, string dbname, string tableName,
             string binaryColumnName, Dictionary<string, string> pkTable, string blobId)
        {

            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.BLOB_ID, blobId);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.SOURCE_DB, dbname);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.TABLE_NAME, tableName);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.BINARY_COLUMN, binaryColumnName);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.PRIMARY_KEY_TABLE, pkTable);

            // getFilePath throws on a null blob id; runcreateTask has already rejected that case
            // before reaching here.
            string filePath = getFilePath(blobId);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.FILE_PATH, filePath);

        }


        /// <summary>
        /// Looks up the local path for a binary and touches none of the manager's queues or maps,
        /// so it runs without the instance lock. The handler gets (true, path, null) on success, or
        /// (false, null, error) when DownloadTaskUtil throws a BinaryDataException.
        /// </summary>
        public void getBinaryDataFilePath(string databaseName, string tableName, string binaryColumnName, Dictionary<string, string> primaryKeyTable, BinaryDataHandler.onFilePathReceived filePathReceivedHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace(string.Format("[BinaryDataManager getBinaryDataFilePath] - input received databaseName {0} tableName {1}  binaryColumn {2} primary keys {3}",
                    databaseName, tableName, binaryColumnName, primaryKeyTable));
                string filePath = DownloadTaskUtil.getFilePathForBinary(databaseName, tableName, binaryColumnName, primaryKeyTable);

                BinaryLogger.getSharedInstance.LogDebug("[BinaryDataManager getBinaryDataFilePath] filePath from DownloadTaskUtil is " + filePath);

                filePathReceivedHandler(true, filePath, null);
            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] caught exception  " + bde);
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] errorContext received " + errorContext);
                filePathReceivedHandler(false, null, errorContext);
            }

        }

        /// <summary>
        /// Deletes the stored binary through DownloadTaskUtil and, when a deleted blob is reported,
        /// forgets the task for that blob so a later download needs createTask again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void deleteBinaryObject(string databaseName, string tableName, string binaryColumnName, Dictionary<string, string> primaryKeyTable,
            Dictionary<string, object> options, BinaryDataHandler.onBinaryDeleteComplete binaryDeleteCompleteHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace(string.Format("[BinaryDataManager deleteBinaryObject] - input received databaseName {0} tableName {1}  binaryColumn {2} primary keys {3}",
                    databaseName, tableName, binaryColumnName, primaryKeyTable));

                Dictionary<string, object> binaryDeleteSaveResponse = DownloadTaskUtil.checkAndDeleteBinaryObject
                    (databaseName, tableName, binaryColumnName, primaryKeyTable, options);

                // An empty response ends the call without any callback. Otherwise the response
                // must carry a BlobID entry, which names the task to drop.
                if (binaryDeleteSaveResponse.Count > 0)
                {
                    string blobId = binaryDeleteSaveResponse["BlobID"].ToString();
                    // Only the map entry is removed; a task still sitting in a queue and handlers
                    // stored for the blob are left as they are.
                    if (tasks.ContainsKey(blobId))
                    {
                        tasks.Remove(blobId);
                    }
                    
                    // The handler receives the utility's response dictionary as it is.
                    binaryDeleteCompleteHandler(true, binaryDeleteSaveResponse, null);

                }


            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] caught exception  " + bde);
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] errorContext received " + errorContext);
                binaryDeleteCompleteHandler(false, null, errorContext);
            }

        }


        /// <summary>
        /// Builds the download target as PARENT_DIRECTORY_PATH joined with the blob id, so each
        /// blob gets its own file. For a blob id of "42" the result is that directory, a path
        /// separator if it doesn't already end with one, then "42".
        /// </summary>
        private string getFilePath(string blobId)
        {
            if (blobId == null)
            {
                throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED,
                        BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + "for startDownload");

            }
            string filePath = System.IO.Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, blobId);

            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager - getFilePath] File Path for the data persistent task " + filePath);

            return filePath;
        }

        /// <summary>
        /// Copies the stored progress for a blob into the task's input context before a start or
        /// resume: the bytes already downloaded and, when known, the total file size. Both arrive
        /// as strings and are converted to int; for "1048576" the context gets 1048576.
        /// </summary>
        private void setMetadataForDownload(string dbname, string blobId, Dictionary<string, object> inputContext)
        {
            Dictionary<string, string> downloadMetadata = DownloadTaskUtil.getMetadataForBinaryDownload(dbname, blobId);

            try
            {
                int totalBytesDownloaded = Convert.ToInt32(downloadMetadata[BinaryConstants.TOTAL_BYTES_DOWNLOADED]);
                DictionaryUtil.AddOrUpdateDictionary(inputContext, BinaryConstants.TOTAL_BYTES_DOWNLOADED, totalBytesDownloaded);
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager setMetadataForDownload] totalBytesDownloaded so far " + totalBytesDownloaded);
                // A size of "0", or a null string, which Convert.ToInt32 turns into 0, leaves
                // TOTAL_FILE_SIZE untouched, so the context keeps whatever value it had before.
                int fileSize = Convert.ToInt32(downloadMetadata["fileSize"]);
                if (fileSize > 0)
                {
                    DictionaryUtil.AddOrUpdateDictionary(inputContext, BinaryConstants.TOTAL_FILE_SIZE, fileSize);
                    BinaryLogger.getSharedInstance.LogInfo("[BinaryDataManager setMetadataForDownload] totalFileSize is " + fileSize);

                }
            }
            catch (OverflowException e)
            {
                // Sizes and offsets are ints, so a binary of 2 GB or more fails here, through the
                // caller's handler.
                throw new BinaryDataException(BinaryErrorConstants.CODE_GENERIC_BINARY_EXCEPTION,
                    BinaryErrorConstants.MSG_BINARY_GENERIC_EXCEPTION + ": " + e.Message, e, blobId);
            }

        }

        /// <summary>
        /// Calls the create handler only when one was given, so createTask may be used without a
        /// callback.
        /// </summary>
        private void invokeCreateTaskHandler(BinaryDataHandler.onCreateTask handler, string blobId, bool isSuccess, Dictionary<string, object> errorContext)
        {
            if (handler != null)
            {
                handler(blobId, isSuccess, errorContext);
            }
        }

        /// <summary>
        /// Starts a created task, or restarts one that is paused or errored, and stores the handler
        /// that postProcess calls when the download ends. The handler is called directly with a
        /// failure when the id is null, no task exists, loading the stored progress throws a
        /// BinaryDataException, or the task is running or already finished.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void startDownload(string blobId, BinaryDataHandler.onDownloadComplete downloadCompleteHandler)
        {
            try
            {

                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager startDownload] starting download for blobId " + blobId);
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED,
                        BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + " for startDownload");

                }

                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED,
                        BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED + "for id" + blobId, blobId);
                }
                DownloadTask task = tasks[blobId];
                Dictionary<string, object> downloadContext = task.getInputContext();
                string dbname = downloadContext[BinaryConstants.SOURCE_DB].ToString();

                // Progress is loaded before the handler is stored, so a failure here leaves no
                // stored handler behind.
                setMetadataForDownload(dbname, blobId, downloadContext);

                // Stored before executeDownloadTask because a free slot makes the task start
                // inside that call, with the lock let go, and its end event must find this
                // handler.
                DictionaryUtil.AddOrUpdateDictionary(downloadCompleteHandlers, blobId, downloadCompleteHandler);

                executeDownloadTask(blobId, task);

            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager startDownload] Caught BinaryDataException " + bde);
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (downloadCompleteHandler != null)
                {
                    downloadCompleteHandler(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }
            }

        }

        /// <summary>
        /// Same steps as startDownload, differing only in log and error texts. A paused or errored
        /// task restarts with the progress values setMetadataForDownload loads from the stored
        /// metadata.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void resumeDownload(string blobId, BinaryDataHandler.onDownloadComplete downloadCompleteHandler)
        {
            try
            {

                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager resumeDownload] starting download for blobId " + blobId);
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED,
                    BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + "for resumeDownload");

                }

                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED,
                        string.Format("{0} for id {1}", BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED,blobId), blobId);
                }
                DownloadTask task = tasks[blobId];
                Dictionary<string, object> downloadContext = task.getInputContext();
                string dbname = downloadContext[BinaryConstants.SOURCE_DB].ToString();

                setMetadataForDownload(dbname, blobId, downloadContext);


                DictionaryUtil.AddOrUpdateDictionary(downloadCompleteHandlers, blobId, downloadCompleteHandler);

                executeDownloadTask(blobId, task);

            }
            catch (BinaryDataException bde)
            {
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager resumeDownload] Caught BinaryDataException " + bde);
                if (downloadCompleteHandler != null)
                {
                    downloadCompleteHandler(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }

            }
        }

        /// <summary>
        /// Puts a startable task into the scheduled queue and starts it right away if a slot is
        /// free; otherwise it waits there for startNextDownloadTask. A task in any other state
        /// raises CODE_TASK_ALREADY_STARTED_EXCEPTION, which the public caller turns into a failure
        /// callback.
        /// </summary>
        private void executeDownloadTask(string blobId, DownloadTask task)
        {
            if (canTaskBeStarted(task))
            {
                task.scheduleTaskToStart();

                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager executeDownloadTask] good state to start task " + task.State + " for blobId " + blobId);

                // The Contains check keeps a task that is already waiting from being queued or
                // subscribed twice; such a task keeps its old place in the queue.
                if (!scheduledQueue.Contains(task))
                {
                    scheduledQueue.AddFirst(task);
                    task.SubscribeForTaskUpdates(this);
                }

                // With, say, a limit of 2 and two tasks running, this call leaves the task
                // scheduled and returns.
                checkAndStartExecution(task);
            }
            else
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager executeDownloadTask]" + "Task State is " + task.State + " Returning!! for blobId " + blobId);
                throw new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION,
                    BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, blobId);
            }

        }

        private bool canTaskBeStarted(DownloadTask task)
        {
            // Ended, Started and Cancelled are not in this list. A finished or
            // running task is rejected with "already started".
            return task.State == TaskState.NotStarted || task.State == TaskState.Paused || task.State == TaskState.Errored;
        }

        /// <summary>
        /// Pauses a running task. The result reaches the handler later, through the Paused event
        /// and handlePauseEvent. A null id, an unknown blob or a task in any state other than
        /// Started fails straight to the handler.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void pauseDownload(string blobId, BinaryDataHandler.onDownloadPaused pauseDownloadHandler)
        {
            try
            {
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED,
                        string.Format("{0} for pauseDownload", BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED));
                }

                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(
                        BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST,
                        string.Format("{0} for pauseDownload", BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED));
                }

                DownloadTask task = tasks[blobId];

                // Only a null value stored in the map reaches this branch, since the key was just
                // checked.
                if (task == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED,
                        string.Format("{0} for id {1}", BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED, blobId), blobId);
                }
                BinaryLogger.getSharedInstance.LogInfo("[BinaryDataManager pauseDownload] taskState is " + task.State + " blobId " + blobId);

                if (task.State == TaskState.Started)
                {
                    // Stored before Pause so that handlePauseEvent, which reads the handler with
                    // the indexer, finds it.
                    DictionaryUtil.AddOrUpdateDictionary(downloadPauseHandlers, blobId, pauseDownloadHandler);
                    runUnlocked(task.Pause);
                    // The task is taken out of the in-progress queue straight away, so the slot is
                    // free before the Paused event arrives and the next scheduled task takes it.
                    inProgressQueue.Remove(task);
                    startNextDownloadTask();
                }
                else
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION,
                        string.Format("{0} for pauseDownload {1} ", BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION, task.State), blobId);

                }
            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager pauseDownload] - caught exception " + bde);
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (pauseDownloadHandler != null)
                {
                    pauseDownloadHandler(blobId, false, null, errorContext);
                }

            }
        }

        /// <summary>
        /// Cancels a task that is waiting, paused, errored or running. Its partial file and stored
        /// metadata are removed, the task leaves the map, and the cancel handler is told the
        /// result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void stopDownload(string blobId, BinaryDataHandler.onDownloadCancelled downloadCancelHandler)
        {

            DownloadTask task = null;
            // A missing entry leaves task null, which the first check below reports as
            // task-not-created.
            tasks.TryGetValue(blobId, out task);
            try
            {
                if (task == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED,
                        string.Format("{0} for id {1}", BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED, blobId), blobId);
                }

                // The cancel handler is registered before Stop is called, so handleStopEvent can
                // find it when the Cancelled event arrives.
                DictionaryUtil.AddOrUpdateDictionary(downloadCancelHandlers, blobId, downloadCancelHandler);
                if (task.State == TaskState.NotStarted || task.State == TaskState.Paused || task.State == TaskState.Errored)
                {
                    // A task that is not running sends no Cancelled event. It is unscheduled and
                    // unsubscribed, its partial file is removed, and handleStopEvent finishes the
                    // job here.
                    scheduledQueue.Remove(task);
                    task.UnsubscribeForTaskUpdates(this);
                    new FileHandler(task.getInputContext()[BinaryConstants.FILE_PATH].ToString()).DeleteFile();
                    handleStopEvent(task);
                }
                else if (task.State == TaskState.Started)
                {
                    // A task that is still running reports back through a Cancelled event, and
                    // handleStopEvent finishes the job there.
                    runUnlocked(task.Stop);
                    // Removed here because handleStopEvent touches no queue, and removing it now
                    // frees the slot for the next scheduled task at once.
                    inProgressQueue.Remove(task);
                    startNextDownloadTask();
                }
            }
            catch (BinaryDataException bde)
            {
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (downloadCancelHandler != null)
                {
                    downloadCancelHandler(blobId, false, errorContext);
                }
                // On failure the handler has already been told, so the stored entry is dropped to
                // keep a later Cancelled event from calling it a second time.
                downloadCancelHandlers.Remove(blobId);
            }


        }

        /// <summary>
        /// Turns a BinaryDataException into the two-entry dictionary that failure callbacks
        /// receive: "errorCode" from ErrorCode and "errorMessage" from ErrorDomain. A null argument
        /// throws NullReferenceException, which the catch in ProcessErrorContext handles.
        /// </summary>
        private Dictionary<string, object> getErrorContextFromException(BinaryDataException bde)
        {
            Dictionary<string, object> errorContext = new Dictionary<string, object>();
            errorContext.Add("errorCode", bde.ErrorCode);
            errorContext.Add("errorMessage", bde.ErrorDomain);
            return errorContext;
        }

        /// <summary>
        /// Starts the given task only while fewer than MAX_PARALLEL_DOWNLOADS tasks are in
        /// progress; when the in-progress queue is full nothing changes and the task stays
        /// scheduled.
        /// </summary>
        private void checkAndStartExecution(DownloadTask task)
        {
            if (inProgressQueue.Count < BinaryConstants.MAX_PARALLEL_DOWNLOADS)
            {
                // A Paused or Cancelled task is left where it is and nothing starts on this call;
                // startNextDownloadTask looks only at that one back entry.
                if(task.State == TaskState.Paused || task.State == TaskState.Cancelled)
                {
                    BinaryLogger.getSharedInstance.LogDebug("Task is paused. Move aside..");
                    return;
                }

                BinaryLogger.getSharedInstance.LogInfo("InProgress queue has empty slots.. triggering download..");

                // The task given is the one taken off the queue: startNextDownloadTask passes in
                // the last node, the oldest entry, and a start passes in its own task.
                scheduledQueue.Remove(task);
                // Moved to the in-progress queue before Start, so the slot count already includes
                // it when the lock is let go and other calls run.
                inProgressQueue.AddFirst(task);
                runUnlocked(task.Start);
            }
        }

        /// <summary>
        /// Calls into a download with the manager's lock let go. The download reports back through
        /// TaskEventReceived from threads that hold its own lock, so holding ours while it starts,
        /// pauses or stops could deadlock.
        /// </summary>
        private void runUnlocked(Action call)
        {
            // Exit needs the caller to hold the instance lock. Every caller runs inside a method
            // marked Synchronized, which locks this same object.
            System.Threading.Monitor.Exit(this);
            try
            {
                // While the call runs, other threads may enter the manager, so queues and maps
                // read before it may have changed by the time it returns.
                call();
            }
            finally
            {
                // Re-entered in finally, even when the call throws, so the caller's Synchronized
                // method still holds the lock it releases on return.
                System.Threading.Monitor.Enter(this);
            }
        }

        // Downloads report from their own threads, so one event or call is handled at a time.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void TaskEventReceived(TaskEvent taskEvent)
        {

            // The event source must be a DownloadTask; any other task type fails this cast.
            DownloadTask task = (DownloadTask)taskEvent.EventSourceTask;
            // Ended and Errored share one path: leave the in-progress queue, write the final
            // metadata, call the completion handler, then hand the slot to the next scheduled
            // task. Other states, such as Started, are ignored.
            if (isTaskCompleted(taskEvent))
            {
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager taskEventReceived] End state received from task.." + task + " state " + taskEvent.CurrentTaskState);
                moveTaskToFinishedQueue(task);
                // Any end state other than Ended, which means Errored, is
                // saved as a failed download.
                bool isTaskSuccessful = taskEvent.CurrentTaskState == TaskState.Ended;
                postProcess(task, isTaskSuccessful);
                startNextDownloadTask();
            }
            else if (taskEvent.CurrentTaskState == TaskState.Paused)
            {
                // pauseDownload has already freed the in-progress slot, so only the metadata and
                // the callback remain.
                handlePauseEvent(task);
            }
            else if (taskEvent.CurrentTaskState == TaskState.Cancelled)
            {
                // For a stop requested through a running task in stopDownload, the in-progress
                // queue was already updated there.
                handleStopEvent(task);
            }
        }

        /// <summary>
        /// Ended and Errored are the end states that free a slot; Paused and Cancelled take their
        /// own paths.
        /// </summary>
        private bool isTaskCompleted(TaskEvent taskEvent)
        {
            return taskEvent.CurrentTaskState == TaskState.Ended ||
                    taskEvent.CurrentTaskState == TaskState.Errored;
        }

        /// <summary>
        /// Looks only at the last, oldest scheduled task and lets checkAndStartExecution decide
        /// whether it may start. An empty queue does nothing, and one call starts at most one task.
        /// </summary>
        private void startNextDownloadTask()
        {
            if (scheduledQueue.Count > 0)
            {
                DownloadTask nextTask = scheduledQueue.Last();

                BinaryLogger.getSharedInstance.LogDebug("[BinaryDataManager startNextDownloadTask] next task to be started " + nextTask);

                checkAndStartExecution(nextTask);
            }
        }

        /// <summary>
        /// Called only from TaskEventReceived, for Ended or Errored tasks.
        /// </summary>
        private void moveTaskToFinishedQueue(DownloadTask task)
        {
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager taskEventReceived] Task " + task + " moved to finishedQueue ");
            inProgressQueue.Remove(task);
            finishedQueue.AddFirst(task);
        }


        /// <summary>
        /// Finishes a stop for both paths of stopDownload: it reads the blob's identity from the
        /// input context, forgets the task, clears its stored metadata and calls the cancel handler
        /// once. The input context must hold source database, table, column and blob id, all of
        /// which createTask sets.
        /// </summary>
        private void handleStopEvent(DownloadTask task)
        {
            object value;
            task.getInputContext().TryGetValue(BinaryConstants.SOURCE_DB, out value);
            string dbname = value.ToString();
            task.getInputContext().TryGetValue(BinaryConstants.TABLE_NAME, out value);
            string tableName = value.ToString();
            task.getInputContext().TryGetValue(BinaryConstants.BINARY_COLUMN, out value);
            string binaryColumnName = value.ToString();
            task.getInputContext().TryGetValue(BinaryConstants.BLOB_ID, out value);
            string blobId = value.ToString();
            // A stopped task leaves the map, as a deleted one does: a later start for this blob
            // needs createTask again.
            tasks.Remove(blobId);
            BinaryDataHandler.onDownloadCancelled cancelHandler = null;
            downloadCancelHandlers.TryGetValue(blobId, out cancelHandler);
            // The entry is removed before the metadata call, so a failure there still reports once
            // and leaves nothing stored for this blob.
            downloadCancelHandlers.Remove(blobId);
            try
            {
                DownloadTaskUtil.clearBinaryMetadata(dbname, tableName, binaryColumnName, blobId);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (cancelHandler != null)
                {
                    cancelHandler(blobId, false, errorContext);
                }
                return;
            }

            if (cancelHandler != null)
            {
                cancelHandler(blobId, true, null);
            }
        }

        /// <summary>
        /// Reports a finished pause. It stores the paused state with the current path and size,
        /// then tells the handler whether the task recorded errors. A metadata failure is reported
        /// instead, and the method stops there.
        /// </summary>
        private void handlePauseEvent(DownloadTask task)
        {

            string blobId = task.getInputContext()[BinaryConstants.BLOB_ID].ToString();


            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] received pause event from task " + task + " for blobId " + blobId);

            // The indexer requires a handler stored by pauseDownload for this blob; a Paused event
            // without one throws KeyNotFoundException.
            BinaryDataHandler.onDownloadPaused pauseHandler = downloadPauseHandlers[blobId];

            downloadPauseHandlers.Remove(blobId);   //remove from map

            try
            {
                updateBinaryMetadata(task, BinaryConstants.DOWNLOAD_PAUSED);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (pauseHandler != null)
                {
                    pauseHandler(blobId, false, null, errorContext);
                }
                return;
            }
            if (pauseHandler != null)
            {
                // Success means the task's error list, stored under TaskConstants.ErrorContext as
                // a List<Exception>, is empty. The handler then gets the output context, otherwise
                // the whole error context.
                if (((List<System.Exception>)task.ErrorContext[TaskConstants.ErrorContext]).Count == 0)
                {
                    Dictionary<string, object> outputContext = task.OutputContext.GetShallowCopy();
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] Output Context for blobId " + blobId + " is " + outputContext);
                    pauseHandler(blobId, true, outputContext, null);
                }
                else
                {
                    Dictionary<string, object> errorContext = task.ErrorContext.GetShallowCopy();
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] Error Context for blobId " + blobId + " is " + errorContext);
                    pauseHandler(blobId, false, null, errorContext);

                }
            }
        }

        /// <summary>
        /// Writes state, local path and size for a blob through DownloadTaskUtil and returns the
        /// row count. A missing FILE_PATH or TOTAL_FILE_SIZE in the output context falls back to
        /// NULL_FILE_PATH or 0; a size of 5000 is stored as the string "5000". Only a count of 1 is
        /// logged.
        /// </summary>
        private int updateBinaryMetadata(DownloadTask task, int state)
        {
            string blobId = task.InputContext[BinaryConstants.BLOB_ID].ToString();
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager updateBinaryMetadata] update for task " + task + " with state " + state);

            string filePath = BinaryConstants.NULL_FILE_PATH;
            if (task.OutputContext.ContainsKey(BinaryConstants.FILE_PATH))
            {
                filePath = task.OutputContext[BinaryConstants.FILE_PATH].ToString();
            }

            string database = task.InputContext[BinaryConstants.SOURCE_DB].ToString();

            long size = 0;

            if (task.OutputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE))
                size = (int)task.OutputContext[BinaryConstants.TOTAL_FILE_SIZE];


            Dictionary<string, string> newValues = new Dictionary<string, string>();
            newValues.Add("state", state.ToString());
            newValues.Add("localPath", filePath);
            newValues.Add("size", size.ToString());

            int noOfRowsUpdated = DownloadTaskUtil.updateBinaryMetadata(database, blobId, newValues);

            if (noOfRowsUpdated == 1)
            {
                // states is indexed by the state code, so each code passed in must be a valid
                // index there.
                BinaryLogger.getSharedInstance.LogDebug("State of the task with blob id " + blobId + "updated to state " + BinaryConstants.states[state]);

            }

            return noOfRowsUpdated;
        }

        /// <summary>
        /// Handles the end of a download. The metadata state follows the event, FILE_AVAILABLE for
        /// Ended and DOWNLOAD_FAILED otherwise, while the handler's success flag follows the task's
        /// error list, so the two are decided separately.
        /// </summary>
        private void postProcess(DownloadTask task, bool isTaskSuccessful)
        {
            string blobId = task.getInputContext()[BinaryConstants.BLOB_ID].ToString();
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager postProcess] task.. " + task + " with blobId " + blobId);

            int state = isTaskSuccessful ? BinaryConstants.FILE_AVAILABLE : BinaryConstants.DOWNLOAD_FAILED;

            BinaryDataHandler.onDownloadComplete completeHandler = null;
            downloadCompleteHandlers.TryGetValue(blobId, out completeHandler);
            // The handler and the finished-queue entry are taken out before the metadata write, so
            // the handler is called at most once per completion.
            downloadCompleteHandlers.Remove(blobId);
            finishedQueue.Remove(task);

            try
            {
                updateBinaryMetadata(task, state);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<string, object> errorContext = getErrorContextFromException(bde);
                if (completeHandler != null)
                {
                    completeHandler(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }
                return;
            }

            if (completeHandler != null)
            {
                if (((List<System.Exception>)task.ErrorContext[TaskConstants.ErrorContext]).Count == 0)
                {
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager postProcess] outputContext for download " + task.OutputContext);
                    // With no recorded errors, the output context must hold FILE_PATH; that path
                    // is what the caller receives.
                    string filePath = task.OutputContext[BinaryConstants.FILE_PATH].ToString();
                    completeHandler(blobId, true, filePath, null);
                }
                else
                {
                    Dictionary<string, object> errorContext = ProcessErrorContext(task.ErrorContext, blobId);
                    completeHandler(blobId, false, null, errorContext);
                }

            }
        }

        /// <summary>
        /// Reduces a task's error context to the two-entry form, using its first exception, which
        /// is expected to be a BinaryDataException. A missing key gives the generic error. An empty
        /// list, or a first exception of another type, throws inside the try and also ends in the
        /// generic error.
        /// </summary>
        private Dictionary<string, object> ProcessErrorContext(ReadOnlyDictionary<string, object> errorContext, string blobId)
        {
            BinaryLogger.getSharedInstance.LogTrace("Processing task error context to extract binary data exception");
            Dictionary<string, object> exceptionContext = new Dictionary<string, object>();
            try
            {
                if (errorContext.ContainsKey(TaskConstants.ErrorContext))
                {
                    List<System.Exception> exceptionList = (List<System.Exception>)errorContext[TaskConstants.ErrorContext];
                    exceptionContext = getErrorContextFromException((BinaryDataException)
                        exceptionList.FirstOrDefault());
                    if (exceptionContext == null)
                    {
                        BinaryLogger.getSharedInstance.LogWarning("task error context list is empty, giving out generic exception");
                        exceptionContext = getGenericBinaryException(blobId);
                    }
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogWarning("Binary data exception not found in task error context, giving out generic exception");
                    exceptionContext = getGenericBinaryException(blobId);
                }
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogError("Caught Exception while processing task error context : " + e.StackTrace);
                exceptionContext = getGenericBinaryException(blobId);
            }
            return exceptionContext;
        }

        /// <summary>
        /// Builds, without throwing it, a CODE_GENERIC_BINARY_EXCEPTION for the blob and returns
        /// its two-entry form.
        /// </summary>
        private Dictionary<string, object> getGenericBinaryException(string blobId)
        {
            BinaryDataException exception = new BinaryDataException(BinaryErrorConstants.CODE_GENERIC_BINARY_EXCEPTION,
                           BinaryErrorConstants.MSG_BINARY_GENERIC_EXCEPTION, blobId);
            return getErrorContextFromException(exception);
        }

    }
}
