using System.Collections.Generic;
using System.Linq;

namespace BinaryDataManager.Manager
{
    /// <summary>
    /// Declares the callback signatures that report the results of binary operations back to the
    /// caller.
    /// </summary>
    public class BinaryDataHandler
    {

        /// <summary>
        /// Called when the meta-data for the binary is obtained
        /// </summary>
        /// <param name="filePath">The file path for the binary or null if failure</param>
        /// <param name="error">The error for failure operation or null for success case</param>
        public delegate void onFilePathReceived(bool success, string filePath, Dictionary<string, object> error);
        /// <summary>
        /// called after the create download task is completed
        /// </summary>
        /// <param name="blobID">blobId for the given table</param>
        /// <param name="error">The error for failure operation or null for success case</param>
        public delegate void onCreateTask(string blobID,bool success, Dictionary<string, object> error);
        /// <summary>
        /// Called when the download is completed
        /// </summary>
        /// <param name="filePath">The file path for the downloaded binary </param>
        /// <param name="error">The failure data in case of failed download </param>
        public delegate void onDownloadComplete(string blobID,bool success,string filePath, Dictionary<string, object> error);
        /// <summary>
        /// Called when the download is paused
        /// </summary>
        /// <param name="output">The success data for this operation</param>
        /// <param name="error">The failure data in case of failed download </param>
        public delegate void onDownloadPaused(string blobId, bool success, Dictionary<string, object> output, Dictionary<string, object> error);
        /// <summary>
        /// called when a pending download is cancelled
        /// </summary>
        /// <param name="blobId">The blobid whose download is cancelled</param>
        /// <param name="success">whether success or failure</param>
        /// <param name="error">The error in case of failure</param>
        public delegate void onDownloadCancelled(string blobId, bool success, Dictionary<string, object> error);

        /// <summary>
        /// Called when delete binary action is completed
        /// </summary>
        /// <param name="success">True in case of success</param>
        /// <param name="outputContext">The SDK output response</param>
        /// <param name="errorContext">The failure error returned from server . Valid only if success is false</param>
        public delegate void onBinaryDeleteComplete(bool success, Dictionary<string, object> outputContext, Dictionary<string, object> errorContext);
    }
}
