/*
 * Pairs each error condition of the binary data manager with a numeric code and a text. A
 * BinaryDataException built from one pair keeps the code as ErrorCode and the text as both its
 * Message and its ErrorDomain.
 */
namespace BinaryDataManager.Constants
{
    /// <summary>
    /// The codes and texts reported as errorCode and errorMessage to the script's error callback.
    /// </summary>
    public static class BinaryErrorConstants
    {
        /// <summary>
        /// The codes run from 7000 to 7014 with no gaps, and each code is directly followed by its
        /// text. The next unused number after them is 7015.
        /// </summary>
        public const int CODE_GENERIC_BINARY_EXCEPTION = 7000;
        public const string MSG_BINARY_GENERIC_EXCEPTION = "An error occurred in the binary data manager";

        /// <summary>
        /// This text names primary keys. ExecuteSelect marks a select that matched no row by a
        /// DataCount of 0.
        /// </summary>
        public const int CODE_BINARY_RECORD_DOES_NOT_EXIST = 7001;
        public const string MSG_BINARY_RECORD_DOES_NOT_EXIST = "No record exists for the given primary keys";

        public const int CODE_SQLITE_EXECUTE_FAILED = 7002;
        public const string MSG_SQLITE_EXECUTE_FAILED = "Failed to execute the database query";

        public const int CODE_INVALID_STATE_FOR_BINARY_OPERATION = 7003;
        public const string MSG_INVALID_STATE_FOR_BINARY_OPERATION = "The binary is in an invalid state for this operation";

        public const int CODE_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION = 7004;
        /// <summary>
        /// This text ends with the words "in state" and carries no state value. The states array in
        /// BinaryConstants gives the names for states 0 to 5.
        /// </summary>
        public const string MSG_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION = "A download task can't be created for a binary in state";

        public const int CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED = 7005;
        /// <summary>
        /// Like the texts for 7006, 7008 and 7009, this one ends with a trailing space.
        /// </summary>
        public const string MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED = "Received a null download task id ";

        public const int CODE_DOWNLOAD_TASK_NOT_CREATED = 7006;
        public const string MSG_DOWNLOAD_TASK_NOT_CREATED = "The download task has not been created ";

        public const int CODE_TASK_ALREADY_STARTED_EXCEPTION = 7007;
        public const string MSG_TASK_ALREADY_STARTED_EXCEPTION = "The download task has already started";

        public const int CODE_FILE_OPERATION_FAILED = 7008;
        public const string MSG_FILE_OPERATION_FAILED = "The file operation failed ";

        public const int CODE_DOWNLOAD_OPERATION_INTERRUPTED = 7009;
        public const string MSG_DOWNLOAD_OPERATION_INTERRUPTED = "The download was interrupted ";

        public const int CODE_BINARY_DOWNLOAD_FAILED = 7010;
        public const string MSG_BINARY_DOWNLOAD_FAILED = "The server failed the binary download";

        public const int CODE_CONTENT_RANGE_NOT_RECEIVED = 7011;
        public const string MSG_CONTENT_RANGE_NOT_RECEIVED = "The server's partial response has no Content-Range header";

        public const int CODE_EMPTY_BODY_RECEIVED = 7012;
        public const string MSG_EMPTY_BODY_RECEIVED = "The server sent an empty body";

        public const int CODE_FAILED_TO_CONNECT_TO_SERVER = 7013;
        /// <summary>
        /// Unlike the other texts, this one ends with a colon.
        /// </summary>
        public const string MSG_FAILED_TO_CONNECT_TO_SERVER = "Failed to connect to the server:";

        public const int CODE_HTTP_REQUEST_FAILED = 7014;
        public const string MSG_HTTP_REQUEST_FAILED = "The HTTP request failed";
    }
}
