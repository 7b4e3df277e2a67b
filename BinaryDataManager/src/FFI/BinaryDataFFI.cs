/*
 * Bridges script-side calls, which pass tables and JS-style function handles, to the binary data
 * manager singleton for locating, downloading, pausing, resuming, cancelling and deleting binary
 * column data. Each public method converts its LuaTable arguments into dictionaries and hands the
 * manager a completion delegate. That delegate packs the outcome into a LuaTable and passes it as
 * the only argument to either the success or the error callback. The private converters at the end
 * translate between tables and dictionaries in both directions, and any exception thrown while
 * invoking a script callback is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using Framework;
using BinaryDataManager.Manager;
using BinaryDataManager.Misc;

namespace BinaryDataManager.FFI
{
    // Inside BinaryDataManager, Exception names the namespace; the catches below mean the system type.
    using Exception = System.Exception;

   /// <summary>
   /// Holds no state apart from the cached manager reference, and every member is static so script
   /// code calls it without an instance.
   /// </summary>
   public class BinaryDataFFI
    {

        /// <summary>
        /// Shared by all methods and overwritten with getInstance() at the start of every public
        /// method, so each call works on the instance returned at that moment.
        /// </summary>
        private static BinaryDataManager.Manager.BinaryDataManager binaryDataManager;

        /// <summary>
        /// Caches the manager when the class is first used; because every public method reassigns
        /// the field, this value only matters until the first call.
        /// </summary>
        static BinaryDataFFI()
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
        }

        /// <summary>
        /// Asks the manager for the local path of the binary value identified by database, table,
        /// column and primary-key table. Success yields a table with a single FilePath entry, and
        /// failure yields the manager's error dictionary converted to a table.
        /// </summary>
        public static void getBinaryDataFilePath(string databaseName, string tableName, string binaryColumnName,
            object pkTableObject, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // The primary-key table is flattened to string keys and string values. A null or
            // non-LuaTable argument becomes null through the as-cast and the converter's null
            // check.
            binaryDataManager.getBinaryDataFilePath(databaseName, tableName, binaryColumnName,
                ConvertLuatableToDictionary(pkTableObject as LuaTable),
                delegate (bool success, string filePath, Dictionary<string, object> error)
                {
                    LuaTable result = new LuaTable();
                    if (success)
                    {
                        // The rewrite below turns every two consecutive backslashes in the path
                        // into three. A null filePath would throw there; the catch logs it and the
                        // success callback is not called.
                        try
                        {
                             // Fix,to handle escpae charecters
                            result.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                            object[] resultObject = { result };
                            // When no success callback is given, the result is dropped without any
                            // log entry.
                            if (successCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - getBinaryDataFilePath]  invoking successCallback ");
                                successCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - getBinaryDataFilePath] Error in invoking successCallback " + e.ToString());
                        }
                    }
                    else
                    {
                        // On failure the table is rebuilt from the error dictionary. This
                        // conversion sits outside the try below, so only the callback invocation
                        // itself is guarded.
                        result = ConvertDictionaryToLuatable(error);
                        object[] resultObject = { result };
                        try
                        {
                            if (errorCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - getBinaryDataFilePath]  invoking errorCallback ");
                                errorCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - getBinaryDataFilePath] Error in invoking errorCallback " + e.ToString());
                        }
                    }
                });
        }

        /// <summary>
        /// Registers a download task for one binary value. The download config table keeps its
        /// values as objects, unlike the primary-key table whose values are stringified. Success
        /// hands back a table holding the BlobID reported by the manager.
        /// </summary>
        public static void CreateTask(string databaseName, string tableName, string binaryColumnName,
            object pkTableObject, object downloadConfigObject, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // Created outside the delegate and captured by it, so the success branch writes BlobID
            // into this table, while the failure branch replaces it with the converted error.
            LuaTable result = new LuaTable();
            binaryDataManager.createTask(databaseName, tableName, binaryColumnName,
                ConvertLuatableToDictionary(pkTableObject as LuaTable),
                ConvertLuatableToDictionaryObject(downloadConfigObject as LuaTable),
                delegate (string blobID, bool success, Dictionary<string, object>
                          error)
                {
                    if (success)
                    {
                        try
                        {
                            result.setTable("BlobID", blobID);
                            object[] resultObject = { result };
                            if (successCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - CreateTask]  invoking successCallback ");
                                successCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - CreateTask] Error in invoking successCallback " + e.ToString());
                        }
                    }
                    else
                    {
                        result = ConvertDictionaryToLuatable(error);
                        object[] resultObject = { result };
                        try
                        {
                            if (errorCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - CreateTask]  invoking errorCallback ");
                                errorCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - CreateTask] Error in invoking errorCallback " + e.ToString());
                        }
                    }
                });
        }

        /// <summary>
        /// Starts the download for a blob id. Success yields BlobID plus FilePath. On failure the
        /// BlobID set below is lost, because the result is replaced by the error table.
        /// </summary>
        public static void StartDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            binaryDataManager.startDownload(blobId,
                 delegate (string blobID, bool success, string filePath, Dictionary<string, object> error)
                 {
                     LuaTable result = new LuaTable();
                     // Set before branching, but it survives only on the success path.
                     result.setTable("BlobID", blobID);
                     if (success)
                     {
                         // Uses the same path rewrite as getBinaryDataFilePath, so each two
                         // consecutive backslashes become three before the path is stored under
                         // FilePath. A null path throws inside this try and is logged instead of
                         // reaching the callback.
                         try
                         {
                             // Fix,to handle escpae charecters
                             result.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                             object[] resultObject = { result };
                             if (successCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - StartDownload]  invoking successCallback ");
                                 successCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - StartDownload] Error in invoking successCallback " + e.ToString());
                         }
                     }
                     else
                     {
                         result = ConvertDictionaryToLuatable(error);
                         object[] resultObject = { result };
                         try
                         {
                             if (errorCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - StartDownload]  invoking errorCallback ");
                                 errorCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - StartDownload] Error in invoking errorCallback " + e.ToString());
                         }
                     }
                 });
        }

        /// <summary>
        /// Pauses the download for a blob id. The manager's output dictionary is not copied into
        /// the result, so success callbacks receive only BlobID.
        /// </summary>
        public static void PauseDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            binaryDataManager.pauseDownload(blobId,
                 delegate (string blobID, bool success, Dictionary<string, object> output,
                           Dictionary<string, object> error)
                 {
                     LuaTable result = new LuaTable();
                     // As in StartDownload, this entry is replaced by the error table on failure.
                     result.setTable("BlobID", blobID);
                     if (success)
                     {
                         try
                         {
                             object[] resultObject = { result };
                             if (successCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - PauseDownload]  invoking successCallback ");
                                 successCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - PauseDownload] Error in invoking successCallback " + e.ToString());
                         }
                     }
                     else
                     {
                         result = ConvertDictionaryToLuatable(error);
                         object[] resultObject = { result };
                         try
                         {
                             if (errorCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - PauseDownload]  invoking errorCallback ");
                                 errorCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - PauseDownload] Error in invoking errorCallback " + e.ToString());
                         }
                     }
                 });
        }

        /// <summary>
        /// Resumes the download for a blob id. The result has the same shape as in StartDownload:
        /// BlobID and FilePath on success, and the error table alone on failure.
        /// </summary>
        public static void ResumeDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            binaryDataManager.resumeDownload(blobId,
                 delegate (string blobID, bool success, string filePath, Dictionary<string, object> error)
                 {
                     LuaTable result = new LuaTable();
                     result.setTable("BlobID", blobID);
                     if (success)
                     {
                         // The path rewrite matches the other path-returning methods. A null path
                         // here is logged by the catch and does not reach the callback.
                         try
                         {
                            // Fix,to handle escpae charecters
                            result.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                             object[] resultObject = { result };
                             if (successCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - resumeDownload]  invoking successCallback ");
                                 successCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - resumeDownload] Error in invoking successCallback " + e.ToString());
                         }
                     }
                     else
                     {
                         result = ConvertDictionaryToLuatable(error);
                         object[] resultObject = { result };
                         try
                         {
                             if (errorCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - resumeDownload]  invoking errorCallback ");
                                 errorCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - resumeDownload] Error in invoking errorCallback " + e.ToString());
                         }
                     }
                 });
        }

        /// <summary>
        /// Exposed as CancelDownload but forwards to the manager's stopDownload. The success
        /// callback receives an empty table, and the blobID reported to the delegate is not passed
        /// on.
        /// </summary>
        public static void CancelDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            binaryDataManager.stopDownload(blobId,
                 delegate (string blobID, bool success, Dictionary<string, object> error)
                 {
                     LuaTable result = new LuaTable();
                     if (success)
                     {
                         try
                         {
                             object[] resultObject = { result };
                             if (successCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - stopDownload]  invoking successCallback ");
                                 successCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - stopDownload] Error in invoking successCallback " + e.ToString());
                         }
                     }
                     else
                     {
                         // The error table is the only payload on failure; no BlobID is added,
                         // unlike the pause and resume results.
                         result = ConvertDictionaryToLuatable(error);
                         object[] resultObject = { result };
                         try
                         {
                             if (errorCallback != null)
                             {
                                 BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - stopDownload]  invoking errorCallback ");
                                 errorCallback.doExecuteClosure(resultObject);
                             }
                         }
                         catch (Exception e)
                         {
                             BinaryLogger.getSharedInstance.LogError("[BinaryFFI - stopDownload] Error in invoking errorCallback " + e.ToString());
                         }
                     }
                 });
        }

        /// <summary>
        /// Forwards directly to the manager and takes no callbacks, so script code gets no result
        /// or error from this call.
        /// </summary>
        public static void ClearBinaryDataManagerState()
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            binaryDataManager.clearBinaryDataManagerState();
        }

        /// <summary>
        /// Deletes the stored binary value for the given row, passing options through with object
        /// values. On success the manager's outputContext dictionary, including nested
        /// dictionaries, becomes the table given to the success callback.
        /// </summary>
        public static void DeleteBinaryObject(string databaseName, string tableName, string binaryColumnName,
            object pkTableObject, object options, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // The initial empty table is always replaced, either by the converted outputContext or
            // by the converted error.
            LuaTable result = new LuaTable();
            binaryDataManager.deleteBinaryObject(databaseName, tableName, binaryColumnName,
                ConvertLuatableToDictionary(pkTableObject as LuaTable), ConvertLuatableToDictionaryObject(options as LuaTable),
                delegate (bool success, Dictionary<string, object> outputContext, Dictionary<string, object> error)
                {
                    if (success)
                    {
                        try
                        {
                            // This conversion sits inside the try. If outputContext is null, the
                            // foreach in the converter throws, the catch logs it, and the success
                            // callback is skipped.
                            result = ConvertDictionaryToLuatable(outputContext);
                            object[] resultObject = { result };
                            if (successCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - DeleteBinaryObject]  invoking successCallback ");
                                successCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - DeleteBinaryObject] Error in invoking successCallback " + e.ToString());
                        }
                    }
                    else
                    {
                        result = ConvertDictionaryToLuatable(error);
                        object[] resultObject = { result };
                        try
                        {
                            if (errorCallback != null)
                            {
                                BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - DeleteBinaryObject]  invoking errorCallback ");
                                errorCallback.doExecuteClosure(resultObject);
                            }
                        }
                        catch (Exception e)
                        {
                            BinaryLogger.getSharedInstance.LogError("[BinaryFFI - DeleteBinaryObject] Error in invoking errorCallback " + e.ToString());
                        }
                    }
                });
        }

        // Converts Dictionary to Luatable, can be used for nested dictionaries
        private static LuaTable ConvertDictionaryToLuatable(Dictionary<string, object> dictionary)
        {
            // A null dictionary makes the foreach throw, and an empty one yields an empty table.
            LuaTable resultLuaTable = new LuaTable();
            foreach (var kvp in dictionary)
            {
                // Values that are Dictionary<string, object> are converted recursively. For
                // example, {code: 5, detail: {msg: x}} becomes a table whose detail entry is
                // itself a table. Any other value, including lists or other dictionary types, is
                // stored as is.
                if (kvp.Value is Dictionary<string, object>)
                {
                    LuaTable	innerLuaTable = ConvertDictionaryToLuatable(kvp.Value as Dictionary<string, object>);
                    resultLuaTable.setTable(kvp.Key, innerLuaTable);
                }
                else
                {
                    resultLuaTable.setTable(kvp.Key, kvp.Value);
                }
            }

            return resultLuaTable;
        }
		///Converting LuaTable to Dictionary<string,string>
         private static Dictionary<string, string> ConvertLuatableToDictionary(LuaTable luatable)
        {
            // Null input maps to null rather than an empty dictionary. This includes a
            // non-LuaTable argument that the callers' as-cast has already turned into null.
            if(luatable == null)
            {
                return null;
            }
            Dictionary<string, string> resultDictionary = new Dictionary<string,string>();
            // Keys and values are both stringified, so a numeric key 1 becomes "1" and a numeric
            // value 42 becomes "42".
            var iter = luatable.getHashEnumerator();
            while (iter.MoveNext())
            {
                // Dictionary.Add throws ArgumentException if two table keys stringify to the same
                // text. A null key or value would throw on ToString. Neither exception is caught
                // here or in the public callers.
                resultDictionary.Add(iter.Key.ToString(), iter.Value.ToString());
            }

            return resultDictionary;
        }

        ///Converting LuaTable to Dictionary<string,object>
        private static Dictionary<string, object> ConvertLuatableToDictionaryObject(LuaTable luatable)
         {
             // Uses the same null handling as ConvertLuatableToDictionary, so an absent config or
             // options table reaches the manager as null.
             if(luatable == null)
             {
                 return null;
             }
             Dictionary<string, object> resultDictionary = new Dictionary<string,object>();
             var iter = luatable.getHashEnumerator();
             while (iter.MoveNext())
             {
                 // Keys are stringified but values keep their runtime type, so a nested LuaTable
                 // stays a LuaTable in the dictionary instead of being converted. Duplicate
                 // stringified keys make Add throw.
                 resultDictionary.Add(iter.Key.ToString(),iter.Value);
             }
             
             return resultDictionary;
         }
    }
}
