/*
 * Keeps a binary record in the konysyncBLOBSTOREMANAGER table in step with a data table whose
 * blobref_<column> field holds that record's id, and derives a binary's state, local path and
 * bytes on disk from it. Public methods each open a DatabaseHandler by database name and close it
 * in a finally block, while the private helpers work on the connection they are handed. getBlobRef
 * gives the three-way answer (-1 no data row, 0 no reference, otherwise the id) that the create,
 * delete and file-path methods branch on. Every select made through SQLiteUtil.ExecuteSelect is
 * followed by disposing the statement and releasing SQLiteUtil.mutex on each branch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BinaryDataManager.Util;
using BinaryDataManager.Exception;
using BinaryDataManager.Constants;
using BinaryDataManager.Misc;
using SQLitePCL;

namespace BinaryDataManager.Manager
{
    /// <summary>
    /// Holds the necessary utility functions to help in the DownloadTask operation.
    /// </summary>
    public class DownloadTaskUtil
    {
        /// <summary>
        /// Returns the binary meta data such as state, file path, file size and total bytes downloaded
        /// </summary>
        /// <param name="dbname">The database name</param>
        /// <param name="blobId">The unique identifier to represent the binary row</param>
        /// <returns>dictonary containing the binary meta data</returns>
        public static Dictionary<string,string> getMetadataForBinaryDownload(string dbname,string blobId)
        {
            // Only a BinaryDataException raised inside the try is rewrapped as an SQLite execute
            // failure tagged with blobId; other exceptions pass through unchanged, and the handler
            // is closed either way.
            DatabaseHandler databaseHandler = null;
            try
            {
                databaseHandler = new DatabaseHandler(dbname);
                SQLiteConnection sqlite = databaseHandler.getConnection();
                // The blob table is filtered by its id column, so blobId here is the number a data
                // row stores in its blobref_ column.
                Dictionary<string, string> whereClause = new Dictionary<string, string>();
                whereClause.Add("id", blobId);
                return getBinaryMetadata(sqlite,whereClause);
            }
            catch (BinaryDataException e)
            {
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED,e,blobId);
            }
            finally
            {
                if (databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
        }
        /// <summary>
        /// Reads the blob row matching whereClause into filePath, fileSize and state strings plus
        /// TOTAL_BYTES_DOWNLOADED; when no row matches, the dictionary comes back empty, which
        /// getFilePathForBinary tests for with ContainsKey.
        /// </summary>
        private static Dictionary<string,string> getBinaryMetadata(SQLiteConnection sqlite, Dictionary<string, string> whereClause)
        {
            Dictionary<string, string> binaryMeta = new Dictionary<string, string>();
            var statement = SQLiteUtil.ExecuteSelect(sqlite, "konysyncBLOBSTOREMANAGER", null , whereClause);
            if (statement.DataCount != 0)
            {
                binaryMeta.Add("filePath", statement["localPath"]?.ToString());
                binaryMeta.Add("fileSize", statement["size"]?.ToString());
                binaryMeta.Add("state", statement["state"]?.ToString());
                // Doubling every backslash here and halving each pair below cancel out. For
                // example, C:\data\a.bin becomes C:\\data\\a.bin and then C:\data\a.bin again, so
                // FileHandler receives the path as stored.
                string filePath = binaryMeta["filePath"]?.Replace("\\","\\\\");
                // A record accepted for deletion reports 0 bytes downloaded without touching the
                // file system; any other state reports the size FileHandler returns for the local
                // path.
                if (Convert.ToInt32(binaryMeta["state"]) == BinaryConstants.DELETE_ACCEPTED)
                {
                    binaryMeta.Add(BinaryConstants.TOTAL_BYTES_DOWNLOADED, "0");
                }
                else
                {
                    FileHandler fileHandler = new FileHandler(filePath.Replace("\\\\","\\"));
                    long totalBytesDownloaded = fileHandler.getFileSize();
                    binaryMeta.Add(BinaryConstants.TOTAL_BYTES_DOWNLOADED, totalBytesDownloaded.ToString());
                }
            }
            // Runs whether or not a row matched, so the statement is disposed and the shared mutex
            // released on both paths.
            statement.Dispose();
            SQLiteUtil.mutex.ReleaseMutex();
            return binaryMeta;
        }
        /// <summary>
        /// Clears the binary reference in the table and deletes the binary record
        /// </summary>
        /// <param name="dbname">The database name</param>
        /// <param name="tableName">The table name</param>
        /// <param name="binaryColumnName">The binaryColumnName</param>
        /// <param name="blobId">The unique identifier to represent the binary row</param>
        /// <returns>The result of the deletion, 0 if the reference could not be cleared</returns>
        public static int clearBinaryMetadata(string dbname,string tableName,string binaryColumnName,string blobId)
        {
            // Unlinks the data row that points at blobId and then deletes the blob record itself,
            // both on the same connection.
            DatabaseHandler databaseHandler = null;
            SQLiteConnection sqlite = null;
            try
            {
                databaseHandler = new DatabaseHandler(dbname);
                sqlite = databaseHandler.getConnection();
                Dictionary<string, string> pktable = new Dictionary<string, string>();
                // The filter and the new value both use the column name
                // blobref_<binaryColumnName>; for example, photo gives blobref_photo, and the
                // filter matches rows whose reference equals blobId.
                pktable.Add(string.Format("blobref_{0}", binaryColumnName), blobId);
                Dictionary<string, string> valuesToBeUpdated = new Dictionary<string, string>();
                // The literal string NULL is written, which getBlobRef reads back as 0, meaning no
                // binary is referenced.
                valuesToBeUpdated.Add(string.Format("blobref_{0}", binaryColumnName), "NULL");
                // The blob record is deleted only when exactly one data row was unlinked; zero or
                // several updated rows leave it in place, and the method returns 0.
                if (SQLiteUtil.ExecuteUpdate(sqlite, tableName, valuesToBeUpdated, pktable) == 1)
                {
                    Dictionary<string, string> binaryDelPk = new Dictionary<string, string>();
                    binaryDelPk.Add("id", blobId);
                    // The ExecuteDelete count for the blob record with id blobId becomes the
                    // method's result.
                    return SQLiteUtil.ExecuteDelete(sqlite, "konysyncBLOBSTOREMANAGER", binaryDelPk);
                }
                return 0;
            }
            catch (System.Exception e)
            {
                // Unlike getMetadataForBinaryDownload, every exception type is wrapped here,
                // including an existing BinaryDataException.
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e,blobId);
            }
            finally
            {
                if (databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
        }
        /// <summary>
        /// Returns the file path if it is downloaded, otherwise throws an exception
        /// </summary>
        /// <param name="databaseName">The database name</param>
        /// <param name="tableName">The table name</param>
        /// <param name="binaryColumnName">The binaryColumnName</param>
        /// <param name="primaryKeyTable">The primary key combination for the binary record</param>
        /// <returns></returns>
        public static string getFilePathForBinary(string databaseName, string tableName, string binaryColumnName, Dictionary<string, string> primaryKeyTable)
        {
            string filePath = null;
            int blobRef = -1;
            DatabaseHandler databaseHandler = null;
            try
            {
                // The connection used for the lookup is closed in the finally block before
                // getMetadataForBinaryDownload opens a second one by database name.
                databaseHandler = new DatabaseHandler(databaseName);
                blobRef = getBlobRef(databaseHandler.getConnection(), tableName, binaryColumnName,primaryKeyTable);
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil getFilePathForBinary] SQLiteException thrown " + e);
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e,null);
            }
            finally
            {
                if(databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
            BinaryLogger.getSharedInstance.LogInfo("[DownloadTaskUtil getFilePathForBinary] blobRef received " + blobRef);
            // -1 means no data row matched primaryKeyTable, and 0 means the row exists but
            // references no blob record; both end in an exception, so a path is returned only for
            // a linked record.
            if (blobRef == -1)
            {
                BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil getFilePathForBinary] blobref = -1 throwing exception record doesn't exist");
                throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST,$"{ BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST} - {primaryKeyTable}");
            }
            else if(blobRef == 0)
            {
                BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil getFilePathForBinary] blobref = 0 throwing exception binary not downloaded");
                throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION, $"{BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION} Binary File Not Downloaded.", blobRef.ToString());
            }
            BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil getFilePathForBinary] blobref = " + blobRef + " Checking konysyncBLOBSTOREMANAGER");
            // The blob id goes back in as a string to match the id filter; exceptions from this
            // call are not caught here.
            Dictionary<string, string> binaryMeta = getMetadataForBinaryDownload(databaseName, blobRef.ToString());
            BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil getFilePathForBinary] binaryMeta received for blobref " + blobRef + " is " + binaryMeta);
            // The path is handed back only when the blob row exists and its state equals
            // FILE_AVAILABLE; any other state, including DOWNLOAD_STARTED and DELETE_ACCEPTED,
            // goes to the else branch.
            if (binaryMeta.ContainsKey("filePath") && binaryMeta.ContainsKey("state") && Convert.ToInt32(binaryMeta["state"]) == BinaryConstants.FILE_AVAILABLE)
            {
                filePath = binaryMeta["filePath"];
            }
            else
            {
                // When no blob row matches, binaryMeta is empty and the message names no state.
                throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION, $"{BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION} {binaryMeta.GetValueOrDefault("state")}", blobRef.ToString());
            }
            return filePath;
        }
        /// <summary>
        /// Checks for the record for the given primary key in the given binary column.
        /// If the record doesn't exist, null is returned.
        /// If no binary record is referenced yet, a new one is created and referenced from the table.
        /// If a binary record exists and the file is available or its download has started, an exception is raised.
        /// </summary>
        /// <param name="dbname">The database name</param>
        /// <param name="tableName">The table name</param>
        /// <param name="binaryColumnName">The binaryColumnName</param>
        /// <param name="pkTable">The primary key combination of the binary</param>
        /// <returns>The unique identifier for the given primary key and binaryColumnName</returns>
        public static string checkAndCreateDownloadTask(string dbname, string tableName, string binaryColumnName, Dictionary<string, string> pkTable)
        {
            // Returns null when the data row is missing or the blob record cannot be inserted, and
            // throws when the existing record is already downloading or available. Otherwise it
            // returns the blob id as a string.
            DatabaseHandler databaseHandler = null;
            SQLiteConnection sqlite = null;
            try
            {
                databaseHandler = new DatabaseHandler(dbname);
                sqlite = databaseHandler.getConnection();
                int blobRef = getBlobRef(sqlite,tableName,binaryColumnName,pkTable);
                string blobId = null;
                if (blobRef == -1)
                {
                    BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil checkAndCreateDownloadTask] Record doesn't exist in " + tableName + " with pkTable " + pkTable);
                    return blobId;
                }
                if(blobRef == 0)
                {
                    // A data row without a reference gets a new blob record in
                    // DOWNLOAD_NOT_STARTED state; the insert result is used as its id, and -1
                    // signals failure.
                    long Id = createBinaryRecord(sqlite, tableName, binaryColumnName, BinaryConstants.DOWNLOAD_NOT_STARTED);
                    BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndCreateDownloadTask] blobId generated " + Id);
                    if(Id == -1)
                    {
                        BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil checkAndCreateDownloadTask] error in creating a binary record..");
                        return blobId;
                    }                   
                    // The id is narrowed to int to match updateTableWithBlobRef and getBlobRef,
                    // which both handle references as int.
                    blobRef = (int) Id;
                    // The count of updated data rows is only logged, so blobId is returned even if
                    // no row took the reference.
                    int updatedRow = updateTableWithBlobRef(sqlite, tableName, binaryColumnName, blobRef, pkTable);
                    BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndCreateDownloadTask] update table " + tableName+ " with blobReference result " + updatedRow);
                    blobId = blobRef.ToString();
                }
                else
                {
                    blobId = blobRef.ToString();
                    Dictionary<string, string> whereClause = new Dictionary<string, string>();
                    whereClause.Add("id", blobId);
                    // getBinaryState returns -1 when the referenced blob row is absent; in that
                    // case the existing id is still returned.
                    int stateOfBinary = getBinaryState(sqlite,whereClause);
                    BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndCreateDownloadTask] state for binary record is " + BinaryConstants.states[stateOfBinary]);
                    if (stateOfBinary != -1)
                    {
                        // FILE_AVAILABLE and DOWNLOAD_STARTED block a new task; any other state
                        // returns the existing id, so the caller reuses that record.
                        if(stateOfBinary == BinaryConstants.FILE_AVAILABLE || stateOfBinary == BinaryConstants.DOWNLOAD_STARTED)
                        {
                            throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION, $"{BinaryErrorConstants.MSG_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION} {BinaryConstants.states[stateOfBinary]} for id {blobId}",blobId);
                        }
                    }
                }
                return blobId;
            }
            catch (System.Exception e) when (!(e is BinaryDataException))
            {
                // The filter lets a BinaryDataException thrown above reach the caller unchanged;
                // only other exceptions are rewrapped, with no blob id attached.
                BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil checkAndCreateDownloadTask] SQLiteException thrown " + e);
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED,e,null);
            }
            finally
            {
                if (databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
        }

        /// <summary>
        /// Opens and closes its own DatabaseHandler on each call and returns the ExecuteUpdate
        /// count; only a BinaryDataException is rewrapped, and other exceptions pass through.
        /// </summary>
        static int updateRecordInTable(string dbname,string tableName,Dictionary<string,string> valuesToBeUpdated,Dictionary<string,string> whereClause)
        {
            DatabaseHandler databaseHandler = null;
            try
            {
                databaseHandler = new DatabaseHandler(dbname);
                return SQLiteUtil.ExecuteUpdate(databaseHandler.getConnection(), tableName, valuesToBeUpdated, whereClause);
            }
            catch (BinaryDataException e)
            {
                BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil checkAndCreateDownloadTask] SQLiteException thrown " + e);
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, null);
            }
            finally
            {
                if (databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
        }

        /// <summary>
        /// Applies valuesToBeUpdated to the blob record whose id is blobId and returns the number
        /// of rows ExecuteUpdate reports.
        /// </summary>
        public static int updateBinaryMetadata(string dbname, string blobId, Dictionary<string, string> valuesToBeUpdated)
        {
            string tableName = "konysyncBLOBSTOREMANAGER";
            Dictionary<string, string> whereClause = new Dictionary<string, string>();
            whereClause.Add("id", blobId);
            return updateRecordInTable(dbname, tableName, valuesToBeUpdated, whereClause); 
        }
        /// <summary>
        /// Returns the state column parsed as int, or -1 when no blob row matches whereClause.
        /// </summary>
        static int getBinaryState(SQLiteConnection sqlite,Dictionary<string,string> whereClause)
        {
            List<string> columns = new List<string>();
            columns.Add("state");
            var statement = SQLiteUtil.ExecuteSelect(sqlite, "konysyncBLOBSTOREMANAGER", columns , whereClause);
            if (statement.DataCount != 0)
            {
                int state = Convert.ToInt32(statement["state"]?.ToString());
                statement.Dispose();
                SQLiteUtil.mutex.ReleaseMutex();
                return state;
            }
            statement.Dispose();
            SQLiteUtil.mutex.ReleaseMutex();
            return -1;
        }

        /// <summary>
        /// Inserts a blob record for tableName and columnName with size 0 and an empty localPath;
        /// callers take the returned value as the new record's id and treat -1 as failure.
        /// </summary>
        static long createBinaryRecord(SQLiteConnection sqlite,string tableName, string columnName, int state)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("tableName", tableName);
            values.Add("columnName", columnName);
            values.Add("state", state.ToString());
            values.Add("size", "0");
            values.Add("localPath", "");
            return SQLiteUtil.ExecuteInsert(sqlite, "konysyncBLOBSTOREMANAGER", values);
        }

        /// <summary>
        /// Writes blobRef into blobref_&lt;binaryColumnName&gt; of the rows matching pkTable and
        /// returns how many rows changed.
        /// </summary>
        static int updateTableWithBlobRef(SQLiteConnection sqlite,string tableName,string binaryColumnName, int blobRef, Dictionary<string, string> pkTable)
        {
            string blobColumnName = string.Format("blobref_{0}", binaryColumnName);
            Dictionary<string, string> valuesToBeUpdated = new Dictionary<string, string>();
            valuesToBeUpdated.Add(blobColumnName, blobRef.ToString());
            return SQLiteUtil.ExecuteUpdate(sqlite, tableName, valuesToBeUpdated, pkTable);
        }

        /// <summary>
        /// Gives a three-way result: -1 when no row matches pkTable, 0 when the reference column is
        /// null or holds the text NULL, and otherwise the referenced id; for example, a stored
        /// value of 17 returns 17.
        /// </summary>
        static int getBlobRef(SQLiteConnection sqlite,string tableName, string binaryColumnName,Dictionary<string,string> pkTable)
        {
            string blobRef = string.Format("blobref_{0}", binaryColumnName);
            List<string> dataColumns = new List<string>();
            dataColumns.Add(blobRef);
            var statement = SQLiteUtil.ExecuteSelect(sqlite, tableName, dataColumns, pkTable);
            if(statement.DataCount != 0)
            {
                string blobId = statement[blobRef]?.ToString();
                statement.Dispose();
                SQLiteUtil.mutex.ReleaseMutex();
                // The check for the NULL string matches the literal that clearBinaryMetadata
                // writes when it unlinks a row.
                if(blobId == null || blobId.Equals("NULL"))
                {
                    return 0;
                }
                return Convert.ToInt32(blobId);
            }
            statement.Dispose();
            SQLiteUtil.mutex.ReleaseMutex();
            return -1;
          
        }
        public static Dictionary<string, object> checkAndDeleteBinaryObject(string databaseName,string tableName,string binaryColumnName, Dictionary<string, string> primaryKeyTable,Dictionary<string, object> options)
        {
            // Marks the binary behind a data row for deletion and returns BlobID, IsFileDeleted
            // and IsBinaryRecordMarkedForDelete as strings.
            DatabaseHandler databaseHandler = null;
            SQLiteConnection sqlite = null;
            Dictionary<string, object> response = new Dictionary<string, object>();
            bool deleteFile = false;
            // Without this option the local file is kept. A value that is present is parsed with
            // bool.Parse before the try block, so text other than true or false in any case throws
            // FormatException without being wrapped.
            if (options.ContainsKey("shouldDeleteBeforeSyncSession"))
            {
                deleteFile =bool.Parse(options["shouldDeleteBeforeSyncSession"].ToString());
            }
            int blobRef = -1;
            try
            {
                databaseHandler = new DatabaseHandler(databaseName);
                sqlite = databaseHandler.getConnection();
                blobRef = getBlobRef(sqlite, tableName, binaryColumnName, primaryKeyTable);
                if (blobRef == -1)
                {
                    BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil checkAndDeleteBinaryObject] Record doesn't exist in " + tableName + " with pkTable " + primaryKeyTable);
                    throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST,blobRef.ToString());
                }
                else if(blobRef == 0)
                {
                    BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil checkAndDeleteBinaryObject] Binary Object doesn't exist. Creating new record ");
                    // With no reference yet, a record is created already in DELETE_ACCEPTED state
                    // and linked to the row, so the delete is recorded even though nothing was
                    // downloaded.
                    blobRef = (int)createBinaryRecord(sqlite, tableName, binaryColumnName, BinaryConstants.DELETE_ACCEPTED);
                    if(blobRef == -1)
                    {
                        throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED, BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, blobRef.ToString());
                    }
                    updateTableWithBlobRef(sqlite, tableName, binaryColumnName, blobRef, primaryKeyTable);
                    BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndDeleteBinaryObject] update table " + tableName+ " with blobID " + blobRef);
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndDeleteBinaryObject] binary object exists with blod id " + blobRef);
                    Dictionary<string, string> whereClause = new Dictionary<string, string>();
                    whereClause.Add("id", blobRef.ToString());
                    Dictionary<string, string> updateFields = new Dictionary<string, string>();
                    // getBinaryMetadata releases the mutex itself; filePath is read by indexing,
                    // so this branch expects the referenced blob row to exist.
                    Dictionary<string, string> binaryMetadata = getBinaryMetadata(sqlite, whereClause);
                    string filePath = binaryMetadata["filePath"];
                    // The file is deleted before the state update, so an IOException leaves the
                    // record in its previous state and is reported as a file-operation failure.
                    if (deleteFile)
                    {
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndDeleteBinaryObject] deleting the file before sync session at " + filePath);
                        try
                        {
                            FileHandler fileHandler = new FileHandler(filePath);
                            fileHandler.DeleteFile();
                        }
                        catch (System.IO.IOException e)
                        {
                            throw new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED, BinaryErrorConstants.MSG_FILE_OPERATION_FAILED, e, blobRef.ToString());
                        }
                    }
                    BinaryLogger.getSharedInstance.LogTrace("[DownloadTaskUtil checkAndDeleteBinaryObject] updating the filepath also  " + filePath);
                    updateFields.Add("state", BinaryConstants.DELETE_ACCEPTED.ToString());
                    // localPath is rewritten with the value just read, so the stored path is kept
                    // alongside the new state.
                    updateFields.Add("localPath", filePath);
                    SQLiteUtil.ExecuteUpdate(sqlite, "konysyncBLOBSTOREMANAGER", updateFields, whereClause);


                }
            }
            catch (System.Exception e) when (!(e is BinaryDataException))
            {
                // A BinaryDataException from the branches above passes unchanged; other exceptions
                // carry the current blobRef, which is still -1 if the lookup itself threw.
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e,blobRef.ToString());
            }
            finally
            {
                if (databaseHandler != null)
                {
                    databaseHandler.close();
                }
            }
            // The response is built only when no exception escaped; IsFileDeleted echoes the
            // option in every branch, and IsBinaryRecordMarkedForDelete is always True.
            string blobID = blobRef.ToString();
            response.Add("BlobID", blobID);
            response.Add("IsFileDeleted", deleteFile.ToString());
            response.Add("IsBinaryRecordMarkedForDelete", true.ToString());
            return response;
        }
    }
}
