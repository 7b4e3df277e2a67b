using System;
using System.IO;

namespace BinaryDataManager.Constants
{
    public static class BinaryConstants
    {
        // Keys of the download config and the tasks' contexts
        public const string BLOB_ID = "BlobID";
        public const string SOURCE_DB = "SourceDB";
        public const string TABLE_NAME = "TableName";
        public const string BINARY_COLUMN = "BinaryColumn";
        public const string PRIMARY_KEY_TABLE = "PrimaryKeyTable";
        public const string FILE_PATH = "FilePath";
        public const string DOWNLOAD_URL = "DownloadURL";
        public const string SCOPE_NAME = "ScopeName";
        public const string CHUNK_SIZE = "ChunkSize";
        public const string HEADERS = "Headers";
        public const string SESSION_ID = "SessionID";
        public const string CLIENT_ID = "ClientID";
        public const string TOTAL_FILE_SIZE = "TotalFileSize";
        public const string TOTAL_BYTES_DOWNLOADED = "TotalBytesDownloaded";
        /// <summary>
        /// Both the download config's key for the auth token and the request header that carries it.
        /// </summary>
        public const string LORDEVEL_AUTH_HEADER = "X-Lordevel-Auth";

        // HTTP
        public const string RANGE_HEADER = "Range";
        public const string RANGE_HEADER_VALUE = "bytes={0}-{1}";
        public const string ASTERISK = "*";
        public static readonly byte[] EMPTY_BUFFER = new byte[0];

        /// <summary>
        /// The local path saved for a blob whose download has not reported one.
        /// </summary>
        public const string NULL_FILE_PATH = "";
        /// <summary>
        /// The folder that downloads are written to, one file per blob id.
        /// </summary>
        public static readonly string PARENT_DIRECTORY_PATH =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BinaryData");
        /// <summary>
        /// Each download runs two executable subtasks, and the task framework runs five at most.
        /// </summary>
        public const int MAX_PARALLEL_DOWNLOADS = 2;

        // Blob states, stored in the blob store table's state column
        public const int DOWNLOAD_NOT_STARTED = 0;
        public const int DOWNLOAD_STARTED = 1;
        public const int DOWNLOAD_PAUSED = 2;
        public const int DOWNLOAD_FAILED = 3;
        public const int FILE_AVAILABLE = 4;
        public const int DELETE_ACCEPTED = 5;
        /// <summary>
        /// Each blob state's text, indexed by the state.
        /// </summary>
        public static readonly string[] states =
        {
            "DOWNLOAD_NOT_STARTED", "DOWNLOAD_STARTED", "DOWNLOAD_PAUSED", "DOWNLOAD_FAILED", "FILE_AVAILABLE", "DELETE_ACCEPTED"
        };
    }
}
