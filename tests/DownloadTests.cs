using System;
using System.IO;
using System.Linq;
using BinaryDataManager.Constants;
using BinaryDataManager.FFI;
using SyncServer;
using Xunit;

namespace Tests
{
    /// <summary>Downloads through the FFI class from the sync server stand-in, started in process.</summary>
    public class DownloadTests : FfiTest, IDisposable
    {
        private readonly string served = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly BinaryEndpoint server;

        public DownloadTests()
        {
            Directory.CreateDirectory(Path.Combine(served, "scope", "photos"));
            server = new BinaryEndpoint(BinaryEndpoint.FreePort(), served);
        }

        public void Dispose() => server.Dispose();

        /// <summary>Puts a file of random bytes on the server for photo id and adds the photo's record.</summary>
        private byte[] Serve(int id, int size, bool addRecord = true)
        {
            var data = new byte[size];
            new Random(id).NextBytes(data);
            File.WriteAllBytes(Path.Combine(served, "scope", "photos", id.ToString()), data);
            if (addRecord) Sql($"INSERT INTO photos (id, name) VALUES ({id}, 'photo')");
            return data;
        }

        private static Outcome Start(string blobId)
        {
            var started = new Outcome();
            BinaryDataFFI.StartDownload(blobId, started.Success, started.Error);
            return started;
        }

        [Fact]
        public void ChunkedDownloadWritesTheServedBytesAndMakesTheFileAvailable()
        {
            byte[] data = Serve(1, 10_500);
            string blobId = Create(1, server.Url, 1000);

            string filePath = (string)Start(blobId).Succeeded()["FilePath"];
            Assert.Equal(data, File.ReadAllBytes(filePath));
            Assert.Equal(BinaryConstants.FILE_AVAILABLE, BlobState(blobId));

            var path = new Outcome();
            BinaryDataFFI.getBinaryDataFilePath(Database, "photos", "image", Keys(1), path.Success, path.Error);
            Assert.Equal(filePath, path.Succeeded()["FilePath"]);
        }

        [Fact]
        public void PauseRightAfterStartThenResumeEndsWithTheWholeFile()
        {
            byte[] data = Serve(1, 300_000);
            string blobId = Create(1, server.Url, 1000);
            Start(blobId);

            var paused = new Outcome();
            BinaryDataFFI.PauseDownload(blobId, paused.Success, paused.Error);
            Assert.Equal(blobId, paused.Succeeded()["BlobID"]);
            Assert.Equal(BinaryConstants.DOWNLOAD_PAUSED, BlobState(blobId));

            var resumed = new Outcome();
            BinaryDataFFI.ResumeDownload(blobId, resumed.Success, resumed.Error);
            Assert.Equal(data, File.ReadAllBytes((string)resumed.Succeeded()["FilePath"]));
        }

        [Fact]
        public void CancelCallsBackAndRemovesThePartialFileAndTheBlob()
        {
            Serve(1, 300_000);
            string blobId = Create(1, server.Url, 1000);
            Start(blobId);

            var cancelled = new Outcome();
            BinaryDataFFI.CancelDownload(blobId, cancelled.Success, cancelled.Error);
            Assert.Empty(cancelled.Succeeded());
            Assert.False(File.Exists(Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, blobId)));
            Assert.Equal("NULL", Sql("SELECT blobref_image FROM photos WHERE id = 1"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM konysyncBLOBSTOREMANAGER"));
        }

        [Fact]
        public void DeleteBinaryObjectAfterADownloadRemovesTheFileAndMarksTheBlob()
        {
            Serve(1, 2000);
            string blobId = Create(1, server.Url);
            string filePath = (string)Start(blobId).Succeeded()["FilePath"];

            var deleted = new Outcome();
            BinaryDataFFI.DeleteBinaryObject(Database, "photos", "image", Keys(1), Table(("shouldDeleteBeforeSyncSession", "true")), deleted.Success, deleted.Error);
            var response = deleted.Succeeded();
            Assert.Equal(blobId, response["BlobID"]);
            Assert.Equal("True", response["IsFileDeleted"]);
            Assert.False(File.Exists(filePath));
            Assert.Equal(BinaryConstants.DELETE_ACCEPTED, BlobState(blobId));
        }

        [Fact]
        public void ThreeDownloadsAtOnceAllCompleteWithinTheParallelLimit()
        {
            var files = Enumerable.Range(1, 3).Select(id => Serve(id, 20_000)).ToArray();
            var downloads = Enumerable.Range(1, 3).Select(id => Start(Create(id, server.Url, 1000))).ToArray();
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(files[i], File.ReadAllBytes((string)downloads[i].Succeeded()["FilePath"]));
            }
        }

        [Fact]
        public void ServerErrorFailsTheDownloadAndAStartAfterTheFileAppearsSucceeds()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'photo')");
            string blobId = Create(1, server.Url, 1000);
            Assert.Equal(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, Start(blobId).Failed()["errorCode"]);
            Assert.Equal(BinaryConstants.DOWNLOAD_FAILED, BlobState(blobId));

            byte[] data = Serve(1, 2500, addRecord: false);
            Assert.Equal(data, File.ReadAllBytes((string)Start(blobId).Succeeded()["FilePath"]));
        }

        [Fact]
        public void NoServerListeningGivesTheFailedToConnectError()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'photo')");
            string blobId = Create(1, "http://127.0.0.1:" + BinaryEndpoint.FreePort() + "/");
            Assert.Equal(BinaryErrorConstants.CODE_FAILED_TO_CONNECT_TO_SERVER, Start(blobId).Failed()["errorCode"]);
        }
    }
}
