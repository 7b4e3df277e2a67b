/*
 * Runs the FFI download calls end to end against a BinaryEndpoint that each test instance starts
 * on a free loopback port, serving files from a new temporary folder laid out as scope/photos/ID.
 * Each test puts files on the server and records in the database through Serve, creates a blob
 * with Create from FfiTest, and then calls start, pause, resume, cancel or delete. It then blocks
 * on the Outcome whose callbacks the FFI invokes. Assertions compare each downloaded file with the
 * served bytes and read the blob's state and the record's reference through Sql. Answer starts a
 * second listener with a fixed reply, so a test can choose the body and content type that the
 * download receives.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BinaryDataManager.Constants;
using BinaryDataManager.FFI;
using Framework;
using SyncServer;
using Xunit;

namespace Tests
{
    /// <summary>Downloads through the FFI class from the sync server stand-in, started in process.</summary>
    public class DownloadTests : FfiTest, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp directory and never sees another test's files.
        /// </summary>
        private readonly string served = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly BinaryEndpoint server;

        public DownloadTests()
        {
            // The endpoint looks files up under FOLDER/SCOPE/TABLE, and Create passes the scope
            // name scope for the photos table.
            Directory.CreateDirectory(Path.Combine(served, "scope", "photos"));
            // The endpoint is listening before any test body runs.
            server = new BinaryEndpoint(BinaryEndpoint.FreePort(), served);
        }

        /// <summary>
        /// Closing the listener ends the endpoint's accept loop and frees its port.
        /// </summary>
        public void Dispose() => server.Dispose();

        /// <summary>Puts a file of random bytes on the server for photo id and adds the photo's record.</summary>
        private byte[] Serve(int id, int size, bool addRecord = true)
        {
            var data = new byte[size];
            // Seeding Random with the id makes each photo's bytes the same from run to run and
            // different between ids, so a file mixed up with another photo fails the comparison.
            new Random(id).NextBytes(data);
            // The file is named by the id alone: the endpoint joins the query's key values with _,
            // and photos has the single key id.
            File.WriteAllBytes(Path.Combine(served, "scope", "photos", id.ToString()), data);
            // With addRecord false, a test can serve a file for a record it inserted earlier
            // without inserting a duplicate primary key.
            if (addRecord) Sql($"INSERT INTO photos (id, name) VALUES ({id}, 'photo')");
            return data;
        }

        /// <summary>
        /// Start, Pause and Cancel return the Outcome at once; the caller decides whether to block
        /// on it with Succeeded or Failed, or leave it pending.
        /// </summary>
        private static Outcome Start(string blobId)
        {
            var started = new Outcome();
            BinaryDataFFI.StartDownload(blobId, started.Success, started.Error);
            return started;
        }

        private static Outcome Pause(string blobId)
        {
            var paused = new Outcome();
            BinaryDataFFI.PauseDownload(blobId, paused.Success, paused.Error);
            return paused;
        }

        private static Outcome Cancel(string blobId)
        {
            var cancelled = new Outcome();
            BinaryDataFFI.CancelDownload(blobId, cancelled.Success, cancelled.Error);
            return cancelled;
        }

        /// <summary>A script callback that makes a call of its own.</summary>
        sealed class Then : IJSFunction
        {
            private readonly Action call;
            public Then(Action call) { this.call = call; }
            /// <summary>
            /// The table passed back is ignored and only the action runs, so a test can make a new
            /// FFI call from inside a success callback.
            /// </summary>
            public void doExecuteClosure(object[] args) => call();
        }

        /// <summary>A server that answers every request with status 200, the content type and the body.</summary>
        private static HttpListener Answer(out string url, string contentType, string body)
        {
            // Each call takes its own free port.
            url = "http://127.0.0.1:" + BinaryEndpoint.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Every request gets status 200, the default, whatever its path, query or headers; the
            // loop runs until closing the listener makes GetContextAsync fail inside this task.
            Task.Run(async () =>
            {
                while (true)
                {
                    using HttpListenerResponse response = (await listener.GetContextAsync()).Response;
                    response.ContentType = contentType;
                    response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                }
            });
            return listener;
        }

        [Fact]
        public void ChunkedDownloadWritesTheServedBytesAndMakesTheFileAvailable()
        {
            // 10 500 is not a multiple of the chunk size 1000: ten full chunks of 1000 bytes leave
            // a last remainder of 500 bytes.
            byte[] data = Serve(1, 10_500);
            string blobId = Create(1, server.Url, 1000);

            string filePath = (string)Start(blobId).Succeeded()["FilePath"];
            Assert.Equal(data, File.ReadAllBytes(filePath));
            Assert.Equal(BinaryConstants.FILE_AVAILABLE, BlobState(blobId));

            var path = new Outcome();
            // The path lookup goes by table, column and record key rather than blob id, and must
            // give the same path that the download reported.
            BinaryDataFFI.getBinaryDataFilePath(Database, "photos", "image", Keys(1), path.Success, path.Error);
            Assert.Equal(filePath, path.Succeeded()["FilePath"]);

            // A blob that the host sets back to not downloaded is created and downloaded again.
            File.Delete(filePath);
            // With no WHERE this resets every blob row, which here is the only one.
            Sql("UPDATE konysyncBLOBSTOREMANAGER SET state = " + BinaryConstants.DOWNLOAD_NOT_STARTED);
            // CreateTask is expected to return the same blob id rather than make a new row.
            Assert.Equal(blobId, Create(1, server.Url, 1000));
            Assert.Equal(data, File.ReadAllBytes((string)Start(blobId).Succeeded()["FilePath"]));
        }

        [Fact]
        public void PauseRightAfterStartThenResumeEndsWithTheWholeFile()
        {
            // At 1000 bytes a chunk, 300 000 bytes take 300 chunks, which gives the pause time to
            // arrive before the download ends.
            byte[] data = Serve(1, 300_000);
            string blobId = Create(1, server.Url, 1000);
            // The start's Outcome is left pending; the whole file must still come back through the
            // resume's callbacks.
            Start(blobId);

            Assert.Equal(blobId, Pause(blobId).Succeeded()["BlobID"]);
            Assert.Equal(BinaryConstants.DOWNLOAD_PAUSED, BlobState(blobId));

            var resumed = new Outcome();
            BinaryDataFFI.ResumeDownload(blobId, resumed.Success, resumed.Error);
            Assert.Equal(data, File.ReadAllBytes((string)resumed.Succeeded()["FilePath"]));
        }

        [Fact]
        public void PausingFreesASlotForAWaitingDownloadAndCancellingAPausedOneRemovesItsFile()
        {
            Serve(1, 500_000);
            Serve(2, 500_000);
            byte[] waiting = Serve(3, 2000);
            string first = Create(1, server.Url, 1000), second = Create(2, server.Url, 1000), third = Create(3, server.Url);
            Start(first);
            Start(second);
            Outcome done = Start(third);
            string firstPath = Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, first);
            // Waiting for the first download's partial file makes sure it has begun writing before
            // the pause, so the cancel below has a file to remove.
            Wait.Until(() => File.Exists(firstPath));
            Pause(first).Succeeded();
            Pause(second).Succeeded();
            // Blocks on the third download, which is expected to finish once the two pauses have
            // freed their slots.
            Assert.Equal(waiting, File.ReadAllBytes((string)done.Succeeded()["FilePath"]));

            // Cancelling a paused download succeeds with an empty table.
            Assert.Empty(Cancel(first).Succeeded());
            Assert.False(File.Exists(firstPath));
            // The reference is compared with the four-letter text NULL; a SQL NULL would come back
            // from ExecuteScalar as DBNull and not match.
            Assert.Equal("NULL", Sql("SELECT blobref_image FROM photos WHERE id = 1"));
        }

        [Fact]
        public void AStartFromACompletionCallbackLeavesTheWaitingDownloadItsTurn()
        {
            Serve(1, 50_000);
            Serve(2, 500_000);
            byte[] waiting = Serve(3, 2000), fromCallback = Serve(4, 2000);
            string[] blobIds = Enumerable.Range(1, 4).Select(id => Create(id, server.Url, 1000)).ToArray();
            Outcome fourth = null;
            Start(blobIds[1]);
            // The first download is small, 50 000 bytes, and its success callback starts the
            // fourth download while the large second one is still running.
            BinaryDataFFI.StartDownload(blobIds[0], new Then(() => fourth = Start(blobIds[3])), null);
            // The third download is started before the callback can fire, so it is queued ahead of
            // the fourth and is expected to complete.
            Outcome third = Start(blobIds[2]);

            Assert.Equal(waiting, File.ReadAllBytes((string)third.Succeeded()["FilePath"]));
            // fourth is only set once the callback has run, so the test waits for it before
            // blocking on its Outcome.
            Wait.Until(() => fourth != null);
            Assert.Equal(fromCallback, File.ReadAllBytes((string)fourth.Succeeded()["FilePath"]));
        }

        [Fact]
        public void CancelCallsBackAndRemovesThePartialFileAndTheBlob()
        {
            Serve(1, 300_000);
            string blobId = Create(1, server.Url, 1000);
            // The start is left pending, and the cancel below must end it before it finishes.
            Start(blobId);

            Assert.Empty(Cancel(blobId).Succeeded());
            Assert.False(File.Exists(Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, blobId)));
            Assert.Equal("NULL", Sql("SELECT blobref_image FROM photos WHERE id = 1"));
            // SQLite returns COUNT(*) as a 64-bit integer, hence 0L.
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM konysyncBLOBSTOREMANAGER"));
            // Once cancelled, the blob id is unknown to the manager, so a new start fails with
            // task not created.
            Assert.Equal(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, Start(blobId).Failed()["errorCode"]);

            // A download that was created and never started is cancelled at once.
            Assert.Empty(Cancel(Create(1, server.Url)).Succeeded());
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM konysyncBLOBSTOREMANAGER"));
        }

        [Fact]
        public void DeleteBinaryObjectAfterADownloadRemovesTheFileAndMarksTheBlob()
        {
            Serve(1, 2000);
            string blobId = Create(1, server.Url);
            string filePath = (string)Start(blobId).Succeeded()["FilePath"];

            var deleted = new Outcome();
            // The option shouldDeleteBeforeSyncSession is passed as the text true.
            BinaryDataFFI.DeleteBinaryObject(Database, "photos", "image", Keys(1), Table(("shouldDeleteBeforeSyncSession", "true")), deleted.Success, deleted.Error);
            var response = deleted.Succeeded();
            Assert.Equal(blobId, response["BlobID"]);
            // IsFileDeleted comes back as the string True, not a bool.
            Assert.Equal("True", response["IsFileDeleted"]);
            Assert.False(File.Exists(filePath));
            // The blob row stays but moves to the delete-accepted state.
            Assert.Equal(BinaryConstants.DELETE_ACCEPTED, BlobState(blobId));
        }

        [Fact]
        public void ThreeDownloadsAtOnceAllCompleteWithinTheParallelLimit()
        {
            var files = Enumerable.Range(1, 3).Select(id => Serve(id, 20_000)).ToArray();
            // All three downloads are started back to back before any result is awaited.
            var downloads = Enumerable.Range(1, 3).Select(id => Start(Create(id, server.Url, 1000))).ToArray();
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(files[i], File.ReadAllBytes((string)downloads[i].Succeeded()["FilePath"]));
            }
        }

        [Fact]
        public void ServerErrorFailsTheDownloadAndAStartAfterTheFileAppearsSucceeds()
        {
            // The record exists but no file is served yet, so the endpoint answers with its
            // BINARY_NOT_FOUND JSON body, which must fail the download.
            Sql("INSERT INTO photos (id, name) VALUES (1, 'photo')");
            string blobId = Create(1, server.Url, 1000);
            Assert.Equal(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, Start(blobId).Failed()["errorCode"]);
            Assert.Equal(BinaryConstants.DOWNLOAD_FAILED, BlobState(blobId));

            // addRecord is false because the record already exists; a retry on the same blob id
            // must then download the file.
            byte[] data = Serve(1, 2500, addRecord: false);
            Assert.Equal(data, File.ReadAllBytes((string)Start(blobId).Succeeded()["FilePath"]));
        }

        [Fact]
        public void AJsonBodyFailsTheDownloadOnlyWhenItIsAnError()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'photo'), (2, 'photo')");
            // The body has the same error shape that the endpoint sends, here with a charset
            // suffix on the content type.
            using (Answer(out string errorUrl, "application/json; charset=utf-8", "{\"d\":{\"error\":true,\"mfcode\":\"E1\",\"msg\":\"failed\"}}"))
            {
                Assert.Equal(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, Start(Create(1, errorUrl)).Failed()["errorCode"]);
            }
            // A JSON body without the error shape must be saved as the file's content.
            using (Answer(out string fileUrl, "application/json", "{\"a\":1}"))
            {
                Assert.Equal("{\"a\":1}", File.ReadAllText((string)Start(Create(2, fileUrl)).Succeeded()["FilePath"]));
            }
        }

        [Fact]
        public void NoServerListeningGivesTheFailedToConnectError()
        {
            Sql("INSERT INTO photos (id, name) VALUES (1, 'photo')");
            // The port was free a moment ago, so nothing answers the connection.
            string blobId = Create(1, "http://127.0.0.1:" + BinaryEndpoint.FreePort() + "/");
            Assert.Equal(BinaryErrorConstants.CODE_FAILED_TO_CONNECT_TO_SERVER, Start(blobId).Failed()["errorCode"]);
        }
    }
}
