namespace BinaryDataManager.Exception
{
    /// <summary>
    /// An error of a binary operation, reported to the script as its code and text.
    /// </summary>
    public class BinaryDataException : System.Exception
    {
        public BinaryDataException(int errorCode, string message) : this(errorCode, message, null, null)
        {
        }

        public BinaryDataException(int errorCode, string message, string blobId) : this(errorCode, message, null, blobId)
        {
        }

        public BinaryDataException(int errorCode, string message, System.Exception innerException, string blobId)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            ErrorDomain = message;
            Data["BlobID"] = blobId;
        }

        public int ErrorCode { get; }

        /// <summary>
        /// The error's text.
        /// </summary>
        public string ErrorDomain { get; }
    }
}
