/*
 * Writes downloaded chunks to a file on a background loop, fed by events from a NetworkTask.
 * TaskEventReceived turns each new network output context into a Chunk on a blocking queue, and
 * turns pause, end, cancel and error states into an empty end marker. Execute reads the blob id
 * and file path from the input context, builds the FileHandler, then starts WriteInputChunks on a
 * pool thread, which takes chunks in queue order and writes each through the FileHandler. The loop
 * stops at an end marker taken when nothing else is queued: it either ends the task with its
 * output context or, after cancellation, deletes the file. The queue, the counters and State are
 * shared between the event side and the writer loop.
 */
using System;
using BinaryDataManager.Constants;
using TaskFramework.Core;
using BinaryDataManager.Util;
using BinaryDataManager.Exception;
using System.IO;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BinaryDataManager.Misc;
using TaskFramework.Constants;

namespace BinaryDataManager.BinaryTask
{
    /// <summary>
    /// Acts as both a subscriber to NetworkTask events (the producer side) and the owner of the
    /// writer loop (the consumer side).
    /// </summary>
    public class DataPersistentTask : KSTask
    {
        /// <summary>
        /// Unbounded queue; a chunk whose buffer has zero length is the end marker, not data.
        /// </summary>
        BlockingCollection<Chunk> queue;
        /// <summary>
        /// Last total size reported by NetworkTask, reset to 0 on any chunk event that does not
        /// report it.
        /// </summary>
        int totalFileSize;
        FileHandler fileHandler;
        string filePath;
        string blobId;
        /// <summary>
        /// Sums buffer lengths when chunks are queued, not when they are written, so it can run
        /// ahead of the file.
        /// </summary>
        int totalBytesDownloaded;

        public DataPersistentTask(string name) : base(name)
        {
            queue = new BlockingCollection<Chunk>();
            totalFileSize = 0;
        }

        public override void Execute()
        {
            // The writer loop starts inside unpackInputContext, once fileHandler is assigned there.
            unpackInputContext();
        }

        /// <summary>
        /// The Dictionary indexer throws if BLOB_ID or FILE_PATH is missing, and the casts throw if
        /// either value is not a string. fileHandler must be set before the loop starts, because
        /// the loop uses it.
        /// </summary>
        void unpackInputContext()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - unpackInputContext] Unpacking the input context..");
            var context = new System.Collections.Generic.Dictionary<string,object>(InputContext);
            blobId = (string)context[BinaryConstants.BLOB_ID];
            filePath = (string)context[BinaryConstants.FILE_PATH];
            fileHandler = new FileHandler(filePath);
            // The returned Task is not awaited, so Execute returns once the loop is scheduled.
            DataPersister();
        }

        Task DataPersister()
        {
           return Task.Run(()=>{
               WriteInputChunks();
           });
        }

        /// <summary>
        /// Each write is awaited before the next Take, so chunks reach the file one at a time in
        /// queue order. An IOException raises an error and leaves the loop without calling endTask.
        /// </summary>
        public async void WriteInputChunks()
        {
            BinaryLogger.getSharedInstance.LogTrace(" write into file as long as NetworkTask gives input chunks.");
            try
            {
                while (true)
                {
                    // Blocks until a chunk arrives; pause, end, error and cancellation all queue
                    // an end marker.
                    var chunk = queue.Take();
                    if (!isInputAvailable(chunk))
                    {
                       // A marker with more items behind it is skipped. Example: for the queue [A,
                       // marker, B, marker], the first marker is taken with 2 items left and
                       // skipped, B is written, and the last marker ends the loop.
                       if(queue.Count == 0){
                            BinaryLogger.getSharedInstance.LogTrace("[DataPersisterThread run] isInputAvailable encountered empty chunk! End the download for "+blobId );
                            endTask();
                       break;
                       }
                       continue;
                    }
                    // The chunk is handed to the handler first; WriteToTheFile then writes
                    // whatever was set.
                    fileHandler.SetDataToBeWritten(chunk);

                    try
                    {
                        await fileHandler.WriteToTheFile(true);
                    }
                    catch (IOException e)
                    {
                        BinaryDataException binaryException = new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED, BinaryErrorConstants.MSG_FILE_OPERATION_FAILED +"due to"+ e.Message, e, blobId);
                        RaiseError(binaryException);
                        return;
                    }
                }
                // Reached only after endTask, which leaves a Cancelled task's state alone;
                // clearFileContents then moves it to Ended.
                if(State == TaskFramework.Constants.TaskState.Cancelled){
                    clearFileContents();
                }
            }
            catch (AggregateException e)
            {
                // The exception is reported as an interrupted download rather than a file failure.
                BinaryDataException binaryException = new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_OPERATION_INTERRUPTED, BinaryErrorConstants.MSG_DOWNLOAD_OPERATION_INTERRUPTED+"due to"+ e.Message, e, blobId);
                RaiseError(binaryException);
               
            }
        }

        /// <summary>
        /// Used as the end-of-input marker; isInputAvailable judges it empty by its buffer length
        /// alone.
        /// </summary>
        Chunk getEmptyChunk(){
            return new Chunk(BinaryConstants.EMPTY_BUFFER,0,0);
        }

        /// <summary>
        /// Only events from a NetworkTask are handled. A Started to Started event means the network
        /// task published new output; any other event is treated as a state change.
        /// </summary>
        public override void TaskEventReceived(TaskEvent taskEvent)
        {
            if (taskEvent == null)
            {
                return;
            }

            KSTask task = taskEvent.EventSourceTask;
            if (task is NetworkTask)
            {
                if (isContextChangedEvent(taskEvent))
                {
                    Chunk dataChunk;
                    if(task.OutputContext.ContainsKey("DataChunk")){
                        dataChunk = (Chunk)task.OutputContext["DataChunk"];
                    }else{
                        // With no chunk published, an end marker is queued in its place.
                        dataChunk = getEmptyChunk();
                    }
                    
                    queue.Add(dataChunk);
                    totalBytesDownloaded += dataChunk.getChunkBuffer().Length;
                    BinaryLogger.getSharedInstance.LogDebug("[DataPersistentTask - taskEventReceived] Added chunk with offset " + dataChunk.getOffset() + " to the queue..");
                    if(task.OutputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE)){
                        totalFileSize = (int)task.OutputContext[BinaryConstants.TOTAL_FILE_SIZE];
                    }else{
                        totalFileSize = 0;
                    }
                    bool downloadComplete = false;
                    if(task.OutputContext.ContainsKey("IsDownloadComplete")){
                        downloadComplete = (bool)task.OutputContext["IsDownloadComplete"];
                    }
                    // Example: a total of 1000 and a chunk ending at byte 1000 queue a marker
                    // right after that chunk. If no size was reported (0), a queued empty chunk
                    // with end byte 0 also matches, so a second marker follows it.
                    if (totalFileSize == dataChunk.getEndByte() || downloadComplete)
                    {
                        BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - taskEventReceived] Total file size is downloaded or recevied downloadComplete flag.");
                        queue.Add(getEmptyChunk());
                    }
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogDebug("[DataPersistentTask - taskEventReceived] state received from network task " + taskEvent.CurrentTaskState);
                    // Switches on the network task's current State, which may differ from the
                    // event's state logged above.
                    switch (task.State)
                    {
                        case TaskFramework.Constants.TaskState.Paused:
                        queue.Add(getEmptyChunk());
                            break;
                        case TaskFramework.Constants.TaskState.Ended:
                        queue.Add(getEmptyChunk());
                            break;
                        case TaskFramework.Constants.TaskState.Cancelled:
                        // Cancellation marks this task Cancelled first, then queues an end marker,
                        // so the writer drains what is queued and then clears the file.
                            State = TaskFramework.Constants.TaskState.Cancelled;
                        queue.Add(getEmptyChunk());
                            break;
                        case TaskFramework.Constants.TaskState.Errored:
                            // Copies the network error so this task's own error context carries
                            // the failure, before the end marker lets the writer end this task.
                            errorContext = new System.Collections.Generic.Dictionary<string,object>(taskEvent.ErrorContext);
                        queue.Add(getEmptyChunk());
                            break;
                        // Other states, such as Started, queue nothing.
                        default:
                            break;
                    }
                }

            }
        }
        bool isContextChangedEvent(TaskEvent taskEvent)
        {
            return taskEvent.PreviousTaskState == TaskFramework.Constants.TaskState.Started && taskEvent.CurrentTaskState == TaskFramework.Constants.TaskState.Started;
        }

        /// <summary>
        /// Only the buffer length decides; offsets are not checked.
        /// </summary>
        bool isInputAvailable(Chunk dataChunk)
        {

            if (dataChunk.getChunkBuffer().Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Errored and Cancelled tasks keep their state and publish no output. Otherwise path, id
        /// and both counts are published before State becomes Ended, so a listener reacting to
        /// Ended can read them.
        /// </summary>
        void endTask()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - endTask] Input is no longer available.. Ending dataPersistentTask for blobId "+blobId);

            if (State != TaskFramework.Constants.TaskState.Errored && State != TaskFramework.Constants.TaskState.Cancelled)
            {
                CollectionUtility.DictionaryUtil.AddOrUpdateDictionary(outputContext, BinaryConstants.FILE_PATH, filePath);
                CollectionUtility.DictionaryUtil.AddOrUpdateDictionary(outputContext, BinaryConstants.BLOB_ID, blobId);
                CollectionUtility.DictionaryUtil.AddOrUpdateDictionary(outputContext, BinaryConstants.TOTAL_BYTES_DOWNLOADED, totalBytesDownloaded);
                CollectionUtility.DictionaryUtil.AddOrUpdateDictionary(outputContext, BinaryConstants.TOTAL_FILE_SIZE, totalFileSize);
                State = TaskFramework.Constants.TaskState.Ended;
            }else{
                 BinaryLogger.getSharedInstance.LogWarning("[DataPersistentTask - endTask] received Errored task state. Need not End it again! "+blobId);
            }
            
        }

        /// <summary>
        /// On success only the blob id is published and State moves from Cancelled to Ended. Any
        /// exception, including one from the delete, is raised as a file-operation error.
        /// </summary>
        void clearFileContents()
        {
            try
            {
                fileHandler.DeleteFile();
                CollectionUtility.DictionaryUtil.AddOrUpdateDictionary(outputContext, BinaryConstants.BLOB_ID, blobId);
                State = TaskFramework.Constants.TaskState.Ended;
            }
            catch (System.Exception e)
            {
                var exception = new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED, string.Format("{0} due to {1}",BinaryErrorConstants.MSG_FILE_OPERATION_FAILED, e.Message), e, blobId);
                RaiseError(exception);
            }
        }
    }
}
