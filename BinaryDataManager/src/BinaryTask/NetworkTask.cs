/*
 * Downloads one binary over HTTP, either as a single 200 response or as a series of 206 range
 * responses, and hands each piece of data to the task framework through the output context.
 * Execute reads settings from the input context, builds the download URL and sends the first
 * request. onHttpResponse handles each reply and calls downloadChunk again while bytes remain, so
 * the chunk loop runs as nested calls on one thread. The byte offset, the known file size and the
 * asterisk flag are shared by the request builder and the response handler, and they carry
 * progress from chunk to chunk. Each failure reported through RaiseError is a BinaryDataException
 * carrying the blob id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaskFramework.Core;
using TaskFramework.Constants;
using Windows.Data.Json;
using System.Text;

using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using BinaryDataManager.Util;
using CollectionUtility;

namespace BinaryDataManager.BinaryTask
{
    public class NetworkTask : KSTask, OnResponseCallback
    {
        /// <summary>
        /// Bytes requested per range. The input context's CHUNK_SIZE replaces it, and a value of 0
        /// or less sends no Range header at all.
        /// </summary>
        private int chunkSize = 1000000;
        /// <summary>
        /// Offset of the next byte to request. It can start from the input context so a download
        /// resumes part way, and it grows by each chunk's length.
        /// </summary>
        private int totalBytesDownloaded = 0;
        /// <summary>
        /// Zero means the total size is not yet known. The first 206 response fills it from
        /// Content-Range unless the server sent an asterisk.
        /// </summary>
        private int totalFileSize = 0;
        private string clientID, sessionID;
        private string url;
        private BinaryAsyncHttpClient httpClient;
        private string blobId, authKey, scopeName, tableName;
        private Dictionary<string, string> pkTable;
        /// <summary>
        /// Request headers sent with every chunk. The Range and auth entries are overwritten in
        /// place before each request.
        /// </summary>
        private Dictionary<string, string> headers;
        /// <summary>
        /// Set when Content-Range reports the total as "*". The loop then runs until the server
        /// returns an empty chunk.
        /// </summary>
        private bool isAsteriskReceived;

        public NetworkTask(string name) : base(name) { }

        public override void Stop()
        {
            // Only marks the task; a request already in flight is not aborted. downloadChunk and
            // onHttpResponse check this state and stop before doing more.
            State = TaskState.Cancelled;
        }

        // unpack the inputContext
        private void unpackInputContext()
        {
            // Copies the entries, but the values themselves, such as the headers and key table
            // dictionaries, are the same objects the caller holds.
            var inputContext = new Dictionary<string, object>(InputContext);
            if (inputContext.ContainsKey(BinaryConstants.CHUNK_SIZE))
            {
                // The chunk size must arrive boxed as a double, as a JSON number would be.
                // Unboxing it straight to int would throw, so it is unboxed to double and then
                // truncated, e.g. 500000.0 becomes 500000.
                chunkSize = (int)(double)inputContext[BinaryConstants.CHUNK_SIZE];
            }
            if (inputContext.ContainsKey(BinaryConstants.TOTAL_BYTES_DOWNLOADED))
            {
                // Unlike the chunk size, these counts must be boxed ints or the cast throws.
                totalBytesDownloaded = (int)inputContext[BinaryConstants.TOTAL_BYTES_DOWNLOADED];
            }
            BinaryLogger.getSharedInstance.LogDebug("Starting download for " + totalBytesDownloaded);
            if (inputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE))
            {
                totalFileSize = (int)inputContext[BinaryConstants.TOTAL_FILE_SIZE];
            }
            if (inputContext.ContainsKey(BinaryConstants.DOWNLOAD_URL))
            {
                url = (string)inputContext[BinaryConstants.DOWNLOAD_URL];
            }
            else
            {
                BinaryLogger.getSharedInstance.LogWarning("Empty URL");
            }
            if (inputContext.ContainsKey(BinaryConstants.LORDEVEL_AUTH_HEADER))
            {
                authKey = inputContext[BinaryConstants.LORDEVEL_AUTH_HEADER].ToString();
            }
            if (inputContext.ContainsKey(BinaryConstants.HEADERS))
            {
                // This is the caller's dictionary itself, so the Range and auth headers added
                // later are written into it.
                headers = (Dictionary<string, string>)inputContext[BinaryConstants.HEADERS];
            }
            if (headers == null)
            {
                headers = new Dictionary<string, string>();
            }
            if (inputContext.ContainsKey(BinaryConstants.BLOB_ID))
            {
                blobId = (string)inputContext[BinaryConstants.BLOB_ID];
            }
            // The client keeps the blob id only for its error log, so it is created after blobId
            // is read. It may be null if the context has no BLOB_ID.
            httpClient = new BinaryAsyncHttpClient(blobId);
            // Mandatory params
            if (inputContext.ContainsKey(BinaryConstants.PRIMARY_KEY_TABLE))
            {
                pkTable = (Dictionary<string, string>)inputContext[BinaryConstants.PRIMARY_KEY_TABLE];
            }
            if (inputContext.ContainsKey(BinaryConstants.TABLE_NAME))
            {
                tableName = (string)inputContext[BinaryConstants.TABLE_NAME];
            }
            if (inputContext.ContainsKey(BinaryConstants.SCOPE_NAME))
            {
                scopeName = (string)inputContext[BinaryConstants.SCOPE_NAME];
            }
            if (inputContext.ContainsKey(BinaryConstants.SESSION_ID))
            {
                sessionID = (string)inputContext[BinaryConstants.SESSION_ID];
            }
            if (inputContext.ContainsKey(BinaryConstants.CLIENT_ID))
            {
                clientID = (string)inputContext[BinaryConstants.CLIENT_ID];
            }
            // Must run last, since the URL is built from the base URL, scope, table, key table and
            // ids read above.
            createDownloadBinaryURL();
        }

        private void downloadChunk()
        {
            // Checked before every chunk, so a Cancelled, Paused or Errored state set between
            // chunks ends the loop without sending another request.
            if (isTaskInterrupted())
            {
                BinaryLogger.getSharedInstance.LogWarning("[NetworkTask downloadChunk] State is " + State
                    + ". Next request will not be processed for blobId " + blobId);
                return;
            }
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask downloadChunk] Starting download for the chunk..");
            // The Range header is recomputed from the current offset before every chunk. The auth
            // header is reapplied; a null authKey stays in the dictionary, but SetHeaders does not
            // send it.
            setRangeRequestHeader();
            setAuthKeyRequestHeader();
            // A new request message is built for each chunk, since HttpClient will not send the
            // same request message twice.
            httpClient.CreateRequest(url, "get", null);
            httpClient.SetHeaders(headers);
            httpClient.SendRequest();
            // Reads the whole body now. SendRequest cleared the cached bytes, so the GetResponse
            // calls in onHttpResponse return this same array.
            httpClient.GetResponse();
            // Handled synchronously on this thread. For a partial response, onHttpResponse calls
            // back into downloadChunk, so each further chunk adds one level of nesting.
            onHttpResponse();
        }

        private bool isTaskInterrupted()
        {
            // Ended and any other state let the download continue; only these three stop it.
            return State == TaskState.Errored || State == TaskState.Cancelled || State == TaskState.Paused;
        }

        // Binary Download URL builder
        private void createDownloadBinaryURL()
        {
            // Example: base "B/", scope "S" and table "T" give "B/S/T/binary?type=bytes". A null
            // base URL formats as an empty string.
            url = string.Format("{0}{1}/{2}/binary?type=bytes", url, scopeName, tableName);
            if (pkTable != null && pkTable.Count > 0)
            {
                foreach (string key in pkTable.Keys)
                {
                    // Keys and values are appended URL-encoded, in the dictionary's enumeration
                    // order.
                    url = string.Format("{0}&{1}={2}", url, Uri.EscapeDataString(key), Uri.EscapeDataString(pkTable[key]));
                }
            }
            if (clientID != null)
            {
                BinaryLogger.getSharedInstance.LogDebug("[NetworkTask createDownloadBinaryURL] adding client id " + clientID);
                url = string.Format("{0}&{1}={2}", url, "clientid", clientID);
            }
            if (sessionID != null)
            {
                BinaryLogger.getSharedInstance.LogDebug("[NetworkTask createDownloadBinaryURL] adding konysyncsessionid");
                url = string.Format("{0}&{1}={2}", url, "konysyncsessionid", sessionID);
            }
            // The session id is masked as *** in the trace log by replacing every occurrence of it
            // in the URL.
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask createDownloadBinaryURL] URL formed for binary download "
                + (string.IsNullOrEmpty(sessionID) ? url : url.Replace(sessionID, "***")));
        }

        private void setAuthKeyRequestHeader()
        {
            DictionaryUtil.AddOrUpdateDictionary(headers, BinaryConstants.LORDEVEL_AUTH_HEADER, authKey);
        }

        private void setRangeRequestHeader()
        {
            if (chunkSize > 0)
            {
                int rangeStart = totalBytesDownloaded;
                // Range ends are inclusive, so a chunk of 1000000 bytes from offset 0 asks for
                // bytes 0-999999.
                int rangeEnd = totalBytesDownloaded + chunkSize - 1;
                // With a known size of 2500000, the third chunk would end at 2999999; it is cut to
                // 2499999, the last byte of the file. While the size is unknown (0), no cut is
                // made.
                if (totalFileSize > 0 && rangeEnd > totalFileSize)
                {
                    rangeEnd = totalFileSize - 1;
                }
                BinaryLogger.getSharedInstance.LogDebug("Setting range request header to startByte "
                        + rangeStart + " - " + rangeEnd);
                DictionaryUtil.AddOrUpdateDictionary(headers, BinaryConstants.RANGE_HEADER, string.Format(BinaryConstants.RANGE_HEADER_VALUE, rangeStart, rangeEnd));
            }
        }
        /// <summary>
        /// All chunks are fetched before Execute returns, since each response triggers the next
        /// request from inside onHttpResponse.
        /// </summary>
        public override void Execute()
        {
            BinaryLogger.getSharedInstance.LogTrace("unpack Input Context..");
            unpackInputContext();
            downloadChunk();
        }

        /// <summary>
        /// Returns an exception only when the body parses as JSON whose "d" object has error set to
        /// true; the message carries its mfcode and msg strings. Any parse or lookup failure is
        /// logged at debug level and gives null, so the body is then treated as file data.
        /// </summary>
        private BinaryDataException isErrorResponse(string s)
        {
            BinaryDataException be = null;
            try
            {
                JsonObject outerResponse = JsonObject.Parse(s).GetNamedObject("d");
                if (outerResponse == null)
                {
                    return null;
                }
                if (outerResponse.GetNamedBoolean("error"))
                {
                    be = new BinaryDataException(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED,
                        string.Format("{0} due to mfcode - {1} - {2}", BinaryErrorConstants.MSG_BINARY_DOWNLOAD_FAILED,
                        outerResponse.GetNamedString("mfcode"),
                        outerResponse.GetNamedString("msg")), blobId);
                }
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogDebug(e.StackTrace);
            }
            return be;
        }

        private void updateDownloadedBytes(int downloadedBytes)
        {
            // A plain int sum, so offsets and sizes are limited to the int range.
            totalBytesDownloaded = totalBytesDownloaded + downloadedBytes;
            BinaryLogger.getSharedInstance.LogInfo("[NetworkTask] totalBytesDownloaded updated to " + totalBytesDownloaded);
        }

        private void populateFileSizeFromHttpResponse(Dictionary<string, string> headers)
        {
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] Populate file size from Http Response..");
            // getResponseHeader looks in both the response and content headers, so Content-Range
            // is found wherever HttpClient files it.
            string rangeHeader = httpClient.getResponseHeader("Content-Range");
            if (null == rangeHeader)
            {
                BinaryDataException be = new BinaryDataException(BinaryErrorConstants.CODE_CONTENT_RANGE_NOT_RECEIVED,
                    BinaryErrorConstants.MSG_CONTENT_RANGE_NOT_RECEIVED, blobId);
                RaiseError(be);
                return;
            }
            // For "bytes 0-999999/2500000", the text after the slash is "2500000". With no slash,
            // IndexOf gives -1 and the whole header value is taken.
            string totalFileSizeString = rangeHeader.Substring(rangeHeader.IndexOf('/') + 1);
            if (totalFileSizeString.Equals(BinaryConstants.ASTERISK))
            {
                isAsteriskReceived = true;
                BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] -> Asterisk Received in Content-Range");
                return;
            }
            // A total that is neither "*" nor a number makes int.Parse throw out of this method.
            totalFileSize = int.Parse(totalFileSizeString);
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] Total File Size calculated is " + totalFileSize);
        }

        public void onHttpResponse()
        {
            // Drops a response that arrives after the task was cancelled, paused or errored while
            // the request was waiting.
            if (isTaskInterrupted())
            {
                BinaryLogger.getSharedInstance.LogWarning("[NetworkTask - onHttpResponse] NetworkTask in " + State + " return!");
                return;
            }
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask onHttpResponse] handling status code " + httpClient.GetStatusCode());
            // The same array that downloadChunk already read, since the body is cached per
            // response.
            byte[] content = httpClient.GetResponse();
            int statusCode = httpClient.GetStatusCode();
            switch (statusCode)
            {
                case 200:
                    string contentType = httpClient.getResponseHeader("content-type");
                    // Error Handling with StatusCode = 200: a JSON body (with or without a charset)
                    // that reads as an error fails the download; any other body is the file.
                    BinaryDataException be = null;
                    if (contentType != null 
                          && contentType.StartsWith("application/json", StringComparison.CurrentCultureIgnoreCase)
                          && (be = isErrorResponse(Encoding.UTF8.GetString(content))) != null)
                    {
                        BinaryLogger.getSharedInstance.LogError("[NetworkTask - onHttpResponse] -> Exception raised" + be);
                        RaiseError(be);
                    }
                    else
                    {
                        if (content != null)
                        {
                            // An empty 200 body is an error only when nothing was downloaded
                            // before. After earlier chunks, it is published as a final empty
                            // piece.
                            if (content.Length == 0
                           && totalBytesDownloaded == 0)
                            {
                                be = new BinaryDataException(BinaryErrorConstants.CODE_EMPTY_BODY_RECEIVED,
                                    string.Format("{0} with status code {1}", BinaryErrorConstants.MSG_EMPTY_BODY_RECEIVED, statusCode), blobId);
                                RaiseError(be);
                                return;
                            }
                        }
                        // A 200 carries the whole file, so the chunk spans offset 0 to the body
                        // length, and the total size reported is the body length itself.
                        Chunk dataChunk = new Chunk(content, 0, content.Length);
                        BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Size of total file downloaded.. " + httpClient.GetResponse().Length);
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "DataChunk", dataChunk);
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "IsDownloadComplete", true);
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, BinaryConstants.TOTAL_FILE_SIZE, content.Length);
                        // Publishes the output context before the state becomes Ended.
                        TaskContextUpdated();
                        BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] - File Download Complete with status code "
                            + statusCode + "!!");
                        State = TaskState.Ended;
                    }
                    // The client is disposed on every outcome that ends this handler. Only the
                    // static HttpClient inside it lives on, so later requests still work.
                    httpClient.Dispose();
                    break;
                case 206:
                    // The size is looked up only on the first partial response. Later chunks skip
                    // this once totalFileSize is set or the asterisk flag is up.
                    if (totalFileSize == 0
                        && !isAsteriskReceived)
                    {
                        populateFileSizeFromHttpResponse(headers);
                        // Without a Content-Range the task has errored, and nothing more is done.
                        if (State == TaskState.Errored)
                        {
                            httpClient.Dispose();
                            break;
                        }
                    }
                    BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Size of the chunk data downloaded... " + content.Length);
                    // Offsets are absolute in the file. With 1000000 bytes already downloaded, a
                    // chunk of 1000000 bytes spans 1000000 to 2000000.
                    Chunk dataChunk2 = new Chunk(content, totalBytesDownloaded, totalBytesDownloaded + content.Length);
                    DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext,
                            "DataChunk", dataChunk2);
                    DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext,
                            BinaryConstants.TOTAL_FILE_SIZE, totalFileSize);
                    if (content.Length == 0)
                    {
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext,
                            "IsDownloadComplete", true);
                    }
                    updateDownloadedBytes(content.Length);
                    // Each chunk is published before the next request is sent. The DataChunk entry
                    // holds one chunk at a time and is overwritten by the next.
                    TaskContextUpdated();
                    if (isAsteriskReceived == true
                            && content.Length != 0)
                    {
                        BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File not completely downloaded..Calling download Chunk");
                        // The nested call handles the remaining chunks and disposes the client
                        // when they end, so this frame returns at once.
                        downloadChunk();
                        return;
                    }
                    // With a known size, the loop stops once the downloaded count reaches it or the
                    // server returns an empty chunk; a short chunk just starts the next range at the
                    // new offset.
                    if (isAsteriskReceived == false
                            && content.Length != 0
                            && totalBytesDownloaded < totalFileSize)
                    {
                        // With a size of 2500000 and chunks of 1000000, 1000000 and 500000 bytes,
                        // the count reaches 2500000 after the third chunk and the loop stops.
                        BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File not completely downloaded..Calling download Chunk");
                        downloadChunk();
                        return;
                    }
                    BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File Download Complete..");
                    // set state to completed to receive call from state machine                        
                    State = TaskState.Ended;
                    httpClient.Dispose();
                    break;
                case 0:
                    // raise error exception
                    string msg = httpClient.ResponseMessage.ReasonPhrase;
                    BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Status Code " + statusCode + " -> Throwable error " + msg);
                    BinaryDataException be1 = new BinaryDataException(BinaryErrorConstants.CODE_FAILED_TO_CONNECT_TO_SERVER,
                        string.Format("{0} {1}", BinaryErrorConstants.MSG_FAILED_TO_CONNECT_TO_SERVER, msg), blobId);
                    RaiseError(be1);
                    httpClient.Dispose();
                    break;
                default:
                    // raise error 
                    BinaryLogger.getSharedInstance.LogError("[NetworkTask - onHttpResponse] Status Code -> " + statusCode + " Throwable error " + httpClient.ResponseMessage.ReasonPhrase);
                    // Any status other than 200, 206 or 0 fails the download, with the status code
                    // in the message.
                    BinaryDataException be2 = new BinaryDataException(BinaryErrorConstants.CODE_HTTP_REQUEST_FAILED,
                        string.Format("{0} with status code {1}", BinaryErrorConstants.MSG_HTTP_REQUEST_FAILED, statusCode), blobId);
                    RaiseError(be2);
                    httpClient.Dispose();
                    break;
            }
        }
    }
}
