/*
 * Checks the FFI's record and blob bookkeeping without a server: task creation, file path lookup,
 * delete, and the errors that StartDownload gives before it would connect. Each test works on the
 * new database from FfiTest and reads the blob store table directly through Sql to confirm what
 * the FFI wrote.
 */
using BinaryDataManager.Constants;
using BinaryDataManager.FFI;
using Xunit;

namespace Tests
{
    public class FfiTests : FfiTest
    {
        [Fact]
        public void CreateTaskStoresTheBlobAndTheRecordsReference()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'first')");
            string blobId = Create(1);

            // The first blob row in the new table gets id 1, and the record's blobref_image must
            // point to it.
            Assert.Equal(1L, Sql("SELECT blobref_image FROM photos WHERE id = 1"));
            Assert.Equal(BinaryConstants.DOWNLOAD_NOT_STARTED, BlobState(blobId));
            // The blob row records the table and column it belongs to, joined here as
            // photos/image.
            Assert.Equal("photos/image", Sql("SELECT tableName || '/' || columnName FROM konysyncBLOBSTOREMANAGER WHERE id = " + blobId));
            // A second create for the same record must return the existing blob id.
            Assert.Equal(blobId, Create(1));

            var missing = new Outcome();
            // Record 2 is absent, so even with an empty options table the error expected is that
            // the record does not exist.
            BinaryDataFFI.CreateTask(Database, "photos", "image", Keys(2), Table(), missing.Success, missing.Error);
            Assert.Equal(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, missing.Failed()["errorCode"]);

            // Marking the blob as available makes a new create for its record an invalid state.
            Sql("UPDATE konysyncBLOBSTOREMANAGER SET state = " + BinaryConstants.FILE_AVAILABLE);
            var available = new Outcome();
            BinaryDataFFI.CreateTask(Database, "photos", "image", Keys(1), Table(), available.Success, available.Error);
            Assert.Equal(BinaryErrorConstants.CODE_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION, available.Failed()["errorCode"]);
        }

        [Fact]
        public void FilePathIsAnErrorWhileNothingIsDownloaded()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'first'), (2, 'second')");
            Create(2);
            // Record 1 has no blob, record 2 has a blob that is not downloaded, and record 3 does
            // not exist.
            foreach (var (id, code) in new[] { (1, BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION),
                (2, BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION), (3, BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST) })
            {
                var path = new Outcome();
                BinaryDataFFI.getBinaryDataFilePath(Database, "photos", "image", Keys(id), path.Success, path.Error);
                Assert.Equal(code, path.Failed()["errorCode"]);
            }
        }

        [Fact]
        public void DeleteBinaryObjectMarksARecordWithoutBlobAndIsAnErrorForAMissingRecord()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'first')");
            var unreferenced = new Outcome();
            BinaryDataFFI.DeleteBinaryObject(Database, "photos", "image", Keys(1), Table(), unreferenced.Success, unreferenced.Error);
            // Deleting a record that has no blob still succeeds and gives a blob id.
            string blobId = (string)unreferenced.Succeeded()["BlobID"];
            Assert.Equal(BinaryConstants.DELETE_ACCEPTED, BlobState(blobId));
            // The record now references that blob; SQLite returns the reference as a long.
            Assert.Equal(long.Parse(blobId), Sql("SELECT blobref_image FROM photos WHERE id = 1"));

            var missing = new Outcome();
            BinaryDataFFI.DeleteBinaryObject(Database, "photos", "image", Keys(2), Table(), missing.Success, missing.Error);
            Assert.Equal(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, missing.Failed()["errorCode"]);
        }

        [Fact]
        public void StartDownloadReportsATaskNotCreatedAndABinaryTooLarge()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'first')");
            string blobId = Create(1);
            // Clearing the manager's state drops the created task while its blob row stays in the
            // database.
            BinaryDataFFI.ClearBinaryDataManagerState();

            var started = new Outcome();
            BinaryDataFFI.StartDownload(blobId, started.Success, started.Error);
            Assert.Equal(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, started.Failed()["errorCode"]);

            // Create(1) again gives the same blob id, so blobId below still names it.
            Create(1);
            // 3 000 000 000 bytes is beyond int.MaxValue, 2 147 483 647, and this size is expected
            // to give a generic binary error.
            Sql("UPDATE konysyncBLOBSTOREMANAGER SET size = 3000000000");
            var tooLarge = new Outcome();
            BinaryDataFFI.StartDownload(blobId, tooLarge.Success, tooLarge.Error);
            Assert.Equal(BinaryErrorConstants.CODE_GENERIC_BINARY_EXCEPTION, tooLarge.Failed()["errorCode"]);
        }
    }
}
