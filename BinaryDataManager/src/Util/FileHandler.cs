using System.IO;
using System.Threading.Tasks;

namespace BinaryDataManager.Util
{
    /// <summary>
    /// The local file of one download: writes each chunk at its own offset.
    /// </summary>
    public class FileHandler
    {
        private readonly string path;
        private Chunk dataToBeWritten;

        public FileHandler(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The file's size in bytes; 0 when there is no file.
        /// </summary>
        public long getFileSize()
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        public void SetDataToBeWritten(Chunk chunk)
        {
            dataToBeWritten = chunk;
        }

        /// <summary>
        /// Writes the chunk set last at its offset, creating the folder and the file when missing;
        /// with flushToDisk the bytes reach the disk before the task completes. Throws IOException
        /// on failure.
        /// </summary>
        public async Task WriteToTheFile(bool flushToDisk)
        {
            Chunk chunk = dataToBeWritten;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 4096, true))
            {
                stream.Seek(chunk.getOffset(), SeekOrigin.Begin);
                await stream.WriteAsync(chunk.getChunkBuffer(), 0, chunk.getChunkBuffer().Length);
                if (flushToDisk)
                {
                    stream.Flush(true);
                }
            }
        }

        /// <summary>
        /// Removes the file if there is one.
        /// </summary>
        public void DeleteFile()
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
